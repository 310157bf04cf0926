// SQL Server stand-in, not SQL Server: a small TDS server for System.Data.SqlClient that keeps its
// databases in memory and runs only the T-SQL statement shapes that the setup back end sends.
// Start: dotnet run --project stubs/SqlServerStandIn -- PORT; it listens on the address of the
// DbConnectionString setting in its App.config.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
   public class Column
   {
      public string Name, Type;
      public int Length;
   }

   public class Table
   {
      public List<Column> Columns = new List<Column>();
      public List<object[]> Rows = new List<object[]>();
      public int NextId = 1;
   }

   public class StatementException : Exception
   {
      public readonly int Number;

      public StatementException(int number, string format, params object[] args)
         : base(string.Format(format, args))
      {
         Number = number;
      }
   }

   public class Server
   {
      /// <summary>
      /// Databases live only in memory, are shared by all connections and are lost when the process
      /// ends, unlike SQL Server, which keeps them on disk.
      /// </summary>
      private static readonly Dictionary<string, Dictionary<string, Table>> Databases =
         new Dictionary<string, Dictionary<string, Table>>(StringComparer.OrdinalIgnoreCase) { { "master", NewDatabase() } };
      private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
      private Stream _stream;
      private BinaryWriter _w;
      private Table _identityInsert;
      private string _db = "master", _loginDb = "master";

      public static void Main(string[] args)
      {
         var host = Regex.Match(ConfigurationManager.AppSettings["DbConnectionString"], @"Data Source=([^,;]+)").Groups[1].Value;
         Start(IPAddress.Parse(host), int.Parse(args[0]));
         Console.WriteLine("SQL Server stand-in listening on {0},{1}", host, args[0]);
         Thread.Sleep(Timeout.Infinite);
      }

      public static void Start(IPAddress address, int port)
      {
         var listener = new TcpListener(address, port);
         listener.Start();
         new Thread(() =>
         {
            while (true)
            {
               var client = listener.AcceptTcpClient();
               new Thread(() => new Server().Serve(client)) { IsBackground = true }.Start();
            }
         }) { IsBackground = true }.Start();
      }

      private static Dictionary<string, Table> NewDatabase()
      {
         return new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
      }

      private void Serve(TcpClient client)
      {
         using (client)
         using (_stream = client.GetStream())
         {
            byte[] header;
            for (var msg = Read(out header); msg != null; msg = Read(out header))
            {
               var output = new MemoryStream();
               _w = new BinaryWriter(output);
               if ((header[1] & 0x08) != 0)
               {
                  _db = _loginDb;
                  _identityInsert = null;
               }
               if (header[0] == 0x12)
                  _w.Write(new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 });
               else if (header[0] == 0x10)
                  Login(msg);
               else if (header[0] == 0x01 || header[0] == 0x03)
                  Request(msg, header[0] == 0x03);
               else
                  Done(0x20, 0);
               Send(output.ToArray());
            }
         }
      }

      private byte[] Read(out byte[] header)
      {
         var msg = new MemoryStream();
         header = null;
         byte[] packet;
         do
         {
            if ((packet = ReadBytes(8)) == null)
               return null;
            header = header ?? packet;
            msg.Write(ReadBytes((packet[2] << 8 | packet[3]) - 8));
         } while ((packet[1] & 0x01) == 0);
         return msg.ToArray();
      }

      private byte[] ReadBytes(int count)
      {
         var bytes = new byte[count];
         for (int done = 0, n; done < count; done += n)
         {
            try
            {
               if ((n = _stream.Read(bytes, done, count - done)) == 0)
                  return null;
            }
            catch (IOException)
            {
               return null;
            }
         }
         return bytes;
      }

      private void Send(byte[] data)
      {
         const int size = 4088;
         for (var i = 0; i == 0 || i < data.Length; i += size)
         {
            var n = Math.Min(size, data.Length - i);
            _stream.Write(new byte[] { 0x04, (byte)(i + n >= data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)(i / size + 1), 0 }, 0, 8);
            _stream.Write(data, i, n);
         }
      }

      private void Login(byte[] msg)
      {
         // Only the database name is read from the login. Any user name and password are accepted,
         // and the database is not checked to exist, unlike SQL Server, which authenticates the
         // login and refuses an unknown database.
         _db = _loginDb = Text(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
         if (_db.Length == 0)
            _db = _loginDb = "master";
         _w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
         _w.Write(Collation);
         _w.Write((byte)0);
         const string name = "SQL Server stand-in";
         _w.Write((byte)0xAD);
         _w.Write((short)(10 + name.Length * 2));
         _w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
         BVarChar(name);
         _w.Write(new byte[] { 0x10, 0x00, 0x00, 0x00 });
         Done(0, 0);
      }

      /// <summary>
      /// Runs a SQL batch, or an sp_executesql RPC: its statement, declarations, then values.
      /// </summary>
      private void Request(byte[] msg, bool rpc)
      {
         var pos = BitConverter.ToInt32(msg, 0);
         if (!rpc)
         {
            Execute(Text(msg, pos, msg.Length - pos), null);
            return;
         }
         pos += 6;
         var values = new List<KeyValuePair<string, object>>();
         while (pos < msg.Length)
         {
            var name = Text(msg, pos + 1, msg[pos] * 2);
            pos += msg[pos] * 2 + 2;
            object value = null;
            if (msg[pos++] == 0xE7)
            {
               var max = BitConverter.ToUInt16(msg, pos);
               pos += 7;
               if (max == 0xFFFF)
               {
                  var total = BitConverter.ToInt64(msg, pos);
                  pos += 8;
                  if (total != -1)
                  {
                     var sb = new StringBuilder();
                     for (int n; (n = BitConverter.ToInt32(msg, pos)) != 0; pos += 4 + n)
                        sb.Append(Text(msg, pos + 4, n));
                     value = sb.ToString();
                     pos += 4;
                  }
               }
               else
               {
                  var length = BitConverter.ToUInt16(msg, pos);
                  pos += 2;
                  if (length != 0xFFFF)
                  {
                     value = Text(msg, pos, length);
                     pos += length;
                  }
               }
            }
            else
            {
               int length = msg[++pos];
               pos++;
               if (length == 1)
                  value = msg[pos] != 0;
               else if (length > 1)
                  value = length == 4 ? BitConverter.ToInt32(msg, pos) : BitConverter.ToInt64(msg, pos);
               pos += length;
            }
            values.Add(new KeyValuePair<string, object>(name, value));
         }
         Execute((string)values[0].Value, values.Skip(2).ToDictionary(v => v.Key, v => v.Value, StringComparer.OrdinalIgnoreCase));
      }

      private void Execute(string sql, Dictionary<string, object> args)
      {
         // The batch is split at every semicolon, even one inside a string literal, and SET
         // FMTONLY and SET NO_BROWSETABLE are dropped without running; SQL Server parses the batch
         // instead.
         var statements = Regex.Replace(sql, @"\bSET\s+(FMTONLY|NO_BROWSETABLE)\s+(ON|OFF)\s*;?", "", RegexOptions.IgnoreCase)
            .Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
         if (statements.Count == 0)
            Done(0, 0);
         for (var i = 0; i < statements.Count; i++)
         {
            try
            {
               long? count;
               lock (Databases)
                  count = Run(statements[i], args ?? new Dictionary<string, object>());
               Done((count.HasValue ? 0x10 : 0) | (i < statements.Count - 1 ? 0x01 : 0), count ?? 0);
            }
            catch (StatementException ex)
            {
               _w.Write((byte)0xAA);
               _w.Write((short)(14 + ex.Message.Length * 2));
               _w.Write(ex.Number);
               _w.Write(new byte[] { 1, 16 });
               _w.Write((short)ex.Message.Length);
               _w.Write(Encoding.Unicode.GetBytes(ex.Message));
               BVarChar("");
               BVarChar("");
               _w.Write(1);
               Done(0x02, 0);
               return;
            }
         }
      }

      /// <summary>
      /// Runs one statement; returns the rows it counts, or null for one that counts none.
      /// </summary>
      private long? Run(string sql, Dictionary<string, object> args)
      {
         var db = Databases[_db];
         Match m;
         if ((m = Is(sql, @"^CREATE DATABASE \[(.*)\]$")).Success)
         {
            var name = m.Groups[1].Value.Replace("]]", "]");
            if (Databases.ContainsKey(name))
               throw new StatementException(1801, "Database '{0}' already exists. Choose a different database name.", name);
            Databases[name] = NewDatabase();
            return null;
         }
         if ((m = Is(sql, @"^use \[(.*)\]$")).Success)
         {
            var name = m.Groups[1].Value.Replace("]]", "]");
            if (!Databases.ContainsKey(name))
               throw new StatementException(911, "Database '{0}' does not exist. Make sure that the name is entered correctly.", name);
            _w.Write((byte)0xE3);
            _w.Write((short)(3 + (name.Length + _db.Length) * 2));
            _w.Write((byte)1);
            BVarChar(name);
            BVarChar(_db);
            _db = name;
            return null;
         }
         // Only the identity key column of a CREATE TABLE is kept, and any further columns in the
         // statement are ignored, whereas SQL Server creates them all.
         if ((m = Is(sql, @"^CREATE TABLE \[dbo\]\.\[(\w+)\]\s*\(\s*\[(\w+)\] \[int\] IDENTITY\(1,1\) NOT NULL,")).Success)
         {
            if (db.ContainsKey(m.Groups[1].Value))
               throw new StatementException(2714, "There is already an object named '{0}' in the database.", m.Groups[1].Value);
            db[m.Groups[1].Value] = new Table { Columns = { new Column { Name = m.Groups[2].Value, Type = "identity" } } };
            return null;
         }
         if ((m = Is(sql, @"^ALTER TABLE (?:dbo\.)?(\w+) ADD \[(.+?)\] (\w+)(?:\((\d+)\))?\s*(?:DEFAULT\(.*\))?\s*NULL$")).Success)
         {
            var table = GetTable(db, m.Groups[1].Value);
            var column = new Column { Name = m.Groups[2].Value.Replace("]]", "]"), Type = m.Groups[3].Value.ToLower(),
                                      Length = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 1 };
            if (table.Columns.Any(c => c.Name.Equals(column.Name, StringComparison.OrdinalIgnoreCase)))
               throw new StatementException(2705, "Column names in each table must be unique. Column name '{0}' in table '{1}' is specified more than once.", column.Name, m.Groups[1].Value);
            // Only int, bit and nvarchar columns are accepted, where SQL Server knows many more
            // types.
            if (!new[] { "int", "bit", "nvarchar" }.Contains(column.Type))
               throw new StatementException(2715, "Column, parameter, or variable #1: Cannot find data type {0}.", column.Type);
            table.Columns.Add(column);
            table.Rows = table.Rows.Select(r => r.Concat(new object[] { null }).ToArray()).ToList();
            return null;
         }
         if ((m = Is(sql, @"^IF\s+EXISTS\s*\(.*OBJECT_ID\(N'\[dbo\]\.\[(\w+)\]'\).*\)\s*DROP TABLE \[dbo\]\.\[\1\]$")).Success)
         {
            db.Remove(m.Groups[1].Value);
            return null;
         }
         if ((m = Is(sql, @"^SELECT \[name\] FROM sys\.objects WHERE type in \(N'U'\)(?: AND \((.*)\))?$")).Success)
         {
            var tables = new Table { Columns = { new Column { Name = "name", Type = "nvarchar", Length = 128 } } };
            tables.Rows = db.Keys.Select(k => new object[] { k }).ToList();
            return Select(tables, m.Groups[1], args, int.MaxValue);
         }
         if ((m = Is(sql, @"^SELECT (?:TOP\s*\((\d+)\)\s*)?\* FROM (\w+)(?: WHERE (.*))?$")).Success)
            return Select(GetTable(db, m.Groups[2].Value), m.Groups[3], args, m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : int.MaxValue);
         if ((m = Is(sql, @"^SET IDENTITY_INSERT (\w+) (ON|OFF)$")).Success)
         {
            _identityInsert = m.Groups[2].Value.ToUpper() == "ON" ? GetTable(db, m.Groups[1].Value) : null;
            return null;
         }
         if ((m = Is(sql, @"^INSERT INTO (\w+) \((.*)\) VALUES \((.*)\)$")).Success)
         {
            var table = GetTable(db, m.Groups[1].Value);
            var row = new object[table.Columns.Count];
            var names = m.Groups[2].Value.Split(',').Select(n => n.Trim(' ', '[', ']')).ToList();
            // Each value must be a parameter name; a literal value raises error 137, where SQL
            // Server would store it.
            var values = m.Groups[3].Value.Split(',').Select(n => n.Trim()).ToList();
            for (var i = 0; i < names.Count; i++)
            {
               var index = GetIndex(table, names[i]);
               var value = GetArg(args, values[i]);
               row[index] = value == null ? null : table.Columns[index].Type == "nvarchar" ? Convert.ToString(value)
                  : table.Columns[index].Type == "bit" ? (object)Convert.ToBoolean(value) : Convert.ToInt32(value);
               if (row[index] is string && ((string)row[index]).Length > table.Columns[index].Length)
                  throw new StatementException(8152, "String or binary data would be truncated.");
            }
            if (row[0] != null && _identityInsert != table)
               throw new StatementException(544, "Cannot insert explicit value for identity column in table '{0}' when IDENTITY_INSERT is set to OFF.", m.Groups[1].Value);
            row[0] = row[0] ?? table.NextId;
            table.NextId = Math.Max(table.NextId, (int)row[0] + 1);
            table.Rows.Add(row);
            return 1;
         }
         if ((m = Is(sql, @"^DELETE FROM (\w+)(?: WHERE (.*))?$")).Success)
         {
            var table = GetTable(db, m.Groups[1].Value);
            return table.Rows.RemoveAll(r => Where(table, r, m.Groups[2], args));
         }
         // Any other statement shape, even valid T-SQL, is refused with error 102 and a message of
         // its own.
         throw new StatementException(102, "The stand-in does not run this statement: {0}", sql);
      }

      private static Match Is(string sql, string pattern)
      {
         return Regex.Match(sql, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
      }

      private static Table GetTable(Dictionary<string, Table> db, string name)
      {
         Table table;
         if (!db.TryGetValue(name, out table))
            throw new StatementException(208, "Invalid object name '{0}'.", name);
         return table;
      }

      private static int GetIndex(Table table, string column)
      {
         var index = table.Columns.FindIndex(c => c.Name.Equals(column, StringComparison.OrdinalIgnoreCase));
         if (index < 0)
            throw new StatementException(207, "Invalid column name '{0}'.", column);
         return index;
      }

      private static object GetArg(Dictionary<string, object> args, string name)
      {
         object value;
         if (!args.TryGetValue(name, out value))
            throw new StatementException(137, "Must declare the scalar variable \"{0}\".", name);
         return value;
      }

      /// <summary>
      /// Evaluates a WHERE clause of "column = @param" terms joined by AND and OR.
      /// </summary>
      private static bool Where(Table table, object[] row, Group where, Dictionary<string, object> args)
      {
         return !where.Success || Regex.Split(where.Value, @"\s+OR\s+", RegexOptions.IgnoreCase).Any(or =>
            Regex.Split(or, @"\s+AND\s+", RegexOptions.IgnoreCase).All(term =>
            {
               var t = Regex.Match(term.Trim(), @"^\[?(\w+)\]?\s*=\s*(@\w+)$");
               if (!t.Success)
                  throw new StatementException(102, "Incorrect syntax near '{0}'.", term);
               // Only column = @param terms joined by AND and OR are understood. Values are
               // compared as strings, so a NULL column equals a NULL or empty parameter, whereas
               // in SQL Server a comparison with NULL is never true.
               return Convert.ToString(row[GetIndex(table, t.Groups[1].Value)]) == Convert.ToString(GetArg(args, t.Groups[2].Value));
            }));
      }

      private long Select(Table table, Group where, Dictionary<string, object> args, int top)
      {
         var rows = table.Rows.Where(r => Where(table, r, where, args)).Take(top).ToList();
         _w.Write((byte)0x81);
         _w.Write((short)table.Columns.Count);
         foreach (var column in table.Columns)
         {
            _w.Write(0);
            _w.Write((short)(column.Type == "identity" ? 0x10 : 0x09));
            if (column.Type == "identity")
               _w.Write((byte)0x38);
            else if (column.Type == "nvarchar")
            {
               _w.Write((byte)0xE7);
               _w.Write((short)(column.Length * 2));
               _w.Write(Collation);
            }
            else
               _w.Write(column.Type == "int" ? new byte[] { 0x26, 0x04 } : new byte[] { 0x68, 0x01 });
            BVarChar(column.Name);
         }
         foreach (var row in rows)
         {
            _w.Write((byte)0xD1);
            for (var i = 0; i < row.Length; i++)
            {
               var type = table.Columns[i].Type;
               if (type == "nvarchar")
               {
                  _w.Write((ushort)(row[i] == null ? 0xFFFF : ((string)row[i]).Length * 2));
                  _w.Write(Encoding.Unicode.GetBytes((string)row[i] ?? ""));
               }
               else if (type == "identity")
                  _w.Write((int)row[i]);
               else if (row[i] == null)
                  _w.Write((byte)0);
               else if (type == "int")
               {
                  _w.Write((byte)4);
                  _w.Write((int)row[i]);
               }
               else
                  _w.Write(new byte[] { 1, (byte)((bool)row[i] ? 1 : 0) });
            }
         }
         return rows.Count;
      }

      private void Done(int status, long count)
      {
         _w.Write((byte)0xFD);
         _w.Write((short)status);
         _w.Write((short)0);
         _w.Write(count);
      }

      private void BVarChar(string text)
      {
         _w.Write((byte)text.Length);
         _w.Write(Encoding.Unicode.GetBytes(text));
      }

      private static string Text(byte[] bytes, int index, int count)
      {
         return Encoding.Unicode.GetString(bytes, index, count);
      }
   }
}
