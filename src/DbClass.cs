/*
 * Lists the databases on a SQL Server instance that contain a marker table, and runs maintenance
 * on chosen ones: backing them up to a numbered file beside the server's data files, ending their
 * sessions and dropping them, and running fixed repair batches against the stock-document tables.
 * The class holds no state, and every method is static. The database methods each open their own
 * connection from the SqlConnectionStringBuilder passed in, so that builder's initial catalog
 * decides which database unqualified statements reach. Dropping runs killSessions (getSessions,
 * then murder) before DROP DATABASE. A backup runs GetDefaultBackupPath (through GetValue) and
 * GetBackupFilePath before BACKUP DATABASE. The three repair methods send their batches one after
 * another on separate connections and add up the counts that ExecuteNonQuery returns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Windows.Forms;

namespace DropDB_PL
{
    /// <summary>
    /// Static helper with no fields. Each call builds its connections from the builder argument, so
    /// two calls with different builders can reach different servers or databases.
    /// </summary>
    class DbClass
    {
        /// <summary>
        /// Opens a connection, rejects servers older than version 10.5, reads every database name
        /// from dbo.sysdatabases, and keeps only the names for which IsJumisDb returns true. It
        /// returns a DataView over the filtered table. A rejected server gets an empty view and has
        /// MainForm.hasServer set to false. Exceptions from Open or from the query propagate to the
        /// caller.
        /// </summary>
        public static DataView GetDatabaseNames(SqlConnectionStringBuilder sb)
        {
            // The using blocks dispose the command and the connection on every exit, including the
            // early return for an old server.
            using (SqlConnection conn = new SqlConnection(sb.ToString()))
            {

                using (SqlCommand command = new SqlCommand())
                {
                    DataTable dt = new DataTable();
                    // The view is created over the table before the table is filled. A DataView
                    // follows its table, so the rows added by Fill and removed below are what the
                    // returned view shows.
                    DataView dataView = new DataView(dt);
                    conn.Open();
                    // ServerVersion is a dotted string that Version parses into numeric parts. For
                    // example, "10.50.1600" gives Major 10 and Minor 50, which compares greater
                    // than 10.5 (Minor 5). "10.00.5500" gives Minor 0 and is rejected.
                    Version sqlVersion = new Version(conn.ServerVersion);
                    Version sqlVersion2008R2 = new Version("10.5");

                    if (sqlVersion < sqlVersion2008R2)
                    {
                        // The notice goes to Zinojums.showZinojums with an OK button and an
                        // information icon before the empty view is returned.
                        Zinojums.showZinojums("Ievadītā servera versija netiek atbalstīta, lūdzu ievadiet citu serveri ar MS SQL 2008 R2 vai jaunāku versiju.", "Datu bāzu dzēšana", Zinojums.pogas.OK, Zinojums.ikonas.Information);
                        // MainForm.hasServer is a static field on another class. Clearing it here
                        // is the only signal besides the empty view that the server was turned
                        // down.
                        MainForm.hasServer = false;
                        return dataView;
                    }

                    command.Connection = conn;
                    // dbo.sysdatabases lists system databases too, so every name, system ones
                    // included, goes through the marker check below.
                    command.CommandText = "select name as database_name from dbo.sysdatabases";
                    SqlDataAdapter adapter = new SqlDataAdapter(command);
                    command.ExecuteNonQuery();
                    adapter.Fill(dt);

                    // Rows to drop are gathered first and removed after the loop, because removing
                    // rows from dt.Rows inside its own foreach would invalidate the enumerator.
                    List<DataRow> RowsToDelete = new List<DataRow>();
                    foreach (DataRow rowSample in dt.Rows)
                    {
                        // Each check opens another connection and queries that database. Twenty
                        // databases therefore cost twenty extra round trips. A database the check
                        // cannot read counts as having no marker and is removed.
                        if (!IsJumisDb(rowSample[0].ToString(), sb))
                        {
                            RowsToDelete.Add(rowSample);
                        }
                    }
                    // Rows.Remove takes each collected row by reference, so the order of removal
                    // does not change which rows remain.
                    for (int i = RowsToDelete.Count - 1; i >= 0; i--) { dt.Rows.Remove(RowsToDelete[i]); }
                    // After this call every remaining row is in the Unchanged state, so the view
                    // shows only the kept names with no pending edits.
                    dt.AcceptChanges();
                    return dataView;
                }
            }
        }

        /// <summary>
        /// Escapes a name for use between square brackets by doubling each closing bracket. The
        /// caller supplies the brackets. For example, a]b becomes a]]b and is embedded as [a]]b].
        /// Opening brackets are left as they are, because only ] ends a bracketed identifier. Null
        /// comes back as null.
        /// </summary>
        private static string QuoteName(string name)
        {
            return name == null ? null : name.Replace("]", "]]");
        }

        /// <summary>
        /// Asks the server for a physical file path in the database that the builder's catalog
        /// selects (sys.database_files is per database), then returns that file's folder with
        /// \Backup\manual\ appended. For example, D:\Data\shop.mdf gives D:\Data\Backup\manual\.
        /// The path is the one the server reports. FileInfo only splits the string here and does
        /// not touch the disk.
        /// </summary>
        public static string GetDefaultBackupPath(SqlConnectionStringBuilder sb)
        {
            // Without an ORDER BY, "top 1" returns whichever file row the server yields first, and
            // the folder is taken from that file.
            string sql = "select top 1 physical_name from sys.database_files;";
            string path = Convert.ToString(DbClass.GetValue(sql, false, sb));
            FileInfo finf = new FileInfo(path);
            // The trailing backslash matters: GetBackupFilePath appends a bare file name to this
            // string. This code does not create the folder.
            path = finf.DirectoryName + @"\Backup\manual\";
            return path;
        }

        /// <summary>
        /// Runs a scalar query with a 300-second timeout and returns the first column of the first
        /// row, or null when there are no rows. toDatabase is not read. The connection is closed
        /// also when the query throws.
        /// </summary>
        public static object GetValue(string sql, bool toDatabase, SqlConnectionStringBuilder sb)
        {
            object retValue = null;
            SqlConnection conn = new SqlConnection(sb.ToString());
            SqlCommand sqlCom = new SqlCommand(sql, conn);
            conn.Open();
            sqlCom.CommandTimeout = 300;
            try
            {
                // ExecuteScalar gives DBNull.Value when the first column is SQL NULL, and null
                // only when the query returns no rows, so callers may see either.
                retValue = sqlCom.ExecuteScalar();
            }
            finally
            {
                sqlCom.Connection.Close();
            }
            return retValue;
        }

        /// <summary>
        /// Returns path followed by the first free name of the form db_yyyyMMdd_BeforeKPK_n.bak,
        /// where n starts at 1 and rises while File.Exists finds a file. For example, if the files
        /// for n = 1 and 2 exist, the result ends in _BeforeKPK_3.bak. File.Exists checks the path
        /// as seen from the machine running this code. The path must end with a separator, because
        /// the name is concatenated directly.
        /// </summary>
        public static string GetBackupFilePath(string path, string db)
        {
            string file;
            bool havePath = false;
            int fileNumber = 1;

            while (!havePath)
            {
                // The date is formatted again on every pass, so the name is rebuilt from the
                // current clock each time n changes.
                file = string.Format("{0}_{1}_{2}_{3}.bak", db, DateTime.Now.ToString("yyyyMMdd"), "BeforeKPK", fileNumber.ToString());
                if (File.Exists(path + file))
                {
                    fileNumber++;
                }
                else
                {
                    // Once a free name is found it is appended to path, and the loop ends with
                    // that combined string.
                    path += file;
                    havePath = true;
                }
            }
            return path;
        }

        /// <summary>
        /// Backs up one database to a new numbered .bak file in the folder found by
        /// GetDefaultBackupPath. A SqlException is shown in a message box and the method returns
        /// normally, so the caller cannot tell that the backup failed. Any other exception,
        /// including one from the path lookup or from FileInfo, propagates.
        /// </summary>
        public static void backupDB(string item, SqlConnectionStringBuilder sb)
        {
            try
            {
                // Empties every connection pool in this process, which closes this application's
                // idle pooled connections before the backup starts.
                SqlConnection.ClearAllPools();
                // The database name cannot be a parameter in BACKUP DATABASE, so it is formatted
                // into the text between brackets. The file path can be a variable and is passed as
                // @path. WITH SKIP tells the server not to check the expiration and name of
                // existing backup sets on the target file.
                String sql = "BACKUP DATABASE [{0}] TO DISK=@path WITH SKIP;";
                string path = GetDefaultBackupPath(sb);
                string p = GetBackupFilePath(path, item);
                // QuoteName doubles any ] in the name, so the name stays one bracketed identifier.
                sql = string.Format(sql, QuoteName(item));
                SqlConnection conn = new SqlConnection(sb.ToString());
                SqlCommand sqlCom = new SqlCommand(sql, conn);
                // AddWithValue with a .NET string sends @path as an nvarchar parameter.
                sqlCom.Parameters.AddWithValue("@path", p);
                conn.Open();
                sqlCom.ExecuteNonQuery();
                // The connection is closed only on the success path. If ExecuteNonQuery throws,
                // control goes straight to the catch.
                conn.Close();
            }
            catch (SqlException ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// spa_StoreDoc_Diagnosis
        /// </summary>
        public static bool StoreDocDiag(string database, out string resultTextSummary, out string resultText, SqlConnectionStringBuilder sb)
        {
            // Calls spa_StoreDoc_Diagnosis in the named database and copies its three output
            // parameters out. The bit becomes the return value, the summary (up to 50 characters)
            // becomes resultTextSummary, and the nvarchar(max) text becomes resultText. A SQL
            // error propagates as an exception, and the connection is then left unclosed by this
            // method.
            SqlConnection conn = new SqlConnection(sb.ToString());
            conn.Open();
            // A three-part name runs the procedure in the given database whatever the connection's
            // catalog is. For example, database a]b gives [a]]b].dbo.spa_StoreDoc_Diagnosis.
            SqlCommand sqlCom = new SqlCommand(String.Format("[{0}].dbo.spa_StoreDoc_Diagnosis", QuoteName(database)), conn);
            sqlCom.CommandTimeout = 300;
            sqlCom.CommandType = CommandType.StoredProcedure;
            sqlCom.Parameters.Add(new SqlParameter("@bitAnswer", SqlDbType.Bit) { Direction = ParameterDirection.Output });
            sqlCom.Parameters.Add(new SqlParameter("@strAnswerSummary", SqlDbType.NVarChar, 50) { Direction = ParameterDirection.Output });
            // A size of -1 declares nvarchar(max), so the full text comes back without truncation.
            sqlCom.Parameters.Add(new SqlParameter("@strAnswer", SqlDbType.NVarChar, -1) { Direction = ParameterDirection.Output });
            sqlCom.ExecuteNonQuery();
            conn.Close();
            // Output values can be read after Close because ExecuteNonQuery has already finished.
            // The indexes 0, 1 and 2 follow the order of the Add calls above, so reordering those
            // calls changes what is read. Convert.ToString turns a DBNull output into an empty
            // string.
            resultTextSummary = Convert.ToString(sqlCom.Parameters[1].Value);
            resultText = Convert.ToString(sqlCom.Parameters[2].Value);
            // If the procedure leaves @bitAnswer NULL, Convert.ToBoolean on DBNull throws
            // InvalidCastException.
            return Convert.ToBoolean(sqlCom.Parameters[0].Value);
        }

        /// <summary>
        /// Converts an Image into an encoded byte array through ImageConverter. A null image yields
        /// no array to cast.
        /// </summary>
        public static byte[] ImageToByte(System.Drawing.Image img)
        {
            System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        /// <summary>
        /// Drops each named database in list order. For each name it ends that database's sessions,
        /// clears this process's pools, and then runs DROP DATABASE. The corrupt argument is not
        /// read. An exception from killSessions that is a SqlException passes through the same
        /// catch as the drop.
        /// </summary>
        public static void deleteDB(List<string> item, SqlConnectionStringBuilder sb, bool corrupt)
        {
            foreach (string p in item)
            {
                try
                {
                    // Sessions must be ended first, because DROP DATABASE fails while another
                    // session is using the database. Sessions that start between this call and the
                    // drop cause error 3702, which the catch swallows.
                    DbClass.killSessions(p, sb);
                    // Ending sessions on the server does not reset this process's pooled
                    // connections. Clearing the pools discards them, so no stale pooled connection
                    // to the dropped database is reused later.
                    SqlConnection.ClearAllPools();
                    String sql = "DROP DATABASE [{0}]";
                    // The name is formatted into the text between brackets, because DROP DATABASE
                    // takes no parameter for it. QuoteName doubles any ] in the name.
                    sql = string.Format(sql, QuoteName(p));
                    SqlConnection conn = new SqlConnection(sb.ToString());
                    SqlCommand sqlCom = new SqlCommand(sql, conn);
                    conn.Open();
                    sqlCom.ExecuteNonQuery();
                    conn.Close();
                }
                catch (SqlException e)
                {
                    // Error 3701 (the database does not exist or cannot be dropped) and error 3702
                    // (the database is in use) are swallowed. Any other SqlException is rethrown. The
                    // catch sits inside the loop, so after a swallowed error the remaining names in
                    // the list are still dropped.
                    if (e.Number != 3701 && e.Number != 3702)
                        throw;
                }
            }
        }

        /// <summary>
        /// Returns true when the given database has at least one sysobjects row named
        /// tjdDatabasePublicData, and false otherwise. Any exception, such as a database that is
        /// offline, inaccessible or unknown, also yields false instead of propagating. It is called
        /// once per database by GetDatabaseNames.
        /// </summary>
        protected static bool IsJumisDb(string databaseName, SqlConnectionStringBuilder sb)
        {
            // The pools are emptied on every call, so each check starts without reusing an idle
            // pooled connection.
            SqlConnection.ClearAllPools();
            String sql = "select count(*) as X from [{0}].dbo.sysobjects where name='tjdDatabasePublicData'";
            // The database part of the three-part name is bracket-quoted with QuoteName. The
            // object name is a fixed literal.
            sql = string.Format(sql, QuoteName(databaseName));
            SqlConnection conn = new SqlConnection(sb.ToString());
            SqlCommand sqlCom = new SqlCommand(sql, conn);
            SqlDataReader sqlDataRead = null;
            try
            {
                conn.Open();
                sqlDataRead = sqlCom.ExecuteReader();
                int x = 0;

                // COUNT(*) always returns exactly one row, so the loop reads a single value into
                // x. For example, one matching object gives x = 1 and a true result.
                while (sqlDataRead.Read())
                {
                    x = Convert.ToInt32(sqlDataRead["X"].ToString());
                }

                // Closing the connection also ends the still-open reader.
                conn.Close();
                if (x > 0) return true;
                else return false;
            }
            catch (Exception)
            {
                // Connection and query errors all land here, so a database that cannot be checked
                // is treated the same as one without the marker.
                conn.Close();
                return false;
            }
        }

        /// <summary>
        /// Takes one snapshot of the session ids connected to db and kills each of them. Sessions
        /// that connect after the snapshot are not affected.
        /// </summary>
        public static void killSessions(string db, SqlConnectionStringBuilder sb)
        {
            List<string> sessions = getSessions(db, sb);
            murder(sessions, sb);
        }

        public static List<string> getSessions(string db, SqlConnectionStringBuilder sb)
        {
            SqlConnection conn = new SqlConnection(sb.ToString());
            List<string> list = new List<string>();
            String sql = "select spid from master.dbo.sysprocesses where dbid = db_id(@db)";
            SqlCommand sqlCom = new SqlCommand(sql, conn);
            // The cast to object is needed because ?? cannot combine a string and DBNull without a
            // common type.
            sqlCom.Parameters.AddWithValue("@db", (object)db ?? DBNull.Value);
            SqlDataReader sqlDataRead = null;
            conn.Open();
            sqlDataRead = sqlCom.ExecuteReader();

            while (sqlDataRead.Read())
            {
                // spid is numeric on the server and is stored as text here. murder parses it back
                // to int.
                list.Add(sqlDataRead["spid"].ToString());
            }

            conn.Close();
            return list;
        }

        /// <summary>
        /// Runs KILL for each id in the list on a new connection per id, after emptying this
        /// process's pools. Entries that do not parse as int are skipped. An error from KILL is not
        /// caught here, so it ends the loop and the remaining ids are not killed.
        /// </summary>
        public static void murder(List<string> list, SqlConnectionStringBuilder sb)
        {
            foreach (string p in list)
            {
                int spid;
                if (!int.TryParse(p, out spid))
                    continue;
                SqlConnection.ClearAllPools();
                String sql = "kill {0};";
                // The text is built from the parsed int, so only digits and a sign can reach the
                // statement.
                sql = string.Format(sql, spid);
                SqlConnection conn = new SqlConnection(sb.ToString());
                SqlCommand sqlCom = new SqlCommand(sql, conn);
                conn.Open();
                sqlCom.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Opens a connection and returns a command bound to it with a 300-second timeout. The
        /// connection stays open after this method returns. It is reachable only through the
        /// command's Connection property, and closing it is left to whoever holds the command.
        /// </summary>
        public static SqlCommand GetSqlCommand(string sql, SqlConnectionStringBuilder sb)
        {
            SqlConnection conn = new SqlConnection(sb.ToString());
            conn.Open();
            return new SqlCommand(sql, conn) { CommandTimeout = 300 };
        }

        /// <summary>
        /// Creates a stored procedure named tmp_KPK in the builder's current database, runs it,
        /// drops it, and then re-enables all triggers on storedoc, storedocline and
        /// storedoclinelink. It returns the count from running the procedure plus the counts of the
        /// three ALTER TABLE commands. If tmp_KPK already exists, the CREATE throws and nothing
        /// runs. If the procedure throws, the drop is skipped and the procedure stays in the
        /// database.
        /// </summary>
        public static int SecondFixDatabaseKPK(SqlConnectionStringBuilder sb)
        {
            int result = 0;

            // The procedure collects into #t the documents that have a line with ProductClassID 1
            // and no incoming link row, using two queries over different type and status sets. It
            // then grows #t until a pass adds nothing. For example, with 3 documents and the
            // counter reset to 0, the first pass stores 3 and adds 2 linked successors (5 in all),
            // and the next pass stores 5, adds none and stops. With triggers disabled it sets
            // DocStatus to 1, zeroes relationships and linkedline, and deletes the incoming links
            // of those documents, then enables the triggers again.
            string sql = @"  create procedure tmp_KPK as   " + System.Environment.NewLine +
@"  --DECLARE @RC int  " + System.Environment.NewLine +
@"  --DECLARE @bitAnswer bit  " + System.Environment.NewLine +
@"  --DECLARE @strAnswerSummary varchar(50)  " + System.Environment.NewLine +
@"  --DECLARE @strAnswer varchar(7000)  " + System.Environment.NewLine +
@"  --EXEC @RC = [lornetra].[dbo].[spa_StoreDoc_Diagnosis] @bitAnswer OUTPUT , @strAnswerSummary OUTPUT , @strAnswer OUTPUT   " + System.Environment.NewLine +
@"  --select @bitAnswer , @strAnswerSummary , @strAnswer   " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  select d.StoreDocID, min(d.DocStatus) as DocStatus, min(d.StoreDocTypeID) as StoreDocTypeID  " + System.Environment.NewLine +
@"  into #t  " + System.Environment.NewLine +
@"  from StoreDocLine l  " + System.Environment.NewLine +
@"  join StoreDoc d on l.ProductClassID=1 and l.StoreDocID=d.StoreDocID and d.StoreDocTypeID in (1,12,2, 20, 21) and d.DocStatus in (2,5,6)   " + System.Environment.NewLine +
@"  left join StoreDocLineLink ll on l.LineID=ll.ToID  " + System.Environment.NewLine +
@"  where ll.LinkID is null  " + System.Environment.NewLine +
@"  group by d.StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  insert into #t(StoreDocID, DocStatus, StoreDocTypeID)  " + System.Environment.NewLine +
@"  select d.StoreDocID, min(d.DocStatus) as DocStatus, min(d.StoreDocTypeID) as SttoreDocTypeID  " + System.Environment.NewLine +
@"  from StoreDocLine l  " + System.Environment.NewLine +
@"  join StoreDoc d on l.ProductClassID=1 and l.StoreDocID=d.StoreDocID and d.StoreDocTypeID in (3,4,9,7,14) and d.DocStatus in (5,6) and (l.ParentLine=0 or d.StoreDocTypeID in (7,14))  " + System.Environment.NewLine +
@"  left join StoreDocLineLink ll on l.LineID=ll.ToID  " + System.Environment.NewLine +
@"  where ll.LinkID is null  " + System.Environment.NewLine +   
@"  group by d.StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  declare @int4DocCount int  " + System.Environment.NewLine +
@"  set @int4DocCount = (select count(*) from #t)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@" -- if @int4DocCount=0   " + System.Environment.NewLine +
@"  --  goto EXIT_POINT  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  set @int4DocCount=0  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  while @int4DocCount<>(select count(*) from #t) begin  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    set @int4DocCount = (select count(*) from #t)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    --jārauj vaļā arī visu šo dokumentu pēcteči  " + System.Environment.NewLine +
@"    insert into #t(StoreDocID, DocStatus, StoreDocTypeID)  " + System.Environment.NewLine +
@"    select d2.StoreDocID, min(d2.DocStatus) as DocStatus, min(d2.StoreDocTypeID) as SttoreDocTypeID  " + System.Environment.NewLine +
@"    from storedocline l  " + System.Environment.NewLine +
@"    join #t on l.StoreDocID=#t.StoreDocID  " + System.Environment.NewLine +
@"    join storedoclinelink ll on l.LineID=ll.ToID  " + System.Environment.NewLine +
@"    join storedoclinelink ll2 on ll.linkid=ll2.linkfromid  " + System.Environment.NewLine +
@"    join storedocline l2 on ll2.ToID=l2.LineID  " + System.Environment.NewLine +
@"    join storedoc d2 on l2.StoreDocID=d2.StoreDocID  " + System.Environment.NewLine +
@"    where d2.StoreDocID not in (select StoreDocID from #t)  " + System.Environment.NewLine +
@"    group by d2.StoreDocID  " + System.Environment.NewLine +
@"  end     " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  --begin tran  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  alter table storedoc disable trigger all  " + System.Environment.NewLine +
@"  alter table storedocline disable trigger all  " + System.Environment.NewLine +
@"  alter table storedoclinelink disable trigger all  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  --SELECT [ProductID], [ProductUnitID], [StoreID], [QuantityProductRemain], [QuantityDoc], [QuantityLink1], [QuantityLink2] FROM [lornetra].[dbo].[va_StoreDoc_Diagnosis_Remain]  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  update storedoc   " + System.Environment.NewLine +
@"  set Docstatus=1  " + System.Environment.NewLine +
@"  from storedoc d  " + System.Environment.NewLine +
@"  join #t on d.StoreDocID=#t.StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  update storedocline  " + System.Environment.NewLine +
@"  set relationships=0, linkedline=0  " + System.Environment.NewLine +
@"  from storedocline l  " + System.Environment.NewLine +
@"  join #t on l.StoreDocID=#t.StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  delete from storedoclinelink where toid in (select lineid from storedocline l join #t on l.StoreDocID=#t.StoreDocID)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  --SELECT [ProductID], [ProductUnitID], [StoreID], [QuantityProductRemain], [QuantityDoc], [QuantityLink1], [QuantityLink2] FROM [lornetra].[dbo].[va_StoreDoc_Diagnosis_Remain]  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  alter table storedoc enable trigger all  " + System.Environment.NewLine +
@"  alter table storedocline enable trigger all  " + System.Environment.NewLine +
@"  alter table storedoclinelink enable trigger all  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  create table #z (ProductCode varchar(500), ProductName varchar(500), ProductUnitName varchar(500), ProductCode2 varchar(500), PartnerName varchar(500), Quantity money, Rest money)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  declare @int4StoreDocID int, @int4DocStatus int, @strSQL as varchar(8000)  " + System.Environment.NewLine +
@"  declare rstStoreDoc cursor local read_only fast_forward  " + System.Environment.NewLine +
@"          for   " + System.Environment.NewLine +
@"              select StoreDocID, DocStatus  " + System.Environment.NewLine +
@"              from #t  " + System.Environment.NewLine +
@"              order by case StoredocTypeID when 20 then 1 when 1 then 2 when 2 then 2 when 12 then 2 when 7 then 3 when 14 then 3 when 3 then 4 when 4 then 4 when 9 then 4 when 21 then 5 end  " + System.Environment.NewLine +
@"     " + System.Environment.NewLine +
@"  open rstStoreDoc  " + System.Environment.NewLine +
@"  if @@cursor_rows <> 0 begin  " + System.Environment.NewLine +
@"      fetch next from rstStoreDoc into @int4StoreDocID, @int4DocStatus  " + System.Environment.NewLine +
@"      while @@fetch_status = 0 begin  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    delete from #z  " + System.Environment.NewLine +
@"    insert into #z  " + System.Environment.NewLine +
@"    exec spb_StoreDoc_InadequateRest @int4StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    if (select count(*) from #z)=0 begin  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"        set @strSQL= 'update StoreDoc set Docstatus='+cast(@int4DocStatus as varchar)+' where StoreDocID='+cast(@int4StoreDocID as varchar)  " + System.Environment.NewLine +
@"      " + System.Environment.NewLine +
@"        exec (@strSQL)  " + System.Environment.NewLine +
@"    end  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    else  " + System.Environment.NewLine +
@"        select 'neizdevās', * from #t where storedocid=@int4StoreDocID  " + System.Environment.NewLine +
@"     " + System.Environment.NewLine +
@"          fetch next from rstStoreDoc into @int4StoreDocID, @int4DocStatus  " + System.Environment.NewLine +
@"      end  " + System.Environment.NewLine +
@"  end  " + System.Environment.NewLine +
@"  deallocate rstStoreDoc  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  EXIT_POINT:  " + System.Environment.NewLine +
@"  insert into ProductRemain(ProductID, ProductUnitID, PartnerID, ReservedRemain, ConfirmedRemain)  " + System.Environment.NewLine +
@"  select doc.ProductID, doc.ProductUnitID, doc.StoreID, doc.Quantity-isnull(r.ConfirmedRemain,0), doc.Quantity-isnull(r.ConfirmedRemain,0)  " + System.Environment.NewLine +
@"  from (  " + System.Environment.NewLine +
@"  SELECT     ProductID, PartnerID AS StoreID, ProductUnitID, SUM(Quantity) AS Quantity  " + System.Environment.NewLine +
@"  FROM          (  " + System.Environment.NewLine +
@"  SELECT l.ProductID AS ProductID, l.StoreInID AS PartnerID, l.ProductUnitID, l.Quantity AS Quantity  " + System.Environment.NewLine +
@"  FROM storedocline l   " + System.Environment.NewLine +
@"  JOIN StoreDoc d ON   " + System.Environment.NewLine +
@"  d .DocStatus IN (5, 6)   " + System.Environment.NewLine +
@"  and l.ProductClassID = 1   " + System.Environment.NewLine +
@"  and ((d.StoreDocTypeID IN (7, 14) and l.ParentLineID is null) or (d.StoreDocTypeID IN (1, 12, 2) and l.ParentLine=0 and l.ParentLineID is null))  " + System.Environment.NewLine +
@"  AND l.StoreInID IS NOT NULL   " + System.Environment.NewLine +
@"  AND l.StoreDocID = d .StoreDocID   " + System.Environment.NewLine +
@"  UNION ALL  " + System.Environment.NewLine +
@"  SELECT l.ProductID AS ProductID, l.StoreOutID AS PartnerID, l.ProductUnitID, - 1 * l.Quantity AS Quantity  " + System.Environment.NewLine +
@"  FROM storedocline l   " + System.Environment.NewLine +
@"  JOIN StoreDoc d ON   " + System.Environment.NewLine +
@"  l.ProductClassID = 1   " + System.Environment.NewLine +
@"  AND l.ParentLine=0  " + System.Environment.NewLine +
@"  AND d .DocStatus IN (5, 6)   " + System.Environment.NewLine +
@"  AND l.StoreOutID IS NOT NULL   " + System.Environment.NewLine +
@"  AND l.StoreDocID = d .StoreDocID   " + System.Environment.NewLine +
@"  AND d .StoreDocTypeID IN (3, 4, 9, 7, 14)  " + System.Environment.NewLine +
@"  UNION ALL  " + System.Environment.NewLine +
@"  SELECT l.ProductID AS ProductID, l.StoreOutID AS PartnerID, l.ProductUnitID, - 1 * ll.Quantity AS Quantity  " + System.Environment.NewLine +
@"  FROM storedocline l   " + System.Environment.NewLine +
@"  JOIN StoreDoc d ON   " + System.Environment.NewLine +
@"  l.ProductClassID = 1   " + System.Environment.NewLine +
@"  AND l.ParentLine=0  " + System.Environment.NewLine +
@"  AND d.DocStatus IN (1, 2)   " + System.Environment.NewLine +
@"  AND l.StoreOutID IS NOT NULL   " + System.Environment.NewLine +
@"  AND l.StoreDocID = d .StoreDocID   " + System.Environment.NewLine +
@"  AND d .StoreDocTypeID IN (3, 4, 9, 7, 14)  " + System.Environment.NewLine +
@"  JOIN  StoreDocLineLink ll on   " + System.Environment.NewLine +
@"  ll.ToID=l.LineID and ll.linktypeid in (1,11)  " + System.Environment.NewLine +
@"  JOIN StoreDocLineLink llFrom on ll.LinkFromID=llFrom.LinkID  " + System.Environment.NewLine +
@"  JOIN StoreDocLine lfrom on llFrom.ToID=lFrom.LineID  " + System.Environment.NewLine +
@"  JOIN StoreDoc dfrom on lfrom.StoreDocID=dfrom.StoreDocID   " + System.Environment.NewLine +
@"  AND dfrom.DocStatus IN (5,6)  " + System.Environment.NewLine +
@"  ) a  " + System.Environment.NewLine +
@"  GROUP BY ProductID, PartnerID, ProductUnitID  " + System.Environment.NewLine +
@"  having SUM(Quantity)<>0  " + System.Environment.NewLine +
@"  ) doc  " + System.Environment.NewLine +
@"  left join productremain r on doc.ProductID=r.ProductID and doc.StoreID=r.PartnerID and doc.ProductUnitID=r.ProductUnitID   " + System.Environment.NewLine +
@"  where doc.Quantity<>isnull(r.Confirmedremain,0)  " + System.Environment.NewLine +
@"  --EXEC @RC = [spa_StoreDoc_Diagnosis] @bitAnswer OUTPUT , @strAnswerSummary OUTPUT , @strAnswer OUTPUT   " + System.Environment.NewLine +
@"  --select @bitAnswer , @strAnswerSummary , @strAnswer   " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  --rollback  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  drop table #t  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  return  " + System.Environment.NewLine +
@"  ";

            // CREATE PROCEDURE must be the only statement in its batch, so creating, running and
            // dropping the procedure use three separate commands, each on a fresh connection from
            // GetSqlCommand.
            SqlCommand sqlCom = GetSqlCommand(sql, sb);
            sqlCom.ExecuteNonQuery();

            string sql2 = @" exec tmp_KPK ";

            sqlCom = GetSqlCommand(sql2, sb);
            // Inside the procedure, the cursor visits #t ordered by the CASE on type: 20 first,
            // then 1, 2 and 12, then 7 and 14, then 3, 4 and 9, and 21 last. Types not listed give
            // NULL and sort first. For each document, spb_StoreDoc_InadequateRest fills #z. An
            // empty #z restores the saved DocStatus through dynamic SQL, and any rows leave the
            // document at status 1 and select a labelled row from #t. Finally, ProductRemain gets
            // a row for each product, store and unit whose computed quantity differs from its
            // ConfirmedRemain.
            result += sqlCom.ExecuteNonQuery();

            // The procedure is removed only after it has run successfully.
            string sql3 = @"  drop procedure tmp_KPK ";
            sqlCom = GetSqlCommand(sql3, sb);
            sqlCom.ExecuteNonQuery();


            // ExecuteNonQuery returns -1 for statements other than INSERT, UPDATE and DELETE. Each
            // of these three ALTER TABLE commands therefore lowers result by one. For example, a
            // procedure run that reports 40 rows gives a return value of 37.
            string sql4 = @" alter table storedoc enable trigger all ";
            sqlCom = GetSqlCommand(sql4, sb);
            result += sqlCom.ExecuteNonQuery();

            string sql5 = @" alter table storedocline enable trigger all ";
            sqlCom = GetSqlCommand(sql5, sb);
            result += sqlCom.ExecuteNonQuery();

            string sql6 = @" alter table storedoclinelink enable trigger all ";
            sqlCom = GetSqlCommand(sql6, sb);
            result += sqlCom.ExecuteNonQuery();

            return result;
        }

        /// <summary>
        /// Runs two insert batches in the builder's current database and returns the sum of their
        /// row counts. The order matters. Both select lines that have no link row. If the link
        /// insert ran first, the ProductRemain insert would find no unlinked lines and add nothing.
        /// For example, 1 remain row and 2 link rows return 3.
        /// </summary>
        public static int FirstFixDatabaseKPK(SqlConnectionStringBuilder sb)
        {
            int result = 0;

            string sql1 =
@"  --Palielina iztrūkstošo saišu atlikumu ProductRemain tabulā  " + System.Environment.NewLine +
@"  insert into ProductRemain (ProductID, PartnerID, ProductUnitID, ReservedRemain, ConfirmedRemain)  " + System.Environment.NewLine +
@"  select StoreDocLine.ProductID, StoreDocLine.StoreInID,StoreDocLine.ProductUnitID, sum(StoreDocLine.Quantity), sum(case when StoreDoc.DocStatus in(5,6) then StoreDocLine.Quantity else 0 end)   " + System.Environment.NewLine +
@"  from StoreDoc   " + System.Environment.NewLine +
@"  join StoreDocLine on StoreDoc.DocStatus<>1 and StoreDoc.StoreDocTypeID in (1,12,2) and StoreDoc.StoreDocID=StoreDocLine.StoreDocID and StoreDocLine.ParentLine=0 and StoreDocLine.ProductClassID=1  " + System.Environment.NewLine +
@"  left join StoreDocLineLink on StoreDocLine.LineID=StoreDocLineLink.ToID  " + System.Environment.NewLine +
@"  where StoreDocLineLink.LinkID is null  " + System.Environment.NewLine +
@"  group by StoreDocLine.ProductID, StoreDocLine.StoreInID,StoreDocLine.ProductUnitID  " + System.Environment.NewLine +
@"  ";

            // Groups the unlinked top-level lines (ParentLine 0, ProductClassID 1) of documents
            // with types 1, 12 and 2 and status other than 1 by product, StoreInID and unit.
            // ReservedRemain sums every quantity, while ConfirmedRemain sums only lines whose
            // document has status 5 or 6. For example, two unlinked lines of 4 (status 5) and 6
            // (status 2) insert ReservedRemain 10 and ConfirmedRemain 4.
            SqlCommand sqlCom = GetSqlCommand(sql1, sb);
            result += sqlCom.ExecuteNonQuery();

            string sql2 =
@"  --Izveido iztrūkstošās falšās saites ienākošajiem dokumentiem  " + System.Environment.NewLine +
@"  insert into StoreDocLineLink(ToID, Quantity, FirstLineID, LinkTypeID)  " + System.Environment.NewLine +
@"  select StoreDocLine.LineID, StoreDocLine.Quantity, StoreDocLine.LineID,   " + System.Environment.NewLine +
@"    (case when  StoreDoc.StoreDocTypeID in (1,12,2) then 1 when StoreDoc.StoreDocTypeID in (20) then 2 when StoreDoc.StoreDocTypeID in (21) then 3 end)  " + System.Environment.NewLine +
@"  from StoreDoc   " + System.Environment.NewLine +
@"  join StoreDocLine on StoreDoc.DocStatus<>1 and StoreDoc.StoreDocTypeID in (1,12,2,20,21) and StoreDoc.StoreDocID=StoreDocLine.StoreDocID and StoreDocLine.ParentLine=0 and StoreDocLine.ProductClassID=1  " + System.Environment.NewLine +
@"  left join StoreDocLineLink on StoreDocLine.LineID=StoreDocLineLink.ToID  " + System.Environment.NewLine +
@"  where StoreDocLineLink.LinkID is null  ";

            // Adds one link row for each unlinked top-level line, pointing ToID and FirstLineID at
            // the line itself and copying its quantity. This set is wider than the previous
            // statement's, because types 20 and 21 are included. LinkTypeID is 1 for types 1, 12
            // and 2, 2 for type 20, and 3 for type 21.
            sqlCom = GetSqlCommand(sql2, sb);
            result += sqlCom.ExecuteNonQuery();

            return result;
        }

        /// <summary>
        /// Replaces the body of the existing procedure spa_StoreDoc_Repair (ALTER fails if it does
        /// not exist) and runs it with logging off. It then runs two of the procedure's steps again
        /// as plain batches: recalculating the future quantities on links, and adding ProductRemain
        /// reservation differences. Only the counts from those two batches are returned. The counts
        /// from the ALTER and the procedure run are discarded.
        /// </summary>
        public static int ThirdFixDatabaseKPK(SqlConnectionStringBuilder sb)
        {
            int result = 0;

            // The new body leaves early whenever va_StoreDoc_Diagnosis_Remain is empty, and it
            // checks that view before each stage. In order, the stages do the following: the two
            // inserts from FirstFixDatabaseKPK, with the link insert limited further to types 1,
            // 12 and 2; the link future-quantity update; reservation and confirmation differences
            // into ProductRemain; the reopen-and-reconfirm pass from SecondFixDatabaseKPK, which
            // here exits when #t starts empty; and the final ProductRemain insert. Printing
            // happens only when @bitPrintLog is 1, and NOCOUNT is set only when it is 0.
            string sql = 
@"  --Daži sql'i Noliktavas KPK labošanai  " + System.Environment.NewLine +
@"  ALTER procedure spa_StoreDoc_Repair  " + System.Environment.NewLine +
@"  (  " + System.Environment.NewLine +
@"  @bitPrintLog bit=0  " + System.Environment.NewLine +
@"  )  " + System.Environment.NewLine +
@"  with encryption  " + System.Environment.NewLine +
@"  as  " + System.Environment.NewLine +
@"  if @bitPrintLog=0  " + System.Environment.NewLine +
@"   set nocount on  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  if not exists (select 1 from va_StoreDoc_Diagnosis_Remain)  " + System.Environment.NewLine +
@"   goto exit_point  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  /*Izveido iztrūkstošās falšās saites*/  " + System.Environment.NewLine +
@"  if @bitPrintLog=1  " + System.Environment.NewLine +
@"   print 'Iztrūkstošās falšās saites'  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    --Palielina iztrūkstošo saišu atlikumu ProductRemain tabulā   " + System.Environment.NewLine +
@"    insert into ProductRemain (ProductID, PartnerID, ProductUnitID, ReservedRemain, ConfirmedRemain)   " + System.Environment.NewLine +
@"    select StoreDocLine.ProductID, StoreDocLine.StoreInID,StoreDocLine.ProductUnitID, sum(StoreDocLine.Quantity), sum(case when StoreDoc.DocStatus in(5,6) then StoreDocLine.Quantity else 0 end)    " + System.Environment.NewLine +
@"    from StoreDoc    " + System.Environment.NewLine +
@"    join StoreDocLine on StoreDoc.DocStatus<>1 and StoreDoc.StoreDocTypeID in (1,12,2) and StoreDoc.StoreDocID=StoreDocLine.StoreDocID and StoreDocLine.ParentLine=0 and StoreDocLine.ProductClassID=1   " + System.Environment.NewLine +
@"    left join StoreDocLineLink on StoreDocLine.LineID=StoreDocLineLink.ToID   " + System.Environment.NewLine +
@"    where StoreDocLineLink.LinkID is null   " + System.Environment.NewLine +
@"    group by StoreDocLine.ProductID, StoreDocLine.StoreInID,StoreDocLine.ProductUnitID   " + System.Environment.NewLine +
@"    --Izveido iztrūkstošās falšās saites ienākošajiem dokumentiem   " + System.Environment.NewLine +
@"    insert into StoreDocLineLink(ToID, Quantity, FirstLineID, LinkTypeID)   " + System.Environment.NewLine +
@"    select StoreDocLine.LineID, StoreDocLine.Quantity, StoreDocLine.LineID,    " + System.Environment.NewLine +
@"      (case when  StoreDoc.StoreDocTypeID in (1,12,2) then 1 when StoreDoc.StoreDocTypeID in (20) then 2 when StoreDoc.StoreDocTypeID in (21) then 3 end)   " + System.Environment.NewLine +
@"    from StoreDoc    " + System.Environment.NewLine +
@"    join StoreDocLine on StoreDoc.DocStatus<>1 and StoreDoc.StoreDocTypeID in (1,12,2,20,21) and StoreDoc.StoreDocID=StoreDocLine.StoreDocID and StoreDocLine.ParentLine=0 and StoreDocLine.ProductClassID=1   " + System.Environment.NewLine +
@"  /*šī rindiņa ir priekš GARLATO*/ and StoreDoc.StoreDocTypeID in (1,12,2)    " + System.Environment.NewLine +
@"    left join StoreDocLineLink on StoreDocLine.LineID=StoreDocLineLink.ToID   " + System.Environment.NewLine +
@"    where StoreDocLineLink.LinkID is null   " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  if not exists (select 1 from va_StoreDoc_Diagnosis_Remain)  " + System.Environment.NewLine +
@"   goto exit_point  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  --Salabo linka futureconfirmed un futurereserved, ja tas nesakrīt ar sekojošo linku informāciju  " + System.Environment.NewLine +
@"  if @bitPrintLog=1  " + System.Environment.NewLine +
@"   print 'Linkā nesakrita futureconfimed, futurereserved ar sekojošām saitēm'  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"   update storedoclinelink  " + System.Environment.NewLine +
@"   set futurereserved=qqq.qreserved, futureconfirmed=qqq.qconfirmed  " + System.Environment.NewLine +
@"   from storedoclinelink ll  " + System.Environment.NewLine +
@"   join  " + System.Environment.NewLine +
@"   (  " + System.Environment.NewLine +
@"   select ll.linkid, case when ll.linktypeid=1 then isnull(nx.qreserved,0) else 0 end as qreserved, case when ll.linktypeid=1 then isnull(nx.qconfirmed,0) when ll.linktypeid in (2,3) then isnull(nx.qconfirmed,0)+isnull(nx.qreserved,0) else 0 end as qconfirmed  " + System.Environment.NewLine +
@"   from storedoclinelink ll  " + System.Environment.NewLine +
@"   left join  " + System.Environment.NewLine +
@"   (  " + System.Environment.NewLine +
@"   select linkfromid, sum(case when d.docstatus in (1,2) then ll.quantity else 0 end) as Qreserved, sum(case when d.docstatus in (5,6) then ll.quantity else 0 end) as Qconfirmed  " + System.Environment.NewLine +
@"   from storedoclinelink ll  " + System.Environment.NewLine +
@"   join storedocline l on ll.toid=l.lineid  " + System.Environment.NewLine +
@"   join storedoc d on l.storedocid=d.storedocid  " + System.Environment.NewLine +
@"   group by linkfromid  " + System.Environment.NewLine +
@"   ) nx  " + System.Environment.NewLine +
@"   on nx.linkfromid=ll.linkid  " + System.Environment.NewLine +
@"   where ll.futureconfirmed<>isnull(nx.Qconfirmed,0) or ll.futurereserved<>isnull(nx.Qreserved,0)  " + System.Environment.NewLine +
@"   ) qqq on qqq.linkid=ll.linkid  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  --Atjauno ProductRemain : rezervācijai pieejamais daudzums   " + System.Environment.NewLine +
@"  if @bitPrintLog=1  " + System.Environment.NewLine +
@"   print 'ProductRemain : rezervācijai pieejamais daudzums'   " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"   declare @bitReservationFromDocStatus2 bit  " + System.Environment.NewLine +
@"   select @bitReservationFromDocStatus2=cast(dbo.udfgetdatabasepublicdata(126) as bit)  " + System.Environment.NewLine +
@"   insert into productremain(ProductID, ProductUnitID, PartnerID, ReservedRemain)  " + System.Environment.NewLine +
@"   select isnull(r.ProductID,l.ProductID), isnull(r.ProductUnitID,l.ProductUnitID), isnull(r.PartnerID,l.StoreInID),isnull(l.RemainForReservation,0)-isnull(r.ReservedRemain,0)  " + System.Environment.NewLine +
@"   from productremain r  " + System.Environment.NewLine +
@"   full join  " + System.Environment.NewLine +
@"   (  " + System.Environment.NewLine +
@"   select l.ProductID, l.StoreInID, l.ProductUnitID, sum(ll.Quantity-ll.FutureReserved-ll.FutureConfirmed) as RemainForReservation  " + System.Environment.NewLine +
@"   from storedocline l  " + System.Environment.NewLine +
@"   join storedoclinelink ll on l.lineid=ll.toid and ll.LinkTypeID=1 --and l.StoreInID is not null  " + System.Environment.NewLine +
@"   join storedoc d on l.storedocid=d.storedocid and (d.docstatus in (5,6) or (@bitReservationFromDocStatus2=1 and d.docstatus=2))  " + System.Environment.NewLine +
@"   group by l.ProductID, l.StoreInID, l.ProductUnitID  " + System.Environment.NewLine +
@"   having sum(ll.Quantity-ll.FutureReserved-ll.FutureConfirmed)>0  " + System.Environment.NewLine +
@"   ) l  " + System.Environment.NewLine +
@"   on r.ProductID=l.ProductID and r.ProductUnitID=l.ProductUnitID and r.PartnerID=l.StoreInID   " + System.Environment.NewLine +
@"   where isnull(r.ReservedRemain,0)<>isnull(l.RemainForReservation,0)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  --Atjauno ProductRemain : apstiprināšanai pieejamais daudzums   " + System.Environment.NewLine +
@"  if @bitPrintLog=1  " + System.Environment.NewLine +
@"   print 'ProductRemain : apstiprināšanai pieejamais daudzums'  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"   insert into productremain(ProductID, ProductUnitID, PartnerID, ConfirmedRemain)  " + System.Environment.NewLine +
@"   select isnull(r.ProductID,l.ProductID), isnull(r.ProductUnitID,l.ProductUnitID), isnull(r.PartnerID,l.StoreInID),isnull(l.RemainForConfirmation,0)-isnull(r.ConfirmedRemain,0)  " + System.Environment.NewLine +
@"   from productremain r  " + System.Environment.NewLine +
@"   full join  " + System.Environment.NewLine +
@"   (  " + System.Environment.NewLine +
@"   select l.ProductID, l.StoreInID, l.ProductUnitID, sum(ll.Quantity-ll.FutureReserved-ll.FutureConfirmed) as RemainForConfirmation  " + System.Environment.NewLine +
@"   from storedocline l  " + System.Environment.NewLine +
@"   join storedoclinelink ll on l.lineid=ll.toid and ll.LinkTypeID=1 --and l.StoreInID is not null  " + System.Environment.NewLine +
@"   join storedoc d on l.storedocid=d.storedocid and d.docstatus in (5,6)  " + System.Environment.NewLine +
@"   group by l.ProductID, l.StoreInID, l.ProductUnitID  " + System.Environment.NewLine +
@"   having sum(ll.Quantity-ll.FutureReserved-ll.FutureConfirmed)>0  " + System.Environment.NewLine +
@"   ) l  " + System.Environment.NewLine +
@"   on r.ProductID=l.ProductID and r.ProductUnitID=l.ProductUnitID and r.PartnerID=l.StoreInID   " + System.Environment.NewLine +
@"   where isnull(r.ConfirmedRemain,0)<>isnull(l.RemainForconfirmation,0)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  if not exists (select 1 from va_StoreDoc_Diagnosis_Remain)  " + System.Environment.NewLine +
@"   goto exit_point  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  --Stiprina vaļā dokumentus, kuriem iztrūkst kāda saite un stiprina vaļā arī šo dokumentu pēctečus. Pēc tam tos visus apstiprina ciet  " + System.Environment.NewLine +
@"  if @bitPrintLog=1  " + System.Environment.NewLine +
@"   print 'ProductRemain : apstiprināšanai pieejamais daudzums'  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  select d.StoreDocID, min(d.DocStatus) as DocStatus, min(d.StoreDocTypeID) as StoreDocTypeID  " + System.Environment.NewLine +
@"  into #t  " + System.Environment.NewLine +
@"  from StoreDocLine l  " + System.Environment.NewLine +
@"  join StoreDoc d on l.ProductClassID=1 and l.StoreDocID=d.StoreDocID and d.StoreDocTypeID in (1,12,2, 20, 21) and d.DocStatus in (2,5,6)   " + System.Environment.NewLine +
@"  left join StoreDocLineLink ll on l.LineID=ll.ToID  " + System.Environment.NewLine +
@"  where ll.LinkID is null  " + System.Environment.NewLine +
@"  group by d.StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  insert into #t(StoreDocID, DocStatus, StoreDocTypeID)  " + System.Environment.NewLine +
@"  select d.StoreDocID, min(d.DocStatus) as DocStatus, min(d.StoreDocTypeID) as SttoreDocTypeID  " + System.Environment.NewLine +
@"  from StoreDocLine l  " + System.Environment.NewLine +
@"  join StoreDoc d on l.ProductClassID=1 and l.StoreDocID=d.StoreDocID and d.StoreDocTypeID in (3,4,9,7,14) and d.DocStatus in (5,6) and (l.ParentLine=0 or d.StoreDocTypeID in (7,14))  " + System.Environment.NewLine +
@"  left join StoreDocLineLink ll on l.LineID=ll.ToID  " + System.Environment.NewLine +
@"  where ll.LinkID is null  " + System.Environment.NewLine +
@"  group by d.StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  declare @int4DocCount int  " + System.Environment.NewLine +
@"  set @int4DocCount = (select count(*) from #t)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  if @int4DocCount=0   " + System.Environment.NewLine +
@"    goto EXIT_POINT  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  set @int4DocCount=0  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  while @int4DocCount<>(select count(*) from #t) begin  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    set @int4DocCount = (select count(*) from #t)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    --jārauj vaļā arī visu šo dokumentu pēcteči  " + System.Environment.NewLine +
@"    insert into #t(StoreDocID, DocStatus, StoreDocTypeID)  " + System.Environment.NewLine +
@"    select d2.StoreDocID, min(d2.DocStatus) as DocStatus, min(d2.StoreDocTypeID) as SttoreDocTypeID  " + System.Environment.NewLine +
@"    from storedocline l  " + System.Environment.NewLine +
@"    join #t on l.StoreDocID=#t.StoreDocID  " + System.Environment.NewLine +
@"    join storedoclinelink ll on l.LineID=ll.ToID  " + System.Environment.NewLine +
@"    join storedoclinelink ll2 on ll.linkid=ll2.linkfromid  " + System.Environment.NewLine +
@"    join storedocline l2 on ll2.ToID=l2.LineID  " + System.Environment.NewLine +
@"    join storedoc d2 on l2.StoreDocID=d2.StoreDocID  " + System.Environment.NewLine +
@"    where d2.StoreDocID not in (select StoreDocID from #t)  " + System.Environment.NewLine +
@"    group by d2.StoreDocID  " + System.Environment.NewLine +
@"  end     " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  alter table storedoc disable trigger all  " + System.Environment.NewLine +
@"  alter table storedocline disable trigger all  " + System.Environment.NewLine +
@"  alter table storedoclinelink disable trigger all  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  update storedoc   " + System.Environment.NewLine +
@"  set Docstatus=1  " + System.Environment.NewLine +
@"  from storedoc d  " + System.Environment.NewLine +
@"  join #t on d.StoreDocID=#t.StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  update storedocline  " + System.Environment.NewLine +
@"  set relationships=0, linkedline=0  " + System.Environment.NewLine +
@"  from storedocline l  " + System.Environment.NewLine +
@"  join #t on l.StoreDocID=#t.StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  delete from storedoclinelink where toid in (select lineid from storedocline l join #t on l.StoreDocID=#t.StoreDocID)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  alter table storedoc enable trigger all  " + System.Environment.NewLine +
@"  alter table storedocline enable trigger all  " + System.Environment.NewLine +
@"  alter table storedoclinelink enable trigger all  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  create table #z (ProductCode varchar(500), ProductName varchar(500), ProductUnitName varchar(500), ProductCode2 varchar(500), PartnerName varchar(500), Quantity money, Rest money)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  declare @int4StoreDocID int, @int4DocStatus int, @strSQL as varchar(8000)  " + System.Environment.NewLine +
@"  declare rstStoreDoc cursor local read_only fast_forward  " + System.Environment.NewLine +
@"          for   " + System.Environment.NewLine +
@"              select StoreDocID, DocStatus  " + System.Environment.NewLine +
@"              from #t  " + System.Environment.NewLine +
@"              order by case StoredocTypeID when 20 then 1 when 1 then 2 when 2 then 2 when 12 then 2 when 7 then 3 when 14 then 3 when 3 then 4 when 4 then 4 when 9 then 4 when 21 then 5 end  " + System.Environment.NewLine +
@"     " + System.Environment.NewLine +
@"  open rstStoreDoc  " + System.Environment.NewLine +
@"  if @@cursor_rows <> 0 begin  " + System.Environment.NewLine +
@"      fetch next from rstStoreDoc into @int4StoreDocID, @int4DocStatus  " + System.Environment.NewLine +
@"      while @@fetch_status = 0 begin  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    delete from #z  " + System.Environment.NewLine +
@"    insert into #z  " + System.Environment.NewLine +
@"    exec spb_StoreDoc_InadequateRest @int4StoreDocID  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    if (select count(*) from #z)=0 begin  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"        set @strSQL= 'update StoreDoc set Docstatus='+cast(@int4DocStatus as varchar)+' where StoreDocID='+cast(@int4StoreDocID as varchar)  " + System.Environment.NewLine +
@"      " + System.Environment.NewLine +
@"        exec (@strSQL)  " + System.Environment.NewLine +
@"    end  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    else  " + System.Environment.NewLine +
@"        select 'neizdevās', * from #t where storedocid=@int4StoreDocID  " + System.Environment.NewLine +
@"     " + System.Environment.NewLine +
@"          fetch next from rstStoreDoc into @int4StoreDocID, @int4DocStatus  " + System.Environment.NewLine +
@"      end  " + System.Environment.NewLine +
@"  end  " + System.Environment.NewLine +
@"  deallocate rstStoreDoc  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  --EXIT_POINT:  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  insert into ProductRemain(ProductID, ProductUnitID, PartnerID, ReservedRemain, ConfirmedRemain)  " + System.Environment.NewLine +
@"  select doc.ProductID, doc.ProductUnitID, doc.StoreID, doc.Quantity-isnull(r.ConfirmedRemain,0), doc.Quantity-isnull(r.ConfirmedRemain,0)  " + System.Environment.NewLine +
@"  from (  " + System.Environment.NewLine +
@"  SELECT     ProductID, PartnerID AS StoreID, ProductUnitID, SUM(Quantity) AS Quantity  " + System.Environment.NewLine +
@"  FROM          (  " + System.Environment.NewLine +
@"  SELECT l.ProductID AS ProductID, l.StoreInID AS PartnerID, l.ProductUnitID, l.Quantity AS Quantity  " + System.Environment.NewLine +
@"  FROM storedocline l   " + System.Environment.NewLine +
@"  JOIN StoreDoc d ON   " + System.Environment.NewLine +
@"  d .DocStatus IN (5, 6)   " + System.Environment.NewLine +
@"  and l.ProductClassID = 1   " + System.Environment.NewLine +
@"  and ((d.StoreDocTypeID IN (7, 14) and l.ParentLineID is null) or (d.StoreDocTypeID IN (1, 12, 2) and l.ParentLine=0 and l.ParentLineID is null))  " + System.Environment.NewLine +
@"  AND l.StoreInID IS NOT NULL   " + System.Environment.NewLine +
@"  AND l.StoreDocID = d .StoreDocID   " + System.Environment.NewLine +
@"  UNION ALL  " + System.Environment.NewLine +
@"  SELECT l.ProductID AS ProductID, l.StoreOutID AS PartnerID, l.ProductUnitID, - 1 * l.Quantity AS Quantity  " + System.Environment.NewLine +
@"  FROM storedocline l   " + System.Environment.NewLine +
@"  JOIN StoreDoc d ON   " + System.Environment.NewLine +
@"  l.ProductClassID = 1   " + System.Environment.NewLine +
@"  AND l.ParentLine=0  " + System.Environment.NewLine +
@"  AND d .DocStatus IN (5, 6)   " + System.Environment.NewLine +
@"  AND l.StoreOutID IS NOT NULL   " + System.Environment.NewLine +
@"  AND l.StoreDocID = d .StoreDocID   " + System.Environment.NewLine +
@"  AND d .StoreDocTypeID IN (3, 4, 9, 7, 14)  " + System.Environment.NewLine +
@"  UNION ALL  " + System.Environment.NewLine +
@"  SELECT l.ProductID AS ProductID, l.StoreOutID AS PartnerID, l.ProductUnitID, - 1 * ll.Quantity AS Quantity  " + System.Environment.NewLine +
@"  FROM storedocline l   " + System.Environment.NewLine +
@"  JOIN StoreDoc d ON   " + System.Environment.NewLine +
@"  l.ProductClassID = 1   " + System.Environment.NewLine +
@"  AND l.ParentLine=0  " + System.Environment.NewLine +
@"  AND d.DocStatus IN (1, 2)   " + System.Environment.NewLine +
@"  AND l.StoreOutID IS NOT NULL   " + System.Environment.NewLine +
@"  AND l.StoreDocID = d .StoreDocID   " + System.Environment.NewLine +
@"  AND d .StoreDocTypeID IN (3, 4, 9, 7, 14)  " + System.Environment.NewLine +
@"  JOIN  StoreDocLineLink ll on   " + System.Environment.NewLine +
@"  ll.ToID=l.LineID and ll.linktypeid in (1,11)  " + System.Environment.NewLine +
@"  JOIN StoreDocLineLink llFrom on ll.LinkFromID=llFrom.LinkID  " + System.Environment.NewLine +
@"  JOIN StoreDocLine lfrom on llFrom.ToID=lFrom.LineID  " + System.Environment.NewLine +
@"  JOIN StoreDoc dfrom on lfrom.StoreDocID=dfrom.StoreDocID   " + System.Environment.NewLine +
@"  AND dfrom.DocStatus IN (5,6)  " + System.Environment.NewLine +
@"  ) a  " + System.Environment.NewLine +
@"  GROUP BY ProductID, PartnerID, ProductUnitID  " + System.Environment.NewLine +
@"  having SUM(Quantity)<>0  " + System.Environment.NewLine +
@"  ) doc  " + System.Environment.NewLine +
@"  left join productremain r on doc.ProductID=r.ProductID and doc.StoreID=r.PartnerID and doc.ProductUnitID=r.ProductUnitID   " + System.Environment.NewLine +
@"  where doc.Quantity<>isnull(r.Confirmedremain,0)  " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"    " + System.Environment.NewLine +
@"  EXIT_POINT:  " + System.Environment.NewLine +
@"   return  " + System.Environment.NewLine +
@"  ";

            // ALTER PROCEDURE must be alone in its batch, so it is sent on its own before the
            // procedure is run.
            SqlCommand sqlCom = GetSqlCommand(sql, sb);
            sqlCom.ExecuteNonQuery();

            // Passing 0 turns NOCOUNT on inside the procedure, so its own row counts are not
            // reported, and this count is not added to result.
            string sql2 = @" exec spa_StoreDoc_Repair 0 ";
            sqlCom = GetSqlCommand(sql2, sb);
            sqlCom.ExecuteNonQuery();

            // For each link, this recomputes futurereserved and futureconfirmed from the links
            // whose linkfromid points at it. Lines of documents with status 1 or 2 count as
            // reserved, and status 5 or 6 as confirmed. Only links whose stored values differ are
            // updated. For example, successors of 3 (status 2) and 7 (status 5) give a type-1 link
            // 3 and 7, and a type-2 or type-3 link 0 and 10.
            string sql3 =
