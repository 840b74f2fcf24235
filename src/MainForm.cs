/*
 * Connects to a SQL Server given by server name, user and password, and lists its databases in a
 * grid through DbClass. It then runs the backup, delete, diagnostic or KPK repair job on the rows
 * selected there. The connect button must come first: it builds sb, the connection settings every
 * job reuses. LoadDatabases enables the job panel, which starts disabled, only if hasServer still
 * holds after the list is fetched. Each job takes the database names from the selected rows and
 * handles them one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace DropDB_PL
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Set when the user connects, cleared by DbClass.GetDatabaseNames when the server's version
        /// is not supported. The job buttons work only while it holds.
        /// </summary>
        public static bool hasServer;

        private SqlConnectionStringBuilder sb;

        public MainForm()
        {
            InitializeComponent();
        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            sb = new SqlConnectionStringBuilder();
            sb.DataSource = txtServer.Text;
            sb.UserID = txtUser.Text;
            sb.Password = txtPassword.Text;
            // Set before LoadDatabases so that fetching the list decides the panel; a later
            // connect to a supported server enables the panel again after a refused one.
            hasServer = true;
            LoadDatabases();
        }

        private void LoadDatabases()
        {
            dgvDatabases.DataSource = DbClass.GetDatabaseNames(sb);
            pnlJobs.Enabled = hasServer;
        }

        private List<string> ChosenDatabases()
        {
            List<string> list = new List<string>();
            foreach (DataGridViewRow row in dgvDatabases.SelectedRows)
            {
                // The grid is read-only with full-row selection, so SelectedRows holds whole rows
                // the user marked, and the first column is taken as the database name.
                list.Add(row.Cells[0].Value.ToString());
            }
            return list;
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            DbClass.deleteDB(ChosenDatabases(), sb, false);
            // Reloaded after deleting so that the grid, and the panel through hasServer, show the
            // server as it now stands.
            LoadDatabases();
        }

        private void btnBackup_Click(object sender, EventArgs e)
        {
            foreach (string db in ChosenDatabases())
            {
                DbClass.backupDB(db, sb);
            }
        }

        private void btnDiag_Click(object sender, EventArgs e)
        {
            foreach (string db in ChosenDatabases())
            {
                string resultTextSummary, resultText;
                bool answer = DbClass.StoreDocDiag(db, out resultTextSummary, out resultText, sb);
                // For a database Sales with a true answer, the box reads Sales, then Atbilde: Jā,
                // then the summary and the full text, each on its own line. The box is modal, so
                // the next database is checked only after this one is closed.
                Zinojums.showZinojums(string.Format("{0}\nAtbilde: {1}\n{2}\n{3}", db, answer ? "Jā" : "Nē", resultTextSummary, resultText), "Datu bāzu dzēšana", Zinojums.pogas.OK, Zinojums.ikonas.Information);
            }
        }

        private void btnFirstFix_Click(object sender, EventArgs e)
        {
            FixDatabases(DbClass.FirstFixDatabaseKPK);
        }

        private void btnSecondFix_Click(object sender, EventArgs e)
        {
            FixDatabases(DbClass.SecondFixDatabaseKPK);
        }

        private void btnThirdFix_Click(object sender, EventArgs e)
        {
            FixDatabases(DbClass.ThirdFixDatabaseKPK);
        }

        /// <summary>
        /// The repairs work on the database named in the connection string, so each chosen database
        /// gets a copy of the builder with that database as its InitialCatalog.
        /// </summary>
        private void FixDatabases(Func<SqlConnectionStringBuilder, int> fix)
        {
            foreach (string db in ChosenDatabases())
            {
                // A copy is built from the connection string so that setting InitialCatalog leaves
                // sb unchanged for the next database and for later jobs.
                SqlConnectionStringBuilder dbSb = new SqlConnectionStringBuilder(sb.ConnectionString);
                dbSb.InitialCatalog = db;
                int result = fix(dbSb);
                Zinojums.showZinojums(string.Format("{0}: KPK labošana pabeigta, rindas: {1}", db, result), "Datu bāzu dzēšana", Zinojums.pogas.OK, Zinojums.ikonas.Information);
            }
        }
    }
}
