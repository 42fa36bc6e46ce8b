/*
 * Stand-in for the host's SQL Server (databases ION_Network and ION_Data). It speaks TDS on
 * 127.0.0.1 as far as System.Data.SqlClient uses it (prelogin without encryption, SQL login, SQL
 * batches, sp_executesql calls, begin/commit/rollback) and hands the SQL to SQLite, one database
 * file per catalog in the data folder; at start, each <catalog>.sql beside it makes the catalog's
 * file when that is absent. What SQLite lacks of the T-SQL the project sends is rewritten here.
 * Settings: SQL_STANDIN_PORT (default 14330) and SQL_STANDIN_DATA (default ./data).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

// A catalog's schema script runs only when its database file does not exist yet, so data left in
// the data folder is kept from one start to the next.
int port = int.Parse(Environment.GetEnvironmentVariable("SQL_STANDIN_PORT") ?? "14330");
string dataDir = Path.GetFullPath(Environment.GetEnvironmentVariable("SQL_STANDIN_DATA") ?? "data");
Directory.CreateDirectory(dataDir);
foreach (string schema in Directory.GetFiles(AppContext.BaseDirectory, "*.sql"))
    TdsSession.CreateDatabase(dataDir, Path.GetFileNameWithoutExtension(schema), File.ReadAllText(schema));
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", data in " + dataDir);
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new TdsSession(client, dataDir).Run()) { IsBackground = true }.Start();
}

class TdsSession
{
    const byte Batch = 1, Rpc = 3, Attention = 6, Reply = 4, Login7 = 0x10, TransactionManager = 0x0E, PreLogin = 0x12;
    const byte ColMetadata = 0x81, RowToken = 0xD1, DoneToken = 0xFD, DoneProc = 0xFE, ErrorToken = 0xAA, EnvChange = 0xE3, LoginAck = 0xAD;
    const ushort DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttention = 0x20;
    // SQL_Latin1_General_CP1_CI_AS
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    readonly TcpClient client;
    readonly NetworkStream stream;
    readonly string dataDir;
    SqliteConnection db;
    int packetSize = 4096;
    long transactionId;

    public TdsSession(TcpClient client, string dataDir)
    {
        this.client = client;
        this.dataDir = dataDir;
        stream = client.GetStream();
    }

    public void Run()
    {
        try
        {
            byte type;
            byte[] message;
            while ((message = ReadMessage(out type)) != null)
            {
                var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
                switch (type)
                {
                    case PreLogin: WritePreLogin(reply); break;
                    case Login7: DoLogin(message, reply); break;
                    case Batch: Execute(Encoding.Unicode.GetString(message[SkipHeaders(message)..]), new List<KeyValuePair<string, object>>(), reply, DoneToken); break;
                    case Rpc: DoRpc(message, reply); break;
                    case TransactionManager: DoTransaction(message, reply); break;
                    case Attention: WriteDone(reply, DoneToken, DoneAttention, 0); break;
                    // Any other packet type, such as a bulk load, throws here and so ends the
                    // session and closes the connection, where SQL Server would answer it.
                    default: throw new InvalidDataException("TDS packet type " + type + " is not supported.");
                }
                Send(((MemoryStream)reply.BaseStream).ToArray());
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
        }
        finally
        {
            db?.Dispose();
            client.Close();
        }
    }

    // A message may span several packets; the last one has the end-of-message bit.
    byte[] ReadMessage(out byte type)
    {
        var message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExactly(header)) return null;
            type = header[0];
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body)) return null;
            message.Write(body, 0, body.Length);
            if ((header[1] & 1) != 0) return message.ToArray();
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
            if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0) return false;
        return true;
    }

    void Send(byte[] data)
    {
        int chunk = packetSize - 8, offset = 0;
        byte packetId = 1;
        do
        {
            int length = Math.Min(chunk, data.Length - offset);
            bool last = offset + length == data.Length;
            stream.Write(new byte[] { Reply, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
            stream.Write(data, offset, length);
            offset += length;
        } while (offset < data.Length);
    }

    static int SkipHeaders(byte[] message) => BitConverter.ToInt32(message, 0);

    void WritePreLogin(BinaryWriter w)
    {
        // Options: VERSION (6 bytes), ENCRYPTION = not supported, INSTOPT, MARS off; then terminator.
        byte[] values = { 11, 0, 0, 0, 0, 0, /* encryption */ 2, /* instance */ 0, /* mars */ 0 };
        byte[][] options = { new byte[] { 0, 0, 6 }, new byte[] { 1, 0, 1 }, new byte[] { 2, 0, 1 }, new byte[] { 4, 0, 1 } };
        int offset = options.Length * 5 + 1, valueAt = 0;
        foreach (byte[] option in options)
        {
            w.Write(option[0]);
            WriteUInt16BE(w, offset + valueAt);
            WriteUInt16BE(w, option[2]);
            valueAt += option[2];
        }
        w.Write((byte)0xFF);
        w.Write(values);
    }

    static void WriteUInt16BE(BinaryWriter w, int value)
    {
        w.Write((byte)(value >> 8));
        w.Write((byte)value);
    }

    void DoLogin(byte[] login, BinaryWriter w)
    {
        packetSize = Math.Clamp(BitConverter.ToInt32(login, 8), 512, 32767);
        // Only the packet size and the database name are taken from the login; the user name and
        // password are never read, so any login succeeds, where SQL Server refuses a wrong one.
        string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
        if (database.Length == 0) database = "master";
        // Any catalog name opens, because SQLite creates a missing file empty, unlike SQL Server,
        // which refuses a login to a database it does not have.
        OpenDatabase(database);

        WriteEnvChange(w, 1, Text(database), Text("master"));
        WriteEnvChange(w, 7, Collation, new byte[0]);
        WriteEnvChange(w, 4, Text(packetSize.ToString()), Text("4096"));

        byte[] name = Encoding.Unicode.GetBytes("SQL Server stand-in");
        w.Write(LoginAck);
        w.Write((ushort)(1 + 4 + 1 + name.Length + 4));
        w.Write((byte)1);
        // The TDS version that the client asked for, in the reply's byte order.
        w.Write(new[] { login[7], login[6], login[5], login[4] });
        w.Write((byte)(name.Length / 2));
        w.Write(name);
        w.Write(new byte[] { 11, 0, 0, 0 });
        WriteDone(w, DoneToken, 0, 0);
    }

    public static void CreateDatabase(string dataDir, string database, string schema)
    {
        string file = Path.Combine(dataDir, database + ".db");
        if (File.Exists(file)) return;
        using var db = new SqliteConnection(ConnectionString(file));
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=WAL;" + schema;
        command.ExecuteNonQuery();
    }

    static string ConnectionString(string file) => new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();

    void OpenDatabase(string database)
    {
        db = new SqliteConnection(ConnectionString(Path.Combine(dataDir, database + ".db")));
        db.Open();
    }

    static byte[] Text(string value) => Encoding.Unicode.GetBytes(value);

    // The new and old values are sent with their length: characters for text, bytes otherwise.
    static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        bool text = type == 1 || type == 4;
        w.Write(EnvChange);
        w.Write((ushort)(3 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write((byte)(text ? newValue.Length / 2 : newValue.Length));
        w.Write(newValue);
        w.Write((byte)(text ? oldValue.Length / 2 : oldValue.Length));
        w.Write(oldValue);
    }

    static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        // A result set's rows are counted as a SELECT's; the statement's count (token last) is not.
        w.Write((ushort)((status & DoneMore) != 0 ? 0xC1 : 0));
        w.Write(count);
    }

    void DoTransaction(byte[] message, BinaryWriter w)
    {
        ushort request = BitConverter.ToUInt16(message, SkipHeaders(message));
        // Only begin, commit and rollback are handled; the isolation level and transaction name in
        // the request are ignored, and the descriptor is a per-connection counter.
        byte[] id = BitConverter.GetBytes(request == 5 ? ++transactionId : transactionId);
        string sql = request == 5 ? "BEGIN" : request == 7 ? "COMMIT" : request == 8 ? "ROLLBACK" : null;
        if (sql == null)
        {
            WriteError(w, "Transaction request " + request + " is not supported.");
            WriteDone(w, DoneToken, DoneError, 0);
            return;
        }
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
        catch (SqliteException ex)
        {
            WriteError(w, ex.Message);
            WriteDone(w, DoneToken, DoneError, 0);
            return;
        }
        if (request == 5)
            WriteEnvChange(w, 8, id, new byte[0]);
        else
            WriteEnvChange(w, (byte)(request == 7 ? 9 : 10), new byte[0], id);
        WriteDone(w, DoneToken, 0, 0);
    }

    // sp_executesql: @stmt, @params (their declarations), then the parameters' values.
    void DoRpc(byte[] message, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        r.BaseStream.Position = SkipHeaders(message);
        ushort nameLength = r.ReadUInt16();
        string procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
        r.ReadUInt16();
        var parameters = new List<KeyValuePair<string, object>>();
        while (r.BaseStream.Position < message.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            parameters.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
        }
        if ((procedure != "#10" && !procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) || parameters.Count == 0)
        {
            WriteError(w, "Only sp_executesql is supported, not " + procedure + ".");
            WriteDone(w, DoneProc, DoneError, 0);
            return;
        }
        // The @params declarations are skipped without being checked, so each value is bound by
        // name with the type it was read as, not the type declared for it.
        Execute((string)parameters[0].Value, parameters.Skip(2).ToList(), w, DoneProc);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
                r.ReadByte();
                byte length = r.ReadByte();
                if (length == 0) return null;
                byte[] b = r.ReadBytes(length);
                if (type == 0x6D) return length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0) : length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // VARCHAR
            case 0xAF: // CHAR
            case 0xA5: // VARBINARY
            case 0xAD: // BINARY
                bool max = r.ReadUInt16() == 0xFFFF;
                if (type != 0xA5 && type != 0xAD) r.ReadBytes(5);
                byte[] data = max ? ReadPlp(r) : ReadShortData(r);
                if (data == null || type == 0xA5 || type == 0xAD) return data;
                return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
            default:
                throw new InvalidDataException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }
    }

    static byte[] ReadShortData(BinaryReader r)
    {
        ushort length = r.ReadUInt16();
        return length == 0xFFFF ? null : r.ReadBytes(length);
    }

    static byte[] ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var data = new MemoryStream();
        for (uint chunk; (chunk = r.ReadUInt32()) != 0;)
            data.Write(r.ReadBytes((int)chunk));
        return data.ToArray();
    }

    void Execute(string sql, List<KeyValuePair<string, object>> parameters, BinaryWriter w, byte doneToken)
    {
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = Rewrite(sql);
            foreach (var parameter in parameters)
                command.Parameters.AddWithValue(parameter.Key.ToLowerInvariant(), parameter.Value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount > 0)
                    WriteResultSet(reader, w);
            } while (reader.NextResult());
            int affected = reader.RecordsAffected;
            // One done token ends the whole batch with SQLite's total of changed rows, where SQL
            // Server sends one for each statement.
            WriteDone(w, doneToken, affected >= 0 ? DoneCount : (ushort)0, Math.Max(affected, 0));
        }
        catch (SqliteException ex)
        {
            WriteError(w, ex.Message);
            WriteDone(w, doneToken, DoneError, 0);
        }
    }

    static readonly Regex Qualified = new Regex(@"\b(?:\w+\.(?:dbo)?\.|dbo\.)(?=\w)", RegexOptions.IgnoreCase);
    static readonly Regex InsertWithoutInto = new Regex(@"\binsert\s+(?!into\b)", RegexOptions.IgnoreCase);
    static readonly Regex UpdateFrom = new Regex(@"^\s*update\s+(\w+)\s+set\s+(.*?)\s+from\s+(\w+)\s+(\w+)\s+((?:inner\s+)?join\s.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex DeleteFrom = new Regex(@"^\s*delete\s+(?:from\s+)?(\w+)\s+from\s+(\w+)\s+(\w+)\s+((?:inner\s+)?join\s.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex LiteralOrParameter = new Regex(@"'(?:[^']|'')*'|@\w+");

    // T-SQL to SQLite: catalog-qualified names, INSERT without INTO, UPDATE/DELETE with a FROM join
    // (acting on the aliased table's rows), and parameter names without regard to case.
    static string Rewrite(string sql)
    {
        sql = Qualified.Replace(sql, "");
        sql = InsertWithoutInto.Replace(sql, "INSERT INTO ");
        sql = UpdateFrom.Replace(sql, "UPDATE $1 SET $2 WHERE rowid IN (SELECT $4.rowid FROM $3 $4 $5)");
        sql = DeleteFrom.Replace(sql, "DELETE FROM $1 WHERE rowid IN (SELECT $3.rowid FROM $2 $3 $4)");
        return LiteralOrParameter.Replace(sql, m => m.Value[0] == '@' ? m.Value.ToLowerInvariant() : m.Value);
    }

    // Integers go out as int (bigint when one does not fit), reals as float, blobs as varbinary and
    // the rest as nvarchar; a column with no value takes its declared type.
    void WriteResultSet(SqliteDataReader reader, BinaryWriter w)
    {
        int columns = reader.FieldCount;
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[columns];
            reader.GetValues(row);
            rows.Add(row);
        }
        var types = new byte[columns];
        w.Write(ColMetadata);
        w.Write((ushort)columns);
        for (int c = 0; c < columns; c++)
        {
            // Column types come from the values returned, or from SQLite's declared type when all
            // are null, so the same column can go out as int in one query and bigint or
            // nvarchar(max) in another.
            var values = rows.Select(row => row[c]).Where(v => v != DBNull.Value).ToList();
            string declared = reader.GetDataTypeName(c).ToUpperInvariant();
            if (values.Count > 0 ? values.All(v => v is long) : declared.Contains("INT"))
                types[c] = (byte)(values.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 4 : 8);
            else if (values.Count > 0 ? values.All(v => v is double) : declared.Contains("REAL") || declared.Contains("FLOA"))
                types[c] = 0x6D;
            else if (values.Count > 0 && values.All(v => v is byte[]))
                types[c] = 0xA5;
            else
                types[c] = 0xE7;

            w.Write(0);
            w.Write((ushort)1); // nullable
            if (types[c] == 4 || types[c] == 8)
                w.Write(new byte[] { 0x26, types[c] });
            else if (types[c] == 0x6D)
                w.Write(new byte[] { 0x6D, 8 });
            else
            {
                w.Write(types[c]);
                w.Write((ushort)0xFFFF);
                if (types[c] == 0xE7) w.Write(Collation);
            }
            byte[] name = Text(reader.GetName(c));
            w.Write((byte)(name.Length / 2));
            w.Write(name);
        }
        foreach (object[] row in rows)
        {
            w.Write(RowToken);
            for (int c = 0; c < columns; c++)
            {
                object value = row[c];
                if (types[c] == 4 || types[c] == 8 || types[c] == 0x6D)
                {
                    if (value == DBNull.Value) { w.Write((byte)0); continue; }
                    w.Write(types[c] == 0x6D ? (byte)8 : types[c]);
                    if (types[c] == 4) w.Write((int)(long)value);
                    else if (types[c] == 8) w.Write((long)value);
                    else w.Write((double)value);
                    continue;
                }
                // nvarchar(max) and varbinary(max) values are sent as one PLP chunk.
                if (value == DBNull.Value) { w.Write(ulong.MaxValue); continue; }
                byte[] data = types[c] == 0xA5 ? (byte[])value : Text(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                w.Write((ulong)data.Length);
                if (data.Length > 0)
                {
                    w.Write(data.Length);
                    w.Write(data);
                }
                w.Write(0);
            }
        }
        WriteDone(w, DoneToken, DoneMore | DoneCount, rows.Count);
    }

    static void WriteError(BinaryWriter w, string message)
    {
        byte[] text = Text(message), server = Text("standin");
        w.Write(ErrorToken);
        w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
        // Every error carries number 50000, state 1 and severity 16 whatever went wrong, unlike
        // SQL Server's own error numbers.
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)(text.Length / 2));
        w.Write(text);
        w.Write((byte)(server.Length / 2));
        w.Write(server);
        w.Write((byte)0);
        w.Write(0);
    }
}
