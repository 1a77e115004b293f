// Stand-in for SQL Server, not a rebuild of it: a small server on 127.0.0.1 that speaks as much TDS 7.4 as Mono's
// SqlClient needs (login, SQL batches, RPC calls of sp_executesql and of stored procedures) and hands each statement
// to SQLite through Mono.Data.Sqlite, one database file per database name (Initial Catalog) in its data folder.
// Start: mono SqlServerStandIn.exe PORT DATAFOLDER  (or, in-process, new TdsServer(port, folder)).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns.SqlServer
{
    public class TdsServer : IDisposable
    {
        /// <summary>
        /// Replies are always cut into 4096-byte packets, whatever packet size the client asks for
        /// at login, whereas SQL Server agrees on the size and reports it in an ENVCHANGE.
        /// </summary>
        private const int PACKET_SIZE = 4096;
        internal static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpListener m_listener;
        private readonly string m_folder;

        public TdsServer(int port, string folder)
        {
            m_folder = Directory.CreateDirectory(folder).FullName;
            Session.RegisterFunctions();
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)m_listener.LocalEndpoint).Port; }
        }

        public void Dispose()
        {
            m_listener.Stop();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            Session session = null;
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        TokenWriter reply = new TokenWriter();
                        if (type == 0x12)
                        {
                            // The PRELOGIN reply is an option list that holds only the terminator,
                            // whereas SQL Server lists its version and encryption setting there.
                            reply.Byte(0xFF);
                        }
                        else if (type == 0x10)
                        {
                            // The login's user name and password are not checked, unlike SQL
                            // Server, which rejects a failed login.
                            session = new Session(m_folder, ReadLoginDatabase(message));
                            WriteLoginAck(reply);
                        }
                        else if (type == 0x01)
                        {
                            int headers = BitConverter.ToInt32(message, 0);
                            session.RunBatch(Encoding.Unicode.GetString(message, headers, message.Length - headers), reply);
                        }
                        else if (type == 0x03)
                        {
                            session.RunRpc(new RpcReader(message), reply);
                        }
                        // Any other message type, such as an attention (cancel), gets an empty
                        // reply, sent as one header-only packet, whereas SQL Server answers a
                        // cancel with a DONE token carrying the attention flag.
                        WritePackets(stream, reply.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                // the client went away; the connection ends
            }
            finally
            {
                if (session != null)
                {
                    session.Dispose();
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadFully(stream, header))
                {
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(stream, payload))
                {
                    return null;
                }
                message.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        private static void WritePackets(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PACKET_SIZE - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        // LOGIN7: the database name's offset and length (in characters) stand at bytes 68 and 70.
        private static string ReadLoginDatabase(byte[] login)
        {
            int offset = BitConverter.ToUInt16(login, 68);
            int length = BitConverter.ToUInt16(login, 70);
            // With no database named, this uses master, whereas SQL Server uses the login's
            // default database.
            return length == 0 ? "master" : Encoding.Unicode.GetString(login, offset, length * 2);
        }

        private static void WriteLoginAck(TokenWriter reply)
        {
            // Only the collation ENVCHANGE is sent, while SQL Server also reports the database,
            // language and packet size.
            reply.Byte(0xE3).Short(8).Byte(7).Byte(5).Bytes(COLLATION).Byte(0);
            string program = "SqlServerStandIn";
            reply.Byte(0xAD).Short(1 + 4 + 1 + program.Length * 2 + 4).Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            reply.BVarChar(program).Bytes(new byte[] { 0x0A, 0x00, 0x06, 0x40 });
            reply.Done(0xFD, 0, 0, 0);
        }

        public static void Main(string[] args)
        {
            using (TdsServer server = new TdsServer(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + " with its databases in " + args[1] + "; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    // The tokens of a reply, little-endian.
    public class TokenWriter
    {
        private readonly MemoryStream m_stream = new MemoryStream();

        public TokenWriter Byte(int value)
        {
            m_stream.WriteByte((byte)value);
            return this;
        }

        public TokenWriter Bytes(byte[] value)
        {
            m_stream.Write(value, 0, value.Length);
            return this;
        }

        public TokenWriter Short(int value)
        {
            return Bytes(BitConverter.GetBytes((ushort)value));
        }

        public TokenWriter Int(int value)
        {
            return Bytes(BitConverter.GetBytes(value));
        }

        public TokenWriter Long(long value)
        {
            return Bytes(BitConverter.GetBytes(value));
        }

        public TokenWriter BVarChar(string value)
        {
            return Byte(value.Length).Bytes(Encoding.Unicode.GetBytes(value));
        }

        public TokenWriter Done(int token, int status, int command, long count)
        {
            return Byte(token).Short(status).Short(command).Long(count);
        }

        public TokenWriter Error(string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            string server = "SqlServerStandIn";
            Byte(0xAA).Short(4 + 1 + 1 + 2 + text.Length + 1 + server.Length * 2 + 1 + 4);
            // Every error goes out as number 50000, severity 16, state 1, unlike SQL Server, which
            // gives each error its own number, severity and state.
            Int(50000).Byte(1).Byte(16).Short(message.Length).Bytes(text).BVarChar(server).Byte(0).Int(1);
            return Done(0xFD, 0x02, 0, 0);
        }

        // The TYPE_INFO that a column of these values takes: INTN, FLTN, VARBINARY(MAX) or NVARCHAR (MAX past 4000 characters).
        public static byte[] TypeInfo(IList<object> values)
        {
            bool any = false, allInt = true, allNumber = true, fitsInt = true, allBytes = true, isLong = false;
            foreach (object value in values)
            {
                if (value == null || value is DBNull)
                {
                    continue;
                }
                bool integer = value is long || value is int || value is short || value is byte || value is bool;
                any = true;
                allInt &= integer;
                allNumber &= integer || value is double || value is float || value is decimal;
                fitsInt &= !integer || (Convert.ToInt64(value) >= int.MinValue && Convert.ToInt64(value) <= int.MaxValue);
                allBytes &= value is byte[];
                isLong |= Text(value).Length > 4000;
            }
            if (any && allBytes)
            {
                return new byte[] { 0xA5, 0xFF, 0xFF };
            }
            if (any && allInt)
            {
                return new byte[] { 0x26, (byte)(fitsInt ? 4 : 8) };
            }
            if (any && allNumber)
            {
                return new byte[] { 0x6D, 8 };
            }
            byte[] c = TdsServer.COLLATION;
            byte[] info = { 0xE7, 0x40, 0x1F, c[0], c[1], c[2], c[3], c[4] };
            if (isLong)
            {
                info[1] = info[2] = 0xFF;
            }
            return info;
        }

        private static string Text(object value)
        {
            return value is byte[] ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        // A value in the form that its TYPE_INFO gives.
        public TokenWriter Value(byte[] typeInfo, object value)
        {
            bool isNull = value == null || value is DBNull;
            bool plp = typeInfo.Length > 2 && typeInfo[1] == 0xFF && typeInfo[2] == 0xFF;
            switch (typeInfo[0])
            {
                case 0x26:
                case 0x6D:
                    if (isNull)
                    {
                        return Byte(0);
                    }
                    Byte(typeInfo[1]);
                    if (typeInfo[0] == 0x6D)
                    {
                        return typeInfo[1] == 8 ? Bytes(BitConverter.GetBytes(Convert.ToDouble(value))) : Bytes(BitConverter.GetBytes(Convert.ToSingle(value)));
                    }
                    byte[] integer = BitConverter.GetBytes(Convert.ToInt64(value));
                    Array.Resize(ref integer, typeInfo[1]);
                    return Bytes(integer);
                default:
                    byte[] data = isNull ? null : value is byte[] ? (byte[])value : Encoding.Unicode.GetBytes(Text(value));
                    if (!plp)
                    {
                        return isNull ? Short(0xFFFF) : Short(data.Length).Bytes(data);
                    }
                    if (isNull)
                    {
                        return Long(-1);
                    }
                    Long(data.Length);
                    if (data.Length > 0)
                    {
                        Int(data.Length).Bytes(data);
                    }
                    return Int(0);
            }
        }

        public TokenWriter ResultSet(List<string> columns, List<object[]> rows)
        {
            List<byte[]> types = new List<byte[]>();
            Byte(0x81).Short(columns.Count);
            for (int i = 0; i < columns.Count; i++)
            {
                List<object> values = new List<object>();
                foreach (object[] row in rows)
                {
                    values.Add(row[i]);
                }
                types.Add(TypeInfo(values));
                Int(0).Short(0x0009).Bytes(types[i]).BVarChar(columns[i]);
            }
            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < columns.Count; i++)
                {
                    Value(types[i], row[i]);
                }
            }
            return this;
        }

        public byte[] ToArray()
        {
            return m_stream.ToArray();
        }
    }

    // An RPC request: the procedure's name, then its parameters with their TYPE_INFO and values.
    public class RpcReader
    {
        private readonly byte[] m_data;
        private int m_pos;

        public RpcReader(byte[] data)
        {
            m_data = data;
            m_pos = BitConverter.ToInt32(data, 0);
            int length = ReadShort();
            // Only procedure id 10 is known; any other id, such as those SQL Server gives to
            // sp_prepare or sp_execute, becomes the name ?.
            Name = length == 0xFFFF ? (ReadShort() == 10 ? "sp_executesql" : "?") : ReadString(length);
            m_pos += 2;
            Parameters = new List<RpcParameter>();
            while (m_pos < m_data.Length && m_data[m_pos] != 0xFF && m_data[m_pos] != 0x80)
            {
                RpcParameter p = new RpcParameter();
                p.Name = ReadString(m_data[m_pos++]);
                p.IsOutput = (m_data[m_pos++] & 0x01) != 0;
                int start = m_pos;
                byte type = m_data[m_pos++];
                bool fixedLength = type == 0x26 || type == 0x68 || type == 0x6D || type == 0x6E || type == 0x6F || type == 0x24;
                int maxLength = fixedLength ? m_data[m_pos++] : ReadShort();
                if (type == 0xE7 || type == 0xA7 || type == 0xEF || type == 0xAF)
                {
                    m_pos += 5;
                }
                p.TypeInfo = new byte[m_pos - start];
                Array.Copy(m_data, start, p.TypeInfo, 0, p.TypeInfo.Length);
                p.Value = ReadValue(type, fixedLength, maxLength);
                Parameters.Add(p);
            }
        }

        public string Name;
        public List<RpcParameter> Parameters;

        private int ReadShort()
        {
            m_pos += 2;
            return BitConverter.ToUInt16(m_data, m_pos - 2);
        }

        private string ReadString(int chars)
        {
            m_pos += chars * 2;
            return Encoding.Unicode.GetString(m_data, m_pos - chars * 2, chars * 2);
        }

        private object ReadValue(byte type, bool fixedLength, int maxLength)
        {
            byte[] data;
            if (fixedLength)
            {
                data = new byte[m_data[m_pos++]];
            }
            else if (maxLength == 0xFFFF)
            {
                long total = BitConverter.ToInt64(m_data, m_pos);
                m_pos += 8;
                if (total == -1)
                {
                    return DBNull.Value;
                }
                MemoryStream chunks = new MemoryStream();
                int chunk;
                while ((chunk = BitConverter.ToInt32(m_data, m_pos)) != 0)
                {
                    chunks.Write(m_data, m_pos + 4, chunk);
                    m_pos += 4 + chunk;
                }
                m_pos += 4;
                return Decode(type, chunks.ToArray());
            }
            else
            {
                int length = ReadShort();
                if (length == 0xFFFF)
                {
                    return DBNull.Value;
                }
                data = new byte[length];
            }
            Array.Copy(m_data, m_pos, data, 0, data.Length);
            m_pos += data.Length;
            return fixedLength && data.Length == 0 ? DBNull.Value : Decode(type, data);
        }

        /// <summary>
        /// Types not listed here, such as money, datetime or GUID values, come through as raw
        /// bytes, and VARCHAR and CHAR text is always read as code page 1252 whatever collation its
        /// TYPE_INFO names, whereas SQL Server decodes all of these by type and collation.
        /// </summary>
        private static object Decode(byte type, byte[] data)
        {
            switch (type)
            {
                case 0x26:
                case 0x68:
                    byte[] integer = new byte[8];
                    Array.Copy(data, integer, data.Length);
                    return BitConverter.ToInt64(integer, 0);
                case 0x6D:
                    return data.Length == 8 ? BitConverter.ToDouble(data, 0) : BitConverter.ToSingle(data, 0);
                case 0xE7:
                case 0xEF:
                    return Encoding.Unicode.GetString(data);
                case 0xA7:
                case 0xAF:
                    return Encoding.GetEncoding(1252).GetString(data);
                default:
                    return data;
            }
        }
    }

    public class RpcParameter
    {
        public string Name;
        public bool IsOutput;
        public byte[] TypeInfo;
        public object Value;
    }
}
