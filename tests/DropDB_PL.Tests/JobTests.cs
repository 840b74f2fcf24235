/*
 * Each test drives a shown MainForm the way a user would, by filling text boxes, selecting grid
 * rows and clicking buttons, and then checks the grid, MainForm.hasServer and the files in the
 * data folder. Each database is a .mdf text file listing its objects, one per line. Click counts
 * the message boxes a click shows by closing them from a timer, so modal boxes never block the
 * test. Some tests call DbClass directly with a connection builder instead of going through the
 * form. Dispose tears down the window, server, connection pools and folder.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DropDB_PL;
using SqlServerStub;
using Xunit;

namespace DropDB_PL.Tests
{
    /// <summary>
    /// The jobs of the main window against the SQL Server stand-in, started for each test on a free
    /// port of 127.0.0.1 over a data folder of its own.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Written into Shop and Store2; the pipe-separated entry holds the diagnosis procedure's
        /// name followed by values, among them the two texts the diagnosis test expects back.
        /// </summary>
        static readonly string[] Warehouse = { "tjdDatabasePublicData", "StoreDoc", "StoreDocLine", "StoreDocLineLink", "ProductRemain", "spa_StoreDoc_Repair", "spa_StoreDoc_Diagnosis|1|Kļūdu nav|Atlikumi sakrīt" };

        readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly Server server;
        readonly MainForm form = new MainForm();

        public JobTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "Backup", "manual"));
            Database("Shop", Warehouse);
            Database("Store2", Warehouse);
            // Other gets no objects and so lacks tjdDatabasePublicData; the connect test expects
            // it not to be listed.
            Database("Other");
            // This version passes the form's check; the older-version test starts a second server
            // with 10.0.5500.
            server = Start("15.0.2000");
            // PerformClick only raises Click when the button can be selected, which needs the form
            // to be visible.
            form.Show();
        }

        public void Dispose()
        {
            form.Dispose();
            server.Stop();
            // Closes pooled connections so that none to the stopped server outlive the test.
            SqlConnection.ClearAllPools();
            Directory.Delete(folder, true);
        }

        Server Start(string version)
        {
            // Port 0 leaves the choice of port to Server; the chosen one is read back through
            // Port.
            Server started = new Server(folder, 0, version);
            started.Start();
            return started;
        }

        void Database(string name, params string[] objects)
        {
            File.WriteAllLines(Path.Combine(folder, name + ".mdf"), objects);
        }

        SqlConnectionStringBuilder Builder(Server to)
        {
            // Same address and login that Connect types into the window, for calls that skip the
            // form.
            return new SqlConnectionStringBuilder { DataSource = "127.0.0.1," + to.Port, UserID = "sa", Password = "parole" };
        }

        T Find<T>(string name) where T : Control
        {
            // Searches nested containers too; Single throws if the name matches no control or more
            // than one.
            return (T)form.Controls.Find(name, true).Single();
        }

        /// <summary>Connects from the window's fields and returns how many message boxes that showed.</summary>
        int Connect(Server to)
        {
            Find<TextBox>("txtServer").Text = "127.0.0.1," + to.Port;
            Find<TextBox>("txtUser").Text = "sa";
            Find<TextBox>("txtPassword").Text = "parole";
            return Click("btnConnect");
        }

        List<string> Listed()
        {
            // Cell 0 of each row holds the database name.
            return Find<DataGridView>("dgvDatabases").Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value.ToString()).ToList();
        }

        void Choose(params string[] names)
        {
            // Rows not named are unselected, so the selection is exactly the given names.
            foreach (DataGridViewRow row in Find<DataGridView>("dgvDatabases").Rows)
                row.Selected = names.Contains(row.Cells[0].Value.ToString());
        }

        /// <summary>Clicks the button, closes each message box the click shows, and counts them.</summary>
        int Click(string button)
        {
            // A set, so a box seen on several ticks counts once.
            HashSet<Form> shown = new HashSet<Form>();
            // This timer ticks on the test's thread, and it still ticks while a message box's
            // modal loop runs inside PerformClick; without it any box would block the test.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Every open form other than the main window counts as a message box; ToList
                    // copies the list first because Close changes OpenForms.
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList())
                    {
                        shown.Add(box);
                        box.Close();
                    }
                };
                timer.Start();
                Find<Button>(button).PerformClick();
            }
            // Disposing the timer stops it, so boxes shown after the click returns are not
            // counted.
            return shown.Count;
        }

        [Fact]
        public void Connect_ListsOnlyTheDatabasesOfTheSystem()
        {
            // No boxes means the connection succeeded without an error message.
            Assert.Equal(0, Connect(server));

            Assert.True(MainForm.hasServer);
            Assert.Equal(new[] { "Shop", "Store2" }, Listed());
        }

        [Fact]
        public void Connect_ToAServerOlderThan2008R2_ShowsTheMessageAndListsNothing()
        {
            Server old = Start("10.0.5500");

            // The version check shows exactly one box.
            Assert.Equal(1, Connect(old));
            Assert.False(MainForm.hasServer);
            Assert.Empty(Listed());
            // The job panel stays disabled, so no job button can run.
            Assert.False(Find<Panel>("pnlJobs").Enabled);
            // Dispose only stops the shared server, so this one is stopped here.
            old.Stop();
        }

        [Fact]
        public void Backup_WritesANumberedCopyIntoTheBackupFolder()
        {
            Connect(server);
            Choose("Shop");

            Assert.Equal(0, Click("btnBackup"));
            // Second backup of the same database on the same day.
            Assert.Equal(0, Click("btnBackup"));

            string name = Path.Combine(folder, "Backup", "manual", "Shop_" + DateTime.Now.ToString("yyyyMMdd") + "_BeforeKPK_");
            // The first copy holds the same object lines as Shop's .mdf; the second gets the next
            // number.
            Assert.Equal(Warehouse, File.ReadAllLines(name + "1.bak"));
            Assert.True(File.Exists(name + "2.bak"));
        }

        [Fact]
        public void Delete_EndsTheSessionsAndDropsTheChosenDatabases_PastOneThatIsGone()
        {
            Connect(server);
            Choose("Shop", "Store2");
            SqlConnectionStringBuilder inShop = Builder(server);
            inShop.InitialCatalog = "Shop";
            // A session held open in Shop; the delete must end it before dropping, and the click
            // still shows no box.
            using (SqlConnection held = new SqlConnection(inShop.ToString()))
            {
                held.Open();
                Assert.Equal(0, Click("btnDelete"));
            }

            Assert.Empty(Listed());
            Assert.False(File.Exists(Path.Combine(folder, "Shop.mdf")));
            Assert.False(File.Exists(Path.Combine(folder, "Store2.mdf")));
            // Shop is already gone; the call must get past it and still drop Other.
            DbClass.deleteDB(new List<string> { "Shop", "Other" }, Builder(server), false);
            Assert.False(File.Exists(Path.Combine(folder, "Other.mdf")));
        }

        [Fact]
        public void Diagnosis_ReturnsTheAnswerOfTheProcedure_AndThrowsWithoutIt()
        {
            string summary, text;

            // Returns true along with the two texts from Shop's diagnosis procedure entry.
            Assert.True(DbClass.StoreDocDiag("Shop", out summary, out text, Builder(server)));
            Assert.Equal("Kļūdu nav", summary);
            Assert.Equal("Atlikumi sakrīt", text);
            // Other has no such procedure, so the server error surfaces as SqlException rather
            // than as false.
            Assert.Throws<SqlException>(() => DbClass.StoreDocDiag("Other", out summary, out text, Builder(server)));
        }

        [Fact]
        public void Repairs_RunOnTheChosenDatabase_AndTheThirdNeedsItsProcedure()
        {
            Connect(server);
            Choose("Shop");

            // Each repair shows exactly one message box.
            Assert.Equal(1, Click("btnFirstFix"));
            Assert.Equal(1, Click("btnSecondFix"));
            Assert.Equal(1, Click("btnThirdFix"));
            SqlConnectionStringBuilder inOther = Builder(server);
            inOther.InitialCatalog = "Other";
            // Other has no objects, so the procedure the third repair runs is missing and the call
            // throws.
            Assert.Throws<SqlException>(() => DbClass.ThirdFixDatabaseKPK(inOther));
        }

        [Fact]
        public void DatabaseWithBracketInItsName_IsListedBackedUpAndDropped()
        {
            // A ] must be doubled inside T-SQL bracket quoting, so this name checks that the
            // listing, backup and drop handle it; tjdDatabasePublicData alone is enough for it to
            // be listed.
            Database("a]b", "tjdDatabasePublicData");
            SqlConnectionStringBuilder sb = Builder(server);

            Assert.Contains("a]b", DbClass.GetDatabaseNames(sb).ToTable().Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
            DbClass.backupDB("a]b", sb);
            Assert.True(File.Exists(Path.Combine(folder, "Backup", "manual", "a]b_" + DateTime.Now.ToString("yyyyMMdd") + "_BeforeKPK_1.bak")));
            DbClass.deleteDB(new List<string> { "a]b" }, sb, false);
            Assert.False(File.Exists(Path.Combine(folder, "a]b.mdf")));
        }
    }
}
