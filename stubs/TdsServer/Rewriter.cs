// Stand-in for SQL Server: rewrites one parsed T-SQL statement into PostgreSQL text.
// Works on ScriptDom's token stream: each visited node may replace its tokens or add text before/after a
// token; the remaining tokens are copied with names lowercased and unbracketed, @variables turned into $n,
// comments and semicolons dropped. Add a rule here for each further T-SQL spelling the callers send.
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

class Rewriter : TSqlFragmentVisitor
{
    readonly IList<TSqlParserToken> tokens;
    readonly Func<string, string> variable;
    readonly Dictionary<int, string> replace = new(), before = new(), after = new();

    Rewriter(IList<TSqlParserToken> tokens, Func<string, string> variable)
    {
        this.tokens = tokens;
        this.variable = variable;
    }

    /// <summary>PostgreSQL text of a statement or expression; variable maps "@name" to the text that replaces it.</summary>
    public static string Translate(TSqlFragment fragment, Func<string, string> variable)
    {
        var r = new Rewriter(fragment.ScriptTokenStream, variable);
        fragment.Accept(r);
        return r.Text(fragment).Trim();
    }

    // The text of a fragment with the edits registered so far.
    string Text(TSqlFragment f) => Text(f.FirstTokenIndex, f.LastTokenIndex);

    string Text(int first, int last)
    {
        var sb = new StringBuilder();
        for (int i = first; i <= last; i++)
        {
            if (before.TryGetValue(i, out var b)) sb.Append(b);
            sb.Append(replace.TryGetValue(i, out var s) ? s : Default(tokens[i]));
            if (after.TryGetValue(i, out var a)) sb.Append(a);
        }
        return sb.ToString();
    }

    void Replace(int first, int last, string text)
    {
        for (int i = first; i <= last; i++)
        {
            replace[i] = "";
            before.Remove(i);
            after.Remove(i);
        }
        replace[first] = text;
    }

    void Replace(TSqlFragment f, string text) => Replace(f.FirstTokenIndex, f.LastTokenIndex, text);
    void Before(int i, string text) => before[i] = text + before.GetValueOrDefault(i);
    void After(int i, string text) => after[i] = after.GetValueOrDefault(i) + text;

    string Default(TSqlParserToken t)
    {
        switch (t.TokenType)
        {
            case TSqlTokenType.SingleLineComment:
            case TSqlTokenType.MultilineComment:
                return " ";
            case TSqlTokenType.Semicolon:
                return "";
            case TSqlTokenType.Identifier:
                return Name(t.Text, false);
            case TSqlTokenType.QuotedIdentifier:
                return Name(t.Text.Substring(1, t.Text.Length - 2).Replace("]]", "]").Replace("\"\"", "\""), true);
            case TSqlTokenType.Variable:
                return variable(t.Text);
            case TSqlTokenType.UnicodeStringLiteral:
                return t.Text.Substring(1);
            default:
                return t.Text;
        }
    }

    static readonly HashSet<string> Reserved = new(StringComparer.Ordinal)
    {
        "all", "analyse", "analyze", "and", "any", "array", "as", "asc", "both", "case", "cast", "check", "collate",
        "column", "constraint", "create", "default", "desc", "distinct", "do", "else", "end", "except", "false",
        "fetch", "for", "foreign", "from", "grant", "group", "having", "in", "intersect", "into", "lateral", "leading",
        "limit", "not", "null", "offset", "on", "only", "or", "order", "primary", "references", "select", "some",
        "table", "then", "to", "trailing", "true", "union", "unique", "user", "using", "when", "where", "window", "with"
    };

    /// <summary>Names are case-insensitive: lowercase, quoted only where PostgreSQL needs it (#temp, digits, reserved words).</summary>
    public static string Name(string name, bool quoted)
    {
        string n = name.ToLowerInvariant();
        if (Regex.IsMatch(n, "^[a-z_][a-z0-9_$]*$") && !(quoted && Reserved.Contains(n)))
            return n;
        return "\"" + n.Replace("\"", "\"\"") + "\"";
    }

    static string Quote(string s) => "'" + s.Replace("'", "''") + "'";

    int Next(int i)
    {
        do i++; while (i < tokens.Count && (tokens[i].TokenType == TSqlTokenType.WhiteSpace ||
            tokens[i].TokenType == TSqlTokenType.SingleLineComment || tokens[i].TokenType == TSqlTokenType.MultilineComment));
        return i;
    }