@"   update storedoclinelink  " + System.Environment.NewLine +
@"    set futurereserved=qqq.qreserved, futureconfirmed=qqq.qconfirmed  " + System.Environment.NewLine +
@"    from storedoclinelink ll  " + System.Environment.NewLine +
@"    join  " + System.Environment.NewLine +
@"    (  " + System.Environment.NewLine +
@"    select ll.linkid, case when ll.linktypeid=1 then isnull(nx.qreserved,0) else 0 end as qreserved, case when ll.linktypeid=1 then isnull(nx.qconfirmed,0) when ll.linktypeid in (2,3) then isnull(nx.qconfirmed,0)+isnull(nx.qreserved,0) else 0 end as qconfirmed  " + System.Environment.NewLine +
@"    from storedoclinelink ll  " + System.Environment.NewLine +
@"    left join  " + System.Environment.NewLine +
@"    (  " + System.Environment.NewLine +
@"    select linkfromid, sum(case when d.docstatus in (1,2) then ll.quantity else 0 end) as Qreserved, sum(case when d.docstatus in (5,6) then ll.quantity else 0 end) as Qconfirmed  " + System.Environment.NewLine +
@"    from storedoclinelink ll  " + System.Environment.NewLine +
@"    join storedocline l on ll.toid=l.lineid  " + System.Environment.NewLine +
@"    join storedoc d on l.storedocid=d.storedocid  " + System.Environment.NewLine +
@"    group by linkfromid  " + System.Environment.NewLine +
@"    ) nx  " + System.Environment.NewLine +
@"    on nx.linkfromid=ll.linkid  " + System.Environment.NewLine +
@"    where ll.futureconfirmed<>isnull(nx.Qconfirmed,0) or ll.futurereserved<>isnull(nx.Qreserved,0)  " + System.Environment.NewLine +
@"    ) qqq on qqq.linkid=ll.linkid  " + System.Environment.NewLine +
@"  ";

            sqlCom = GetSqlCommand(sql3, sb);
            // The update count is added to result. It counts only the links whose values actually
            // changed.
            result += sqlCom.ExecuteNonQuery();

            // Sums ll.Quantity minus FutureReserved minus FutureConfirmed over type-1 links per
            // product, store and unit, keeping positive totals, and inserts the difference from
            // the existing ReservedRemain. For example, 10 - 3 - 2 = 5 against a stored 1 inserts
            // 4. A stored 2 with no positive total inserts -2. The inner join on the
            // tjdDatabasePublicData row with DataID 126 means sums are computed only when that row
            // exists. Its Value, cast to bit, decides whether status-2 documents count.
            string sql4 =
