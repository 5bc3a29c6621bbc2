// Part of the SQL Server stand-in: one client connection speaking TDS 7.4 without encryption
// (PRELOGIN, LOGIN7, SQL batches and sp_executesql RPCs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsSession
    {
        const byte PacketSqlBatch = 0x01, PacketRpc = 0x03, PacketReply = 0x04, PacketAttention = 0x06, PacketLogin7 = 0x10, PacketPrelogin = 0x12;
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly Database _database;
        readonly string _version;

        public TdsSession(TcpClient client, Database database, string version)
        {
            _client = client;
            _stream = client.GetStream();
            _database = database;
            _version = version;
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out var type, out var payload))
                {
                    switch (type)
                    {
                        case PacketPrelogin:
                            Send(Prelogin());
                            break;
                        case PacketLogin7:
                            Send(Login(payload));
                            break;
                        case PacketSqlBatch:
                            Send(Batch(payload));
                            break;
                        case PacketRpc:
                            Send(Rpc(payload));
                            break;
                        case PacketAttention:
                            Send(Done(0xFD, 0x20, 0));
                            break;
                    }
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _client.Close();
            }
        }

        bool ReadMessage(out byte type, out byte[] payload)
        {
            var message = new MemoryStream();
            type = 0;
            while (true)
            {
                var header = ReadExactly(8);
                if (header == null)
                {
                    payload = null;
                    return false;
                }
                type = header[0];
                var length = (header[2] << 8) | header[3];
                message.Write(ReadExactly(length - 8), 0, length - 8);
                if ((header[1] & 0x01) != 0)
                {
                    payload = message.ToArray();
                    return true;
                }
            }
        }

        byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            var read = 0;
            while (read < count)
            {
                var n = _stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    if (read == 0) return null;
                    throw new IOException("Connection closed inside a packet");
                }
                read += n;
            }
            return buffer;
        }

        void Send(byte[] message)
        {
            var offset = 0;
            byte packetId = 1;
            do
            {
                var size = Math.Min(PacketSize - 8, message.Length - offset);
                var last = offset + size >= message.Length;
                var packet = new byte[size + 8];
                packet[0] = PacketReply;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((size + 8) >> 8);
                packet[3] = (byte)(size + 8);
                packet[6] = packetId++;
                Array.Copy(message, offset, packet, 8, size);
                _stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (offset < message.Length);
        }

        byte[] Prelogin()
        {
            var version = Version.Parse(_version);
            var options = new List<(byte token, byte[] data)>
            {
                (0x00, new[] { (byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build, (byte)0, (byte)0 }),
                (0x01, new byte[] { 0x02 }), // encryption not supported
                (0x02, new byte[] { 0x00 }),
                (0x04, new byte[] { 0x00 })
            };
            var output = new MemoryStream();
            var offset = options.Count * 5 + 1;
            foreach (var option in options)
            {
                output.WriteByte(option.token);
                output.WriteByte((byte)(offset >> 8));
                output.WriteByte((byte)offset);
                output.WriteByte(0);
                output.WriteByte((byte)option.data.Length);
                offset += option.data.Length;
            }
            output.WriteByte(0xFF);
            foreach (var option in options)
            {
                output.Write(option.data, 0, option.data.Length);
            }
            return output.ToArray();
        }

        /// <summary>
        /// Any login is accepted: the user name and password are never read, while SQL Server
        /// checks them and answers a bad login with an error instead of LOGINACK.
        /// </summary>
        byte[] Login(byte[] login)
        {
            var databaseOffset = BitConverter.ToUInt16(login, 68);
            var databaseLength = BitConverter.ToUInt16(login, 70);
            // An empty database name gives master here, where SQL Server would use the login's
            // default database. A named database is echoed in the ENVCHANGE as given, without
            // checking that it exists, while SQL Server fails such a login.
            var database = databaseLength == 0 ? "master" : Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);

            var output = new TokenWriter();
            output.EnvChange(1, database, "master");
            output.EnvChange(7, Collation, new byte[0]);

            var version = Version.Parse(_version);
            var ack = new TokenWriter();
            ack.Byte(0x01);
            ack.Bytes(0x74, 0x00, 0x00, 0x04);
            ack.BVarChar("Microsoft SQL Server");
            ack.Bytes((byte)version.Major, (byte)version.Minor, (byte)(version.Build >> 8), (byte)version.Build);
            output.Byte(0xAD);
            output.UShort((ushort)ack.Length);
            output.Bytes(ack.ToArray());

            output.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            output.Bytes(Done(0xFD, 0x00, 0));
            return output.ToArray();
        }

        static int SkipAllHeaders(byte[] payload)
        {
            return BitConverter.ToInt32(payload, 0);
        }

        byte[] Batch(byte[] payload)
        {
            var offset = SkipAllHeaders(payload);
            var sql = Encoding.Unicode.GetString(payload, offset, payload.Length - offset);
            return Respond(sql, new Dictionary<string, object>(), false);
        }

        byte[] Rpc(byte[] payload)
        {
            var reader = new BinaryReader(new MemoryStream(payload), Encoding.Unicode);
            reader.ReadBytes(SkipAllHeaders(payload));
            var nameLength = reader.ReadUInt16();
            var procedure = nameLength == 0xFFFF ? reader.ReadUInt16().ToString() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2));
            reader.ReadUInt16();

            var values = new List<(string name, object value)>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add((name, ReadValue(reader)));
            }

            // Only sp_executesql, called by name or by procedure id 10, is run here. Any other
            // procedure gets error 2812, whereas SQL Server runs any procedure that exists.
            if ((procedure != "10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) || values.Count == 0)
            {
                return Error(2812, $"Could not find stored procedure '{procedure}'.", true);
            }
            // The second parameter, the declaration list, is skipped unread, so the declared types
            // are not applied to the values as SQL Server applies them.
            var parameters = values.Skip(2).ToDictionary(v => v.name, v => v.value, StringComparer.OrdinalIgnoreCase);
            return Respond((string)values[0].value, parameters, true);
        }

        static object ReadValue(BinaryReader reader)
        {
            var type = reader.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    var size = reader.ReadByte();
                    var length = reader.ReadByte();
                    if (length == 0) return null;
                    var bytes = reader.ReadBytes(length);
                    return length == 8 ? BitConverter.ToInt64(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : length == 2 ? BitConverter.ToInt16(bytes, 0) : (object)(int)bytes[0];
                case 0xE7: // NVARCHAR
                case 0xA7: // VARCHAR
                    var maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    var encoding = type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(1252);
                    if (maxLength == 0xFFFF)
                    {
                        var total = reader.ReadUInt64();
                        if (total == ulong.MaxValue) return null;
                        var text = new MemoryStream();
                        for (var chunk = reader.ReadUInt32(); chunk != 0; chunk = reader.ReadUInt32())
                        {
                            text.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
                        }
                        return encoding.GetString(text.ToArray());
                    }
                    var valueLength = reader.ReadUInt16();
                    return valueLength == 0xFFFF ? null : encoding.GetString(reader.ReadBytes(valueLength));
                default:
                    // Only INTN, NVARCHAR and VARCHAR parameters are read, while SQL Server
                    // accepts every TDS data type. Any other type throws here, and the exception
                    // escapes Run, which closes the connection.
                    throw new InvalidDataException($"The SQL Server stand-in does not read parameters of type 0x{type:X2}");
            }
        }

        byte[] Respond(string sql, IDictionary<string, object> parameters, bool rpc)
        {
            Result result;
            try
            {
                result = _database.Execute(sql, parameters);
            }
            catch (SqlError e)
            {
                return Error(e.Number, e.Message, rpc);
            }
            catch (Exception e)
            {
                return Error(50000, e.Message, rpc);
            }

            var output = new TokenWriter();
            if (result.Columns.Length > 0)
            {
                output.Byte(0x81);
                output.UShort((ushort)result.Columns.Length);
                // Each column is described either as a 4-byte int or as NVARCHAR(4000), and other
                // values are sent as their ToString text. SQL Server describes every column by its
                // real type.
                var types = result.Columns.Select((c, i) => result.IsInt(i)).ToArray();
                for (var i = 0; i < result.Columns.Length; i++)
                {
                    output.Bytes(0, 0, 0, 0, 0x01, 0x00);
                    if (types[i])
                    {
                        output.Bytes(0x26, 0x04);
                    }
                    else
                    {
                        output.Byte(0xE7);
                        output.UShort(8000);
                        output.Bytes(Collation);
                    }
                    output.BVarChar(result.Columns[i]);
                }
                foreach (var row in result.Rows)
                {
                    output.Byte(0xD1);
                    for (var i = 0; i < row.Length; i++)
                    {
                        if (types[i])
                        {
                            if (row[i] == null)
                            {
                                output.Byte(0);
                            }
                            else
                            {
                                output.Byte(4);
                                output.Bytes(BitConverter.GetBytes((int)row[i]));
                            }
                        }
                        else if (row[i] == null)
                        {
                            output.UShort(0xFFFF);
                        }
                        else
                        {
                            var text = Encoding.Unicode.GetBytes(row[i].ToString());
                            output.UShort((ushort)text.Length);
                            output.Bytes(text);
                        }
                    }
                }
            }

            if (rpc)
            {
                output.Bytes(Done(0xFF, 0x11, result.Count));
                output.Byte(0x79);
                output.Bytes(BitConverter.GetBytes(0));
                output.Bytes(Done(0xFE, 0x00, 0));
            }
            else
            {
                output.Bytes(Done(0xFD, 0x10, result.Count));
            }
            return output.ToArray();
        }

        static byte[] Error(int number, string message, bool rpc)
        {
            var error = new TokenWriter();
            error.Bytes(BitConverter.GetBytes(number));
            error.Bytes(1, 16);
            error.UShort((ushort)message.Length);
            error.Bytes(Encoding.Unicode.GetBytes(message));
            error.BVarChar("CHARM");
            error.BVarChar("");
            error.Bytes(BitConverter.GetBytes(1));

            var output = new TokenWriter();
            output.Byte(0xAA);
            output.UShort((ushort)error.Length);
            output.Bytes(error.ToArray());
            output.Bytes(Done(rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0));
            return output.ToArray();
        }

        static byte[] Done(byte token, ushort status, long count)
        {
            var output = new TokenWriter();
            output.Byte(token);
            output.UShort(status);
            output.UShort(0);
            output.Bytes(BitConverter.GetBytes(count));
            return output.ToArray();
        }

        class TokenWriter
        {
            readonly MemoryStream _output = new MemoryStream();

            public long Length => _output.Length;

            public void Byte(byte value) => _output.WriteByte(value);

            public void Bytes(params byte[] values) => _output.Write(values, 0, values.Length);

            public void UShort(ushort value) => Bytes(BitConverter.GetBytes(value));

            public void BVarChar(string value)
            {
                Byte((byte)value.Length);
                Bytes(Encoding.Unicode.GetBytes(value));
            }

            public void EnvChange(byte type, string newValue, string oldValue)
            {
                var change = new TokenWriter();
                change.Byte(type);
                change.BVarChar(newValue);
                change.BVarChar(oldValue);
                Byte(0xE3);
                UShort((ushort)change.Length);
                Bytes(change.ToArray());
            }

            public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
            {
                Byte(0xE3);
                UShort((ushort)(3 + newValue.Length + oldValue.Length));
                Byte(type);
                Byte((byte)newValue.Length);
                Bytes(newValue);
                Byte((byte)oldValue.Length);
                Bytes(oldValue);
            }

            public byte[] ToArray() => _output.ToArray();
        }
    }
}