    int Previous(int i)
    {
        do i--; while (i >= 0 && (tokens[i].TokenType == TSqlTokenType.WhiteSpace ||
            tokens[i].TokenType == TSqlTokenType.SingleLineComment || tokens[i].TokenType == TSqlTokenType.MultilineComment));
        return i;
    }

    // WITH(NOLOCK), With (Nolock), (NOLOCK) ...: dropped.
    public override void ExplicitVisit(NamedTableReference node)
    {
        base.ExplicitVisit(node);
        if (node.TableHints.Count == 0) return;
        int open = Previous(node.TableHints[0].FirstTokenIndex);
        int with = Previous(open);
        int first = tokens[with].TokenType == TSqlTokenType.With ? with : open;
        int close = Next(node.TableHints[node.TableHints.Count - 1].LastTokenIndex);
        Replace(first, close, " ");
    }

    // dbo.x, [dbo].[x], db..x: one schema in PostgreSQL.
    public override void ExplicitVisit(SchemaObjectName node)
    {
        base.ExplicitVisit(node);
        if (node.BaseIdentifier != null && node.BaseIdentifier.FirstTokenIndex > node.FirstTokenIndex)
            Replace(node.FirstTokenIndex, node.BaseIdentifier.FirstTokenIndex - 1, "");
    }

    // TOP n -> LIMIT n after the query (after its ORDER BY).
    public override void ExplicitVisit(QuerySpecification node)
    {
        base.ExplicitVisit(node);
        // A TOP n PERCENT filter is left in the text as written, whereas SQL Server returns that
        // share of the rows. The WithTies flag is not read either, so tied rows that SQL Server
        // would add are not kept by the LIMIT.
        if (node.TopRowFilter != null && !node.TopRowFilter.Percent)
        {
            string limit = Text(node.TopRowFilter.Expression);
            Replace(node.TopRowFilter, " ");
            After(node.LastTokenIndex, " LIMIT " + limit);
        }
    }

    // SELECT ... INTO #t -> SELECT ... INTO TEMP "#t"
    public override void ExplicitVisit(SelectStatement node)
    {
        base.ExplicitVisit(node);
        if (node.Into != null && node.Into.BaseIdentifier.Value.StartsWith("#"))
            Before(node.Into.FirstTokenIndex, "TEMP ");
    }

    public override void ExplicitVisit(CreateTableStatement node)
    {
        base.ExplicitVisit(node);
        if (node.SchemaObjectName.BaseIdentifier.Value.StartsWith("#"))
            for (int i = node.FirstTokenIndex; i < node.SchemaObjectName.FirstTokenIndex; i++)
                if (tokens[i].TokenType == TSqlTokenType.Table) { replace[i] = "TEMP TABLE"; break; }
    }

    // 'alias' -> "alias"
    public override void ExplicitVisit(SelectScalarExpression node)
    {
        base.ExplicitVisit(node);
        if (node.ColumnName?.ValueExpression is StringLiteral s)
            Replace(node.ColumnName, "\"" + s.Value.Replace("\"", "\"\"") + "\"");
    }

    // OUTER APPLY -> LEFT JOIN LATERAL ... ON true, CROSS APPLY -> CROSS JOIN LATERAL
    public override void ExplicitVisit(UnqualifiedJoin node)
    {
        base.ExplicitVisit(node);
        if (node.UnqualifiedJoinType == UnqualifiedJoinType.CrossJoin) return;
        bool outer = node.UnqualifiedJoinType == UnqualifiedJoinType.OuterApply;
        Replace(node.FirstTableReference.LastTokenIndex + 1, node.SecondTableReference.FirstTokenIndex - 1,
            outer ? " LEFT JOIN LATERAL " : " CROSS JOIN LATERAL ");
        if (outer) After(node.SecondTableReference.LastTokenIndex, " ON true");
    }

    // DELETE x WHERE -> DELETE FROM x WHERE
    public override void ExplicitVisit(DeleteSpecification node)
    {
        base.ExplicitVisit(node);
        int next = Next(node.FirstTokenIndex);
        if (tokens[next].TokenType != TSqlTokenType.From && node.FromClause == null)
            Before(next, "FROM ");
    }

