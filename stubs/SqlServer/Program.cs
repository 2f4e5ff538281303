// Stand-in for SQL Server, for this project's tests and example only: it speaks enough TDS 7.4 on
// 127.0.0.1 for System.Data.SqlClient and runs the SQL it receives on PostgreSQL. It does not
// translate T-SQL. Usage: SqlServer PORT "Host=...;Port=..." (PostgreSQL, without user or database).
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

// Accepts clients on the loopback port given first and serves each on its own background thread
// through a Session, which reads TDS messages, runs their SQL unchanged on a PostgreSQL connection
// built from the second argument, and writes the results back as TDS tokens. It acts only on
// prelogin, login, SQL batch, RPC, transaction manager and attention messages; any other message
// type gets no reply, unlike SQL Server.
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, args[1]).Run()) { IsBackground = true }.Start();
}

/// <summary>A TDS type: what TYPE_INFO says, and how a value of it is written and read.</summary>
class TdsType
{
    public byte Type, Precision, Scale;
    public int Length;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    const int Plp = 0xFFFF;

    public static TdsType Of(Type clr, int? size, int? scale)
    {
        if (clr == typeof(short)) return new TdsType { Type = 0x26, Length = 2 };
        if (clr == typeof(int)) return new TdsType { Type = 0x26, Length = 4 };
        if (clr == typeof(long)) return new TdsType { Type = 0x26, Length = 8 };
        if (clr == typeof(bool)) return new TdsType { Type = 0x68, Length = 1 };
        if (clr == typeof(float)) return new TdsType { Type = 0x6D, Length = 4 };
        if (clr == typeof(double)) return new TdsType { Type = 0x6D, Length = 8 };
        if (clr == typeof(decimal)) return new TdsType { Type = 0x6C, Length = 17, Precision = 38, Scale = (byte)(scale ?? 10) };
        if (clr == typeof(DateTime) || clr == typeof(DateOnly)) return new TdsType { Type = 0x6F, Length = 8 };
        if (clr == typeof(byte[])) return new TdsType { Type = 0xA5, Length = Plp };
        return new TdsType { Type = 0xE7, Length = size > 0 && size <= 4000 ? size.Value * 2 : Plp };
    }

    public void WriteInfo(BinaryWriter w)
    {
        w.Write(Type);
        switch (Type)
        {
            case 0x6C: case 0x6A: w.Write((byte)Length); w.Write(Precision); w.Write(Scale); break;
            case 0xE7: case 0xA7: w.Write((ushort)Length); w.Write(Collation); break;
            case 0xA5: case 0xAD: w.Write((ushort)Length); break;
            default: w.Write((byte)Length); break;
        }
    }

