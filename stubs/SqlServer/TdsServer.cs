// The SQL Server stand-in's TDS 7.4 server: what System.Data.SqlClient sends (PRELOGIN, LOGIN7,
// SQL batches, RPC requests, transaction manager requests and attention) is answered from the
// data file (see DataFile.cs). It accepts any SQL login, offers no encryption and computes no SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        const byte SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04, Attention = 0x06,
            TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        const ushort DoneMore = 0x0001, DoneError = 0x0002, DoneCount = 0x0010, DoneAttention = 0x0020;
        const int PacketSize = 4096;

        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly string dataFile;
        readonly int requestedPort;
        TcpListener listener;
        long nextTransaction = 1;

        public int Port { get; private set; }

        public TdsServer(string dataFile, int port)
        {
            this.dataFile = dataFile;
            requestedPort = port;
        }

        public void Start()
        {
            // Binds to the loopback address only, so, unlike a SQL Server reachable over the
            // network, it accepts clients from this machine alone. A port of 0 lets the system
            // pick one, which is then read back into Port.
            listener = new TcpListener(IPAddress.Loopback, requestedPort);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void Serve(TcpClient client)
        {
            List<Answer> answers = new List<Answer>();
            byte[] transaction = new byte[8];
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while (ReadMessage(stream, out type, out message))
                    {
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter tokens = new BinaryWriter(reply, Encoding.Unicode);
                        switch (type)
                        {
                            case PreLogin:
                                WritePreLogin(tokens);
                                break;
                            case Login7:
                                answers = DataFile.Load(dataFile);
                                // Whatever database the login names is reported as the current
                                // one, whereas SQL Server fails a login whose database does not
                                // exist or cannot be opened.
                                WriteLoginAck(tokens, ReadLoginDatabase(message));
                                break;
                            case SqlBatch:
                                int text = SkipHeaders(message);
                                WriteAnswer(tokens, answers, Encoding.Unicode.GetString(message, text, message.Length - text), false);
                                break;
                            case Rpc:
                                WriteAnswer(tokens, answers, ReadRpcStatement(message), true);
                                break;
                            case TransactionManager:
                                WriteTransaction(tokens, BitConverter.ToUInt16(message, SkipHeaders(message)), transaction);
                                break;
                            case Attention:
                                // Acknowledged at once with nothing to cancel, since each request
                                // is answered in full before the next is read; SQL Server, in
                                // contrast, stops a statement that is still running.
                                WriteDone(tokens, 0xFD, DoneAttention, 0);
                                break;
                            default:
                                return;
                        }
                        Send(stream, reply.ToArray());
                    }
                }
            }
            catch (IOException)
            {
                // the client went away
            }
        }

        // One whole message: its packets up to the one whose status says end of message.
        static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            while (true)
            {
                if (!ReadExactly(stream, header, 8))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadExactly(stream, payload, payload.Length))
                {
                    message = null;
                    return false;
                }
                body.Write(payload, 0, payload.Length);
                if ((header[1] & 0x01) != 0)
                {
                    message = body.ToArray();
                    return true;
                }
            }
        }

        static bool ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] packet = new byte[length + 8];
                packet[0] = TabularResult;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[6] = packetId++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
            stream.Flush();
        }

        // ALL_HEADERS: its first four bytes give its whole length.
        static int SkipHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        static void WritePreLogin(BinaryWriter writer)
        {
            // options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, then their data
            byte[][] options = { new byte[] { 11, 0, 0x08, 0x34, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                writer.Write((byte)i);
                WriteBigEndian(writer, (ushort)offset);
                WriteBigEndian(writer, (ushort)options[i].Length);
                offset += options[i].Length;
            }
            writer.Write((byte)0xFF);
            foreach (byte[] option in options)
            {
                writer.Write(option);
            }
        }

        static string ReadLoginDatabase(byte[] login)
        {
            int offset = BitConverter.ToUInt16(login, 68);
            int length = BitConverter.ToUInt16(login, 70);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        static void WriteLoginAck(BinaryWriter writer, string database)
        {
            WriteEnvChange(writer, 1, UsVarChar(database, false), UsVarChar("master", false));
            WriteEnvChange(writer, 7, Prefixed(Collation), new byte[] { 0 });
            byte[] program = UsVarChar("Microsoft SQL Server", false);
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + program.Length + 4));
            writer.Write((byte)1);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write(program);
            writer.Write(new byte[] { 11, 0, 0x08, 0x34 });
            WriteDone(writer, 0xFD, 0, 0);
        }

        void WriteTransaction(BinaryWriter writer, ushort request, byte[] transaction)
        {
            switch (request)
            {
                case 5: // begin
                    BitConverter.GetBytes(Interlocked.Increment(ref nextTransaction)).CopyTo(transaction, 0);
                    WriteEnvChange(writer, 8, Prefixed(transaction), new byte[] { 0 });
                    break;
                case 7: // rollback
                case 6: // commit
                    WriteEnvChange(writer, (byte)(request == 7 ? 10 : 9), new byte[] { 0 }, Prefixed(transaction));
                    break;
            }
            WriteDone(writer, 0xFD, 0, 0);
        }

        // sp_executesql: the statement is the first parameter; the others are skipped.
        static string ReadRpcStatement(byte[] message)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = SkipHeaders(message);
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : new string(reader.ReadChars(nameLength));
            reader.ReadUInt16(); // option flags
            if (reader.BaseStream.Position >= message.Length)
            {
                return procedure;
            }
            reader.ReadChars(reader.ReadByte()); // parameter name
            reader.ReadByte(); // status flags
            byte type = reader.ReadByte();
            if (type == 0x63 || type == 0x23) // ntext, text
            {
                reader.ReadInt32();
                reader.ReadBytes(5);
                return Decode(type, reader.ReadBytes(reader.ReadInt32()));
            }
            ushort maxLength = reader.ReadUInt16(); // nvarchar, varchar
            reader.ReadBytes(5);
            if (maxLength != 0xFFFF)
            {
                return Decode(type, reader.ReadBytes(reader.ReadUInt16()));
            }
            MemoryStream plp = new MemoryStream();
            reader.ReadUInt64();
            for (int chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
            {
                plp.Write(reader.ReadBytes(chunk), 0, chunk);
            }
            return Decode(type, plp.ToArray());
        }

        static string Decode(byte type, byte[] text)
        {
            return type == 0xE7 || type == 0x63 || type == 0xEF ? Encoding.Unicode.GetString(text) : Encoding.GetEncoding(1252).GetString(text);
        }

        static void WriteAnswer(BinaryWriter writer, List<Answer> answers, string statement, bool rpc)
        {
            Answer answer = DataFile.Find(answers, statement) ?? new Answer();
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            if (answer.Error != null)
            {
                byte[] text = UsVarChar(answer.Error, true);
                byte[] server = UsVarChar("SqlServerStandIn", false);
                writer.Write((byte)0xAA);
                writer.Write((ushort)(4 + 1 + 1 + text.Length + server.Length + 1 + 4));
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write(text);
                writer.Write(server);
                writer.Write((byte)0);
                writer.Write(1);
                WriteDone(writer, done, (ushort)(DoneError | (rpc ? DoneMore : 0)), 0);
            }
            else
            {
                // an unmatched statement gets an empty result set, as an empty CMDB would give
                List<string> columns = answer.Columns.Count > 0 ? answer.Columns : new List<string> { string.Empty };
                writer.Write((byte)0x81);
                writer.Write((ushort)columns.Count);
                foreach (string column in columns)
                {
                    writer.Write(0); // user type
                    writer.Write((ushort)0x0001); // nullable
                    // Each column is declared as nullable nvarchar(4000) and each value is sent as
                    // text, so the client gets strings where SQL Server would return int, bigint
                    // or datetime values.
                    writer.Write((byte)0xE7); // nvarchar(4000)
                    writer.Write((ushort)8000);
                    writer.Write(Collation);
                    writer.Write(UsVarChar(column, false));
                }
                foreach (string[] row in answer.Rows)
                {
                    writer.Write((byte)0xD1);
                    foreach (string value in row)
                    {
                        if (value == null)
                        {
                            writer.Write((ushort)0xFFFF);
                        }
                        else
                        {
                            writer.Write((ushort)(value.Length * 2));
                            writer.Write(Encoding.Unicode.GetBytes(value));
                        }
                    }
                }
                WriteDone(writer, done, (ushort)(DoneCount | (rpc ? DoneMore : 0)), answer.Rows.Count);
            }
            if (rpc)
            {
                writer.Write((byte)0x79); // return status
                writer.Write(0);
                WriteDone(writer, 0xFE, 0, 0);
            }
        }

        static void WriteDone(BinaryWriter writer, byte token, ushort status, long rows)
        {
            writer.Write(token);
            writer.Write(status);
            writer.Write((ushort)0xC1); // current command: SELECT
            writer.Write(rows);
        }

        static void WriteEnvChange(BinaryWriter writer, byte type, byte[] newValue, byte[] oldValue)
        {
            writer.Write((byte)0xE3);
            writer.Write((ushort)(1 + newValue.Length + oldValue.Length));
            writer.Write(type);
            writer.Write(newValue);
            writer.Write(oldValue);
        }

        // B_VARCHAR (one byte of length) or US_VARCHAR (two bytes), in characters
        static byte[] UsVarChar(string text, bool wide)
        {
            byte[] chars = Encoding.Unicode.GetBytes(text);
            byte[] result = new byte[chars.Length + (wide ? 2 : 1)];
            result[0] = (byte)text.Length;
            if (wide)
            {
                result[1] = (byte)(text.Length >> 8);
            }
            chars.CopyTo(result, wide ? 2 : 1);
            return result;
        }

        static byte[] Prefixed(byte[] bytes)
        {
            byte[] result = new byte[bytes.Length + 1];
            result[0] = (byte)bytes.Length;
            bytes.CopyTo(result, 1);
            return result;
        }

        static void WriteBigEndian(BinaryWriter writer, ushort value)
        {
            writer.Write((byte)(value >> 8));
            writer.Write((byte)value);
        }
    }
}
