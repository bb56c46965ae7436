// Stands in for Microsoft SQL Server, which these machines lack: a small TDS server on 127.0.0.1
// that speaks enough of the protocol for System.Data.SqlClient and hands each statement to an
// in-memory SQLite database. No sign-in (any user and password pass), no TLS.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStub
{
    public class Program
    {
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        // Latin1, code page 1252
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        // Usage: SqlServerStub PORT SCRIPT...
        public static void Main(string[] args)
        {
            Console.WriteLine(Start(int.Parse(args[0]), args[1..]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Runs each script on a new in-memory database, batch by batch split at GO lines, then
        /// serves it on 127.0.0.1:port (0 picks a free port) until the process ends. Returns the port.
        /// </summary>
        public static int Start(int port, params string[] scripts)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            SqliteConnection db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            foreach (string script in scripts)
            {
                // The stub does this split itself, while SQL Server does not accept GO, which
                // client tools remove before sending.
                foreach (string batch in Regex.Split(File.ReadAllText(script), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0) continue;
                    SqliteCommand cmd = db.CreateCommand();
                    // SQLite cannot parse varchar(max)
                    cmd.CommandText = Regex.Replace(batch, @"varchar\(max\)", "varchar", RegexOptions.IgnoreCase);
                    cmd.ExecuteNonQuery();
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client, db)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private static void Serve(TcpClient client, SqliteConnection db)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[8];
                try
                {
                    while (true)
                    {
                        // A message spans packets until the one whose status has bit 0x01 (end of message).
                        MemoryStream msg = new MemoryStream();
                        do
                        {
                            stream.ReadExactly(header);
                            byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                            stream.ReadExactly(body);
                            msg.Write(body);
                        } while ((header[1] & 0x01) == 0);
                        msg.Position = 0;
                        Send(stream, Reply(header[0], new BinaryReader(msg), db));
                    }
                }
                catch (IOException) { } // the client went away
            }
        }

        private static byte[] Reply(byte type, BinaryReader r, SqliteConnection db)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            if (type == 0x12)
            {
                // PRELOGIN: VERSION, ENCRYPTION not supported, INSTOPT, THREADID, MARS, then their data
                w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                    16, 0, 0, 0, 0, 0, 2, 0, 0 });
            }
            else if (type == 0x10)
            {
                // LOGIN7: database, collation, LOGINACK
                Token(w, 0xE3, b => { b.Write((byte)1); BVarChar(b, "master"); BVarChar(b, ""); });
                Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
                Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(b, "SqlServerStub"); b.Write(new byte[] { 16, 0, 0, 0 }); });
                Done(w, 0xFD, 0, 0);
            }
            else if (type == 0x01 || type == 0x03)
            {
                r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS
                SqliteCommand cmd = db.CreateCommand();
                if (type == 0x01)
                {
                    // The statement text goes to SQLite as it is, so it must be SQL that SQLite
                    // accepts; T-SQL that only SQL Server understands fails here.
                    cmd.CommandText = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
                }
                else
                {
                    // sp_executesql: 0xFFFF, proc id and options, then the statement, its declarations and the values
                    r.ReadBytes(6);
                    for (int i = 0; r.BaseStream.Position < r.BaseStream.Length; i++)
                    {
                        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                        byte status = r.ReadByte();
                        object value = ReadValue(r);
                        if (i == 0) cmd.CommandText = (string)value;
                        // Status bit 0x02 (default value) marks a parameter as not supplied
                        else if (i > 1 && (status & 0x02) == 0) cmd.Parameters.AddWithValue(name, value);
                    }
                }
                Execute(w, cmd, type == 0x03);
            }
            return ms.ToArray();
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x6F)
            {
                // DATETIMN: days since 1900-01-01 and three-hundredths of a second since midnight
                r.ReadByte();
                if (r.ReadByte() == 0) return DBNull.Value;
                return BaseDate.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * TimeSpan.TicksPerSecond / 300);
            }
            // NVARCHAR (0xE7) or BIGVARCHR (0xA7); PLP where the max length is 0xFFFF
            bool plp = r.ReadUInt16() == 0xFFFF;
            r.ReadBytes(5); // collation
            MemoryStream data = new MemoryStream();
            if (plp)
            {
                if (r.ReadUInt64() == ulong.MaxValue) return DBNull.Value;
                for (int n = r.ReadInt32(); n > 0; n = r.ReadInt32()) data.Write(r.ReadBytes(n));
            }
            else
            {
                int n = r.ReadUInt16();
                if (n == 0xFFFF) return DBNull.Value;
                data.Write(r.ReadBytes(n));
            }
            return (type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(data.ToArray());
        }

        private static void Execute(BinaryWriter w, SqliteCommand cmd, bool rpc)
        {
            long count = 0;
            try
            {
                // All clients share one in-memory database and one connection, and this lock runs
                // their statements one at a time, whereas SQL Server gives each connection its own
                // session.
                lock (cmd.Connection)
                {
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                    {
                        count = rd.RecordsAffected;
                        if (rd.FieldCount > 0)
                        {
                            // COLMETADATA: datetime columns as DATETIMN, every other as NVARCHAR(4000)
                            bool[] dates = new bool[rd.FieldCount];
                            w.Write((byte)0x81);
                            w.Write((ushort)rd.FieldCount);
                            for (int i = 0; i < dates.Length; i++)
                            {
                                dates[i] = string.Equals(rd.GetDataTypeName(i), "datetime", StringComparison.OrdinalIgnoreCase);
                                w.Write(0);
                                w.Write((ushort)1); // nullable
                                if (dates[i]) w.Write(new byte[] { 0x6F, 8 });
                                else { w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
                                BVarChar(w, rd.GetName(i));
                            }
                            for (count = 0; rd.Read(); count++)
                            {
                                w.Write((byte)0xD1);
                                for (int i = 0; i < dates.Length; i++)
                                {
                                    if (dates[i] && rd.IsDBNull(i)) w.Write((byte)0);
                                    else if (dates[i])
                                    {
                                        DateTime dt = rd.GetDateTime(i);
                                        w.Write((byte)8);
                                        w.Write((dt.Date - BaseDate).Days);
                                        w.Write((uint)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                                    }
                                    else if (rd.IsDBNull(i)) w.Write((ushort)0xFFFF);
                                    else
                                    {
                                        // Any value that is not a date is sent as its ToString
                                        // text, so a client gets a string for an integer column,
                                        // where SQL Server would send the column's own type.
                                        byte[] text = Encoding.Unicode.GetBytes(rd.GetValue(i).ToString());
                                        w.Write((ushort)text.Length);
                                        w.Write(text);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // ERROR, so that the caller gets a SqlException
                w.BaseStream.SetLength(0);
                Token(w, 0xAA, b =>
                {
                    // The error number is the same fixed value whatever went wrong, whereas SQL
                    // Server gives each kind of error its own number, so a check of
                    // SqlException.Number sees only this one.
                    b.Write(50000);
                    b.Write((byte)1); // state
                    b.Write((byte)16); // class
                    b.Write((ushort)ex.Message.Length);
                    b.Write(Encoding.Unicode.GetBytes(ex.Message));
                    BVarChar(b, "SqlServerStub");
                    BVarChar(b, "");
                    b.Write(0);
                });
                Done(w, 0xFD, 0x02, 0);
                return;
            }
            Done(w, rpc ? (byte)0xFF : (byte)0xFD, 0x10, count);
            if (rpc)
            {
                w.Write((byte)0x79); // RETURNSTATUS
                w.Write(0);
                Done(w, 0xFE, 0, 0);
            }
        }

        private static void Done(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            body(new BinaryWriter(ms));
            w.Write(token);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
        }

        private static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        // Replies go back as type 0x04, in packets of at most 4096 bytes.
        private static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int n = Math.Min(4088, payload.Length - offset);
                byte status = (byte)(offset + n == payload.Length ? 1 : 0);
                stream.Write(new byte[] { 4, status, (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
                stream.Write(payload, offset, n);
                offset += n;
            } while (offset < payload.Length);
        }
    }
}