    public void WriteValue(BinaryWriter w, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (Type)
        {
            case 0xE7: case 0xA7: case 0xA5: case 0xAD:
                byte[] bytes = isNull ? null : v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                if (Length != Plp) { w.Write((ushort)(isNull ? 0xFFFF : bytes.Length)); if (!isNull) w.Write(bytes); return; }
                if (isNull) { w.Write(ulong.MaxValue); return; }
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0);
                return;
        }
        if (isNull) { w.Write((byte)0); return; }
        switch (Type)
        {
            case 0x26:
                w.Write((byte)Length);
                w.Write(BitConverter.GetBytes(Convert.ToInt64(v)), 0, Length);
                break;
            case 0x68: w.Write((byte)1); w.Write(Convert.ToBoolean(v)); break;
            case 0x6D:
                w.Write((byte)Length);
                if (Length == 4) w.Write(Convert.ToSingle(v)); else w.Write(Convert.ToDouble(v));
                break;
            case 0x6C: case 0x6A:
                var d = Math.Round(Convert.ToDecimal(v), Scale);
                var units = BigInteger.Parse(Math.Abs(d).ToString("F" + Scale).Replace(".", ""));
                var mag = new byte[Length - 1];
                units.ToByteArray(true).CopyTo(mag, 0);
                w.Write((byte)Length); w.Write((byte)(d < 0 ? 0 : 1)); w.Write(mag);
                break;
            default:
                var t = v is DateOnly date ? date.ToDateTime(TimeOnly.MinValue) : Convert.ToDateTime(v);
                var ticks = Math.Min((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3), 25919999u);
                w.Write((byte)8); w.Write((int)(t.Date - new DateTime(1900, 1, 1)).TotalDays); w.Write(ticks);
                break;
        }
    }

    public static TdsType ReadInfo(BinaryReader r)
    {
        var t = new TdsType { Type = r.ReadByte() };
        switch (t.Type)
        {
            case 0x6C: case 0x6A: t.Length = r.ReadByte(); t.Precision = r.ReadByte(); t.Scale = r.ReadByte(); break;
            case 0xE7: case 0xA7: t.Length = r.ReadUInt16(); r.ReadBytes(5); break;
            case 0xA5: case 0xAD: t.Length = r.ReadUInt16(); break;
            default: t.Length = r.ReadByte(); break;
        }
        return t;
    }

    public object ReadValue(BinaryReader r)
    {
        bool text = Type == 0xE7 || Type == 0xA7;
        if (text || Type == 0xA5 || Type == 0xAD)
        {
            byte[] bytes;
            if (Length == Plp)
            {
                if (r.ReadUInt64() == ulong.MaxValue) return null;
                var ms = new MemoryStream();
                for (int n; (n = r.ReadInt32()) > 0;) ms.Write(r.ReadBytes(n));
                bytes = ms.ToArray();
            }
            else
            {
                int n = r.ReadUInt16();
                if (n == 0xFFFF) return null;
                bytes = r.ReadBytes(n);
            }
            if (!text) return bytes;
            return Type == 0xE7 ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
        }
        int len = r.ReadByte();
        if (len == 0) return null;
        var b = r.ReadBytes(len);
        switch (Type)
        {
            case 0x26: return len switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => (object)BitConverter.ToInt64(b) };
            case 0x68: return b[0] != 0;
            case 0x6D: return len == 4 ? (object)BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case 0x6C: case 0x6A:
                var units = (decimal)new BigInteger(b.AsSpan(1), true) / (decimal)Math.Pow(10, Scale);
                return b[0] == 0 ? -units : units;
            default:
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) / 0.3);
        }
    }
}

/// <summary>One client connection and the PostgreSQL session behind it.</summary>
class Session
{
    const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
    readonly TcpClient client;
    readonly Stream stream;
    readonly string pgServer;
    NpgsqlConnection db;
    NpgsqlTransaction tx;
    const int PacketSize = 4096;

    public Session(TcpClient client, string pgServer)
    {
        this.client = client;
        stream = client.GetStream();
        this.pgServer = pgServer;
    }

    public void Run()
    {
        try
        {
            for (var message = Read(); message != null; message = Read())
            {
                var (type, status, data) = message.Value;
                // The reset-connection status bit only rolls back an open transaction here,
                // whereas SQL Server also resets the rest of the session's state.
                if ((status & 0x08) != 0 && tx != null) { tx.Rollback(); tx = null; }
                switch (type)
                {
                    case 0x12: Prelogin(); break;
                    case 0x10: if (!Login(data)) return; break;
                    case 0x01: Batch(data); break;
                    case 0x03: Rpc(data); break;
                    case 0x0E: Transaction(data); break;
                    case 0x06: Send(w => Done(w, 0x20, 0, 0)); break;
                }
            }
        }
        catch (Exception e)
        {
            if (e is not IOException) Console.Error.WriteLine(e);
        }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    (byte, byte, byte[])? Read()
    {
        var body = new MemoryStream();
        byte type, status;
        do
        {
            var header = ReadExact(8);
            if (header == null) return null;
            type = header[0];
            status = header[1];
            var part = ReadExact((header[2] << 8 | header[3]) - 8);
            if (part == null) return null;
            body.Write(part);
        } while ((status & 0x01) == 0);
        return (type, status, body.ToArray());
    }

    byte[] ReadExact(int n)
    {
        var buffer = new byte[n];
        for (int got = 0, k; got < n; got += k)
            if ((k = stream.Read(buffer, got, n - got)) == 0) return null;
        return buffer;
    }

    void Send(Action<BinaryWriter> write)
    {
        var body = new MemoryStream();
        write(new BinaryWriter(body, Encoding.Unicode));
        var data = body.ToArray();
        byte id = 1;
        int room = PacketSize - 8, offset = 0;
        do
        {
            int n = Math.Min(room, data.Length - offset);
            bool last = offset + n == data.Length;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id++, 0 });
            stream.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
        stream.Flush();
    }

