using System.Windows.Forms;

namespace DropDB_PL
{
    /// <summary>
    /// The program's message box. The members of pogas and ikonas carry the values of the
    /// MessageBoxButtons and MessageBoxIcon members of the same name.
    /// </summary>
    class Zinojums
    {
        public enum pogas { OK = (int)MessageBoxButtons.OK }

        public enum ikonas { Information = (int)MessageBoxIcon.Information }

        public static DialogResult showZinojums(string text, string caption, pogas poga, ikonas ikona)
        {
            return MessageBox.Show(text, caption, (MessageBoxButtons)poga, (MessageBoxIcon)ikona);
        }
    }
}
