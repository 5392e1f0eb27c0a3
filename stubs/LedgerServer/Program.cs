// Stand-in for the ledger's SQL Server, for runs and tests where no SQL Server can be had. It speaks
// just enough TDS 7.4 on 127.0.0.1 for System.Data.SqlClient to log in (any login is accepted, no TLS)
// and call the one stored procedure the payroll upload uses, [dbo].[P_F_G_UPD_LEDGER_JOURNAL]. It runs
// no SQL: it keeps the journal rows it receives under a new batch number and computes the procedure's
// output parameters from them. Any other procedure gets SQL Server's "Could not find stored procedure".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LedgerServer
{
    public class Server
    {
        const string Procedure = "dbo.P_F_G_UPD_LEDGER_JOURNAL";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpListener listener;
        int lastBatch;

        /// <summary>The rows of @ttLedgerJournal of each call, by batch number, 28 values a row.</summary>
        public ConcurrentDictionary<int, List<object[]>> Batches { get; } = new ConcurrentDictionary<int, List<object[]>>();

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        /// <summary>Listens on 127.0.0.1 at the port (0 takes a free one) and serves each connection on its own thread.</summary>
        public Server(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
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

        static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]));
            Console.WriteLine("Ledger stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    while (ReadMessage(stream, out byte type, out byte[] payload))
                    {
                        var w = new BinaryWriter(new MemoryStream());
                        // Only prelogin, login and RPC messages are answered here; a SQL batch or
                        // an attention message throws and drops the connection, whereas SQL Server
                        // would run the batch or acknowledge the cancel.
                        if (type == 0x12) Prelogin(w);
                        else if (type == 0x10) Login(w);
                        else if (type == 0x03) Rpc(new BinaryReader(new MemoryStream(payload)), w);
                        else throw new NotSupportedException("TDS message type 0x" + type.ToString("X2"));
                        Send(stream, ((MemoryStream)w.BaseStream).ToArray());
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Connection dropped: " + e.Message);
                }
            }
        }

        /// <summary>Reads the packets of one message and joins their payloads; false at the end of the stream.</summary>
        static bool ReadMessage(Stream stream, out byte type, out byte[] payload)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            payload = null;
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8) return false;
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(data);
                message.Write(data);
            } while ((header[1] & 0x01) == 0);
            payload = message.ToArray();
            return true;
        }

        /// <summary>Sends a reply as one packet: the replies here stay far below the packet size of 4096.</summary>
        static void Send(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            stream.Write(new byte[] { 0x04, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 });
            stream.Write(payload);
        }

        static void Prelogin(BinaryWriter w)
        {
            // Option tokens (token, big-endian offset, big-endian length): VERSION, ENCRYPTION, INSTOPT, MARS.
            w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
            w.Write(new byte[] { 16, 0, 0x07, 0xD0, 0, 0 });
            w.Write(new byte[] { 0x02, 0x00, 0x00 }); // encryption not supported, no instance, no MARS
        }

        static void Login(BinaryWriter w)
        {
            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)Collation.Length); t.Write(Collation); t.Write((byte)0); });
            // The packet size is always reported as 4096, whatever size the client asked for in
            // its login, while SQL Server takes the size the client requests within its limits.
            Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, "4096"); BVarChar(t, ""); });
            Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(t, "Ledger stand-in"); t.Write(new byte[] { 16, 0, 0, 0 }); });
            Done(w, 0xFD, 0);
        }

        void Rpc(BinaryReader r, BinaryWriter w)
        {
            r.BaseStream.Position = r.ReadInt32(); // ALL_HEADERS: its first 4 bytes are its total length
            string name = Chars(r, r.ReadUInt16());
            r.ReadUInt16(); // option flags
            if (!string.Equals(name.Replace("[", "").Replace("]", ""), Procedure, StringComparison.OrdinalIgnoreCase))
            {
                Token(w, 0xAA, t =>
                {
                    t.Write(2812); t.Write((byte)1); t.Write((byte)16);
                    string message = "Could not find stored procedure '" + name + "'.";
                    t.Write((ushort)message.Length); t.Write(Encoding.Unicode.GetBytes(message));
                    BVarChar(t, "LEDGER"); BVarChar(t, ""); t.Write(1);
                });
                Done(w, 0xFE, 0x02);
                return;
            }

            List<object[]> rows = null;
            var outputs = new List<(ushort Ordinal, string Name)>();
            for (ushort ordinal = 0; r.BaseStream.Position < r.BaseStream.Length; ordinal++)
            {
                string parameter = Chars(r, r.ReadByte());
                byte status = r.ReadByte();
                byte type = r.ReadByte();
                if (type == 0xF3) rows = ReadTable(r);
                else ReadValue(r, ReadTypeInfo(r, type));
                if ((status & 0x01) != 0) outputs.Add((ordinal, parameter));
            }

            int batch = Interlocked.Increment(ref lastBatch);
            Batches[batch] = rows;
            foreach (object[] row in rows)
                Console.WriteLine("Batch " + batch + ": " + string.Join(" | ", row.Select(v => v ?? "NULL")));
            int validated = rows.Count(row => row[8] != null
                && Enumerable.Range(9, 6).All(i => !string.IsNullOrWhiteSpace(row[i] as string))
                && (row[25] is double debit && debit != 0) != (row[26] is double credit && credit != 0));
            int failed = rows.Count - validated;
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["@chvReturnStatus"] = failed == 0 ? "SUCCESS" : "FAILED",
                ["@intBatchNumber"] = batch,
                ["@intRecordsReceived"] = rows.Count,
                ["@intRecordsValidated"] = validated,
                ["@intRecordsFailed"] = failed,
            };

            w.Write((byte)0x79); w.Write(0); // RETURNSTATUS
            foreach (var (ordinal, parameter) in outputs)
            {
                w.Write((byte)0xAC); w.Write(ordinal); BVarChar(w, parameter); w.Write((byte)0x01);
                w.Write(0); w.Write((ushort)0); // user type, flags
                if (values[parameter] is string text)
                {
                    w.Write((byte)0xA7); w.Write((ushort)50); w.Write(Collation);
                    w.Write((ushort)text.Length); w.Write(Encoding.ASCII.GetBytes(text));
                }
                else
                {
                    w.Write((byte)0x26); w.Write((byte)4); w.Write((byte)4); w.Write((int)values[parameter]);
                }
            }
            Done(w, 0xFE, 0);
        }

        /// <summary>A table-valued parameter: its column metadata, then its rows.</summary>
        static List<object[]> ReadTable(BinaryReader r)
        {
            for (int i = 0; i < 3; i++) Chars(r, r.ReadByte()); // database, schema and type names
            var columns = new (byte Type, int Length)[r.ReadUInt16()];
            for (int i = 0; i < columns.Length; i++)
            {
                r.ReadBytes(6); // user type, flags
                columns[i] = ReadTypeInfo(r, r.ReadByte());
                Chars(r, r.ReadByte());
            }
            r.ReadByte(); // end of the optional metadata
            var rows = new List<object[]>();
            while (r.ReadByte() == 0x01)
                rows.Add(columns.Select(column => ReadValue(r, column)).ToArray());
            return rows;
        }

        static (byte Type, int Length) ReadTypeInfo(BinaryReader r, byte type)
        {
            switch (type)
            {
                case 0x26: case 0x6D: case 0x68: return (type, r.ReadByte());
                case 0xE7: case 0xA7:
                    int length = r.ReadUInt16();
                    r.ReadBytes(5); // collation
                    return (type, length);
                // Only INTN, FLTN, BITN, NVARCHAR and VARCHAR are read here; any other parameter
                // or column type throws and drops the connection, although SQL Server accepts it.
                default: throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        static object ReadValue(BinaryReader r, (byte Type, int Length) column)
        {
            byte[] data;
            if (column.Type == 0xE7 || column.Type == 0xA7)
            {
                if (column.Length == 0xFFFF)
                {
                    if (r.ReadUInt64() == ulong.MaxValue) return null;
                    var parts = new MemoryStream();
                    for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32()) parts.Write(r.ReadBytes((int)chunk));
                    data = parts.ToArray();
                }
                else
                {
                    int length = r.ReadUInt16();
                    if (length == 0xFFFF) return null;
                    data = r.ReadBytes(length);
                }
                return column.Type == 0xE7 ? Encoding.Unicode.GetString(data) : Encoding.ASCII.GetString(data);
            }
            data = r.ReadBytes(r.ReadByte());
            switch (column.Type, data.Length)
            {
                case (_, 0): return null;
                case (0x26, 1): return data[0];
                case (0x26, 2): return BitConverter.ToInt16(data);
                case (0x26, 4): return BitConverter.ToInt32(data);
                case (0x26, 8): return BitConverter.ToInt64(data);
                case (0x6D, 4): return BitConverter.ToSingle(data);
                case (0x6D, 8): return BitConverter.ToDouble(data);
                default: return data[0] != 0; // BITN
            }
        }

        static string Chars(BinaryReader r, int count) => Encoding.Unicode.GetString(r.ReadBytes(count * 2));

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        /// <summary>A token with a 2-byte length ahead of its body.</summary>
        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var t = new BinaryWriter(new MemoryStream());
            body(t);
            w.Write(token);
            w.Write((ushort)t.BaseStream.Length);
            w.Write(((MemoryStream)t.BaseStream).ToArray());
        }

        static void Done(BinaryWriter w, byte token, ushort status)
        {
            w.Write(token); w.Write(status); w.Write((ushort)0); w.Write(0L);
        }
    }
}