@"   insert into productremain(ProductID, ProductUnitID, PartnerID, ReservedRemain)  " + System.Environment.NewLine +
@"    select isnull(r.ProductID,l.ProductID), isnull(r.ProductUnitID,l.ProductUnitID), isnull(r.PartnerID,l.StoreInID),isnull(l.RemainForReservation,0)-isnull(r.ReservedRemain,0)  " + System.Environment.NewLine +
@"    from productremain r  " + System.Environment.NewLine +
@"    full join  " + System.Environment.NewLine +
@"    (  " + System.Environment.NewLine +
@"    select l.ProductID, l.StoreInID, l.ProductUnitID, sum(ll.Quantity-ll.FutureReserved-ll.FutureConfirmed) as RemainForReservation  " + System.Environment.NewLine +
@"    from storedocline l  " + System.Environment.NewLine +
@"    join tjdDatabasePublicData on tjdDatabasePublicData.DataID=126  " + System.Environment.NewLine +
@"    join storedoclinelink ll on l.lineid=ll.toid and ll.LinkTypeID=1 --and l.StoreInID is not null  " + System.Environment.NewLine +
@"    join storedoc d on l.storedocid=d.storedocid and (d.docstatus in (5,6) or (cast(tjdDatabasePublicData.Value as bit)=1 and d.docstatus=2))  " + System.Environment.NewLine +
@"    group by l.ProductID, l.StoreInID, l.ProductUnitID  " + System.Environment.NewLine +
@"    having sum(ll.Quantity-ll.FutureReserved-ll.FutureConfirmed)>0  " + System.Environment.NewLine +
@"    ) l  " + System.Environment.NewLine +
@"    on r.ProductID=l.ProductID and r.ProductUnitID=l.ProductUnitID and r.PartnerID=l.StoreInID   " + System.Environment.NewLine +
@"    where isnull(r.ReservedRemain,0)<>isnull(l.RemainForReservation,0)  " + System.Environment.NewLine +
@"  ";

            sqlCom = GetSqlCommand(sql4, sb);
            // The insert count is added to result, which is returned below.
            result += sqlCom.ExecuteNonQuery();


            // result holds only the counts from the two plain batches above. For example, 5
            // updated links and 3 inserted rows return 8.
            return result;
        }
    }
}
