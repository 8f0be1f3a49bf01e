// Stand-in for SQL Server, which cannot run on these machines: a small working replacement for
// trying and testing DatabaseAttach. It answers the instance look-up for its own instance name
// (UDP 1434) and speaks enough TDS 7.4 on a loopback TCP port for System.Data.SqlClient to log in
// with an SQL login and run the detach and attach statements that DatabaseAttach sends, on a
// catalogue of attached databases that it keeps while it runs. Windows login is not served.
// Start: mono SqlServerStandIn.exe INSTANCE LOGIN PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    class Program
    {
        static string instance, login, password;
        static readonly HashSet<string> catalogue = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Regex attach = new Regex(@"^\s*CREATE DATABASE \[((?:[^\]]|\]\])+)\] ON \(FILENAME = N'((?:[^']|'')*)'\) LOG ON \(FILENAME = N'((?:[^']|'')*)'\) FOR ATTACH_REBUILD_LOG\s*$", RegexOptions.IgnoreCase);
        static readonly Regex detach = new Regex(@"^\s*EXEC\s+(MASTER\.dbo\.)?sp_detach_db\s+@dbname\s*=\s*@dbname\b", RegexOptions.IgnoreCase);

        static void Main(string[] args)
        {
            instance = args[0];
            login = args[1];
            password = args[2];
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(() => Browse(browser, port)) { IsBackground = true }.Start();
            Console.WriteLine("Fut: " + instance + " példány, TCP port " + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers 0x04 + instance name + 0x00 for its own instance with 0x05, a 2-byte length and
        /// the instance's description, which names the TCP port.
        /// </summary>
        static void Browse(UdpClient browser, int port)
        {
            while (true)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                byte[] request = browser.Receive(ref from);
                if (request.Length < 2 || request[0] != 4) continue;
                string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                if (!name.Equals(instance, StringComparison.OrdinalIgnoreCase)) continue;

                byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Environment.MachineName + ";InstanceName;" + instance + ";IsClustered;No;Version;12.0.2000.8;tcp;" + port + ";;");
                byte[] answer = new byte[text.Length + 3];
                answer[0] = 5;
                answer[1] = (byte)text.Length;
                answer[2] = (byte)(text.Length >> 8);
                text.CopyTo(answer, 3);
                browser.Send(answer, answer.Length, from);
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                bool loggedIn = false;
                int type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply);
                    if (type == 0x12) PreLogin(w);
                    else if (type == 0x10) loggedIn = Login(message, w);
                    else if (type == 0x01) Batch(Text(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0)), w);
                    else if (type == 0x03) Rpc(message, w);
                    else continue;

                    // One reply packet of type 4 with the end-of-message status; replies are small.
                    byte[] header = { 4, 1, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 1, 0 };
                    stream.Write(header, 0, 8);
                    stream.Write(reply.ToArray(), 0, (int)reply.Length);
                    if (type == 0x10 && !loggedIn) return;
                }
            }
        }

        /// <summary>Joins the packets of one message until the end-of-message status bit.</summary>
        static byte[] ReadMessage(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFull(stream, header)) return null;
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(stream, data)) return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        static bool ReadFull(Stream stream, byte[] buffer)
        {
            for (int read, at = 0; at < buffer.Length; at += read)
                if ((read = stream.Read(buffer, at, buffer.Length - at)) <= 0) return false;
            return true;
        }

        /// <summary>VERSION 12.0.2000 and ENCRYPTION not supported, so nothing is encrypted.</summary>
        static void PreLogin(BinaryWriter w)
        {
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 12, 0, 0x07, 0xD0, 0, 0, 2 });
        }

        static bool Login(byte[] message, BinaryWriter w)
        {
            string user = Text(message, BitConverter.ToUInt16(message, 40), BitConverter.ToUInt16(message, 42) * 2);
            byte[] secret = new byte[BitConverter.ToUInt16(message, 46) * 2];
            Array.Copy(message, BitConverter.ToUInt16(message, 44), secret, 0, secret.Length);
            // TDS hides the password: each byte has its nibbles swapped, then XOR 0xA5.
            for (int i = 0; i < secret.Length; i++)
            {
                int b = secret[i] ^ 0xA5;
                secret[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            if (user != login || Encoding.Unicode.GetString(secret) != password)
            {
                Error(w, 18456, "Sikertelen bejelentkezés a(z) '" + user + "' felhasználóval.");
                return false;
            }

            // ENVCHANGE: the database, then the SQL collation (SQL_Latin1_General_CP1_CI_AS),
            // which the client needs for its parameterized commands.
            Token(w, 0xE3, b => { b.Write((byte)1); VarChar(b, "master"); VarChar(b, "master"); });
            Token(w, 0xE3, b => { b.Write((byte)7); b.Write(new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); });
            // LOGINACK: SQL interface, TDS 7.4, program name and version 12.0.2000.
            Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); VarChar(b, "SqlServerStandIn"); b.Write(new byte[] { 12, 0, 0x07, 0xD0 }); });
            Done(w, 0);
            Console.WriteLine("Bejelentkezett: " + user);
            return true;
        }

        static void Batch(string sql, BinaryWriter w)
        {
            Match m = attach.Match(sql);
            if (!m.Success)
            {
                Error(w, 40000, "Ezt az utasítást a helyettesítő nem futtatja: " + sql);
                return;
            }
            string name = m.Groups[1].Value.Replace("]]", "]");
            string data = m.Groups[2].Value.Replace("''", "'");
            string log = m.Groups[3].Value.Replace("''", "'");
            lock (catalogue)
            {
                if (!File.Exists(data)) Error(w, 5120, "Az adatfájl nem található: " + data);
                else if (catalogue.Contains(name)) Error(w, 1801, "A(z) " + name + " nevű adatbázis már létezik.");
                else
                {
                    // ATTACH_REBUILD_LOG: a missing log file is made anew, empty.
                    if (!File.Exists(log)) File.Create(log).Dispose();
                    catalogue.Add(name);
                    Console.WriteLine("Csatolva: " + name + " (" + data + ")");
                    Done(w, 0);
                }
            }
        }

        /// <summary>
        /// Runs sp_executesql (proc id 10) when its statement is the detach: every parameter is
        /// read as NVARCHAR, the statement first and @dbname by name.
        /// </summary>
        static void Rpc(byte[] message, BinaryWriter w)
        {
            int at = BitConverter.ToInt32(message, 0);
            bool executeSql = BitConverter.ToUInt16(message, at) == 0xFFFF && BitConverter.ToUInt16(message, at + 2) == 10;
            at += 6;
            List<string> values = new List<string>();
            string dbname = null;
            while (executeSql && at < message.Length)
            {
                string name = Text(message, at + 1, message[at] * 2);
                at += 1 + message[at] * 2 + 1;
                if (message[at] != 0xE7)
                {
                    Error(w, 40000, "A helyettesítő csak NVARCHAR paramétert fogad.");
                    return;
                }
                // Type, maximum length and collation, then the value's byte length and text.
                int length = BitConverter.ToUInt16(message, at + 8);
                string value = Text(message, at + 10, length);
                at += 10 + length;
                values.Add(value);
                if (name == "@dbname") dbname = value;
            }
            if (values.Count == 0 || !detach.IsMatch(values[0]) || dbname == null)
            {
                Error(w, 40000, "Ezt az eljáráshívást a helyettesítő nem futtatja" + (values.Count > 0 ? ": " + values[0] : "."));
                return;
            }
            lock (catalogue)
            {
                if (!catalogue.Remove(dbname))
                {
                    Error(w, 15010, "A(z) " + dbname + " nevű adatbázis nincs csatolva.");
                    return;
                }
            }
            Console.WriteLine("Leválasztva: " + dbname);
            Done(w, 0);
        }

        static string Text(byte[] message, int at, int bytes)
        {
            return Encoding.Unicode.GetString(message, at, bytes);
        }

        static void VarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>A token with a 2-byte length before its body.</summary>
        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        static void Done(BinaryWriter w, ushort status)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(0L);
        }

        /// <summary>An ERROR token, which SqlClient throws as a SqlException with this message.</summary>
        static void Error(BinaryWriter w, int number, string text)
        {
            Token(w, 0xAA, b =>
            {
                b.Write(number);
                b.Write((byte)1);
                b.Write((byte)(number == 18456 ? 14 : 16));
                b.Write((ushort)text.Length);
                b.Write(Encoding.Unicode.GetBytes(text));
                VarChar(b, instance);
                VarChar(b, "");
                b.Write(0);
            });
            Done(w, 2);
            Console.WriteLine("Hiba: " + text);
        }
    }
}
