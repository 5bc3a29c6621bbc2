// Stand-in for SQL Server (which can't be had here): a small TDS 7.4 server on 127.0.0.1 that runs, for
// real, exactly the SQL that cim sends, on a SystemSetting table (id, setting, value) kept in a JSON file.
// Database images are its own .charmsqlbak files: JSON holding the logical files and SystemSetting rows.
// Usage: mono SqlServerStandIn.exe [--port 10174] [--data sqlserver-data.json] [--version 12.0.6024.0]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace SqlServerStandIn
{
    public class BackupFile
    {
        public string LogicalName { get; set; }
        public string PhysicalName { get; set; }
        public string Type { get; set; }
    }

    public class DatabaseImage
    {
        public List<BackupFile> Files { get; set; } = new List<BackupFile>();
        public List<Dictionary<string, object>> SystemSetting { get; set; } = new List<Dictionary<string, object>>();
    }

    public class SqlError : Exception
    {
        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }

        public int Number { get; }
    }

    /// <summary>
    /// A result: named columns (int or nvarchar) and rows, or only a count of affected rows.
    /// </summary>
    public class Result
    {
        public string[] Columns = new string[0];
        public List<object[]> Rows = new List<object[]>();
        public long Count;

        public bool IsInt(int column) => Columns[column] == "id" || Rows.Any(r => r[column] is int);
    }

    public class Database
    {
        readonly string _path;
        readonly string _version;
        readonly object _lock = new object();
        DatabaseImage _data;

        public Database(string path, string version)
        {
            _path = path;
            _version = version;
            _data = File.Exists(path) ? JsonConvert.DeserializeObject<DatabaseImage>(File.ReadAllText(path)) : new DatabaseImage();
        }

        static readonly string Value = @"(@\w+|'(?:[^']|'')*'|-?\d+|NULL)";

        public Result Execute(string sql, IDictionary<string, object> parameters)
        {
            sql = sql.Trim().TrimEnd(';').Trim();
            lock (_lock)
            {
                Match m;
                if ((m = Regex.Match(sql, @"^SELECT\s+SERVERPROPERTY\s*\(\s*'ProductVersion'\s*\)$", RegexOptions.IgnoreCase)).Success)
                {
                    // Returns the --version option as given, unlike SQL Server, which reports its
                    // own build.
                    return new Result { Columns = new[] { "" }, Rows = { new object[] { _version } }, Count = 1 };
                }
                if ((m = Regex.Match(sql, @"^SELECT\s+(.+?)\s+FROM\s+SystemSetting(?:\s+WHERE\s+(\w+)\s*=\s*" + Value + ")?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                {
                    var rows = Where(m.Groups[2].Value, m.Groups[3].Value, parameters).ToList();
                    var columns = m.Groups[1].Value.Split(',').Select(c => c.Trim()).ToArray();
                    if (columns.Length == 1 && Regex.IsMatch(columns[0], @"^COUNT\s*\(\s*\*\s*\)$", RegexOptions.IgnoreCase))
                    {
                        return new Result { Columns = new[] { "" }, Rows = { new object[] { rows.Count } }, Count = 1 };
                    }
                    if (columns.Length == 1 && columns[0] == "*")
                    {
                        columns = new[] { "id", "setting", "value" };
                    }
                    var result = new Result { Columns = columns.Select(Column).ToArray() };
                    result.Rows.AddRange(rows.Select(r => result.Columns.Select(c => Get(r, c)).ToArray()));
                    result.Count = result.Rows.Count;
                    return result;
                }
                if ((m = Regex.Match(sql, @"^UPDATE\s+SystemSetting\s+SET\s+(\w+)\s*=\s*" + Value + @"\s+WHERE\s+(\w+)\s*=\s*" + Value + "$", RegexOptions.IgnoreCase)).Success)
                {
                    var rows = Where(m.Groups[3].Value, m.Groups[4].Value, parameters).ToList();
                    var column = Column(m.Groups[1].Value);
                    var value = Evaluate(m.Groups[2].Value, parameters);
                    foreach (var row in rows)
                    {
                        Set(row, column, value);
                    }
                    Save();
                    return new Result { Count = rows.Count };
                }
                if ((m = Regex.Match(sql, @"^INSERT\s+INTO\s+SystemSetting\s*\(([^)]*)\)\s*VALUES\s*\(([^)]*)\)$", RegexOptions.IgnoreCase)).Success)
                {
                    var columns = m.Groups[1].Value.Split(',').Select(c => Column(c.Trim())).ToArray();
                    var values = Regex.Matches(m.Groups[2].Value, Value).Cast<Match>().Select(v => Evaluate(v.Value, parameters)).ToArray();
                    // Both a count mismatch and a listed id column raise error 110 here. SQL
                    // Server uses 109 when there are more columns than values, and 544 for an
                    // explicit value in an identity column.
                    if (columns.Length != values.Length || columns.Contains("id"))
                    {
                        throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
                    }
                    var id = _data.SystemSetting.Select(r => Convert.ToInt32(r["id"])).DefaultIfEmpty(0).Max() + 1;
                    var stored = new Dictionary<string, object> { { "id", id }, { "setting", null }, { "value", null } };
                    for (var i = 0; i < columns.Length; i++)
                    {
                        Set(stored, columns[i], values[i]);
                    }
                    _data.SystemSetting.Add(stored);
                    Save();
                    return new Result { Count = 1 };
                }
                if ((m = Regex.Match(sql, @"^RESTORE\s+FILELISTONLY\s+FROM\s+DISK\s*=\s*('(?:[^']|'')*')$", RegexOptions.IgnoreCase)).Success)
                {
                    var image = ReadImage((string)Evaluate(m.Groups[1].Value, parameters));
                    // Only three columns come back, while SQL Server's RESTORE FILELISTONLY
                    // returns many more per file, such as FileGroupName and Size.
                    var result = new Result { Columns = new[] { "LogicalName", "PhysicalName", "Type" } };
                    result.Rows.AddRange(image.Files.Select(f => new object[] { f.LogicalName, f.PhysicalName, f.Type }));
                    result.Count = result.Rows.Count;
                    return result;
                }
                if ((m = Regex.Match(sql, @"^RESTORE\s+DATABASE\s+(\w+)\s+FROM\s+DISK\s*=\s*('(?:[^']|'')*')(?:\s+WITH\s+(.*))?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                {
                    // Only charm can be restored here; SQL Server restores or creates any named
                    // database.
                    if (!m.Groups[1].Value.Equals("charm", StringComparison.OrdinalIgnoreCase))
                    {
                        throw new SqlError(3234, "This stand-in holds only the charm database.");
                    }
                    var image = ReadImage((string)Evaluate(m.Groups[2].Value, parameters));
                    // MOVE clauses are only checked by logical name and their TO paths are
                    // ignored, whereas SQL Server places the restored files at those paths.
                    foreach (Match move in Regex.Matches(m.Groups[3].Value, @"MOVE\s+('(?:[^']|'')*')\s+TO\s+('(?:[^']|'')*')", RegexOptions.IgnoreCase))
                    {
                        var logicalName = (string)Evaluate(move.Groups[1].Value, parameters);
                        if (image.Files.All(f => f.LogicalName != logicalName))
                        {
                            throw new SqlError(3234, $"Logical file '{logicalName}' is not part of database 'charm'.");
                        }
                    }
                    _data.SystemSetting = image.SystemSetting;
                    Save();
                    return new Result();
                }
                // Any statement not matched above gets error 102, which in SQL Server means
                // incorrect syntax and carries a different message.
                throw new SqlError(102, "The SQL Server stand-in does not run this statement: " + sql);
            }
        }

        static DatabaseImage ReadImage(string path)
        {
            if (!File.Exists(path))
            {
                throw new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.).");
            }
            return JsonConvert.DeserializeObject<DatabaseImage>(File.ReadAllText(path));
        }

        IEnumerable<Dictionary<string, object>> Where(string column, string value, IDictionary<string, object> parameters)
        {
            if (column == "")
            {
                return _data.SystemSetting;
            }
            var wanted = Evaluate(value, parameters);
            var name = Column(column);
            return _data.SystemSetting.Where(r => wanted != null && Equals(Normalize(Get(r, name)), Normalize(wanted))).ToList();
        }

        static object Normalize(object value)
        {
            return value is string s ? s.ToLowerInvariant() : value is long || value is int ? (object)Convert.ToInt32(value) : value;
        }

        static string Column(string name)
        {
            var column = name.Trim().ToLowerInvariant();
            if (column != "id" && column != "setting" && column != "value")
            {
                throw new SqlError(207, $"Invalid column name '{name.Trim()}'.");
            }
            return column;
        }

        static object Get(Dictionary<string, object> row, string column)
        {
            var value = row.TryGetValue(column, out var v) ? v : null;
            return column == "id" ? (object)Convert.ToInt32(value) : value as string;
        }

        static void Set(Dictionary<string, object> row, string column, object value)
        {
            if (column == "id")
            {
                throw new SqlError(8102, "Cannot update identity column 'id'.");
            }
            row[column] = value?.ToString();
        }

        static object Evaluate(string token, IDictionary<string, object> parameters)
        {
            if (token.StartsWith("@"))
            {
                if (!parameters.TryGetValue(token, out var value))
                {
                    throw new SqlError(137, $"Must declare the scalar variable \"{token}\".");
                }
                return value;
            }
            if (token.StartsWith("'"))
            {
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            }
            if (token.Equals("NULL", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return int.Parse(token);
        }

        void Save()
        {
            File.WriteAllText(_path, JsonConvert.SerializeObject(_data, Formatting.Indented));
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string> { { "--port", "10174" }, { "--data", "sqlserver-data.json" }, { "--version", "12.0.6024.0" } };
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                options[args[i]] = args[i + 1];
            }

            var database = new Database(options["--data"], options["--version"]);
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(options["--port"]));
            listener.Start();
            Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{options["--port"]}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new TdsSession(client, database, options["--version"]).Run()) { IsBackground = true }.Start();
            }
        }
    }
}