    // bitColumn = 1 -> bitColumn = '1': the literal then fits a boolean as well as an integer.
    public override void ExplicitVisit(BooleanComparisonExpression node)
    {
        base.ExplicitVisit(node);
        Bit(node.FirstExpression, node.SecondExpression);
        Bit(node.SecondExpression, node.FirstExpression);
    }

    void Bit(ScalarExpression literal, ScalarExpression other)
    {
        if (literal is IntegerLiteral i && (i.Value == "0" || i.Value == "1") &&
            (other is ColumnReferenceExpression || other is VariableReference))
            Replace(literal, "'" + i.Value + "'");
    }

    // Case-insensitive LIKE, as under SQL Server's CI collation.
    public override void ExplicitVisit(LikePredicate node)
    {
        base.ExplicitVisit(node);
        // Only the keyword becomes ILIKE and the pattern passes unchanged, so bracket classes such
        // as [a-c], which SQL Server's LIKE treats as character ranges, are matched literally by
        // PostgreSQL.
        for (int i = node.FirstExpression.LastTokenIndex + 1; i < node.SecondExpression.FirstTokenIndex; i++)
            if (tokens[i].TokenType == TSqlTokenType.Like) { replace[i] = "ILIKE"; break; }
    }

    public override void ExplicitVisit(SqlDataTypeReference node)
    {
        base.ExplicitVisit(node);
        Replace(node, PgType(node));
    }

    public static string PgType(SqlDataTypeReference t)
    {
        string p(int i) => t.Parameters.Count > i ? t.Parameters[i].Value : null;
        bool max = t.Parameters.Count > 0 && t.Parameters[0] is MaxLiteral;
        switch (t.SqlDataTypeOption)
        {
            case SqlDataTypeOption.Int: return "integer";
            case SqlDataTypeOption.BigInt: return "bigint";
            case SqlDataTypeOption.SmallInt:
            // tinyint maps to smallint, so negative values and values above 255, which SQL
            // Server's tinyint rejects, are accepted here.
            case SqlDataTypeOption.TinyInt: return "smallint";
            case SqlDataTypeOption.Bit: return "boolean";
            case SqlDataTypeOption.Float: return p(0) != null && int.Parse(p(0)) <= 24 ? "real" : "double precision";
            case SqlDataTypeOption.Real: return "real";
            case SqlDataTypeOption.Decimal:
            case SqlDataTypeOption.Numeric: return p(0) == null ? "numeric" : $"numeric({p(0)},{p(1) ?? "0"})";
            case SqlDataTypeOption.Money:
            case SqlDataTypeOption.SmallMoney: return "numeric(19,4)";
            case SqlDataTypeOption.Date: return "date";
            case SqlDataTypeOption.Time: return "time";
            case SqlDataTypeOption.DateTimeOffset: return "timestamptz";
            case SqlDataTypeOption.DateTime:
            case SqlDataTypeOption.DateTime2:
            case SqlDataTypeOption.SmallDateTime: return "timestamp";
            case SqlDataTypeOption.UniqueIdentifier: return "uuid";
            case SqlDataTypeOption.Char:
            case SqlDataTypeOption.NChar: return $"char({p(0) ?? "1"})";
            case SqlDataTypeOption.VarChar:
            // A varchar or nvarchar without a length becomes text, whereas SQL Server takes it as
            // length 1 in a declaration and 30 in CAST or CONVERT.
            case SqlDataTypeOption.NVarChar: return max || p(0) == null ? "text" : $"varchar({p(0)})";
            case SqlDataTypeOption.Text:
            case SqlDataTypeOption.NText: return "text";
            case SqlDataTypeOption.Binary:
            case SqlDataTypeOption.VarBinary:
            case SqlDataTypeOption.Image: return "bytea";
            default: return t.Name.BaseIdentifier.Value.ToLowerInvariant();
        }
    }

    public override void ExplicitVisit(ConvertCall node)
    {
        base.ExplicitVisit(node);
        // CONVERT's style argument is never read. SQL Server uses it to pick date and number
        // formats, while here the cast always uses PostgreSQL's default form.
        Replace(node, $"CAST({Text(node.Parameter)} AS {Text(node.DataType)})");
    }

    public override void ExplicitVisit(TryConvertCall node)
    {
        base.ExplicitVisit(node);
        // TRY_CONVERT becomes a plain CAST, so a value that cannot be converted raises an error
        // instead of giving NULL as SQL Server does.
        Replace(node, $"CAST({Text(node.Parameter)} AS {Text(node.DataType)})");
    }

