// Stand-in for Microsoft SQL Server, which can't be had on this machine. A small TDS 7.4 server
// on 127.0.0.1 that answers only the statements DropDB_PL sends (see Engine.cs), from the
// database files in its data folder. It is not SQL Server and runs no T-SQL.
//
// Start: mono SqlServerStub.exe DATA_FOLDER [PORT (1433)] [SERVER_VERSION (15.0.2000)]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStub
{
    public class Server
    {
        internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        readonly TcpListener listener;
        readonly Version version;
        public readonly Engine Engine;

        public Server(string dataFolder, int port, string version)
        {
            Engine = new Engine(dataFolder);
            this.version = new Version(version);
            // Listens only on the loopback address, so only clients on the same machine can reach
            // it.
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        static void Main(string[] args)
        {
            Server server = new Server(args[0], args.Length > 1 ? int.Parse(args[1]) : 1433, args.Length > 2 ? args[2] : "15.0.2000");
            server.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1,{0}, version {1}, data folder {2}", server.Port, server.version, args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// One connection: PRELOGIN, LOGIN7, then SQL batches and RPCs until the client closes it
        /// or KILL does, which ends its session.
        /// </summary>
        void Serve(TcpClient client)
        {
            Session session = null;
            try
            {
                Stream stream = client.GetStream();
                byte type;
                byte[] message;
                while (ReadMessage(stream, out type, out message))
                {
                    TdsWriter w = new TdsWriter();
                    if (type == 0x12)
                        Prelogin(w);
                    else if (type == 0x10)
                        Login(w, session = Engine.Login(client, Text(message, U16(message, 68), U16(message, 70))));
                    else if (type == 0x01)
                        Answer(w, session, Text(message, BitConverter.ToInt32(message, 0), message.Length / 2), null, 0xFD);
                    else if (type == 0x03)
                        Rpc(w, session, message);
                    else
                        continue;
                    w.Send(stream, session == null ? 0 : session.Spid);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                if (session != null)
                    Engine.End(session);
                client.Close();
            }
        }

        static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            message = null;
            do
            {
                if (!ReadFull(stream, header))
                    return false;
                type = header[0];
                byte[] packet = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(stream, packet))
                    return false;
                body.Write(packet, 0, packet.Length);
            } while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return true;
        }

        static bool ReadFull(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0)
                    return false;
            }
            return true;
        }

        static int U16(byte[] b, int at) { return BitConverter.ToUInt16(b, at); }

        /// <summary>UCS-2 text at byte offset "at", "chars" characters long at most (to the end of b).</summary>
        static string Text(byte[] b, int at, int chars) { return Encoding.Unicode.GetString(b, at, Math.Min(chars * 2, b.Length - at)); }

        void Prelogin(TdsWriter w)
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte): 2 = not supported, so no TLS.
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF,
                (byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build, 0, 0, 2 });
        }

        void Login(TdsWriter w, Session session)
        {
            w.Token(0xE3, t => { t.Write((byte)1); t.BVarChar(session.Database); t.BVarChar("master"); });
            w.Token(0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
            w.Token(0xAD, t =>
            {
                t.Write((byte)1);
                t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                t.BVarChar("SQL Server stand-in");
                t.Write(new byte[] { (byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build });
            });
            w.Done(0xFD, 0, 0);
        }

        /// <summary>Runs one statement and ends it with a DONE of the given kind, after its rows or its error.</summary>
        void Answer(TdsWriter w, Session session, string sql, Dictionary<string, string> args, byte done)
        {
            try
            {
                long count = Engine.Execute(session, sql, args, w);
                w.Done(done, count < 0 ? 0 : 0x10, Math.Max(count, 0));
            }
            catch (StubError e)
            {
                w.Error(e);
                w.Done(done, 0x02, 0);
            }
        }

        /// <summary>
        /// sp_executesql (proc id 10): its statement runs with the parameters that follow it. A
        /// procedure named [db].dbo.P: its output parameters get, in order, the values of P's line.
        /// </summary>
        void Rpc(TdsWriter w, Session session, byte[] m)
        {
            try
            {
                int at = BitConverter.ToInt32(m, 0);
                int nameLength = U16(m, at);
                string name = nameLength == 0xFFFF ? "#" + U16(m, at + 2) : Text(m, at + 2, nameLength);
                at += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
                List<Parameter> list = new List<Parameter>();
                Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while (at < m.Length)
                {
                    Parameter p = new Parameter(m, ref at) { Ordinal = list.Count };
                    list.Add(p);
                    args[p.Name] = p.Value;
                }
                if (name == "#10")
                {
                    Answer(w, session, list[0].Value, args, 0xFF);
                }
                else
                {
                    // The procedure is not run: only its output parameters get values, taken in
                    // order from its line, and it always returns status 0 with no rows.
                    string[] values = Engine.Procedure(name);
                    int next = 1;
                    foreach (Parameter p in list)
                    {
                        if (p.Output)
                            p.Return(w, next < values.Length ? values[next++] : null);
                    }
                }
                w.Write((byte)0x79);
                w.Write(0);
                w.Done(0xFE, 0, 0);
            }
            catch (StubError e)
            {
                w.Error(e);
                w.Done(0xFE, 0x02, 0);
            }
        }

        /// <summary>An RPC parameter: its name, whether it is an output, its type and its value as text.</summary>
        class Parameter
        {
            public string Name, Value;
            public int Ordinal;
            public bool Output;
            readonly byte type;
            readonly int maxLength;

            public Parameter(byte[] m, ref int at)
            {
                Name = Text(m, at + 1, m[at]);
                at += 1 + m[at] * 2;
                Output = (m[at++] & 0x01) != 0;
                type = m[at++];
                if (type == 0x68)
                {
                    maxLength = m[at++];
                    Value = m[at] == 0 ? null : m[at + 1].ToString();
                    at += 1 + m[at];
                    return;
                }
                if (type != 0xE7)
                    throw new StubError(50000, "The SQL Server stand-in takes only bit and nvarchar parameters.");
                maxLength = U16(m, at);
                at += 2 + Collation.Length;
                if (maxLength != 0xFFFF)
                {
                    int length = U16(m, at);
                    Value = length == 0xFFFF ? null : Encoding.Unicode.GetString(m, at + 2, length);
                    at += 2 + (length == 0xFFFF ? 0 : length);
                    return;
                }
                bool isNull = BitConverter.ToUInt64(m, at) == ulong.MaxValue;
                at += 8;
                if (isNull)
                    return;
                MemoryStream chunks = new MemoryStream();
                int chunk;
                while ((chunk = BitConverter.ToInt32(m, at)) != 0)
                {
                    chunks.Write(m, at + 4, chunk);
                    at += 4 + chunk;
                }
                at += 4;
                Value = Encoding.Unicode.GetString(chunks.ToArray());
            }

            /// <summary>A RETURNVALUE token that gives this output parameter the value, in its own type.</summary>
            public void Return(TdsWriter w, string value)
            {
                w.Write((byte)0xAC);
                w.Write((ushort)Ordinal);
                w.BVarChar(Name);
                w.Write((byte)0x01);
                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write(type);
                if (type == 0x68)
                {
                    w.Write((byte)maxLength);
                    // A bit output is 1 only for the text 1 after trimming; any other value gives
                    // 0.
                    w.Write(value == null ? new byte[] { 0 } : new byte[] { 1, (byte)(value.Trim() == "1" ? 1 : 0) });
                    return;
                }
                w.Write((ushort)maxLength);
                w.Write(Collation);
                byte[] text = value == null ? null : Encoding.Unicode.GetBytes(value);
                if (maxLength != 0xFFFF)
                {
                    w.Write((ushort)(text == null ? 0xFFFF : text.Length));
                    if (text != null)
                        w.Write(text);
                    return;
                }
                // PLP: the whole length, the text as one chunk, and a chunk of length 0 to end it.
                w.Write(text == null ? ulong.MaxValue : (ulong)text.Length);
                if (text == null)
                    return;
                if (text.Length > 0)
                {
                    w.Write(text.Length);
                    w.Write(text);
                }
                w.Write(0);
            }
        }
    }

    /// <summary>Writes TDS tokens into a message, then sends it as tabular-result packets.</summary>
    public class TdsWriter : BinaryWriter
    {
        /// <summary>
        /// Replies are always cut at 4096 bytes, and Login sends no packet-size change, so the
        /// packet size the client asks for is ignored, unlike SQL Server.
        /// </summary>
        const int PacketSize = 4096;

        public TdsWriter() : base(new MemoryStream()) { }

        public void BVarChar(string s)
        {
            Write((byte)s.Length);
            Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>A token whose body starts with its length in two bytes.</summary>
        public void Token(byte token, Action<TdsWriter> body)
        {
            TdsWriter t = new TdsWriter();
            body(t);
            byte[] bytes = ((MemoryStream)t.BaseStream).ToArray();
            Write(token);
            Write((ushort)bytes.Length);
            Write(bytes);
        }

        public void Done(byte token, int status, long count)
        {
            Write(token);
            Write((ushort)status);
            Write((ushort)0);
            Write(count);
        }

        public void Error(StubError e)
        {
            Token(0xAA, t =>
            {
                t.Write(e.Number);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)e.Message.Length);
                t.Write(Encoding.Unicode.GetBytes(e.Message));
                t.BVarChar("SqlServerStub");
                t.BVarChar("");
                t.Write(1);
            });
        }

        /// <summary>COLMETADATA of one nullable column: INTN(4), or nvarchar(4000).</summary>
        public void Column(string name, bool isInt)
        {
            Write((byte)0x81);
            Write((ushort)1);
            Write(0);
            Write((ushort)0x0001);
            if (isInt)
            {
                Write(new byte[] { 0x26, 4 });
            }
            else
            {
                Write((byte)0xE7);
                Write((ushort)8000);
                Write(Server.Collation);
            }
            BVarChar(name);
        }

        public void Row(object value)
        {
            Write((byte)0xD1);
            if (value is int)
            {
                Write((byte)4);
                Write((int)value);
                return;
            }
            byte[] text = Encoding.Unicode.GetBytes((string)value);
            Write((ushort)text.Length);
            Write(text);
        }

        public void Send(Stream stream, int spid)
        {
            byte[] message = ((MemoryStream)BaseStream).ToArray();
            int packetId = 1;
            for (int at = 0; at < message.Length || at == 0; at += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, message.Length - at);
                bool last = at + length >= message.Length;
                byte[] packet = new byte[8 + length];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = (byte)packetId++;
                Array.Copy(message, at, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last)
                    break;
            }
        }
    }
}
