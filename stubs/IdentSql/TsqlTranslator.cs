// Stand-in for the clinic's IDENT SQL Server (see README): rewrites the T-SQL that the program
// sends into PostgreSQL with the same meaning (names, TOP, APPLY, ISNULL, XML .value, FOR XML
// string building, T-SQL NULL ordering, COUNT as int, INFORMATION_SCHEMA).
using System.Text;

namespace IdentSql;

public sealed class TsqlTranslator
{
    private enum Kind { Word, Name, String, Number, Punct }

    private sealed class Tok
    {
        public Kind Kind;
        public string Text = "";
        public string Lead = "", Prepend = "", Append = "";
        public bool Removed;
        public string Upper => Kind == Kind.Word ? Text.ToUpperInvariant() : "";
        public override string ToString() => Lead + Prepend + (Removed ? "" : Text) + Append;
    }

    // PostgreSQL words that can't stand unquoted as a column or table name.
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "all", "analyse", "analyze", "and", "any", "array", "as", "asc", "asymmetric", "both", "case", "cast", "check",
        "collate", "column", "constraint", "create", "current_catalog", "current_date", "current_role", "current_time",
        "current_timestamp", "current_user", "default", "deferrable", "desc", "distinct", "do", "else", "end", "except",
        "false", "fetch", "for", "foreign", "from", "grant", "group", "having", "in", "initially", "intersect", "into",
        "lateral", "leading", "limit", "localtime", "localtimestamp", "not", "null", "offset", "on", "only", "or", "order",
        "placing", "primary", "references", "returning", "select", "session_user", "some", "symmetric", "table", "then",
        "to", "trailing", "true", "union", "unique", "user", "using", "variadic", "when", "where", "window", "with",
        "authorization", "binary", "collation", "concurrently", "cross", "current_schema", "freeze", "full", "ilike",
        "inner", "is", "isnull", "join", "left", "like", "natural", "notnull", "outer", "overlaps", "right", "similar",
        "tablesample", "verbose",
    };

    private readonly List<Tok> _t;
    private readonly string _tail;
    private readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);

    public string Sql { get; }

    private TsqlTranslator(string tsql)
    {
        (_t, _tail) = Lex(tsql);
        RenameAndReplaceWords();
        RewriteForXmlStuff();
        RewriteXmlValue();
        CountAsInt();
        RewriteApply();
        NullOrdering();
        RewriteTop();
        Sql = string.Concat(_t) + _tail;
    }

    public static TsqlTranslator Translate(string tsql) => new(tsql);

    /// <summary>The T-SQL spelling of a result column that PostgreSQL reports in lower case.</summary>
    public string OriginalName(string name) => _names.TryGetValue(name, out var original) ? original : name;

    private static (List<Tok>, string) Lex(string s)
    {
        var list = new List<Tok>();
        int i = 0;
        var lead = new StringBuilder();
        while (i < s.Length)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { lead.Append(c); i++; continue; }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                int e = s.IndexOf('\n', i);
                e = e < 0 ? s.Length : e;
                lead.Append(' ');
                i = e;
                continue;
            }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = e < 0 ? s.Length : e + 2;
                lead.Append(' ');
                continue;
            }
            var tok = new Tok { Lead = lead.ToString() };
            lead.Clear();
            int start = i;
            if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'') { i++; c = '\''; start = i; }
            if (c == '\'')
            {
                i++;
                while (i < s.Length && !(s[i] == '\'' && (i + 1 >= s.Length || s[i + 1] != '\''))) i += s[i] == '\'' ? 2 : 1;
                i++;
                tok.Kind = Kind.String;
                tok.Text = s[start..Math.Min(i, s.Length)];
            }
            else if (c == '[')
            {
                var name = new StringBuilder();
                i++;
                while (i < s.Length && !(s[i] == ']' && (i + 1 >= s.Length || s[i + 1] != ']')))
                {
                    name.Append(s[i]);
                    i += s[i] == ']' ? 2 : 1;
                }
                i++;
                tok.Kind = Kind.Name;
                tok.Text = name.ToString();
            }
            else if (c == '"')
            {
                int e = s.IndexOf('"', i + 1);
                e = e < 0 ? s.Length - 1 : e;
                tok.Kind = Kind.Name;
                tok.Text = s[(i + 1)..e];
                i = e + 1;
            }
            else if (char.IsLetter(c) || c is '_' or '@' or '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$')) i++;
                tok.Kind = Kind.Word;
                tok.Text = s[start..i];
            }
            else if (char.IsDigit(c))
            {
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                tok.Kind = Kind.Number;
                tok.Text = s[start..i];
            }
            else
            {
                string two = i + 1 < s.Length ? s.Substring(i, 2) : "";
                i += two is "<>" or "!=" or ">=" or "<=" or "::" ? 2 : 1;
                tok.Kind = Kind.Punct;
                tok.Text = s[start..i];
            }
            list.Add(tok);
        }
        return (list, lead.ToString());
    }

    private bool Is(int i, string text) =>
        i >= 0 && i < _t.Count && !_t[i].Removed && (_t[i].Kind == Kind.Punct ? _t[i].Text == text : _t[i].Upper == text);

    private int Match(int open)
    {
        int depth = 0;
        for (int i = open; i < _t.Count; i++)
        {
            if (Is(i, "(")) depth++;
            else if (Is(i, ")") && --depth == 0) return i;
        }
        return _t.Count - 1;
    }

    private string Render(int from, int to) => string.Concat(_t.Skip(from).Take(to - from + 1));

    private void Remove(int from, int to)
    {
        for (int i = from; i <= to; i++) _t[i].Removed = true;
    }

    /// <summary>Brackets, [dbo]., N'', ISNULL, CURRENT_TIMESTAMP and INFORMATION_SCHEMA.</summary>
    private void RenameAndReplaceWords()
    {
        for (int i = 0; i < _t.Count; i++)
        {
            var tok = _t[i];
            if (tok.Kind is Kind.Name or Kind.Word && !tok.Text.StartsWith('@'))
                _names.TryAdd(tok.Text, tok.Text);
            if (tok.Kind is Kind.Name or Kind.Word && tok.Text.Equals("dbo", StringComparison.OrdinalIgnoreCase) && Is(i + 1, "."))
            {
                Remove(i, i + 1);
                _t[i + 2].Lead = tok.Lead;
                continue;
            }
            if (tok.Kind == Kind.Name)
                tok.Text = Reserved.Contains(tok.Text) ? $"\"{tok.Text.ToLowerInvariant()}\"" : tok.Text;
            else if (tok.Upper == "ISNULL" && Is(i + 1, "("))
                tok.Text = "COALESCE";
            else if (tok.Upper == "CURRENT_TIMESTAMP")
                tok.Text = "LOCALTIMESTAMP";
            else if (tok.Upper == "INFORMATION_SCHEMA")
                tok.Text = "ident_meta";
        }
    }

    /// <summary>
    /// STUFF((SELECT [DISTINCT] 'sep' + expr FROM … FOR XML PATH(''), TYPE).value('.', …), 1, n, '')
    /// becomes string_agg over the same rows: the separators between the values, none in front.
    /// </summary>
    private void RewriteForXmlStuff()
    {
        for (int i = 0; i < _t.Count; i++)
        {
            if (!(Is(i, "STUFF") && Is(i + 1, "(") && Is(i + 2, "(") && Is(i + 3, "SELECT"))) continue;
            int close = Match(i + 1);
            int innerClose = Match(i + 2);
            int forXml = Enumerable.Range(i + 3, innerClose - i - 3).LastOrDefault(k => Is(k, "FOR") && Is(k + 1, "XML"));
            if (forXml == 0) continue;
            int p = i + 4;
            bool distinct = Is(p, "DISTINCT");
            if (distinct) p++;
            string separator = _t[p].Text;
            int from = Enumerable.Range(p, forXml - p).First(k => Is(k, "FROM"));
            string expr = Render(p + 2, from - 1);
            string rest = Render(from, forXml - 1);
            string order = distinct ? " ORDER BY q.v" : "";
            // STUFF's length argument is ignored. The result matches T-SQL only when that length
            // equals the separator's length, because here no separator is put in front to be cut
            // away.
            _t[i].Text = $"(SELECT string_agg(q.v, {separator}{order}) FROM (SELECT {(distinct ? "DISTINCT " : "")}{expr} AS v {rest}) q)";
            Remove(i + 1, close);
            _t[i].Removed = false;
            i = close;
        }
    }

    /// <summary>column.value('xpath', 'DECIMAL') on an XML column becomes PostgreSQL's xpath().</summary>
    private void RewriteXmlValue()
    {
        for (int i = 2; i < _t.Count; i++)
        {
            if (!(_t[i].Upper == "VALUE" && Is(i - 1, ".") && Is(i + 1, "(") && _t[i + 2].Kind == Kind.String && Is(i + 3, ",")
                  && _t[i + 4].Kind == Kind.String && Is(i + 5, ")"))) continue;
            int start = i - 2;
            while (start >= 2 && Is(start - 1, ".") && _t[start - 2].Kind is Kind.Word or Kind.Name) start -= 2;
            string column = Render(start, i - 2).Trim();
            string path = _t[i + 2].Text.Trim('\'');
            string type = _t[i + 4].Text.Trim('\'').ToUpperInvariant();
            string text = $"((xpath('{path}/text()', ({column})::xml))[1]::text)";
            string lead = _t[start].Lead;
            Remove(start, i + 5);
            _t[start].Removed = false;
            _t[start].Lead = lead;
            // DECIMAL, NUMERIC and MONEY are rounded to whole numbers, whatever precision and
            // scale the type string gives. For example, with 'DECIMAL(10,2)' the value 12.345
            // becomes 12 here, while SQL Server gives 12.35.
            _t[start].Text = type.StartsWith("DECIMAL") || type.StartsWith("NUMERIC") || type.StartsWith("MONEY")
                ? $"round({text}::numeric)"
                : type.StartsWith("INT") ? $"{text}::int" : text;
        }
    }

    /// <summary>COUNT is int in T-SQL and bigint in PostgreSQL.</summary>
    private void CountAsInt()
    {
        for (int i = 0; i < _t.Count; i++)
            if (Is(i, "COUNT") && Is(i + 1, "("))
                _t[Match(i + 1)].Append += "::int";
    }

    /// <summary>OUTER APPLY → LEFT JOIN LATERAL … ON true; CROSS APPLY → CROSS JOIN LATERAL.</summary>
    private void RewriteApply()
    {
        for (int i = 0; i + 1 < _t.Count; i++)
        {
            if (!Is(i + 1, "APPLY") || !(Is(i, "OUTER") || Is(i, "CROSS"))) continue;
            bool outer = Is(i, "OUTER");
            _t[i].Text = outer ? "LEFT JOIN" : "CROSS JOIN";
            _t[i + 1].Text = "LATERAL";
            if (!outer || !Is(i + 2, "(")) continue;
            int end = Match(i + 2);
            if (Is(end + 1, "AS")) end++;
            if (end + 1 < _t.Count && _t[end + 1].Kind is Kind.Word or Kind.Name && !IsClauseWord(end + 1)) end++;
            _t[end].Append += " ON true";
        }
    }

    private bool IsClauseWord(int i) =>
        _t[i].Upper is "WHERE" or "LEFT" or "INNER" or "RIGHT" or "JOIN" or "CROSS" or "OUTER" or "GROUP" or "ORDER" or "ON";

    /// <summary>T-SQL sorts NULL first ascending and last descending.</summary>
    private void NullOrdering()
    {
        for (int i = 0; i + 1 < _t.Count; i++)
        {
            if (!(Is(i, "ORDER") && Is(i + 1, "BY"))) continue;
            int depth = 0;
            for (int k = i + 2; k < _t.Count; k++)
            {
                if (_t[k].Removed) continue;
                if (Is(k, "(")) depth++;
                bool endOfClause = depth == 0 && (Is(k, ")") || Is(k, "OFFSET") || Is(k, "FETCH") || Is(k, "FOR") || Is(k, ";") || Is(k, "UNION"));
                if (endOfClause || depth == 0 && Is(k, ",") || k == _t.Count - 1)
                {
                    int last = endOfClause || Is(k, ",") ? k - 1 : k;
                    while (_t[last].Removed) last--;
                    _t[last].Append += Is(last, "DESC") ? " NULLS LAST" : " NULLS FIRST";
                    if (endOfClause) break;
                }
                if (Is(k, ")")) depth--;
            }
        }
    }

    /// <summary>SELECT [DISTINCT] TOP n … → SELECT [DISTINCT] … LIMIT n at the end of that query.</summary>
    private void RewriteTop()
    {
        for (int i = 0; i < _t.Count; i++)
        {
            if (!Is(i, "SELECT")) continue;
            int top = Is(i + 1, "DISTINCT") ? i + 2 : i + 1;
            if (!Is(top, "TOP")) continue;
            string count;
            int last;
            if (Is(top + 1, "("))
            {
                last = Match(top + 1);
                count = Render(top + 2, last - 1);
            }
            else
            {
                last = top + 1;
                count = _t[last].Text;
            }
            Remove(top, last);
            int depth = 0, end = -1;
            for (int k = last + 1; k < _t.Count && end < 0; k++)
            {
                if (Is(k, "(")) depth++;
                else if (Is(k, ")") && --depth < 0) end = k;
            }
            if (end >= 0) _t[end].Prepend = $" LIMIT {count}" + _t[end].Prepend;
            else _t[^1].Append += $" LIMIT {count}";
        }
    }
}
