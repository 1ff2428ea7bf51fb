// Stands in for the SAP Business One Service Layer: the company database that SQLQueries run on, in SQLite.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class Sql
{
    readonly JsonObject tables;
    readonly Dictionary<string, List<string>> columns = new(StringComparer.OrdinalIgnoreCase);
    SqliteConnection db;

    public Sql(JsonObject tables)
    {
        this.tables = tables ?? new JsonObject();
        Load(new Dictionary<string, List<JsonObject>>());
    }

    // One company database: the schema, the data file's rows, and a row for each entity (and each line of it) of the
    // entity sets that Company.Map names, so that SQL reads what was written through the entity sets.
    public void Load(Dictionary<string, List<JsonObject>> sets)
    {
        db?.Dispose();
        db = new SqliteConnection("Data Source=:memory:");
        db.Open();
        using (var schema = new StreamReader(typeof(Sql).Assembly.GetManifestResourceStream("ServiceLayer.schema.sql")))
            Command(schema.ReadToEnd()).ExecuteNonQuery();
        if (columns.Count == 0)
            foreach (var table in Names("SELECT name FROM sqlite_master WHERE type = 'table'"))
                columns[table] = Names($"SELECT name FROM pragma_table_info('{table}')");
        foreach (var (table, rows) in tables)
            foreach (var row in rows.AsArray().OfType<JsonObject>())
                Insert(table, row.Select(kv => kv.Key).ToList(), c => OData.Val(row[c]));
        foreach (var (set, lines, table) in Company.Map)
            foreach (var e in sets.GetValueOrDefault(set) ?? [])
                foreach (var row in lines == null ? [e] : (e[lines] as JsonArray)?.OfType<JsonObject>() ?? [])
                    if (columns.TryGetValue(table, out var cols)) Insert(table, cols, c => Company.Value(table, c, row, lines == null ? null : e));
    }

    List<string> Names(string text)
    {
        using var r = Command(text).ExecuteReader();
        var names = new List<string>();
        while (r.Read()) names.Add(r.GetString(0));
        return names;
    }

    void Insert(string table, List<string> cols, Func<string, object> value)
    {
        var cmd = Command($"INSERT INTO [{table}] ({string.Join(",", cols.Select(c => $"[{c}]"))}) VALUES ({string.Join(",", cols.Select((_, i) => "@p" + i))})");
        for (int i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("@p" + i, Db(value(cols[i])));
        cmd.ExecuteNonQuery();
    }

    SqliteCommand Command(string text)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = text;
        return cmd;
    }

    static object Db(object v) => v switch
    {
        null => DBNull.Value,
        double d when d == Math.Floor(d) && Math.Abs(d) < 1e15 => (long)d,
        bool b => b ? 1 : 0,
        var o => o,
    };

    // SQL Server idioms that SQLite lacks: TOP n becomes LIMIT n, ISNULL becomes IFNULL.
    public static string Dialect(string sql)
    {
        sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
        var top = Regex.Match(sql, @"\bselect\s+(distinct\s+)?top\s+(\d+)\s", RegexOptions.IgnoreCase);
        if (top.Success) sql = sql[..top.Index] + "select " + top.Groups[1].Value + sql[(top.Index + top.Length)..] + " LIMIT " + top.Groups[2].Value;
        return sql;
    }

    // Runs a stored query; each :name in the text takes the ParamList value of that name.
    public List<JsonObject> Run(string text, Dictionary<string, string> values)
    {
        using var cmd = Command(Dialect(text));
        foreach (var name in Regex.Matches(cmd.CommandText, @"(?<![:\w]):(\w+)").Select(m => m.Groups[1].Value).Distinct())
            cmd.Parameters.AddWithValue(":" + name, values.TryGetValue(name, out var v) ? v
                : throw new SlError(-1, $"Parameter '{name}' has no value in ParamList", 400));
        var rows = new List<JsonObject>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            var row = new JsonObject();
            for (int i = 0; i < r.FieldCount; i++)
                row[r.GetName(i)] = r.GetValue(i) switch { DBNull => null, long l => JsonValue.Create(l), double d => JsonValue.Create(d), var o => JsonValue.Create(o.ToString()) };
            rows.Add(row);
        }
        return rows;
    }
}
