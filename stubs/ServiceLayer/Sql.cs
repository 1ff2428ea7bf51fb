// Stands in for the SAP Business One Service Layer: the company database that SQLQueries run on, in SQLite.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class Sql
{
    readonly SqliteConnection db = new("Data Source=:memory:");

    public Sql(JsonObject tables)
    {
        db.Open();
        using (var schema = new StreamReader(typeof(Sql).Assembly.GetManifestResourceStream("ServiceLayer.schema.sql")))
            Command(schema.ReadToEnd()).ExecuteNonQuery();
        foreach (var (table, rows) in tables ?? new JsonObject())
            foreach (var row in rows.AsArray().OfType<JsonObject>())
            {
                var cols = row.Select(kv => kv.Key).ToList();
                var cmd = Command($"INSERT INTO [{table}] ({string.Join(",", cols.Select(c => $"[{c}]"))}) VALUES ({string.Join(",", cols.Select((_, i) => "@p" + i))})");
                for (int i = 0; i < cols.Count; i++) cmd.Parameters.AddWithValue("@p" + i, Db(row[cols[i]]));
                cmd.ExecuteNonQuery();
            }
    }

    SqliteCommand Command(string text)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = text;
        return cmd;
    }

    static object Db(JsonNode n) => OData.Val(n) switch
    {
        null => DBNull.Value,
        double d when d == Math.Floor(d) && Math.Abs(d) < 1e15 => (long)d,
        bool b => b ? 1 : 0,
        var v => v,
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
