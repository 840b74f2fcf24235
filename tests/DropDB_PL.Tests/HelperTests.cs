/*
 * Checks two static helpers of DbClass: turning an image into bytes, and choosing a backup file
 * name. The naming test works in a new temp folder, expects the _1 name first, then writes that
 * file and expects _2.
 */
using System;
using System.Drawing;
using System.IO;
using DropDB_PL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DropDB_PL.Tests
{
    public class HelperTests
    {
        [Fact]
        public void ImageToByte_GivesBytesThatLoadBackIntoTheSameSize()
        {
            using (Bitmap image = new Bitmap(7, 3))
            {
                byte[] bytes = DbClass.ImageToByte(image);
                // Image.FromStream decodes the bytes, so a matching size shows they hold a
                // readable copy of the 7 by 3 bitmap.
                using (Image loaded = Image.FromStream(new MemoryStream(bytes)))
                {
                    Assert.Equal(image.Size, loaded.Size);
                }
            }
        }

        [Fact]
        public void GetBackupFilePath_NamesTheFileByDatabaseAndDate_AndCountsPastExistingFiles()
        {
            // The trailing separator lets the expected path be built by plain string joining.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            string first = folder + "Shop_" + DateTime.Now.ToString("yyyyMMdd") + "_BeforeKPK_1.bak";

            Assert.Equal(first, DbClass.GetBackupFilePath(folder, "Shop"));
            File.WriteAllText(first, "");
            // An empty file at the _1 name is enough for the helper to move on to _2.
            Assert.Equal(first.Replace("_1.bak", "_2.bak"), DbClass.GetBackupFilePath(folder, "Shop"));
            Directory.Delete(folder, true);
        }
    }
}
