// Stand-in for SQL Server (none can be had here): a TDS endpoint on 127.0.0.1, on a free port, that
// answers what SqlClient needs for DatabaseService: pre-login without encryption, login (checking
// the user, the password and the database it was given) and SQL batches. It runs no SQL itself:
// each batch goes to SQLite (Mono's Mono.Data.Sqlite, one file per database) and its rows, column
// names and row counts, or its error, go back as TDS tokens.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class SqlServerStandIn : IDisposable
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, TabularResult = 0x04;
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly string user, password, database, folder;

        public SqlServerStandIn(string user, string password, string database)
        {
            this.user = user;
            this.password = password;
            this.database = database;
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The server as a connection string names it: "127.0.0.1,port".
        /// </summary>
        public string Server => "127.0.0.1," + ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
                clients.ForEach(c => c.Close());
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            DbConnection sqlite = null;
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    while (ReadMessage(stream, out var type, out var body))
                    {
                        // Only pre-login, login and SQL batch messages are answered here, and
                        // every other message type is dropped without a reply. SQL Server also
                        // answers RPC requests, which SqlClient sends for a command with
                        // parameters.
                        if (type == PreLogin)
                            Send(stream, PreLoginAnswer());
                        else if (type == Login7)
                            Send(stream, Login(body, ref sqlite));
                        else if (type == SqlBatch && sqlite != null)
                            Send(stream, Batch(body, sqlite));
                    }
                }
            }
            catch (Exception)
            {
                // The client went away, or sent what this stand-in does not take: the connection ends.
            }
            finally
            {
                sqlite?.Dispose();
            }
        }

        private static bool ReadMessage(Stream stream, out byte type, out byte[] body)
        {
            var message = new MemoryStream();
            type = 0;
            body = null;
            while (true)
            {
                var header = ReadExactly(stream, 8);
                if (header == null)
                    return false;
                type = header[0];
                var content = ReadExactly(stream, ((header[2] << 8) | header[3]) - 8);
                if (content == null)
                    return false;
                message.Write(content, 0, content.Length);
                if ((header[1] & 0x01) != 0)
                {
                    body = message.ToArray();
                    return true;
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private static void Send(Stream stream, byte[] message)
        {
            var offset = 0;
            byte packet = 1;
            do
            {
                var length = Math.Min(PacketSize - 8, message.Length - offset);
                var last = offset + length == message.Length;
                var header = new byte[] { TabularResult, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packet++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(message, offset, length);
                offset += length;
            } while (offset < message.Length);
            stream.Flush();
        }

        /// <summary>
        /// Version, encryption not supported, instance, thread id and MARS off.
        /// </summary>
        private static byte[] PreLoginAnswer()
        {
            var options = new List<(byte token, byte[] data)>
            {
                (0x00, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }),
                (0x01, new byte[] { 0x02 }),
                (0x02, new byte[] { 0x00 }),
                (0x03, new byte[0]),
                (0x04, new byte[] { 0x00 })
            };
            var answer = new MemoryStream();
            var offset = options.Count * 5 + 1;
            foreach (var (token, data) in options)
            {
                answer.Write(new[] { token, (byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length }, 0, 5);
                offset += data.Length;
            }
            answer.WriteByte(0xFF);
            foreach (var option in options)
                answer.Write(option.data, 0, option.data.Length);
            return answer.ToArray();
        }

        private static string LoginField(byte[] body, int position, bool obfuscated = false)
        {
            var offset = BitConverter.ToUInt16(body, position);
            var bytes = body.Skip(offset).Take(BitConverter.ToUInt16(body, position + 2) * 2).ToArray();
            if (obfuscated)
                for (var i = 0; i < bytes.Length; i++)
                {
                    var b = bytes[i] ^ 0xA5;
                    bytes[i] = (byte)(((b << 4) & 0xF0) | (b >> 4));
                }
            return Encoding.Unicode.GetString(bytes);
        }

        private byte[] Login(byte[] body, ref DbConnection sqlite)
        {
            var loginUser = LoginField(body, 40);
            if (loginUser != user || LoginField(body, 44, true) != password)
                return Failure(18456, 14, "Login failed for user '" + loginUser + "'.");
            var loginDatabase = LoginField(body, 68);
            if (!string.Equals(loginDatabase, database, StringComparison.OrdinalIgnoreCase))
                return Failure(4060, 11, "Cannot open database \"" + loginDatabase + "\" requested by the login.");

            sqlite = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
            sqlite.ConnectionString = "Data Source=" + Path.Combine(folder, database + ".sqlite");
            sqlite.Open();

            var tokens = new TokenWriter();
            tokens.EnvChange(1, Encoding.Unicode.GetBytes(database), true);
            tokens.EnvChange(7, Collation, false);
            tokens.EnvChange(4, Encoding.Unicode.GetBytes(PacketSize.ToString()), true);
            var name = Encoding.Unicode.GetBytes("SQLite");
            tokens.Token(0xAD, w =>
            {
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.Write((byte)(name.Length / 2));
                w.Write(name);
                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            tokens.Done(0, 0);
            return tokens.ToArray();
        }

        private static byte[] Batch(byte[] body, DbConnection sqlite)
        {
            var headers = BitConverter.ToInt32(body, 0);
            var sql = Encoding.Unicode.GetString(body, headers, body.Length - headers);
            var tokens = new TokenWriter();
            try
            {
                using (var command = sqlite.CreateCommand())
                {
                    // The batch text runs as SQLite SQL. T-SQL that SQLite does not accept, such
                    // as TOP, therefore fails here, though SQL Server would run it.
                    command.CommandText = sql;
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                                continue;
                            var rows = new List<object[]>();
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            tokens.Rows(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray(), rows);
                            tokens.Done(0x11, rows.Count, true);
                        } while (reader.NextResult());
                        tokens.Done((ushort)(reader.RecordsAffected >= 0 ? 0x10 : 0), Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (DbException e)
            {
                // Every failure comes back as error 102 at severity 15, whatever its cause, while
                // SQL Server gives each kind of error its own number.
                return Failure(102, 15, e.Message);
            }
            return tokens.ToArray();
        }

        /// <summary>
        /// An error and a DONE that carries the error flag.
        /// </summary>
        private static byte[] Failure(int number, byte severity, string message)
        {
            var tokens = new TokenWriter();
            tokens.Error(number, severity, message);
            tokens.Done(0x02, 0);
            return tokens.ToArray();
        }

        private class TokenWriter
        {
            private readonly MemoryStream stream = new MemoryStream();
            private readonly BinaryWriter writer;

            public TokenWriter() { writer = new BinaryWriter(stream); }

            public byte[] ToArray() => stream.ToArray();

            /// <summary>
            /// A token with a two-byte length.
            /// </summary>
            public void Token(byte type, Action<BinaryWriter> content)
            {
                var data = new MemoryStream();
                var w = new BinaryWriter(data);
                content(w);
                w.Flush();
                writer.Write(type);
                writer.Write((ushort)data.Length);
                writer.Write(data.ToArray());
            }

            public void EnvChange(byte type, byte[] value, bool unicode) => Token(0xE3, w =>
            {
                w.Write(type);
                w.Write((byte)(unicode ? value.Length / 2 : value.Length));
                w.Write(value);
                w.Write((byte)0);
            });

            public void Error(int number, byte severity, string message) => Token(0xAA, w =>
            {
                w.Write(number);
                w.Write((byte)1);
                w.Write(severity);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                w.Write((byte)0);
                w.Write((byte)0);
                w.Write(1);
            });

            /// <summary>
            /// SqlClient takes the count as rows affected only when the statement is no SELECT.
            /// </summary>
            public void Done(ushort status, long count, bool select = false)
            {
                writer.Write((byte)0xFD);
                writer.Write(status);
                writer.Write((ushort)(select ? 0xC1 : 0));
                writer.Write(count);
            }

            /// <summary>
            /// Integers go as bigint, reals as float, blobs as varbinary and the rest as nvarchar.
            /// </summary>
            public void Rows(string[] names, List<object[]> rows)
            {
                // Column types come from the values read, not from a declared column type as in
                // SQL Server. Int values therefore read back as long, and a column with no rows or
                // only NULLs goes as nvarchar.
                var types = names.Select((_, i) =>
                {
                    var values = rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList();
                    if (values.Count > 0 && values.All(v => v is long || v is int))
                        return 0x26;
                    if (values.Count > 0 && values.All(v => v is double || v is float || v is long || v is int))
                        return 0x6D;
                    if (values.Count > 0 && values.All(v => v is byte[]))
                        return 0xA5;
                    return 0xE7;
                }).ToArray();

                writer.Write((byte)0x81);
                writer.Write((ushort)names.Length);
                for (var i = 0; i < names.Length; i++)
                {
                    writer.Write(0u);
                    writer.Write((ushort)0x0009);
                    writer.Write((byte)types[i]);
                    if (types[i] == 0x26 || types[i] == 0x6D)
                        writer.Write((byte)8);
                    else
                        writer.Write((ushort)8000);
                    if (types[i] == 0xE7)
                        writer.Write(Collation);
                    writer.Write((byte)names[i].Length);
                    writer.Write(Encoding.Unicode.GetBytes(names[i]));
                }

                foreach (var row in rows)
                {
                    writer.Write((byte)0xD1);
                    for (var i = 0; i < names.Length; i++)
                    {
                        var value = row[i];
                        if (types[i] == 0x26 || types[i] == 0x6D)
                        {
                            if (value is DBNull)
                                writer.Write((byte)0);
                            else
                            {
                                writer.Write((byte)8);
                                if (types[i] == 0x26)
                                    writer.Write(Convert.ToInt64(value));
                                else
                                    writer.Write(Convert.ToDouble(value));
                            }
                            continue;
                        }
                        if (value is DBNull)
                        {
                            writer.Write((ushort)0xFFFF);
                            continue;
                        }
                        var bytes = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                        // Text and blobs are cut to 8000 bytes, whereas SQL Server returns a
                        // max-length column in full.
                        bytes = bytes.Take(8000).ToArray();
                        writer.Write((ushort)bytes.Length);
                        writer.Write(bytes);
                    }
                }
            }
        }
    }
}
