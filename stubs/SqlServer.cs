// Stand-in for SQL Server with the ConDB_APS database. It speaks as much TDS as the managed
// SqlClient needs (PRELOGIN answered without encryption, LOGIN7, stored procedures sent as RPC
// requests), keeps its tables in memory and does the work of the stored procedures that
// RENLETEC.CommonUtilities calls. The configuration records are seeded from ConDB_APS.tsv.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Unlike SQL Server, this stub never negotiates encryption in its PRELOGIN answer, so a
    /// connection that requires encryption cannot be made to it. Its LOGIN7 request is never read:
    /// every user, password and database name is accepted, where SQL Server checks each of them.
    /// Its tables live only in this process's memory and are lost when it exits, while SQL Server
    /// keeps them.
    /// </summary>
    public static class SqlServer
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);

        private static readonly List<string[]> _configuration = new List<string[]>();
        private static readonly SortedDictionary<long, object[]> _transactionLog = new SortedDictionary<long, object[]>();
        private static long _lastTransactionLogId;
        private static readonly string[] TransactionLogColumns = { "EAI_Transaction_Log_ID", "EAI_Transaction_Log_Parent_ID", "EAI_Transaction_Type", "Sender", "EAI_Object_Type_ID", "EAI_Object_ID", "Request", "Response", "Request_Datetime", "Response_Datetime" };
        private static readonly Type[] TransactionLogTypes = { typeof(long), typeof(long), typeof(string), typeof(string), typeof(int), typeof(string), typeof(string), typeof(string), typeof(DateTime), typeof(DateTime) };

        public static void Start(int port, string rowsFile)
        {
            foreach (string line in File.ReadAllLines(rowsFile).Skip(1))
            {
                _configuration.Add(line.Split('\t'));
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Answers the messages of one connection until the client closes it.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        MemoryStream request = new MemoryStream();
                        byte type = ReadMessage(stream, request);
                        request.Position = 0;
                        MemoryStream reply = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(reply);
                        switch (type)
                        {
                            case 0x12: // PRELOGIN: VERSION 15.0, ENCRYPTION not supported
                                w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 0x02 });
                                break;
                            case 0x10: // LOGIN7
                                WriteEnvChange(w, 7, Collation);
                                WriteEnvChange(w, 4, Encoding.Unicode.GetBytes(PacketSize.ToString()));
                                byte[] program = Encoding.Unicode.GetBytes("Stubs");
                                w.Write((byte)0xAD);
                                w.Write((ushort)(10 + program.Length));
                                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                                w.Write((byte)(program.Length / 2));
                                w.Write(program);
                                w.Write(new byte[] { 15, 0, 0, 0 });
                                WriteDone(w, 0xFD, 0, 0);
                                break;
                            case 0x03: // RPC
                                RunProcedure(new BinaryReader(request), w);
                                break;
                            case 0x0E: // transaction manager request: no distributed transactions here
                                WriteDone(w, 0xFD, 0, 0);
                                break;
                            case 0x06: // ATTENTION
                                WriteDone(w, 0xFD, 0x20, 0);
                                break;
                            // A language batch of plain SQL text lands here and is refused with
                            // this error, while SQL Server would run it.
                            default:
                                WriteError(w, 40000, "Only stored procedure calls are served here.", "");
                                WriteDone(w, 0xFD, 0x02, 0);
                                break;
                        }
                        WriteMessage(stream, reply.ToArray());
                    }
                }
                catch (EndOfStreamException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte ReadMessage(Stream stream, MemoryStream message)
        {
            byte[] header = new byte[8];
            do
            {
                ReadFully(stream, header);
                byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                ReadFully(stream, payload);
                message.Write(payload, 0, payload.Length);
            } while ((header[1] & 0x01) == 0);
            return header[0];
        }

        private static void ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                    throw new EndOfStreamException();
            }
        }

        /// <summary>
        /// Sends a reply as tabular result packets of at most PacketSize bytes.
        /// </summary>
        private static void WriteMessage(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, data.Length - offset);
                byte status = (byte)(offset + size == data.Length ? 0x01 : 0x00);
                stream.Write(new byte[] { 0x04, status, (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
        }

        private static void RunProcedure(BinaryReader r, BinaryWriter w)
        {
            string name = "";
            try
            {
                r.BaseStream.Position = r.ReadUInt32(); // ALL_HEADERS
                ushort nameLength = r.ReadUInt16();
                name = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
                r.ReadUInt16(); // option flags
                Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string parameterName = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    byte status = r.ReadByte();
                    object value = ReadValue(r);
                    if ((status & 0x02) == 0) // 0x02: use the default
                        parameters[parameterName] = value;
                }
                Program.Record("ConDB_APS", name + " " + string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)));
                // One lock covers every procedure, so calls from different connections run one at
                // a time, unlike SQL Server, which runs them concurrently.
                lock (_transactionLog)
                {
                    Run(name, parameters, w);
                }
                WriteDone(w, 0xFE, 0, 0);
            }
            catch (Exception ex)
            {
                // Every failure, an unknown procedure included, is reported as error 50000 at
                // severity 16, whereas SQL Server reports a missing stored procedure as error
                // 2812.
                WriteError(w, 50000, ex.Message, name);
                WriteDone(w, 0xFE, 0x02, 0);
            }
        }

        /// <summary>
        /// Does the work of the stored procedure; parameters that were not sent read as NULL.
        /// </summary>
        private static void Run(string name, Dictionary<string, object> p, BinaryWriter w)
        {
            Func<string, object> value = key => p.ContainsKey(key) ? p[key] : null;
            object[] record;
            switch (name.ToLowerInvariant())
            {
                case "usp_eai_select_runrecords_for_qprocessing":
                    WriteResult(w, new[] { "Process_Name", "Process_Value" }, new[] { typeof(string), typeof(string) },
                        _configuration.Where(c => string.Equals(c[0], value("@sender") as string, StringComparison.OrdinalIgnoreCase)
                                               && string.Equals(c[1], value("@Process_Type") as string, StringComparison.OrdinalIgnoreCase))
                                      .Select(c => new object[] { c[2], c[3] }));
                    break;
                case "eai_logtransactionrequest":
                    record = AddTransaction(value, value("@request_Datetime") ?? DateTime.Now, value("@response"),
                        value("@response_Datetime") ?? (value("@response") == null ? null : (object)DateTime.Now));
                    WriteResult(w, new[] { TransactionLogColumns[0] }, new[] { typeof(long) }, new[] { new[] { record[0] } });
                    break;
                case "eai_logtransactionresponse":
                    if (_transactionLog.TryGetValue(Convert.ToInt64(value("@EAI_Transaction_Log_ID")), out record))
                    {
                        record[7] = value("@response");
                        record[9] = DateTime.Now;
                    }
                    break;
                case "eai_logtransactionrequestresponse":
                    record = AddTransaction(value, value("@requestdatetime"), value("@response"), DateTime.Now);
                    WriteResult(w, new[] { TransactionLogColumns[0] }, new[] { typeof(long) }, new[] { new[] { record[0] } });
                    break;
                case "eai_gettransactionlog":
                    WriteResult(w, TransactionLogColumns, TransactionLogTypes,
                        _transactionLog.Values.Where(t => t[0].Equals(Convert.ToInt64(value("@EAI_Transaction_Log_ID")))));
                    break;
                default:
                    throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }
        }

        private static object[] AddTransaction(Func<string, object> value, object requestTime, object response, object responseTime)
        {
            object[] record = { ++_lastTransactionLogId, value("@EAI_Transaction_Log_Parent_ID"), value("@EAI_Transaction_Type"), value("@Sender"),
                                value("@EAI_Object_Type_ID"), value("@EAI_Object_ID"), value("@request"), response, requestTime, responseTime };
            _transactionLog.Add(_lastTransactionLogId, record);
            return record;
        }

        /// <summary>
        /// Reads a parameter's TYPE_INFO and value: intn, datetimn and nvarchar, short or max.
        /// </summary>
        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                    r.ReadByte();
                    switch (r.ReadByte())
                    {
                        case 0: return null;
                        case 4: return r.ReadInt32();
                        default: return r.ReadInt64();
                    }
                case 0x6F:
                    r.ReadByte();
                    if (r.ReadByte() == 0)
                        return null;
                    return SqlEpoch.AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * 10000000L / 300);
                case 0xE7:
                    ushort maxLength = r.ReadUInt16();
                    r.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = r.ReadUInt16();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
                    }
                    if (r.ReadUInt64() == ulong.MaxValue)
                        return null;
                    MemoryStream text = new MemoryStream();
                    for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
                    {
                        text.Write(r.ReadBytes(chunk), 0, chunk);
                    }
                    return Encoding.Unicode.GetString(text.ToArray());
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served here.");
            }
        }

        /// <summary>
        /// Writes one result set: COLMETADATA, a ROW per row and DONEINPROC with the row count.
        /// Strings go as nvarchar(max), so that requests and responses of any length fit.
        /// </summary>
        private static void WriteResult(BinaryWriter w, string[] names, Type[] types, IEnumerable<object[]> rows)
        {
            w.Write((byte)0x81);
            w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                w.Write(0u);
                w.Write((ushort)0x0001); // nullable
                if (types[i] == typeof(string))
                {
                    w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    w.Write(Collation);
                }
                else
                {
                    w.Write(types[i] == typeof(DateTime) ? (byte)0x6F : (byte)0x26);
                    w.Write(types[i] == typeof(int) ? (byte)4 : (byte)8);
                }
                w.Write((byte)names[i].Length);
                w.Write(Encoding.Unicode.GetBytes(names[i]));
            }
            long count = 0;
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    WriteValue(w, types[i], row[i]);
                }
                count++;
            }
            WriteDone(w, 0xFF, 0x11, count);
        }

        private static void WriteValue(BinaryWriter w, Type type, object value)
        {
            if (type == typeof(string))
            {
                if (value == null)
                {
                    w.Write(ulong.MaxValue);
                    return;
                }
                byte[] text = Encoding.Unicode.GetBytes((string)value);
                w.Write((ulong)text.Length);
                if (text.Length > 0)
                {
                    w.Write(text.Length);
                    w.Write(text);
                }
                w.Write(0);
            }
            else if (value == null)
            {
                w.Write((byte)0);
            }
            else if (type == typeof(DateTime))
            {
                DateTime time = (DateTime)value;
                w.Write((byte)8);
                w.Write((time.Date - SqlEpoch).Days);
                w.Write((uint)Math.Round(time.TimeOfDay.Ticks * 300.0 / 10000000));
            }
            else if (type == typeof(int))
            {
                w.Write((byte)4);
                w.Write(Convert.ToInt32(value));
            }
            else
            {
                w.Write((byte)8);
                w.Write(Convert.ToInt64(value));
            }
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + newValue.Length));
            w.Write(type);
            w.Write((byte)(type == 7 ? newValue.Length : newValue.Length / 2));
            w.Write(newValue);
            w.Write((byte)0); // old value
        }

        private static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private static void WriteError(BinaryWriter w, int number, string message, string procedure)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            byte[] server = Encoding.Unicode.GetBytes("Stubs");
            byte[] proc = Encoding.Unicode.GetBytes(procedure);
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + text.Length + server.Length + proc.Length));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)(text.Length / 2));
            w.Write(text);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)(proc.Length / 2));
            w.Write(proc);
            w.Write(1);
        }
    }
}
