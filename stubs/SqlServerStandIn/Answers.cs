// Stand-in for Microsoft SQL Server (see README): a small TDS server answering from a seed file.
// This file: the seed (databases, logins, tables, FOR XML data) and how a statement or a stored
// procedure call is answered from it.
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SqlServerStandIn;

/// <summary>A statement's answer: an error, or columns ('i' INTN, 'n' NVARCHAR, 'x' NTEXT) and rows.</summary>
internal sealed class Result
{
    public readonly List<(string Name, char Kind)> Cols = new List<(string Name, char Kind)>();
    public readonly List<object[]> Rows = new List<object[]>();
    public int Error;
    public string Message;

    public static Result Fail(int number, string message) => new Result { Error = number, Message = message };
}

/// <summary>The seed file: &lt;server&gt; with &lt;database name&gt; elements holding logins, tables and xml.</summary>
internal sealed class Seed
{
    private readonly XElement _root;

    public Seed(string path)
    {
        Path = path;
        _root = XDocument.Load(path).Root;
    }

    public string Path { get; }
    public IEnumerable<XElement> Databases => _root.Elements("database");
    public XElement Database(string name) => Databases.FirstOrDefault(d => Answers.Eq((string)d.Attribute("name"), name));

    /// <summary>The database a login opens, or the error number, class and message refusing it.</summary>
    public (string Opened, int Error, int Class, string Message) Login(string user, string password, string database)
    {
        bool IsLogin(XElement db) => db.Elements("login").Any(l => Answers.Eq((string)l.Attribute("name"), user) && (string)l.Attribute("password") == password);
        (string, int, int, string) refused = (null, 18456, 14, $"Login failed for user '{user}'.");
        if (!Databases.Any(IsLogin)) return refused;
        if (database == "" || Answers.Eq(database, "master")) return ("master", 0, 0, null);
        var db = Database(database);
        if (db == null) return (null, 4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
        return IsLogin(db) ? ((string)db.Attribute("name"), 0, 0, null) : refused;
    }
}

internal static class Answers
{
    private const RegexOptions IC = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    private const string XmlColumn = "XML_F52E2B61-18A1-11d1-B105-00805F49916B";

    private static readonly Regex SelectForm = new Regex(
        @"^select\s+(?:top\s*\(?\s*(?<top>\d+)\s*\)?\s+)?(?<cols>.+?)\s+from\s+(?<table>[\w.\[\]]+)" +
        @"(?:\s+where\s+(?<where>.+?))?(?:\s+order\s+by\s+(?<order>[\w.\[\]]+)(?:\s+(?<dir>asc|desc))?)?\s*;?$", IC);

    private static readonly Comparer<string> ValueOrder = Comparer<string>.Create((a, b) =>
        decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var y)
            ? x.CompareTo(y) : string.Compare(a, b, StringComparison.OrdinalIgnoreCase));

    public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Answers a batch's text or sp_executesql's @stmt with the RPC's parameters (names without @).</summary>
    public static Result Statement(Seed seed, string database, string sql, Dictionary<string, string> ps)
    {
        var db = seed.Database(database);
        sql = sql.Trim();
        var forXml = Regex.Matches(sql, @"\bfor\s+xml\b", IC);
        if (forXml.Count > 0) return ForXml(db, sql, sql[forXml[^1].Index..], ps);
        if (Regex.IsMatch(sql, @"^select\s+@@version\s*;?$", IC))
            return Single("", 'n', $"SqlServerStandIn 15.0.2000 - a TDS stand-in for Microsoft SQL Server\n" +
                                   $"\tanswering from {System.IO.Path.GetFileName(seed.Path)} ({seed.Databases.Count()} databases)");
        if (Regex.IsMatch(sql, @"^select\s+name\s+from\s+sys\.databases\b", IC))
        {
            var names = new Result();
            names.Cols.Add(("name", 'n'));
            foreach (var n in seed.Databases.Select(d => (string)d.Attribute("name")).Order(StringComparer.OrdinalIgnoreCase))
                names.Rows.Add(new object[] { n });
            return names;
        }
        var m = SelectForm.Match(sql);
        if (m.Success && Select(db, m, ps) is Result r) return r;
        var from = Regex.Match(sql, @"\bfrom\s+([\w.\[\]]+)", IC);
        return Invalid(from.Success ? Name(from.Groups[1].Value) : sql);
    }

    /// <summary>A stored procedure by name: rows of the seed table of that name whose attributes equal
    /// the parameters, with the row's other attributes as columns.</summary>
    public static Result Procedure(Seed seed, string database, string proc, Dictionary<string, string> ps)
    {
        var table = Table(seed.Database(database), Name(proc));
        if (table == null) return Invalid(Name(proc));
        var rows = table.Elements("row").Where(r => ps.All(p => Attr(r, p.Key) is string v && Same(v, p.Value)));
        return Project(table, Columns(table).Where(c => !ps.ContainsKey(c)), rows);
    }