    static readonly Dictionary<string, string> DateParts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["year"] = "year", ["yy"] = "year", ["yyyy"] = "year", ["quarter"] = "quarter", ["qq"] = "quarter",
        ["month"] = "month", ["mm"] = "month", ["m"] = "month", ["week"] = "week", ["wk"] = "week", ["ww"] = "week",
        ["day"] = "day", ["dd"] = "day", ["d"] = "day", ["dayofyear"] = "day", ["dy"] = "day", ["y"] = "day",
        ["hour"] = "hour", ["hh"] = "hour", ["minute"] = "minute", ["mi"] = "minute", ["n"] = "minute",
        ["second"] = "second", ["ss"] = "second", ["s"] = "second", ["millisecond"] = "millisecond", ["ms"] = "millisecond"
    };

    string DatePart(ScalarExpression e)
    {
        string s = Text(e).Trim().Trim('"');
        return DateParts.TryGetValue(s, out var part) ? part : throw new SqlError(155, $"'{s}' is not a recognized datepart option.");
    }

    public override void ExplicitVisit(FunctionCall node)
    {
        base.ExplicitVisit(node);
        var args = node.Parameters;
        string a(int i) => Text(args[i]);
        switch (node.FunctionName.Value.ToUpperInvariant())
        {
            // Only the name is swapped. SQL Server's ISNULL returns the type of its first
            // argument, while coalesce resolves a common type of both arguments.
            case "ISNULL":
                replace[node.FunctionName.FirstTokenIndex] = "coalesce";
                break;
            case "GETDATE":
            case "SYSDATETIME":
                Replace(node, "LOCALTIMESTAMP");
                break;
            case "GETUTCDATE":
            case "SYSUTCDATETIME":
                Replace(node, "(now() AT TIME ZONE 'utc')");
                break;
            case "NEWID":
                Replace(node, "gen_random_uuid()");
                break;
            case "LEN":
                Replace(node, $"length(rtrim({a(0)}))");
                break;
            case "COUNT":
                After(node.LastTokenIndex, "::integer");
                break;
            case "DATEADD":
                string part = DatePart(args[0]);
                Replace(node, part == "quarter"
                    ? $"({a(2)} + ({a(1)}) * interval '3 month')"
                    : $"({a(2)} + ({a(1)}) * interval '1 {part}')");
                break;
            case "DATEDIFF":
                Replace(node, DatePart(args[0]) switch
                {
                    "year" => $"(extract(year from {a(2)}) - extract(year from {a(1)}))::integer",
                    "month" => $"((extract(year from {a(2)}) - extract(year from {a(1)})) * 12 + extract(month from {a(2)}) - extract(month from {a(1)}))::integer",
                    "day" => $"(CAST({a(2)} AS date) - CAST({a(1)} AS date))",
                    "hour" => $"(extract(epoch from date_trunc('hour', {a(2)}) - date_trunc('hour', {a(1)})) / 3600)::integer",
                    "minute" => $"(extract(epoch from date_trunc('minute', {a(2)}) - date_trunc('minute', {a(1)})) / 60)::integer",
                    _ => $"extract(epoch from date_trunc('second', {a(2)}) - date_trunc('second', {a(1)}))::integer"
                });
                break;
            case "OBJECT_ID":
                // OBJECT_ID('tempdb..#t') -> the temp table "#t" of this session, or NULL.
                if (args.Count > 0 && args[0] is StringLiteral s)
                {
                    string name = s.Value.Substring(s.Value.LastIndexOf('.') + 1).Trim('[', ']');
                    Replace(node, name.StartsWith("#")
                        ? $"to_regclass({Quote("pg_temp." + Name(name, true))})"
                        : $"to_regclass({Quote(Name(name, true))})");
                }
                break;
        }
    }

    // STRING_SPLIT(x, ',') -> unnest(string_to_array(x, ',')) AS alias(value)
    public override void ExplicitVisit(GlobalFunctionTableReference node)
    {
        base.ExplicitVisit(node);
        if (node.Name.Value.Equals("STRING_SPLIT", StringComparison.OrdinalIgnoreCase))
        {
            string alias = node.Alias != null ? Name(node.Alias.Value, false) : "string_split";
            Replace(node, $"unnest(string_to_array({Text(node.Parameters[0])}, {Text(node.Parameters[1])})) AS {alias}(value)");
        }
    }
}
