// Stands in for the SAP Business One Service Layer: OData values, comparisons, $filter, keys and query options.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class OData
{
    // Document object types: entity set, object code, enum name. A filter on DocObjectCode may use either form.
    public static readonly (string Set, string Code, string Name)[] Docs =
    {
        ("Invoices", "13", "oInvoices"), ("CreditNotes", "14", "oCreditNotes"), ("DeliveryNotes", "15", "oDeliveryNotes"),
        ("Orders", "17", "oOrders"), ("PurchaseInvoices", "18", "oPurchaseInvoices"),
        ("PurchaseDeliveryNotes", "20", "oPurchaseDeliveryNotes"), ("PurchaseOrders", "22", "oPurchaseOrders"),
        ("Quotations", "23", "oQuotations"), ("StockTransfers", "67", "oStockTransfer"),
        ("InventoryTransferRequests", "1250000001", "oInventoryTransferRequest"), ("Drafts", "112", "oDrafts"),
    };

    public static object Val(JsonNode n) => n is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.String => v.GetValue<string>(),
        JsonValueKind.Number => double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    } : n?.ToJsonString();

    static string Str(object o) => o switch { null => "", double d => d.ToString(CultureInfo.InvariantCulture), bool b => b ? "true" : "false", _ => o.ToString() };

    // A filter on a tYES/tNO property may use SAP's Y/N too.
    static object Alias(object o) => o is string s && (Docs.FirstOrDefault(d => d.Name.Equals(s, StringComparison.OrdinalIgnoreCase)).Code
        ?? (s == "tYES" ? "Y" : s == "tNO" ? "N" : null)) is string c ? c : o;

    // Numbers compare as numbers (a quoted number against a numeric property too); text compares without case, as SQL Server does.
    public static int? Cmp(object a, object b)
    {
        if (a == null || b == null) return a == null && b == null ? 0 : null;
        a = Alias(a); b = Alias(b);
        if ((a is double || b is double) && double.TryParse(Str(a), NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && double.TryParse(Str(b), NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return x.CompareTo(y);
        return string.Compare(Str(a), Str(b), StringComparison.OrdinalIgnoreCase);
    }

    public static int Order(object a, object b) => Cmp(a, b) ?? (a == null ? -1 : 1);

    public static bool True(object o) => o is bool b && b;

    public static double Num(JsonNode n) => double.TryParse(Str(Val(n)), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;

    // Query string: an option given twice (two $filter) is refused, as OData allows each option once.
    public static Dictionary<string, string> Query(string qs)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in qs.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = part.IndexOf('=');
            string k = Uri.UnescapeDataString(i < 0 ? part : part[..i]), v = i < 0 ? "" : Uri.UnescapeDataString(part[(i + 1)..]);
            if (d.ContainsKey(k)) throw new FormatException($"Query option '{k}' is given more than once");
            d[k] = v;
        }
        return d;
    }

    static readonly Regex Lit = new(@"\s*(?:(\w+)\s*=\s*)?('(?:[^']|'')*'|[^,]+)\s*,?");

    // Key in parentheses: 5, 'CODE', or Name='X',FieldID=1.
    public static List<(string Name, object Value)> Key(string s) =>
        Lit.Matches(s).Select(m => (m.Groups[1].Success ? m.Groups[1].Value : null, Literal(m.Groups[2].Value.Trim()))).ToList();

    static object Literal(string t) =>
        t.StartsWith('\'') ? t[1..^1].Replace("''", "'")
        : t == "null" ? null : t == "true" ? true : t == "false" ? false
        : double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : t;

    public static JsonObject Select(JsonObject e, string sel) => sel == null ? (JsonObject)e.DeepClone()
        : new JsonObject(sel.Split(',').Select(s => s.Trim()).Where(s => s != "").Distinct()
            .Select(s => KeyValuePair.Create(s, e[s]?.DeepClone())));

    // PATCH: objects merge; a collection's lines merge by LineNum (partners' addresses by RowNum, contacts by
    // InternalCode) and new lines are added; when B1S-ReplaceCollectionsOnPatch is true, the lines that the PATCH leaves
    // out are removed.
    public static void Merge(JsonObject into, JsonObject from, bool replace)
    {
        foreach (var (k, v) in from.ToList())
        {
            if (into[k] is JsonObject o && v is JsonObject p) Merge(o, p, replace);
            else if (into[k] is JsonArray a && v is JsonArray b)
            {
                var kept = new JsonArray();
                foreach (var item in b)
                {
                    var key = item is JsonObject lo ? new[] { "LineNum", "RowNum", "InternalCode" }.FirstOrDefault(n => lo[n] != null) : null;
                    var line = key != null ? a.OfType<JsonObject>().FirstOrDefault(x => Cmp(Val(x[key]), Val(item[key])) == 0) : null;
                    // The open quantity of a line follows a change of its quantity.
                    if (line?["RemainingOpenQuantity"] != null && item["Quantity"] != null)
                        line["RemainingOpenQuantity"] = Num(line["RemainingOpenQuantity"]) + Num(item["Quantity"]) - Num(line["Quantity"]);
                    if (line != null) Merge(line, (JsonObject)item, replace); else if (!replace) a.Add(item?.DeepClone());
                    if (replace) kept.Add((line ?? item)?.DeepClone());
                }
                if (replace) into[k] = kept;
            }
            else into[k] = v?.DeepClone();
        }
    }

    // $filter: eq ne gt ge lt le, and or not, parentheses, startswith endswith contains substringof tolower toupper.
    public static Func<JsonObject, object> Filter(string s)
    {
        var toks = Regex.Matches(s, @"'(?:[^']|'')*'|[(),]|[^\s(),']+").Select(m => m.Value).ToList();
        int p = 0;
        string Peek() => p < toks.Count ? toks[p] : "";
        bool Is(string w) => Peek().Equals(w, StringComparison.OrdinalIgnoreCase);
        void Expect(string w) { if (!Is(w)) throw new FormatException($"'{w}' expected in $filter at '{Peek()}'"); p++; }

        Func<JsonObject, object> Or()
        {
            var l = And();
            while (Is("or")) { p++; var a = l; var b = And(); l = e => True(a(e)) || True(b(e)); }
            return l;
        }
        Func<JsonObject, object> And()
        {
            var l = Not();
            while (Is("and")) { p++; var a = l; var b = Not(); l = e => True(a(e)) && True(b(e)); }
            return l;
        }
        Func<JsonObject, object> Not()
        {
            if (!Is("not")) return Compare();
            p++;
            var a = Not();
            return e => !True(a(e));
        }
        Func<JsonObject, object> Compare()
        {
            var l = Primary();
            var op = Peek().ToLowerInvariant();
            // OData also defines the arithmetic operators add, sub, mul, div and mod, but they are
            // not parsed here: such a token is left over, and the filter is refused with a
            // FormatException.
            if (op is not ("eq" or "ne" or "gt" or "ge" or "lt" or "le")) return l;
            p++;
            var r = Primary();
            return e =>
            {
                var c = Cmp(l(e), r(e));
                return op switch { "eq" => c == 0, "ne" => c != 0, "gt" => c > 0, "ge" => c >= 0, "lt" => c < 0, _ => c <= 0 };
            };
        }
        Func<JsonObject, object> Primary()
        {
            var t = Peek(); p++;
            if (t == "(") { var x = Or(); Expect(")"); return x; }
            if (t.StartsWith('\'') || t == "null" || t == "true" || t == "false" || double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            {
                var lit = Literal(t);
                return _ => lit;
            }
            // Only the six functions below are known here. OData also defines others, such as
            // length, indexof, substring, trim, concat and the date parts, and a filter that uses
            // one of them fails with Unknown function.
            if (Is("("))
            {
                p++;
                var args = new List<Func<JsonObject, object>> { Or() };
                while (Is(",")) { p++; args.Add(Or()); }
                Expect(")");
                Func<JsonObject, string> A(int i) => e => Str(args[i](e));
                var cmp = StringComparison.OrdinalIgnoreCase;
                return t.ToLowerInvariant() switch
                {
                    "startswith" => e => A(0)(e).StartsWith(A(1)(e), cmp),
                    "endswith" => e => A(0)(e).EndsWith(A(1)(e), cmp),
                    "contains" => e => A(0)(e).Contains(A(1)(e), cmp),
                    "substringof" => e => A(1)(e).Contains(A(0)(e), cmp),
                    "tolower" => e => A(0)(e).ToLowerInvariant(),
                    "toupper" => e => A(0)(e).ToUpperInvariant(),
                    _ => throw new FormatException($"Unknown function '{t}' in $filter"),
                };
            }
            if (t == "" || t == ")" || t == ",") throw new FormatException("Value expected in $filter");
            var path = t.Split('/');
            return e => Val(path.Aggregate((JsonNode)e, (n, k) => n is JsonObject o ? o[k] : null));
        }

        var f = Or();
        if (p < toks.Count) throw new FormatException($"Unexpected '{Peek()}' in $filter");
        return f;
    }
}
