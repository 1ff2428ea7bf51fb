// Stands in for the SAP Business One Service Layer: sessions, entity sets, actions, services, SQLQueries and $batch.
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.Sqlite;
using static OData;

class SlError(int code, string message, int status) : Exception(message)
{
    public int Code = code, Status = status;
}

record Reply(int Status, string Body = null, string Type = "application/json;odata=minimalmetadata;charset=utf-8", string[] Cookies = null);

class ServiceLayer
{
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static SlError NoMatch => new(-2028, "No matching records found (ODBC -2028)", 404);

    // Keys of the entity sets that the plug-in reads by key or creates; U_ user tables are keyed by Code, documents by DocEntry.
    static readonly Dictionary<string, string[]> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["BusinessPartners"] = ["CardCode"], ["Items"] = ["ItemCode"], ["UserTablesMD"] = ["TableName"],
        ["UserFieldsMD"] = ["TableName", "FieldID"], ["SQLQueries"] = ["SqlCode"], ["PriceLists"] = ["PriceListNo"],
        ["SalesPersons"] = ["SalesEmployeeCode"], ["PickLists"] = ["Absoluteentry"], ["BlanketAgreements"] = ["AgreementNo"],
        ["Series"] = ["Series"], ["PaymentTermsTypes"] = ["GroupNumber"], ["Warehouses"] = ["WarehouseCode"], ["ShippingTypes"] = ["Code"],
        ["UnitOfMeasurements"] = ["AbsEntry"], ["ProductTrees"] = ["TreeCode"], ["ItemGroups"] = ["Number"],
    };

    readonly object gate = new();
    readonly JsonObject data;
    readonly Sql sql;
    readonly HashSet<string> sessions = new();
    Dictionary<string, List<JsonObject>> sets = new(StringComparer.OrdinalIgnoreCase);
    bool written = true;

    // The data file: CompanyDB, Users (name -> password), CompanyInfo, AdminInfo, Entities (set -> entities), Tables (table -> rows).
    public ServiceLayer(JsonObject data)
    {
        this.data = data;
        sql = new Sql(data["Tables"] as JsonObject);
        foreach (var (set, list) in data["Entities"] as JsonObject ?? new JsonObject())
            foreach (var e in list.AsArray().OfType<JsonObject>()) Create(set, (JsonObject)e.DeepClone(), true);
        // Every company holds the sales employee -1.
        if (Find("SalesPersons", [(null, -1)]) == null)
            Create("SalesPersons", new JsonObject { ["SalesEmployeeCode"] = -1, ["SalesEmployeeName"] = "-No Sales Employee-", ["CommissionForSalesEmployee"] = 0 }, true);
    }

    static string[] KeyOf(string set) => Keys.TryGetValue(set, out var k) ? k : set.StartsWith("U_", StringComparison.OrdinalIgnoreCase) ? ["Code"] : ["DocEntry"];

    static (string Set, string Code, string Name) DocOf(string set) => Docs.FirstOrDefault(d => d.Set.Equals(set, StringComparison.OrdinalIgnoreCase));

    List<JsonObject> Set(string name) => sets.TryGetValue(name, out var l) ? l : sets[name] = new();

    JsonObject Find(string set, List<(string Name, object Value)> key)
    {
        var names = KeyOf(set);
        return Set(set).FirstOrDefault(e => key.Select((k, i) => Cmp(Val(e[k.Name ?? names[i]]), k.Value) == 0).All(b => b));
    }

    static JsonObject Obj(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return new JsonObject();
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(body.Trim()));
        return JsonNode.Parse(ref reader) as JsonObject ?? throw new SlError(-1, "JSON object expected", 400);
    }

    static JsonValue Next(IEnumerable<JsonObject> list, string prop, int first = 1) =>
        JsonValue.Create(list.Select(e => (int?)Num(e[prop])).Max() + 1 ?? first);

    JsonObject Create(string set, JsonObject e, bool loading = false)
    {
        var list = Set(set);
        var doc = DocOf(set);
        var series = set.Equals("Series", StringComparison.OrdinalIgnoreCase) || e["Series"] == null ? null
            : Set("Series").FirstOrDefault(s => Cmp(Val(s["Series"]), Val(e["Series"])) == 0);
        if (doc.Set != null)
        {
            e["DocEntry"] ??= Next(list, "DocEntry");
            // A DocNum in the body counts only with HandWritten tYES; the data file's entities keep theirs.
            if (!loading && Cmp(Val(e["HandWritten"]), "tYES") != 0) e.Remove("DocNum");
            e["DocNum"] ??= series?["NextNumber"]?.DeepClone() ?? Next(list, "DocNum");
            if (doc.Code != "112") e["DocObjectCode"] ??= doc.Code == "1250000001" ? doc.Code : doc.Name;
            e["DocumentStatus"] ??= "bost_Open";
            e["Cancelled"] ??= "tNO";
            e["CancelStatus"] ??= "csNo";
            foreach (var c in new[] { "DocumentAdditionalExpenses", "DocumentLineAdditionalExpenses", "DocumentSpecialLines" }) e[c] ??= new JsonArray();
        }
        else if (set.Equals("Items", StringComparison.OrdinalIgnoreCase))
        {
            e["SalesItemsPerUnit"] ??= 1;
            foreach (var c in new[] { "QuantityOnStock", "QuantityOrderedByCustomers", "QuantityOrderedFromVendors" }) e[c] ??= 0;
        }
        else if (set.Equals("BusinessPartners", StringComparison.OrdinalIgnoreCase))
        {
            e["CommissionPercent"] ??= 0;
            e["SalesPersonCode"] ??= -1;
            e["PriceListNum"] ??= 1;
        }
        else if (set.Equals("BlanketAgreements", StringComparison.OrdinalIgnoreCase))
        {
            e["AgreementNo"] ??= Next(list, "AgreementNo");
            e["DocNum"] ??= Next(list, "DocNum");
        }
        else if (set.Equals("UserFieldsMD", StringComparison.OrdinalIgnoreCase))
        {
            var same = list.Where(f => Cmp(Val(f["TableName"]), Val(e["TableName"])) == 0).ToList();
            if (same.Any(f => Cmp(Val(f["Name"]), Val(e["Name"])) == 0)) throw Duplicate;
            e["FieldID"] ??= Next(same, "FieldID", 0);
        }
        else if (KeyOf(set) is ["AgreementNo" or "Absoluteentry"] k) e[k[0]] ??= Next(list, k[0]);
        // SAP keeps the object type of pick lists in OPKL.ObjType (156), which the pick-list queries select by.
        if (set.Equals("PickLists", StringComparison.OrdinalIgnoreCase)) e["ObjType"] ??= 156;
        var keys = KeyOf(set);
        if (keys.All(k => e[k] != null) && Find(set, keys.Select(k => ((string)null, Val(e[k]))).ToList()) != null)
            throw set.Equals("BusinessPartners", StringComparison.OrdinalIgnoreCase)
                ? new SlError(-10, $"Code '{e["CardCode"]}' already assigned to a business partner; enter a unique business partner code", 400) : Duplicate;
        // A series that numbers a new entry moves on.
        if (!loading && series != null) series["NextNumber"] = Num(series["NextNumber"]) + 1;
        if (doc.Set != null && !loading) Components(e);
        Fill(e);
        if (doc.Set != null && doc.Code != "112") Consume(e);
        list.Add(e);
        return e;
    }

    static IEnumerable<JsonObject> Lines(JsonObject d) => ((d?["DocumentLines"] ?? d?["StockTransferLines"]) as JsonArray)?.OfType<JsonObject>() ?? [];

    // What SAP fills in on the lines of a new entity, and on lines that a PATCH adds.
    static void Fill(JsonObject e)
    {
        foreach (var name in new[] { "DocumentLines", "StockTransferLines", "PickListsLines", "BlanketAgreements_ItemsLines", "BPAddresses", "ContactEmployees" })
        {
            if (e[name] is not JsonArray lines) continue;
            string num = name switch { "BlanketAgreements_ItemsLines" => "AgreementRowNumber", "BPAddresses" => "RowNum", "ContactEmployees" => "InternalCode", _ => "LineNum" };
            foreach (var l in lines.OfType<JsonObject>())
            {
                l[num] ??= lines.OfType<JsonObject>().Where(x => x[num] != null).Select(x => (int)Num(x[num])).DefaultIfEmpty(-1).Max() + 1;
                if (name == "BlanketAgreements_ItemsLines") l["AgreementNo"] ??= e["AgreementNo"]?.DeepClone();
                if (name is not ("DocumentLines" or "StockTransferLines")) continue;
                l["DocEntry"] ??= e["DocEntry"]?.DeepClone();
                l["LineStatus"] ??= "bost_Open";
                l["VisualOrder"] ??= l[num].DeepClone();
                l["RemainingOpenQuantity"] ??= l["Quantity"]?.DeepClone();
                l["TreeType"] ??= "iNotATree";
                if (name == "DocumentLines") l["DocumentLineAdditionalExpenses"] ??= new JsonArray();
            }
        }
    }

    // SAP adds a line per component of a sales BOM right after a new line of the kit: TreeType iIngredient, the kit line's
    // quantity × the component's ÷ the tree's; a based kit line's components are based on the base's component lines.
    // Lines that already carry a TreeType (a saved draft's) are taken as they are.
    void Components(JsonObject e)
    {
        if (e["DocumentLines"] is not JsonArray lines) return;
        foreach (var l in lines.OfType<JsonObject>().Where(x => x["TreeType"] == null).ToList())
        {
            var tree = Find("ProductTrees", [(null, Val(l["ItemCode"]))]);
            if (tree == null || Cmp(Val(tree["TreeType"]), "iSalesTree") != 0) continue;
            l["TreeType"] = "iSalesTree";
            var own = Lines(Base(Val(l["BaseType"]), l["BaseEntry"])).SkipWhile(x => Cmp(Val(x["LineNum"]), Val(l["BaseLine"])) != 0).Skip(1)
                .TakeWhile(x => Cmp(Val(x["TreeType"]), "iIngredient") == 0).ToList();
            int at = lines.IndexOf(l);
            foreach (var c in (tree["ProductTreeLines"] as JsonArray)?.OfType<JsonObject>() ?? [])
            {
                var line = new JsonObject { ["ItemCode"] = c["ItemCode"]?.DeepClone(), ["Quantity"] = Num(l["Quantity"]) * Num(c["Quantity"]) / Num(tree["Quantity"]), ["TreeType"] = "iIngredient" };
                if (own.FirstOrDefault(x => Cmp(Val(x["ItemCode"]), Val(c["ItemCode"])) == 0) is JsonObject b)
                {
                    line["BaseType"] = l["BaseType"]?.DeepClone();
                    line["BaseEntry"] = l["BaseEntry"]?.DeepClone();
                    line["BaseLine"] = b["LineNum"]?.DeepClone();
                }
                lines.Insert(++at, line);
            }
        }
    }

    static IEnumerable<JsonObject> Expenses(JsonObject o, string name) => (o?[name] as JsonArray)?.OfType<JsonObject>() ?? [];

    // The document that a base type (object code or enum name) and entry name.
    JsonObject Base(object type, JsonNode entry)
    {
        var based = Docs.FirstOrDefault(d => Cmp(d.Code, type) == 0 || d.Name.Equals("o" + type, StringComparison.OrdinalIgnoreCase));
        return based.Set == null || entry == null ? null : Find(based.Set, [(null, Val(entry))]);
    }

    // A line that names its base line (BaseType, BaseEntry, BaseLine) takes its quantity from that line's open quantity:
    // the base line closes at zero, and the base document when all its lines are closed. Without a price it takes the
    // base line's; its expenses add their LineTotal to the PaidToDate of the base line's expense of the same ExpenseCode.
    // A header expense that names its base expense (BaseDocType, BaseDocEntry, BaseDocLine) closes it.
    void Consume(JsonObject e)
    {
        foreach (var x in Expenses(e, "DocumentAdditionalExpenses"))
            if (Expenses(Base(Val(x["BaseDocType"]), x["BaseDocEntry"]), "DocumentAdditionalExpenses")
                .FirstOrDefault(y => Cmp(Val(y["LineNum"]), Val(x["BaseDocLine"])) == 0) is JsonObject be) be["Status"] = "bost_Close";
        foreach (var l in Lines(e))
        {
            var b = Base(Val(l["BaseType"]), l["BaseEntry"]);
            if (Lines(b).FirstOrDefault(x => Cmp(Val(x["LineNum"]), Val(l["BaseLine"])) == 0) is not JsonObject bl) continue;
            bl["RemainingOpenQuantity"] = Math.Max(0, Num(bl["RemainingOpenQuantity"]) - Num(l["Quantity"]));
            if (Num(bl["RemainingOpenQuantity"]) == 0) bl["LineStatus"] = "bost_Close";
            if (Lines(b).All(x => Cmp(Val(x["LineStatus"]), "bost_Close") == 0)) b["DocumentStatus"] = "bost_Close";
            if (l["UnitPrice"] == null && l["Price"] == null && (bl["UnitPrice"] ?? bl["Price"]) is JsonNode price) l["UnitPrice"] = price.DeepClone();
            foreach (var x in Expenses(l, "DocumentLineAdditionalExpenses"))
                if (Expenses(bl, "DocumentLineAdditionalExpenses").FirstOrDefault(y => Cmp(Val(y["ExpenseCode"]), Val(x["ExpenseCode"])) == 0) is JsonObject be)
                    be["PaidToDate"] = Num(be["PaidToDate"]) + Num(x["LineTotal"]);
        }
    }

    static SlError Duplicate => new(-2035, "This entry already exists in the following tables (ODBC -2035)", 400);

    static string Text(JsonNode n) => n.ToJsonString(Json);

    static string Error(int code, string message) =>
        "{\n   \"error\" : {\n      \"code\" : " + code + ",\n      \"message\" : {\n         \"lang\" : \"en-us\",\n         \"value\" : "
        + Text(JsonValue.Create(message.Replace('\n', ' ').Replace('\r', ' '))) + "\n      }\n   }\n}";

    public async Task Serve(HttpContext c)
    {
        string body = await new StreamReader(c.Request.Body).ReadToEndAsync();
        string path = (c.Request.Path.Value ?? "").Trim();
        Reply reply;
        lock (gate)
        {
            try
            {
                // Only the /b1s/v1/ root is served; any other path answers 404 here. The real
                // Service Layer also serves its OData v4 endpoint under /b1s/v2/.
                if (!path.StartsWith("/b1s/v1/")) throw new SlError(-1, "Resource not found", 404);
                path = path["/b1s/v1/".Length..].Trim().TrimEnd('/');
                if (path == "Login") reply = Login(body);
                else if (!sessions.Contains(c.Request.Cookies["B1SESSION"] ?? ""))
                    throw new SlError(301, "Invalid session or session already timeout.", 401);
                else if (path == "Logout") { sessions.Remove(c.Request.Cookies["B1SESSION"]); reply = new Reply(204); }
                else if (path == "$batch") { reply = Batch(body); written = true; }
                else reply = Handle(c.Request.Method.ToUpperInvariant(), path, c.Request.QueryString.Value ?? "", body,
                    c.Request.Headers["Prefer"].ToString(), c.Request.Headers["B1S-ReplaceCollectionsOnPatch"].ToString());
                written |= c.Request.Method != "GET" && !path.EndsWith("/List");
            }
            catch (Exception ex) { reply = Fail(ex); }
        }
        c.Response.StatusCode = reply.Status;
        foreach (var cookie in reply.Cookies ?? []) c.Response.Headers.Append("Set-Cookie", cookie);
        if (reply.Body == null) return;
        c.Response.ContentType = reply.Type;
        var bytes = Encoding.UTF8.GetBytes(reply.Body);
        if (c.Request.Headers.AcceptEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase))
        {
            var zipped = new MemoryStream();
            using (var gz = new GZipStream(zipped, CompressionLevel.Fastest)) gz.Write(bytes);
            bytes = zipped.ToArray();
            c.Response.Headers.ContentEncoding = "gzip";
        }
        c.Response.ContentLength = bytes.Length;
        await c.Response.Body.WriteAsync(bytes);
    }

    static Reply Fail(Exception ex) => ex switch
    {
        SlError e => new Reply(e.Status, Error(e.Code, e.Message)),
        SqliteException e => new Reply(400, Error(-1, e.Message)),
        _ => new Reply(400, Error(-1, ex.Message)),
    };

    Reply Login(string body)
    {
        var b = Obj(body);
        string user = (string)b["UserName"], pass = (string)b["Password"];
        if ((string)b["CompanyDB"] != (string)data["CompanyDB"] || user == null || (string)data["Users"]?[user] != pass)
            throw new SlError(100000027, "Login failed", 401);
        var id = Guid.NewGuid().ToString();
        // Sessions are never expired here: the reply reports SessionTimeout 30, but an id stays
        // valid until Logout or a restart. The real Service Layer ends a session after that many
        // idle minutes, so a stale B1SESSION cookie still works against this stub.
        sessions.Add(id);
        return new Reply(200, Text(new JsonObject { ["SessionId"] = id, ["SessionTimeout"] = 30 }),
            Cookies: [$"B1SESSION={id}; path=/b1s; HttpOnly", "ROUTEID=.node0; path=/b1s"]);
    }

    static int PageSize(string prefer) => Regex.Match(prefer ?? "", @"odata\.maxpagesize=(\d+)") is { Success: true } m ? int.Parse(m.Groups[1].Value) : 20;

    // One page of rows under "value", with odata.nextLink when more remain.
    static JsonObject Page(List<JsonObject> rows, Dictionary<string, string> q, string prefer, string link, JsonObject result)
    {
        int skip = q.TryGetValue("$skip", out var s) ? int.Parse(s) : 0, top = q.TryGetValue("$top", out var t) ? int.Parse(t) : int.MaxValue;
        int size = Math.Min(top, PageSize(prefer));
        result["value"] = new JsonArray(rows.Skip(skip).Take(size).Select(r => Select(r, q.GetValueOrDefault("$select"))).ToArray<JsonNode>());
        if (skip + size < rows.Count && size < top)
            result["odata.nextLink"] = link + "?" + string.Join("&", q.Where(kv => kv.Key is not ("$skip" or "$top")).Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value))
                .Append(top == int.MaxValue ? null : "$top=" + (top - size)).Append("$skip=" + (skip + size)).Where(x => x != null));
        return result;
    }

    Reply Handle(string method, string path, string query, string body, string prefer, string replaceCollections)
    {
        var q = Query(query);
        var m = Regex.Match(path, @"^([\w$]+)(?:\((.*)\))?(?:/(\w+))?$");
        if (!m.Success) throw new SlError(-1, "Invalid resource path: " + path, 404);
        string set = m.Groups[1].Value, action = m.Groups[3].Value;
        bool post = method == "POST";
        if (post && set.Contains("Service_")) return Service(set, Obj(body)) is JsonNode r ? new Reply(200, Text(r)) : new Reply(204);
        if (!m.Groups[2].Success)
        {
            // A POST to any name without a key creates that set on the fly, and a GET of an
            // unknown name returns an empty page, because Set adds a missing list. The real
            // Service Layer rejects entity sets it does not define.
            if (post) return new Reply(201, Text(Create(set, Obj(body)).DeepClone()));
            if (method != "GET") throw new SlError(-1, $"Method {method} is not allowed on {set}", 405);
            var rows = Set(set).AsEnumerable();
            if (q.TryGetValue("$filter", out var f)) { var fn = Filter(f); rows = rows.Where(e => True(fn(e))); }
            if (q.TryGetValue("$orderby", out var ob))
                foreach (var o in ob.Split(',').Select(x => x.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)).Reverse())
                {
                    Comparison<JsonObject> cmp = (a, b) => Order(Val(a[o[0]]), Val(b[o[0]])) * (o.Length > 1 && o[1] == "desc" ? -1 : 1);
                    rows = rows.OrderBy(x => x, Comparer<JsonObject>.Create(cmp)).ToList();
                }
            return new Reply(200, Text(Page(rows.ToList(), q, prefer, set, new JsonObject())));
        }
        var e = (m.Groups[2].Value.Trim() == "" ? null : Find(set, Key(m.Groups[2].Value))) ?? throw NoMatch;
        switch (method, action)
        {
            case ("GET", ""): return new Reply(200, Text(Select(e, q.GetValueOrDefault("$select"))));
            case ("PATCH", ""): Merge(e, Obj(body), replaceCollections.Equals("true", StringComparison.OrdinalIgnoreCase)); Fill(e); return new Reply(204);
            case ("PUT", ""):
                var replaced = Obj(body);
                foreach (var k in KeyOf(set)) replaced[k] = e[k]?.DeepClone();
                Set(set)[Set(set).IndexOf(e)] = replaced;
                Fill(replaced);
                return new Reply(204);
            // DELETE removes any entity of any set, marketing documents included. The real Service
            // Layer refuses to delete documents, which it lets only be cancelled or closed.
            case ("DELETE", ""): Set(set).Remove(e); return new Reply(204);
            case ("POST" or "GET", "List") when set == "SQLQueries":
                var plist = q.GetValueOrDefault("ParamList") ?? (string)Obj(body)["ParamList"] ?? "";
                var values = Regex.Matches(plist, @"(\w+)\s*=\s*(?:'((?:[^']|'')*)'|([^&]*))")
                    .ToDictionary(p => p.Groups[1].Value, p => p.Groups[2].Success ? p.Groups[2].Value.Replace("''", "'") : p.Groups[3].Value.Trim(), StringComparer.OrdinalIgnoreCase);
                var result = new JsonObject { ["SqlText"] = e["SqlText"]?.DeepClone() };
                if (written) sql.Load(sets);
                written = false;
                return new Reply(200, Text(Page(sql.Run((string)e["SqlText"], values), q, prefer, $"SQLQueries('{e["SqlCode"]}')/List", result)));
            case ("POST", "Cancel" or "Close"):
                if (action == "Cancel") { e["Cancelled"] = "tYES"; e["CancelStatus"] = "csCancelled"; }
                e["DocumentStatus"] = "bost_Close";
                foreach (var l in Lines(e)) l["LineStatus"] = "bost_Close";
                return new Reply(204);
            case ("POST", "SaveDraftToDocument") when set == "Drafts": SaveDraft(e); return new Reply(204);
        }
        throw new SlError(-1, $"Invalid action {method} {path}", 400);
    }

    // The draft becomes a document of the kind its DocObjectCode names; the draft itself stays.
    void SaveDraft(JsonObject draft)
    {
        var target = Docs.FirstOrDefault(d => Cmp(d.Code, Val(draft["DocObjectCode"])) == 0 && d.Code != "112");
        if (target.Set == null) throw new SlError(-1, $"Draft {draft["DocEntry"]} has no document type to save to", 400);
        var doc = (JsonObject)draft.DeepClone();
        doc.Remove("DocEntry");
        doc.Remove("DocNum");
        doc["DocObjectCode"] = target.Name;
        Create(target.Set, doc);
    }

    JsonNode Service(string name, JsonObject b)
    {
        switch (name)
        {
            case "CompanyService_GetCompanyInfo": return data["CompanyInfo"]?.DeepClone() ?? new JsonObject();
            case "CompanyService_GetAdminInfo": return data["AdminInfo"]?.DeepClone() ?? new JsonObject();
            case "CompanyService_GetItemPrice":
                // A special price for the partner wins; otherwise the item's price in the partner's price list.
                var p = b["ItemPriceParams"] as JsonObject ?? new JsonObject();
                var item = Find("Items", [(null, Val(p["ItemCode"]))]) ?? throw NoMatch;
                var bp = Find("BusinessPartners", [(null, Val(p["CardCode"]))]);
                var special = Set("SpecialPrices").FirstOrDefault(s => Cmp(Val(s["CardCode"]), Val(p["CardCode"])) == 0 && Cmp(Val(s["ItemCode"]), Val(p["ItemCode"])) == 0);
                var listPrice = (item["ItemPrices"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => Cmp(Val(x["PriceList"]), Val(bp?["PriceListNum"])) == 0);
                var from = special ?? listPrice;
                return new JsonObject { ["Price"] = Num(from?["Price"]), ["Currency"] = from?["Currency"]?.DeepClone(), ["Discount"] = Num(special?["DiscountPercent"]) };
            case "DraftsService_SaveDraftToDocument":
                SaveDraft(Find("Drafts", [(null, Val(b["Document"]?["DocEntry"]))]) ?? throw NoMatch);
                return null;
            case "SeriesService_GetSeries":
                return (Find("Series", [(null, Val(b["SeriesParams"]?["Series"]))]) ?? throw NoMatch).DeepClone();
            case "SeriesService_GetDefaultSeries":
                return (Set("Series").FirstOrDefault(s => Cmp(Val(s["Document"]), Val(b["DocumentTypeParams"]?["Document"])) == 0) ?? throw NoMatch).DeepClone();
        }
        throw new SlError(-1, "Invalid service " + name, 404);
    }

    // $batch: parts outside a change set run alone; the parts of a change set (those with a Content-ID) run together and
    // are undone together when one fails.
    Reply Batch(string body)
    {
        var lines = body.Replace("\r\n", "\n").Split('\n');
        var parts = new List<(string Id, string Method, string Url, string Body)>();
        for (int i = 0; i < lines.Length; i++)
        {
            if (!lines[i].StartsWith("Content-Type: application/http", StringComparison.OrdinalIgnoreCase)) continue;
            string id = null;
            for (i++; i < lines.Length && lines[i].Trim() != ""; i++)
                if (lines[i].StartsWith("Content-ID:", StringComparison.OrdinalIgnoreCase)) id = lines[i][11..].Trim();
            var request = lines[++i].Split(' ');
            for (i++; i < lines.Length && lines[i].Trim() != "" && !lines[i].StartsWith("--"); i++) { }
            var sb = new StringBuilder();
            for (; i < lines.Length && !lines[i].StartsWith("--"); i++) sb.AppendLine(lines[i]);
            parts.Add((id, request[0].ToUpperInvariant(), request[1], sb.ToString()));
            i--;
        }
        string boundary = "batchresponse_" + Guid.NewGuid(), o = "";
        for (int i = 0; i < parts.Count;)
        {
            if (parts[i].Id == null) { o += $"--{boundary}\r\n" + Part(Run(parts[i++]), null); continue; }
            var saved = sets.ToDictionary(kv => kv.Key, kv => kv.Value.Select(x => (JsonObject)x.DeepClone()).ToList(), StringComparer.OrdinalIgnoreCase);
            string inner = "changesetresponse_" + Guid.NewGuid(), cs = "";
            for (; i < parts.Count && parts[i].Id != null; i++)
            {
                var r = Run(parts[i]);
                if (r.Status >= 400)
                {
                    sets = saved;
                    cs = $"--{inner}\r\n" + Part(r, parts[i].Id);
                    for (i++; i < parts.Count && parts[i].Id != null; i++) { }
                    break;
                }
                cs += $"--{inner}\r\n" + Part(r, parts[i].Id);
            }
            o += $"--{boundary}\r\nContent-Type: multipart/mixed;boundary={inner}\r\n\r\n{cs}--{inner}--\r\n";
        }
        return new Reply(202, o + $"--{boundary}--\r\n", "multipart/mixed;boundary=" + boundary);
    }

    Reply Run((string Id, string Method, string Url, string Body) p)
    {
        try
        {
            var url = Regex.Replace(p.Url, @"^(https?://[^/]+)?/b1s/v1/", "");
            int qi = url.IndexOf('?');
            return Handle(p.Method, qi < 0 ? url : url[..qi], qi < 0 ? "" : url[qi..], p.Body, "", "");
        }
        catch (Exception ex) { return Fail(ex); }
    }

    static string Part(Reply r, string id) =>
        "Content-Type: application/http\r\nContent-Transfer-Encoding: binary\r\n" + (id == null ? "" : $"Content-ID: {id}\r\n")
        + $"\r\nHTTP/1.1 {r.Status} {ReasonPhrases.GetReasonPhrase(r.Status)}\r\n"
        + (r.Body == null ? "\r\n" : $"Content-Type: {r.Type}\r\n\r\n{r.Body}\r\n");
}