    /// <summary>select [top N] c1, c2 | * | count(*) from T [where c = literal and ...] [order by c [desc]];
    /// null when the statement is not of that form.</summary>
    private static Result Select(XElement db, Match m, Dictionary<string, string> ps)
    {
        var cols = m.Groups["cols"].Value.Split(',').Select(c => c.Trim()).ToList();
        bool count = cols.Count == 1 && Regex.IsMatch(cols[0], @"^count\s*\(\s*\*\s*\)$", IC);
        if (!count && !cols.All(c => c == "*" || Regex.IsMatch(c, @"^[\w.\[\]]+$"))) return null;
        var conditions = new List<(string Col, string Value)>();
        if (m.Groups["where"].Success)
            foreach (var part in Regex.Split(m.Groups["where"].Value, @"\s+and\s+", IC))
            {
                var c = Regex.Match(part.Trim(), @"^([\w.\[\]]+)\s*=\s*(N?'(?:[^']|'')*'|[-+]?\d+(?:\.\d+)?|@\w+)$", IC);
                if (!c.Success) return null;
                string value = c.Groups[2].Value;
                value = value.StartsWith('@') ? ps.GetValueOrDefault(value[1..])
                    : value.EndsWith('\'') ? value[(value.IndexOf('\'') + 1)..^1].Replace("''", "'") : value;
                conditions.Add((Column(c.Groups[1].Value), value));
            }

        string tableName = Name(m.Groups["table"].Value);
        var table = Table(db, tableName);
        if (table == null) return Invalid(tableName);
        var rows = table.Elements("row").Where(r => conditions.All(c => Attr(r, c.Col) is string v && Same(v, c.Value)));
        if (count) return Single("", 'i', rows.Count());
        if (m.Groups["order"].Success)
        {
            string by = Column(m.Groups["order"].Value);
            rows = Eq(m.Groups["dir"].Value, "desc") ? rows.OrderByDescending(r => Attr(r, by), ValueOrder) : rows.OrderBy(r => Attr(r, by), ValueOrder);
        }
        if (m.Groups["top"].Success) rows = rows.Take(int.Parse(m.Groups["top"].Value));
        return Project(table, cols.SelectMany(c => c == "*" ? Columns(table) : new[] { Column(c) }), rows);
    }

    /// <summary>FOR XML PATH('P')[, ROOT('R')]: the seed's P items (under R when given) that match the
    /// parameters the statement uses, with the columns it derives by alias; one row, or none.</summary>
    private static Result ForXml(XElement db, string sql, string clause, Dictionary<string, string> ps)
    {
        var path = Regex.Match(clause, @"path\s*\(\s*'([^']*)'", IC);
        var root = Regex.Match(clause, @"root\s*\(\s*'([^']*)'", IC);
        string p = path.Success ? path.Groups[1].Value : "row", r = root.Success ? root.Groups[1].Value : null;
        var xml = db?.Element("xml");
        var items = xml == null ? Enumerable.Empty<XElement>()
            : r == null ? Children(xml, p) : Children(xml, r).SelectMany(e => Children(e, p));
        var used = ps.Where(kv => Regex.IsMatch(sql, "@" + Regex.Escape(kv.Key) + @"(?!\w)", IC)).ToList();
        var aliases = Aliases(sql);
        var kept = items.Where(i => used.All(kv => Keeps(i, kv.Key, kv.Value))).Select(i => Derive(new XElement(i), aliases)).ToList();

        var result = new Result();
        result.Cols.Add((XmlColumn, 'x'));
        if (kept.Count > 0)
        {
            string body = string.Concat(kept.Select(k => k.ToString(SaveOptions.DisableFormatting)));
            result.Rows.Add(new object[] { r == null ? body : $"<{r}>{body}</{r}>" });
        }
        return result;
    }

    /// <summary>Whether an item passes the filter of one parameter the statement uses.</summary>
    private static bool Keeps(XElement item, string name, string value)
    {
        switch (name.ToLowerInvariant())
        {
            case "name": return Like(Child(item, "Name") ?? Child(item, "ContractorName"), value);
            case "symbol": return Like(Child(item, "Symbol"), value);
            case "nip": return Like(Child(item, "NIP"), value);
            case "contrtype": return Like(Child(item, "Grupa"), value);
            case "ean": return Like(Child(item, "Barcode"), value);
            case "number":
            case "anynumber": return Like(Child(item, "Number"), value);
            case "anynumberoryg": return Like(Child(item, "NumberOryg"), value);
            case "magazyn":
            case "mag": return Child(item, "WarehouseId") is not string w || Like(w, value);
            case "date":
                string date = Child(item, "Date");
                return date != null && string.CompareOrdinal(date[..Math.Min(10, date.Length)].Replace("-", ""), value) >= 0;
            default: return true;
        }
    }

    /// <summary>SQL LIKE over the whole value, ignoring case: % any run, _ one character.</summary>
    private static bool Like(string value, string pattern) =>
        value != null && Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$", IC);