    static void BVarChar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    static void UsVarChar(BinaryWriter w, string s) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var ms = new MemoryStream();
        body(new BinaryWriter(ms, Encoding.Unicode));
        w.Write(token); w.Write((ushort)ms.Length); w.Write(ms.ToArray());
    }

    static void Done(BinaryWriter w, ushort status, ushort command, long count, byte token = 0xFD)
    {
        w.Write(token); w.Write(status); w.Write(command); w.Write(count);
    }

    static void Error(BinaryWriter w, int number, string message) => Token(w, 0xAA, t =>
    {
        // Every error goes out with severity 16 and state 1, whatever SQL Server would use, such
        // as severity 14 for a failed login.
        t.Write(number); t.Write((byte)1); t.Write((byte)16);
        UsVarChar(t, message); BVarChar(t, "SqlServerStandIn"); BVarChar(t, ""); t.Write(1);
    });

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue) => Token(w, 0xE3, t =>
    {
        t.Write(type); t.Write((byte)newValue.Length); t.Write(newValue); t.Write((byte)oldValue.Length); t.Write(oldValue);
    });

    /// <summary>
    /// Only these four PostgreSQL error states get the number SQL Server gives the matching error;
    /// every other failure is reported as 50000, where SQL Server would give each its own number.
    /// </summary>
    static int ErrorNumber(Exception e) => (e as PostgresException)?.SqlState switch
    {
        "42P01" => 208,
        "42703" => 207,
        "42601" => 102,
        "23505" => 2627,
        _ => 50000,
    };

    static string Message(Exception e) => e is PostgresException p ? p.MessageText : e.Message;

    void Prelogin() => Send(w =>
    {
        w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
        w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
    });

    bool Login(byte[] d)
    {
        string Field(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        string user = Field(40), database = Field(68);
        var pwd = d.AsSpan(BitConverter.ToUInt16(d, 44), BitConverter.ToUInt16(d, 46) * 2).ToArray();
        for (int i = 0; i < pwd.Length; i++) { int b = pwd[i] ^ 0xA5; pwd[i] = (byte)(b << 4 | b >> 4); }
        string password = Encoding.Unicode.GetString(pwd);
        try
        {
            db = Open(user, password, "postgres");
            var name = database == "" ? null : new NpgsqlCommand("select datname from pg_database where lower(datname) = lower(@n)", db)
                { Parameters = { new("n", database) } }.ExecuteScalar() as string;
            if (database != "" && name == null)
            {
                Send(w => { Error(w, 4060, $"Cannot open database \"{database}\" requested by the login. The login failed."); Done(w, DoneError, 0, 0); });
                return false;
            }
            if (name != null && name != "postgres") { db.Dispose(); db = Open(user, password, name); }
            new NpgsqlCommand(Catalogue, db).ExecuteNonQuery();
        }
        catch (PostgresException e) when (e.SqlState.StartsWith("28"))
        {
            Send(w => { Error(w, 18456, $"Login failed for user '{user}'."); Done(w, DoneError, 0, 0); });
            return false;
        }
        Send(w =>
        {
            EnvChange(w, 7, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, Array.Empty<byte>());
            Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, PacketSize.ToString()); BVarChar(t, PacketSize.ToString()); });
            Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(t, "SqlServerStandIn"); t.Write(new byte[] { 15, 0, 0x07, 0xD0 }); });
            Done(w, 0, 0, 0);
        });
        return true;
    }

    NpgsqlConnection Open(string user, string password, string database)
    {
        var builder = new NpgsqlConnectionStringBuilder(pgServer) { Username = user, Password = password, Database = database, Pooling = false };
        var connection = new NpgsqlConnection(builder.ConnectionString);
        connection.Open();
        return connection;
    }

    // sysobjects and syscomments for the database's own views, functions, procedures and triggers;
    // syscomments holds each text in 4000-character pieces numbered by colid.
    const string Catalogue = @"
