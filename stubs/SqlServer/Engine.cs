// Stand-in for Microsoft SQL Server: the state and the statements of the stand-in (see Server.cs).
// Each file NAME.mdf in the data folder is the database NAME; its lines name the objects it
// holds, and a line P|v1|v2|... is a procedure whose output parameters get v1, v2, ... Tables
// hold no rows. Only the statements that DropDB_PL sends are answered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    /// <summary>An error answered as SQL Server answers it: its number, class 16 and its text.</summary>
    public class StubError : Exception
    {
        public readonly int Number;

        public StubError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    public class Session
    {
        public int Spid;
        public string Database;
        public TcpClient Client;
    }

    public class Engine
    {
        /// <summary>A name as it stands in a statement: [a]]b] or a word.</summary>
        const string Name = @"(\[(?:[^\]]|\]\])*\]|\w+)";

        readonly string folder;
        readonly Dictionary<int, Session> sessions = new Dictionary<int, Session>();
        int nextSpid = 51;

        public Engine(string dataFolder)
        {
            folder = Path.GetFullPath(dataFolder);
            if (FindDatabase("master") == null)
                File.WriteAllText(Path.Combine(folder, "master.mdf"), "");
        }

        static string Unquote(string name)
        {
            return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
        }

        public Session Login(TcpClient client, string database)
        {
            lock (sessions)
            {
                Session session = new Session { Spid = nextSpid++, Database = database == "" ? "master" : database, Client = client };
                sessions[session.Spid] = session;
                return session;
            }
        }

        public void End(Session session)
        {
            lock (sessions)
            {
                Session known;
                if (sessions.TryGetValue(session.Spid, out known) && known == session)
                    sessions.Remove(session.Spid);
            }
        }

        string FindDatabase(string name)
        {
            return Directory.GetFiles(folder, "*.mdf").FirstOrDefault(f => Same(Path.GetFileNameWithoutExtension(f), name));
        }

        string Database(string name)
        {
            string file = FindDatabase(name);
            if (file == null)
                throw new StubError(911, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", name));
            return file;
        }

        static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Whether the line of a database file is the object of that name.</summary>
        static bool Names(string line, string name)
        {
            return Same(line.Split('|')[0], name);
        }

        /// <summary>The line of the object of that name in the database file, split at '|', or null.</summary>
        static string[] FindObject(string file, string name)
        {
            return File.ReadAllLines(file).FirstOrDefault(line => Names(line, name))?.Split('|');
        }

        /// <summary>The line of procedure [db].dbo.P, called as an RPC.</summary>
        public string[] Procedure(string rpcName)
        {
            Match m = Regex.Match(rpcName, "^" + Name + @"\.dbo\." + Name + "$");
            lock (sessions)
            {
                string file = m.Success ? FindDatabase(Unquote(m.Groups[1].Value)) : null;
                string[] procedure = file == null ? null : FindObject(file, Unquote(m.Groups[2].Value));
                if (procedure == null)
                    throw new StubError(2812, string.Format("Could not find stored procedure '{0}'.", rpcName));
                return procedure;
            }
        }

        /// <summary>
        /// Throws the error, with the name in its text, unless the session's database holds an
        /// object named as the statement's first name.
        /// </summary>
        void Require(Session session, Match statement, int number, string message)
        {
            string name = Unquote(statement.Groups[1].Value);
            if (FindObject(Database(session.Database), name) == null)
                throw new StubError(number, string.Format(message, name));
        }

        /// <summary>
        /// Leading white space and -- comments are skipped, and the words of the pattern may be
        /// parted by any white space.
        /// </summary>
        static Match Statement(string sql, string pattern)
        {
            return Regex.Match(sql, @"^(?:\s|--[^\n]*)*" + pattern.Replace(" ", @"\s+"), RegexOptions.IgnoreCase);
        }

        /// <summary>Runs one statement of the session, writes its rows and returns its row count, or -1 for none.</summary>
        public long Execute(Session session, string sql, Dictionary<string, string> args, TdsWriter w)
        {
            const string end = @"\s*;?\s*$";
            Match m;
            lock (sessions)
            {
                // Lists only the .mdf files of the data folder, sorted by name without regard to
                // case; SQL Server also lists its other system databases, and without ORDER BY it
                // promises no order.
                if ((m = Statement(sql, @"select name as (\w+) from dbo\.sysdatabases" + end)).Success)
                {
                    string[] files = Directory.GetFiles(folder, "*.mdf").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
                    w.Column(m.Groups[1].Value, false);
                    foreach (string file in files)
                        w.Row(Path.GetFileNameWithoutExtension(file));
                    return files.Length;
                }
                if ((m = Statement(sql, @"select count\(\*\) as (\w+) from " + Name + @"\.dbo\.sysobjects where name='([^']*)'" + end)).Success)
                {
                    string file = Database(Unquote(m.Groups[2].Value));
                    w.Column(m.Groups[1].Value, true);
                    w.Row(File.ReadAllLines(file).Count(line => Names(line, m.Groups[3].Value)));
                    return 1;
                }
                if (Statement(sql, @"select top 1 physical_name from sys\.database_files" + end).Success)
                {
                    w.Column("physical_name", false);
                    w.Row(Database(session.Database));
                    return 1;
                }
                if ((m = Statement(sql, @"select spid from master\.dbo\.sysprocesses where dbid = db_id\((@\w+)\)" + end)).Success)
                {
                    string db = args[m.Groups[1].Value];
                    List<Session> found = sessions.Values.Where(s => db != null && Same(s.Database, db)).ToList();
                    w.Column("spid", true);
                    foreach (Session s in found)
                        w.Row(s.Spid);
                    return found.Count;
                }
                if ((m = Statement(sql, @"kill (\d+)" + end)).Success)
                {
                    int spid = int.Parse(m.Groups[1].Value);
                    Session victim;
                    if (spid == session.Spid)
                        throw new StubError(6104, "Cannot use KILL to kill your own process.");
                    if (!sessions.TryGetValue(spid, out victim))
                        throw new StubError(6106, string.Format("Process ID {0} is not an active process ID.", spid));
                    sessions.Remove(spid);
                    victim.Client.Close();
                    return -1;
                }
                if ((m = Statement(sql, "backup database " + Name + @" to disk\s*=\s*(@\w+) with skip" + end)).Success)
                {
                    string file = Database(Unquote(m.Groups[1].Value));
                    string path = args[m.Groups[2].Value];
                    // The backup is a plain copy of the database file, overwriting any file
                    // already there; SQL Server writes a backup set and, without INIT, appends it
                    // to the file. Backslashes become slashes so that Windows paths work on this
                    // machine.
                    string target = path.Replace('\\', '/');
                    if (!Directory.Exists(Path.GetDirectoryName(target)))
                        throw new StubError(3201, string.Format("Cannot open backup device '{0}'. Operating system error 3(The system cannot find the path specified.).", path));
                    File.Copy(file, target, true);
                    return -1;
                }
                if ((m = Statement(sql, "drop database " + Name + end)).Success)
                {
                    string name = Unquote(m.Groups[1].Value);
                    string file = FindDatabase(name);
                    if (file == null)
                        throw new StubError(3701, string.Format("Cannot drop the database '{0}', because it does not exist or you do not have permission.", name));
                    if (sessions.Values.Any(s => Same(s.Database, name)))
                        throw new StubError(3702, string.Format("Cannot drop database \"{0}\" because it is currently in use.", name));
                    File.Delete(file);
                    return -1;
                }
                // Only the name is read: the body is ignored, ALTER leaves the file as it was, and
                // CREATE adds a bare line, so the new procedure gives its output parameters no
                // values.
                if ((m = Statement(sql, "(create|alter|drop) procedure " + Name)).Success)
                {
                    string file = Database(session.Database);
                    string name = Unquote(m.Groups[2].Value);
                    List<string> lines = File.ReadAllLines(file).ToList();
                    int at = lines.FindIndex(line => Names(line, name));
                    string verb = m.Groups[1].Value.ToLowerInvariant();
                    if (verb == "create" && at >= 0)
                        throw new StubError(2714, string.Format("There is already an object named '{0}' in the database.", name));
                    if (verb == "alter" && at < 0)
                        throw new StubError(208, string.Format("Invalid object name '{0}'.", name));
                    if (verb == "drop" && at < 0)
                        throw new StubError(3701, string.Format("Cannot drop the procedure '{0}', because it does not exist or you do not have permission.", name));
                    if (verb == "create")
                        lines.Add(name);
                    if (verb == "drop")
                        lines.RemoveAt(at);
                    File.WriteAllLines(file, lines);
                    return -1;
                }
                // EXEC only checks that the procedure exists and runs nothing, unlike SQL Server.
                if ((m = Statement(sql, "exec " + Name)).Success)
                {
                    Require(session, m, 2812, "Could not find stored procedure '{0}'.");
                    return -1;
                }
                // Triggers are not switched; the statement only checks that the table exists.
                if ((m = Statement(sql, "alter table " + Name + " (?:enable|disable) trigger all" + end)).Success)
                {
                    Require(session, m, 4902, "Cannot find the object \"{0}\" because it does not exist or you do not have permissions.");
                    return -1;
                }
                // Tables hold no rows, so the statement changes nothing and reports 0 rows, where
                // SQL Server would add or change rows.
                if ((m = Statement(sql, "(?:insert into|update) " + Name)).Success)
                {
                    Require(session, m, 208, "Invalid object name '{0}'.");
                    return 0;
                }
                // Any other statement fails with error 50000, though SQL Server would run it.
                throw new StubError(50000, "The SQL Server stand-in does not support this statement: " + sql.Trim().Split('\n')[0]);
            }
        }
    }
}