    /// <summary>Every "expr as Alias" outside string literals and outside parenthesised subqueries with
    /// their own FOR XML (whose aliases name that subquery's items): the alias, the expression without
    /// whitespace (lower case), and the literal's text when the expression is one string literal.</summary>
    private static List<(string Alias, string Expr, string Literal)> Aliases(string sql)
    {
        var nested = Regex.Matches(sql, @"\bfor\s+xml\b", IC).Select(x => (From: Opening(sql, x.Index, false), To: x.Index)).Where(n => n.From >= 0).ToList();
        var list = new List<(string, string, string)>();
        foreach (Match m in Regex.Matches(sql, @"\bas\s+(?:\[([^\]]+)\]|(\w+))", IC))
        {
            if (sql[..m.Index].Count(c => c == '\'') % 2 == 1 || nested.Any(n => n.From < m.Index && m.Index < n.To)) continue;
            int i = Opening(sql, m.Index, true);
            string expr = Regex.Replace(sql[(i + 1)..m.Index].Trim(), @"^select\s+(top\s*\(?\s*\d+\s*\)?\s+)?", "", IC).Trim();
            var literal = Regex.Match(expr, @"^N?'((?:[^']|'')*)'$");
            string alias = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
            list.Add((alias, Regex.Replace(expr, @"\s+", "").ToLowerInvariant(), literal.Success ? literal.Groups[1].Value.Replace("''", "'") : null));
        }
        return list;
    }

    /// <summary>The index of the unclosed '(' before a position (or of a ',' at its level, when asked),
    /// outside string literals; -1 when none.</summary>
    private static int Opening(string sql, int index, bool comma)
    {
        int depth = 0;
        for (int i = index - 1; i >= 0; i--)
        {
            char c = sql[i];
            if (c == '\'') { i = i > 0 ? sql.LastIndexOf('\'', i - 1) : -1; if (i < 0) break; }
            else if (c == ')') depth++;
            else if (c == '(' && depth-- == 0) return i;
            else if (comma && c == ',' && depth == 0) return i;
        }
        return -1;
    }

    /// <summary>Adds to an item copy each alias it lacks: a literal's text, or the value of another
    /// alias with the same expression.</summary>
    private static XElement Derive(XElement item, List<(string Alias, string Expr, string Literal)> aliases)
    {
        foreach (var a in aliases)
        {
            if (Child(item, a.Alias) != null) continue;
            string value = a.Literal ?? aliases.Where(b => b.Expr == a.Expr && !Eq(b.Alias, a.Alias))
                .Select(b => Child(item, b.Alias)).FirstOrDefault(v => v != null);
            if (value != null) item.Add(new XElement(XmlConvert.EncodeLocalName(a.Alias), value));
        }
        return item;
    }

    private static Result Project(XElement table, IEnumerable<string> cols, IEnumerable<XElement> rows)
    {
        var result = new Result();
        foreach (var c in cols)
        {
            var values = table.Elements("row").Select(r => Attr(r, c)).Where(v => v != null).ToList();
            bool integers = values.Count > 0 && values.All(v => int.TryParse(v, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _));
            result.Cols.Add((c, integers ? 'i' : 'n'));
        }
        foreach (var row in rows)
            result.Rows.Add(result.Cols.Select(c => Attr(row, c.Name) is not string v ? null
                : c.Kind == 'i' ? int.Parse(v, CultureInfo.InvariantCulture) : (object)v).ToArray());
        return result;
    }

    private static Result Single(string column, char kind, object value)
    {
        var result = new Result();
        result.Cols.Add((column, kind));
        result.Rows.Add(new[] { value });
        return result;
    }

    private static Result Invalid(string name) => Result.Fail(208, $"Invalid object name '{name}'.");

    private static bool Same(string a, string b) =>
        b != null && (decimal.TryParse(a, NumberStyles.Number, CultureInfo.InvariantCulture, out var x) && decimal.TryParse(b, NumberStyles.Number, CultureInfo.InvariantCulture, out var y)
            ? x == y : Eq(a, b));

    private static XElement Table(XElement db, string name) => db?.Elements("table").FirstOrDefault(t => Eq((string)t.Attribute("name"), name));
    private static IEnumerable<string> Columns(XElement table) => table.Elements("row").SelectMany(r => r.Attributes()).Select(a => a.Name.LocalName).Distinct(StringComparer.OrdinalIgnoreCase);
    private static string Attr(XElement row, string name) => row.Attributes().FirstOrDefault(a => Eq(a.Name.LocalName, name))?.Value;
    private static string Child(XElement item, string name) => item.Elements().FirstOrDefault(e => Eq(e.Name.LocalName, name))?.Value;
    private static IEnumerable<XElement> Children(XElement parent, string name) => parent.Elements().Where(e => Eq(e.Name.LocalName, name));

    /// <summary>A table or procedure name without brackets; a column name without brackets or prefix.</summary>
    private static string Name(string s) => s.Replace("[", "").Replace("]", "");
    private static string Column(string s) => Name(s).Split('.')[^1];
}
