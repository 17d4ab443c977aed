/*
 * Stand-in for SQL Server: a TDS server on loopback that does what the program sends, no more.
 * PRELOGIN without encryption; LOGIN7 accepted without checking credentials (sign-in is not
 * rebuilt) when it names a database that the stand-in holds, refused with SQL Server's error 4060
 * otherwise; RPC calls of the stored procedures that each database keeps as queries in its
 * Procedures table, and of sp_executesql, whose @stmt batch runs with the parameters that @params
 * declares, in these forms: IF ... [ELSE ...], BEGIN ... END, RAISERROR, ROLLBACK TRANSACTION and
 * plain INSERT, UPDATE, DELETE and SELECT. Errors go back as ERROR tokens. The data lives in
 * SQLite, one file per database.
 * Usage: dotnet sqlserver.dll PORT FOLDER SEED.sql...; each seed NAME.sql becomes a fresh
 * database NAME, kept in FOLDER/NAME.db.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

/// <summary>
/// Seeds each database afresh at start, then serves every accepted loopback connection on its own
/// thread with a Session. The Session answers each whole request message with the tokens it wrote
/// to m_Buffer, which Send sends in one go.
/// </summary>
class Program
{
    public static string Folder;

    static void Main(string[] args)
    {
        Folder = args[1];
        Directory.CreateDirectory(Folder);
        for (int i = 2; i < args.Length; i++)
        {
            string file = Path.Combine(Folder, Path.GetFileNameWithoutExtension(args[i]) + ".db");
            File.Delete(file);
            using (SqliteConnection db = new SqliteConnection("Data Source=" + file))
            {
                db.Open();
                SqliteCommand seed = db.CreateCommand();
                seed.CommandText = File.ReadAllText(args[i]);
                seed.ExecuteNonQuery();
            }
        }
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(new Session(client).Run).Start();
        }
    }
}

class Session
{
    const ushort DONE_MORE = 0x1, DONE_ERROR = 0x2, DONE_COUNT = 0x10;
    static readonly Regex Tokens = new Regex(@"\s*('(?:[^']|'')*'|@@?\w+|\w+|<>|!=|<=|>=|\S)");
    static readonly HashSet<string> Keywords = new HashSet<string> {
        "if", "else", "begin", "end", "raiserror", "rollback", "insert", "update", "delete", "select", ";" };

    private readonly TcpClient m_Client;
    private readonly NetworkStream m_Stream;
    private readonly MemoryStream m_Buffer = new MemoryStream();
    private readonly BinaryWriter m_Out;
    private SqliteConnection m_Db;
    private bool m_Failed;
    // The batch being run: its text and tokens, the position, its parameters and @@error.
    private string m_Batch;
    private MatchCollection m_Tokens;
    private int m_Position;
    private Dictionary<string, object> m_Parameters;
    private int m_Error;

    public Session(TcpClient client)
    {
        this.m_Client = client;
        this.m_Stream = client.GetStream();
        this.m_Out = new BinaryWriter(this.m_Buffer, Encoding.Unicode);
    }

    public void Run()
    {
        try
        {
            byte type;
            byte[] message;
            while ((message = this.Receive(out type)) != null)
            {
                this.m_Failed = false;
                // Message types other than PRELOGIN, LOGIN7 and RPC, such as a SQL batch or an
                // attention, get no reply here, whereas SQL Server answers both.
                if (type == 0x12)
                    this.PreLogin();
                else if (type == 0x10)
                    this.Login(message);
                else if (type == 0x03)
                    this.Rpc(message);
                else
                    continue;
                this.Send();
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            if (this.m_Db != null)
                this.m_Db.Dispose();
            this.m_Client.Close();
        }
    }

    // One message: the payloads of its packets up to the one marked end of message.
    private byte[] Receive(out byte type)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        do
        {
            if (!this.ReadFully(header))
                return null;
            type = header[0];
            byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
            if (!this.ReadFully(payload))
                return null;
            message.Write(payload, 0, payload.Length);
        } while ((header[1] & 0x01) == 0);
        return message.ToArray();
    }

    private bool ReadFully(byte[] buffer)
    {
        for (int read = 0, n; read < buffer.Length; read += n)
        {
            if ((n = this.m_Stream.Read(buffer, read, buffer.Length - read)) == 0)
                return false;
        }
        return true;
    }

    // Sends the tokens written so far as tabular result packets of at most 4096 bytes.
    private void Send()
    {
        byte[] data = this.m_Buffer.ToArray();
        this.m_Buffer.SetLength(0);
        int offset = 0;
        byte packetId = 1;
        do
        {
            int size = Math.Min(4088, data.Length - offset);
            bool last = offset + size == data.Length;
            byte[] header = { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 };
            this.m_Stream.Write(header, 0, 8);
            this.m_Stream.Write(data, offset, size);
            offset += size;
        } while (offset < data.Length);
    }

    private void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then their data.
        byte[] options = { 0, 1, 2, 4 };
        byte[][] values = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            this.m_Out.Write(new byte[] { options[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
            offset += values[i].Length;
        }
        this.m_Out.Write((byte)0xFF);
        foreach (byte[] value in values)
            this.m_Out.Write(value);
    }

    private void Login(byte[] login)
    {
        string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
        string file = Path.Combine(Program.Folder, database + ".db");
        if (database.Length == 0 || !File.Exists(file))
        {
            this.Error(4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
            this.Done(0xFD, DONE_ERROR, 0);
            return;
        }
        // A statement waits a second for a lock, as after SET LOCK_TIMEOUT 1000.
        this.m_Db = new SqliteConnection("Data Source=" + file + ";Default Timeout=1");
        this.m_Db.Open();
        this.Token(0xE3, body => { body.Write((byte)1); BVarChar(body, database); BVarChar(body, ""); });
        // Latin1_General_CI_AS, the collation that SqlClient sends its varchar parameters in.
        this.Token(0xE3, body => { body.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }); });
        this.Token(0xAD, body =>
        {
            body.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            BVarChar(body, "Microsoft SQL Server");
            body.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        });
        this.Done(0xFD, 0, 0);
    }

    private void Rpc(byte[] message)
    {
        BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
        reader.ReadBytes((int)reader.ReadUInt32() - 4);
        string procedure = Ucs2(reader, reader.ReadUInt16());
        reader.ReadUInt16();
        Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        try
        {
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Ucs2(reader, reader.ReadByte());
                reader.ReadByte();
                parameters[name] = Value(reader);
            }
            if (string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                this.ExecuteSql(parameters);
            }
            else
            {
                SqliteCommand lookup = new SqliteCommand("SELECT Body FROM Procedures WHERE Name = @name", this.m_Db);
                lookup.Parameters.AddWithValue("@name", procedure);
                string body = lookup.ExecuteScalar() as string;
                if (body == null)
                {
                    this.Error(2812, 16, "Could not find stored procedure '" + procedure + "'.");
                }
                else
                {
                    this.m_Parameters = parameters;
                    this.Execute(body);
                }
            }
        }
        catch (NotSupportedException x)
        {
            this.Error(50000, 16, x.Message);
        }
        catch (SqliteException x)
        {
            this.Failed(x);
        }
        // The DONEPROC comes with no RETURNSTATUS token before it, unlike SQL Server, which
        // reports the procedure's return value, and its row count is always 0.
        this.Done(0xFE, this.m_Failed ? DONE_ERROR : (ushort)0, 0);
    }

    // A parameter's TYPE_INFO and value, for the types that SqlClient sends here.
    private static object Value(BinaryReader reader)
    {
        byte type = reader.ReadByte();
        if (type == 0x26)
        {
            reader.ReadByte();
            switch (reader.ReadByte())
            {
                case 0: return DBNull.Value;
                case 1: return reader.ReadByte();
                case 2: return reader.ReadInt16();
                case 4: return reader.ReadInt32();
                default: return reader.ReadInt64();
            }
        }
        if (type != 0xA7 && type != 0xAF && type != 0xE7 && type != 0xEF)
            throw new NotSupportedException("The stand-in takes no parameters of TDS type 0x" + type.ToString("X2") + ".");
        ushort maxLength = reader.ReadUInt16();
        reader.ReadBytes(5);
        byte[] data;
        if (maxLength == 0xFFFF)
        {
            // PLP: the total length, then chunks up to one of length 0.
            if (reader.ReadUInt64() == ulong.MaxValue)
                return DBNull.Value;
            MemoryStream chunks = new MemoryStream();
            for (int length; (length = reader.ReadInt32()) != 0;)
                chunks.Write(reader.ReadBytes(length), 0, length);
            data = chunks.ToArray();
        }
        else
        {
            ushort length = reader.ReadUInt16();
            if (length == 0xFFFF)
                return DBNull.Value;
            data = reader.ReadBytes(length);
        }
        return (type >= 0xE7 ? Encoding.Unicode : Encoding.Latin1).GetString(data);
    }

    private void ExecuteSql(Dictionary<string, object> parameters)
    {
        object declared;
        parameters.TryGetValue("@params", out declared);
        this.m_Parameters = new Dictionary<string, object>();
        foreach (Match name in Regex.Matches(declared as string ?? "", @"@\w+"))
        {
            if (parameters.ContainsKey(name.Value))
                this.m_Parameters[name.Value] = parameters[name.Value];
        }
        this.m_Batch = parameters["@stmt"] as string ?? "";
        this.m_Tokens = Tokens.Matches(this.m_Batch);
        this.m_Error = 0;
        // A first pass runs nothing and checks the syntax, so that a faulty batch runs no part.
        foreach (bool run in new[] { false, true })
        {
            this.m_Position = 0;
            try
            {
                while (this.m_Position < this.m_Tokens.Count)
                    this.Statement(run);
            }
            catch (FormatException x)
            {
                this.Error(102, 15, x.Message);
                return;
            }
        }
    }

    private string Peek()
    {
        return this.m_Position < this.m_Tokens.Count ? this.m_Tokens[this.m_Position].Groups[1].Value.ToLowerInvariant() : "";
    }

    private string Take()
    {
        string token = this.Peek();
        if (token.Length == 0)
            throw new FormatException("Incorrect syntax near the end of the batch.");
        this.m_Position++;
        return token;
    }

    private void Expect(string token)
    {
        if (this.Take() != token)
            throw new FormatException("Incorrect syntax near '" + this.m_Tokens[this.m_Position - 1].Groups[1].Value + "'.");
    }

    private void Statement(bool run)
    {
        string keyword = this.Take();
        switch (keyword)
        {
            case "if":
                string test = this.Text(false);
                bool condition = run && this.Condition(test);
                this.m_Error = 0;
                this.Statement(run && condition);
                if (this.Peek() == "else")
                {
                    this.m_Position++;
                    this.Statement(run && !condition);
                }
                break;
            case "begin":
                while (this.Peek() != "end")
                    this.Statement(run);
                this.m_Position++;
                break;
            case "raiserror":
                this.Expect("(");
                string text = this.m_Tokens[this.m_Position].Groups[1].Value;
                this.Take();
                this.Expect(",");
                int severity = int.Parse(this.Take());
                this.Expect(",");
                // The state argument is read and dropped: the ERROR token always carries state 1,
                // where SQL Server sends the state given.
                this.Take();
                this.Expect(")");
                if (run)
                    this.m_Error = this.Error(50000, (byte)severity, text.Substring(1, text.Length - 2).Replace("''", "'"));
                break;
            case "rollback":
                if (this.Peek() == "tran" || this.Peek() == "transaction")
                    this.m_Position++;
                // Every ROLLBACK raises error 3903 here, which SQL Server does only when no
                // transaction is open: this server keeps no transactions, so there is never one to
                // roll back.
                if (run)
                    this.m_Error = this.Error(3903, 16, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                break;
            case "insert":
            case "update":
            case "delete":
            case "select":
                this.m_Position--;
                string sql = this.Text(keyword == "insert");
                if (run)
                    this.m_Error = this.Execute(Regex.Replace(sql, @"^(insert|delete)(?!\s+(into|from)\b)", m => m.Value + (m.Value.ToLowerInvariant() == "insert" ? " into" : " from"), RegexOptions.IgnoreCase));
                break;
            case ";":
                break;
            default:
                throw new FormatException("Incorrect syntax near '" + this.m_Tokens[this.m_Position - 1].Groups[1].Value + "'.");
        }
    }

    // The text from here to the next statement at the outer level; an INSERT keeps its SELECT.
    private string Text(bool insert)
    {
        int start = this.m_Position, depth = 0;
        for (; this.m_Position < this.m_Tokens.Count; this.m_Position++)
        {
            string token = this.Peek();
            if (token == "(")
                depth++;
            else if (token == ")")
                depth--;
            else if (depth == 0 && this.m_Position > start && Keywords.Contains(token))
            {
                if (!(insert && token == "select"))
                    break;
                insert = false;
            }
        }
        if (this.m_Position == start)
            throw new FormatException("Incorrect syntax near the end of the batch.");
        Group first = this.m_Tokens[start].Groups[1], last = this.m_Tokens[this.m_Position - 1].Groups[1];
        return this.m_Batch.Substring(first.Index, last.Index + last.Length - first.Index);
    }

    private bool Condition(string condition)
    {
        condition = Regex.Replace(condition, "@@error", this.m_Error.ToString(), RegexOptions.IgnoreCase);
        try
        {
            return Convert.ToInt64(this.Command("SELECT CASE WHEN " + condition + " THEN 1 ELSE 0 END").ExecuteScalar()) == 1;
        }
        catch (SqliteException x)
        {
            this.Failed(x);
            return false;
        }
    }

    private SqliteCommand Command(string sql)
    {
        SqliteCommand command = new SqliteCommand(sql, this.m_Db);
        foreach (KeyValuePair<string, object> parameter in this.m_Parameters)
            command.Parameters.AddWithValue(parameter.Key, parameter.Value);
        return command;
    }

    // Runs one statement: its rows go back as a result set, else the count of rows it changed.
    private int Execute(string sql)
    {
        try
        {
            using (SqliteDataReader reader = this.Command(sql).ExecuteReader())
            {
                if (reader.FieldCount == 0)
                {
                    reader.Close();
                    this.Done(0xFF, DONE_MORE | DONE_COUNT, reader.RecordsAffected);
                    return 0;
                }
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                this.Results(reader, rows);
                return 0;
            }
        }
        catch (SqliteException x)
        {
            return this.Failed(x);
        }
    }

    // COLMETADATA and ROW tokens: columns whose values are all integers are bigint, the others
    // nvarchar(4000).
    private void Results(SqliteDataReader reader, List<object[]> rows)
    {
        bool[] integer = new bool[reader.FieldCount];
        this.m_Out.Write((byte)0x81);
        this.m_Out.Write((ushort)reader.FieldCount);
        for (int i = 0; i < reader.FieldCount; i++)
        {
            // A column of an empty result counts as integer, since TrueForAll is true when there
            // are no rows, so it goes out as bigint whatever SQLite declares; SQL Server sends
            // each column's declared type instead.
            integer[i] = rows.TrueForAll(row => row[i] is long || row[i] is DBNull);
            this.m_Out.Write(0);
            this.m_Out.Write((ushort)1);
            this.m_Out.Write(integer[i] ? new byte[] { 0x26, 8 } : new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
            BVarChar(this.m_Out, reader.GetName(i));
        }
        foreach (object[] row in rows)
        {
            this.m_Out.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                if (row[i] is DBNull)
                {
                    this.m_Out.Write(integer[i] ? new byte[] { 0 } : new byte[] { 0xFF, 0xFF });
                }
                else if (integer[i])
                {
                    this.m_Out.Write((byte)8);
                    this.m_Out.Write((long)row[i]);
                }
                else
                {
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i]));
                    this.m_Out.Write((ushort)text.Length);
                    this.m_Out.Write(text);
                }
            }
        }
        this.Done(0xFF, DONE_MORE | DONE_COUNT, rows.Count);
    }

    // A lock that another connection still holds after the wait is SQL Server's lock time-out.
    private int Failed(SqliteException x)
    {
        if (x.SqliteErrorCode == 5)
            return this.Error(1222, 16, "Lock request time out period exceeded.");
        return this.Error(50000, 16, x.Message);
    }

    private int Error(int number, byte severity, string message)
    {
        this.m_Failed |= severity > 10;
        this.Token(0xAA, body =>
        {
            body.Write(number);
            body.Write((byte)1);
            body.Write(severity);
            body.Write((ushort)message.Length);
            body.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(body, Environment.MachineName);
            BVarChar(body, "");
            // The line number is always 1 and the procedure name empty, where SQL Server gives the
            // line of the failing statement within the batch.
            body.Write(1);
        });
        return number;
    }

    private void Done(byte token, ushort status, long count)
    {
        this.m_Out.Write(token);
        this.m_Out.Write(status);
        this.m_Out.Write((ushort)0);
        this.m_Out.Write(count);
    }

    private void Token(byte token, Action<BinaryWriter> write)
    {
        MemoryStream body = new MemoryStream();
        write(new BinaryWriter(body, Encoding.Unicode));
        this.m_Out.Write(token);
        this.m_Out.Write((ushort)body.Length);
        this.m_Out.Write(body.ToArray());
    }

    private static void BVarChar(BinaryWriter writer, string text)
    {
        writer.Write((byte)text.Length);
        writer.Write(Encoding.Unicode.GetBytes(text));
    }

    private static string Ucs2(BinaryReader reader, int length)
    {
        return Encoding.Unicode.GetString(reader.ReadBytes(length * 2));
    }
}