create temp view sysobjects as
select c.oid::int as id, c.relname::text as name, 'V'::text as xtype, 'V'::text as type
  from pg_class c join pg_namespace n on n.oid = c.relnamespace
 where c.relkind = 'v' and n.nspname not in ('pg_catalog', 'information_schema') and n.nspname not like 'pg\_%'
union all
select p.oid::int, p.proname::text, case p.prokind when 'p' then 'P' else 'FN' end, case p.prokind when 'p' then 'P' else 'FN' end
  from pg_proc p join pg_namespace n on n.oid = p.pronamespace
 where p.prokind in ('f', 'p') and p.prorettype <> 'trigger'::regtype
   and n.nspname not in ('pg_catalog', 'information_schema') and n.nspname not like 'pg\_%'
union all
select g.oid::int, g.tgname::text, 'TR', 'TR' from pg_trigger g where not g.tgisinternal;
create temp view syscomments as
select o.id, g.colid::smallint as colid, substr(o.text, g.colid * 4000 - 3999, 4000) as text
  from (select id, case xtype when 'V' then 'CREATE VIEW ' || name || E' AS\n' || pg_get_viewdef(id::oid)
                              when 'TR' then pg_get_triggerdef(id::oid)
                              else pg_get_functiondef(id::oid) end as text
          from sysobjects) o,
       generate_series(1, greatest(1, (length(o.text) + 3999) / 4000)) as g(colid);";

    /// <summary>
    /// SET FMTONLY and SET NO_BROWSETABLE are cut out of each batch and so have no effect, where
    /// SQL Server would apply them.
    /// </summary>
    static readonly Regex ClientSettings = new Regex(@"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", RegexOptions.IgnoreCase);

    static BinaryReader AfterHeaders(byte[] d)
    {
        var r = new BinaryReader(new MemoryStream(d), Encoding.Unicode);
        r.BaseStream.Position = r.ReadInt32();
        return r;
    }

    void Batch(byte[] d)
    {
        int start = BitConverter.ToInt32(d, 0);
        var sql = ClientSettings.Replace(Encoding.Unicode.GetString(d, start, d.Length - start), "");
        Send(w =>
        {
            if (sql.Trim() == "") { Done(w, 0, 0, 0); return; }
            try
            {
                using var command = new NpgsqlCommand(sql, db);
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0) continue;
                    var schema = reader.GetColumnSchema();
                    var types = schema.Select(c => TdsType.Of(c.DataType, c.ColumnSize, c.NumericScale)).ToArray();
                    w.Write((byte)0x81); w.Write((ushort)types.Length);
                    for (int i = 0; i < types.Length; i++)
                    {
                        w.Write(0); w.Write((ushort)0x0001);
                        types[i].WriteInfo(w);
                        BVarChar(w, schema[i].ColumnName == "?column?" ? "" : schema[i].ColumnName);
                    }
                    long rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < types.Length; i++)
                            types[i].WriteValue(w, reader.IsDBNull(i) ? null : reader.GetValue(i));
                    }
                    Done(w, DoneMore | DoneCount, 0xC1, rows);
                } while (reader.NextResult());
                var changes = reader.Statements.Where(s => s.StatementType is StatementType.Insert or StatementType.Update or StatementType.Delete or StatementType.Merge).ToList();
                Done(w, changes.Count > 0 ? DoneCount : (ushort)0, 0, changes.Sum(s => (long)s.RecordsAffected));
            }
            catch (Exception e) when (e is NpgsqlException or InvalidCastException or NotSupportedException)
            {
                Error(w, ErrorNumber(e), Message(e));
                Done(w, DoneError, 0, 0);
            }
        });
    }

    void Rpc(byte[] d)
    {
        var r = AfterHeaders(d);
        int nameLength = r.ReadUInt16();
        // A procedure sent by number instead of by name becomes '#' and that number, which names
        // no PostgreSQL procedure, so the CALL below fails.
        var procedure = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : new string(r.ReadChars(nameLength));
        r.ReadUInt16();
        var parameters = new List<(string Name, bool Output, TdsType Type, object Value)>();
        while (r.BaseStream.Position < d.Length)
        {
            var name = new string(r.ReadChars(r.ReadByte()));
            bool output = (r.ReadByte() & 0x01) != 0;
            var type = TdsType.ReadInfo(r);
            parameters.Add((name, output, type, type.ReadValue(r)));
        }
        procedure = Regex.Replace(procedure.Replace("[", "").Replace("]", ""), @"^dbo\.", "", RegexOptions.IgnoreCase);
        Send(w =>
        {
            try
            {
                using var command = new NpgsqlCommand($"CALL {procedure}({string.Join(", ", parameters.Select((p, i) => $"{p.Name.TrimStart('@')} => @p{i}"))})", db);
                for (int i = 0; i < parameters.Count; i++) command.Parameters.AddWithValue("p" + i, parameters[i].Value ?? DBNull.Value);
                using var reader = command.ExecuteReader();
                bool row = reader.FieldCount > 0 && reader.Read();
                for (int i = 0; i < parameters.Count; i++)
                {
                    var p = parameters[i];
                    if (!p.Output || !row) continue;
                    int column = Enumerable.Range(0, reader.FieldCount).FirstOrDefault(c => reader.GetName(c).Equals(p.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase), -1);
                    if (column < 0) continue;
                    w.Write((byte)0xAC); w.Write((ushort)i); BVarChar(w, p.Name); w.Write((byte)0x01); w.Write(0); w.Write((ushort)0);
                    p.Type.WriteInfo(w);
                    p.Type.WriteValue(w, reader.IsDBNull(column) ? null : reader.GetValue(column));
                }
                // The return status is always 0, where SQL Server returns the value the procedure
                // returns.
                w.Write((byte)0x79); w.Write(0);
                Done(w, 0, 0xE0, 0, 0xFE);
            }
            catch (Exception e) when (e is NpgsqlException or InvalidCastException or NotSupportedException)
            {
                Error(w, ErrorNumber(e), Message(e));
                Done(w, DoneError, 0xE0, 0, 0xFE);
            }
        });
    }

    void Transaction(byte[] d)
    {
        var request = AfterHeaders(d).ReadUInt16();
        var descriptor = BitConverter.GetBytes((long)db.ProcessID);
        Send(w =>
        {
            // Only begin, commit and rollback requests act. The isolation level sent with begin is
            // not read, and any other request, such as a savepoint, gets a bare DONE, where SQL
            // Server would carry it out.
            if (request == 5)
            {
                tx = db.BeginTransaction();
                EnvChange(w, 8, descriptor, Array.Empty<byte>());
            }
            else if (request == 7 || request == 8)
            {
                if (request == 7) tx?.Commit(); else tx?.Rollback();
                tx = null;
                EnvChange(w, (byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), descriptor);
            }
            Done(w, 0, 0, 0);
        });
    }
}
