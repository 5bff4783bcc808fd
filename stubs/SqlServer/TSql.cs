// Part of the SqlServer stand-in, a SQL Server replacement for local runs and tests that speaks just enough
// TDS 7.4 for Mono's System.Data.SqlClient and runs the statements on PostgreSQL + PostGIS.
// This file: the T-SQL -> PostgreSQL rewriter, and the helper objects (schema sys) the rewritten statements use.
#nullable enable
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

static class TSql
{
    // Made once per database (when the marker function is missing), under an advisory lock, at login.
    // Bump the marker's name when this text changes.
    public const string SetupMarker = "stand_in_setup_v2";
    /// <summary>
    /// These helpers differ from SQL Server in three ways. sys.object_id knows only types U and V
    /// and gives null for any other type, such as P. sys.columns has just three columns.
    /// sys.sysdatetimeoffset returns PostgreSQL's now(), which is the start of the transaction and
    /// in UTC here, whereas SYSDATETIMEOFFSET gives each statement's time with the server's offset.
    /// </summary>
    public const string Setup = $"""
        CREATE SCHEMA IF NOT EXISTS sys;
        CREATE COLLATION IF NOT EXISTS sys.ci (provider = icu, locale = 'und-u-ks-level2', deterministic = false);
        -- OBJECT_ID(name [, type]): 'U' table, 'V' view
        CREATE OR REPLACE FUNCTION sys.object_id(name text, type text DEFAULT NULL) RETURNS bigint LANGUAGE sql STABLE AS $$
            SELECT c.oid::bigint FROM pg_class c WHERE c.oid = to_regclass(name) AND (type IS NULL
                OR upper(trim(type)) = CASE WHEN c.relkind IN ('r', 'p') THEN 'U' WHEN c.relkind IN ('v', 'm') THEN 'V' END) $$;
        -- sys.columns, with names compared case-insensitively as in SQL Server
        CREATE OR REPLACE VIEW sys.columns AS
            SELECT a.attname::text COLLATE sys.ci AS name, a.attrelid::bigint AS object_id, a.attnum::int AS column_id
            FROM pg_attribute a JOIN pg_class c ON c.oid = a.attrelid
            WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r', 'p', 'v', 'm');
        CREATE OR REPLACE FUNCTION sys.sysdatetimeoffset() RETURNS timestamptz LANGUAGE sql STABLE AS $$ SELECT now() $$;
        -- geometry::STGeomFromText(wkt, srid), the srid given as text (Replace(shape_projection,'epsg',''))
        CREATE OR REPLACE FUNCTION sys.stgeomfromtext(wkt text, srid text) RETURNS geometry LANGUAGE sql IMMUTABLE AS
            $$ SELECT ST_GeomFromText(wkt, trim(srid)::int) $$;
        -- 'Point', 'LineString', 'MultiPolygon', ... as SQL Server names them
        CREATE OR REPLACE FUNCTION sys.geometry_type(g geometry) RETURNS text LANGUAGE sql IMMUTABLE AS
            $$ SELECT substr(ST_GeometryType(g), 4) $$;
        -- the n-th point of the instance, counting every point of every part and ring (1-based)
        CREATE OR REPLACE FUNCTION sys.point_n(g geometry, n int) RETURNS geometry LANGUAGE sql IMMUTABLE AS
            $$ SELECT d.geom FROM ST_DumpPoints(g) WITH ORDINALITY AS d(path, geom, i) WHERE d.i = n $$;
        -- DBCC CHECKIDENT(table, RESEED, seed): a table that never had rows gets seed as its next id, else seed + increment
        CREATE OR REPLACE PROCEDURE sys.checkident(tbl text, seed bigint) LANGUAGE plpgsql AS $$
        DECLARE seq text;
        BEGIN
            SELECT pg_get_serial_sequence(tbl, quote_ident(a.attname)) INTO seq FROM pg_attribute a
                WHERE a.attrelid = tbl::regclass AND a.attidentity <> '' AND NOT a.attisdropped;
            IF seq IS NULL THEN
                RAISE EXCEPTION 'Table ''%'' does not have the identity property. Cannot perform SET operation.', tbl;
            END IF;
            EXECUTE format('ALTER SEQUENCE %s MINVALUE %s', seq, least(seed, (SELECT seqmin FROM pg_sequence WHERE seqrelid = seq::regclass)));
            PERFORM setval(seq, seed, pg_sequence_last_value(seq::regclass) IS NOT NULL);
        END $$;
        -- string concatenation with +
        DO $$ BEGIN
            IF NOT EXISTS (SELECT FROM pg_operator WHERE oprname = '+' AND oprnamespace = 'sys'::regnamespace) THEN
                CREATE OPERATOR sys.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
            END IF;
        END $$;
        CREATE OR REPLACE FUNCTION sys.{SetupMarker}() RETURNS void LANGUAGE sql AS '';
        """;

    const RegexOptions I = RegexOptions.IgnoreCase;
    // A balanced parenthesised group (string literals and quoted names are masked before, so they can't confuse it).
    const string P = @"\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\)";
    // A masked string literal or quoted name.
    const string Ph = "\u0001\\d+\u0002";
    // Bracketed words kept bare when they stand where a type does ([id] [int], [nvarchar](50), ON [PRIMARY]).
    static readonly HashSet<string> Bare = new(StringComparer.OrdinalIgnoreCase) { "int", "nvarchar", "primary" };
    // geometry methods and properties: receiver.Name(args) -> function(receiver, args)
    static readonly Dictionary<string, string> Methods = new(StringComparer.OrdinalIgnoreCase) {
        ["STGeometryType"] = "sys.geometry_type", ["STEnvelope"] = "ST_Envelope", ["MakeValid"] = "ST_MakeValid",
        ["STPointN"] = "sys.point_n", ["STX"] = "ST_X", ["STY"] = "ST_Y" };
    static readonly Regex MethodRx = new(@"(?<=[\w)\u0002])\s*\.\s*(" + string.Join("|", Methods.Keys) + @")\b", I);
    static readonly Regex SelectEnd = new(@"\G(FROM|WHERE|GROUP|ORDER|HAVING|UNION|EXCEPT|INTERSECT|INTO|OPTION)\b", I);

    // The PostgreSQL statement, and for a SELECT the names SQL Server gives its columns ("" for an expression
    // without alias); names is null where PostgreSQL's names are to be taken (e.g. SELECT *).
    public static (string sql, List<string>? names) Translate(string tsql)
    {
        var parts = new List<(string pg, string text)>();
        string c = Mask(tsql.Trim(), parts);
        var names = SelectNames(c, parts);
        c = Regex.Replace(c, @"\bN(?=" + Ph + ")", "");
        c = Regex.Replace(c, @"\bgeometry\s*::\s*STGeomFromText\b", "sys.stgeomfromtext", I);
        c = RewriteMethods(c);
        c = Regex.Replace(c, @"\bWITH\s+SCHEMABINDING\b", "", I);
        c = Regex.Replace(c, @"\bWITH\s*(?=\(\s*\w+\s*=)" + P, "", I); // WITH (PAD_INDEX = OFF, ...)
        c = Regex.Replace(c, @"\bON\s+PRIMARY\b", "", I);
        // SQL Server stores a table in its clustered index's order, but PostgreSQL keeps no such
        // order. The words are dropped, and the index becomes a plain one.
        c = Regex.Replace(c, @"\b(NON)?CLUSTERED\b", "", I);
        c = Regex.Replace(c, @"\bCREATE\s+SPATIAL\s+INDEX\b", "CREATE INDEX", I);
        c = Regex.Replace(c, "(" + P + @")\s*USING\s+GEO(METRY|GRAPHY)_GRID\b", " USING gist $1", I);
        // SQL Server keeps ASC or DESC for each primary-key column. They are dropped here, so the
        // key's index is always ascending.
        c = Regex.Replace(c, @"(PRIMARY\s+KEY\s*)(" + P + ")",
            m => m.Groups[1].Value + Regex.Replace(m.Groups[2].Value, @"\s+(ASC|DESC)\b", "", I), I);
        c = Regex.Replace(c, @"\bIDENTITY\s*\(\s*(-?\d+)\s*,\s*(-?\d+)\s*\)",
            "GENERATED BY DEFAULT AS IDENTITY (START WITH $1 INCREMENT BY $2)", I);
        c = Regex.Replace(c, @"\bADD\s+(?:CONSTRAINT\s*\S+?\s*)?DEFAULT\s*(" + P + @")\s*FOR\s*([\w\u0001\u0002]+)",
            "ALTER COLUMN $2 SET DEFAULT $1", I);
        if (Regex.IsMatch(c, @"^(CREATE|ALTER)\s+TABLE\b", I))
        {
            c = Regex.Replace(c, @",\s*\)", ")"); // SQL Server takes a comma before the closing parenthesis
            c = Regex.Replace(c, @"\bn?varchar\s*\(\s*max\s*\)", "text", I);
            // datetimeoffset becomes timestamptz, which keeps only the instant, so the offset SQL
            // Server stores with each value is lost.
            c = Regex.Replace(c, @"\b(datetimeoffset|nvarchar|bit|uniqueidentifier|image)\b(\s*\(\s*\d+\s*\))?", m => m.Groups[1].Value.ToLowerInvariant() switch
                {
                    "nvarchar" => "varchar" + m.Groups[2].Value,
                    "datetimeoffset" => "timestamptz",
                    "image" => "bytea",
                    "bit" => "boolean",
                    _ => "uuid",
                }, I);
        }
        var dbcc = Regex.Match(c, @"^DBCC\s+CHECKIDENT\s*\(\s*(" + Ph + @"|[\w.]+)\s*,\s*RESEED\s*,\s*(-?\d+)\s*\)\s*;?$", I);
        if (dbcc.Success)
        {
            string table = dbcc.Groups[1].Value;
            c = "CALL sys.checkident(" + (table[0] == '\u0001' ? table : "'" + table + "'") + ", " + dbcc.Groups[2].Value + ")";
        }
        return (Regex.Replace(c, "\u0001(\\d+)\u0002", m => parts[int.Parse(m.Groups[1].Value)].pg), names);
    }

    // Replaces 'literals' and [names]/"names" with placeholders (\u0001 index \u0002); a name becomes a
    // lower-case quoted PostgreSQL name (SQL Server names are case-insensitive, unquoted PostgreSQL ones fold to lower case).
    static string Mask(string s, List<(string pg, string text)> parts)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            if (ch == '\'' || ch == '[' || ch == '"')
            {
                char close = ch == '[' ? ']' : ch;
                var text = new StringBuilder();
                int j = i + 1;
                for (; j < s.Length; j++)
                {
                    if (s[j] != close) text.Append(s[j]);
                    else if (j + 1 < s.Length && s[j + 1] == close) text.Append(s[++j]);
                    else break;
                }
                string t = text.ToString();
                int k = sb.Length - 1;
                while (k >= 0 && char.IsWhiteSpace(sb[k])) k--;
                if (ch == '\'')
                    parts.Add((s.Substring(i, Math.Min(j + 1, s.Length) - i), t));
                else if (Bare.Contains(t) && k >= 0 && (IsWord(sb[k]) || sb[k] == '\u0002'))
                {
                    sb.Append(' ').Append(t).Append(' ');
                    i = j;
                    continue;
                }
                else
                    parts.Add(("\"" + t.ToLowerInvariant().Replace("\"", "\"\"") + "\"", t));
                sb.Append('\u0001').Append(parts.Count - 1).Append('\u0002');
                i = j;
            }
            else sb.Append(ch);
        }
        return sb.ToString();
    }

    // shape.STEnvelope().STPointN(1).STX -> ST_X(sys.point_n(ST_Envelope(shape), 1)), innermost first
    static string RewriteMethods(string c)
    {
        for (Match m; (m = MethodRx.Match(c)).Success;)
        {
            int start = m.Index;
            while (start > 0)
            {
                char ch = c[start - 1];
                if (ch == ')')
                {
                    int depth = 0;
                    do { depth += c[start - 1] == ')' ? 1 : c[start - 1] == '(' ? -1 : 0; start--; } while (depth > 0 && start > 0);
                }
                else if (char.IsLetterOrDigit(ch) || ch is '_' or '.' or '\u0001' or '\u0002') start--;
                else break;
            }
            int after = m.Index + m.Length;
            string args = "";
            var a = Regex.Match(c.Substring(after), @"^\s*" + P);
            if (a.Success)
            {
                string inner = a.Value.Trim()[1..^1].Trim();
                args = inner == "" ? "" : ", " + inner;
                after += a.Length;
            }
            c = c[..start] + Methods[m.Groups[1].Value] + "(" + c[start..m.Index] + args + ")" + c[after..];
        }
        return c;
    }

    // Column names of a top-level SELECT as SQL Server gives them: the alias, or the column of a plain
    // column reference, else none.
    static List<string>? SelectNames(string c, List<(string pg, string text)> parts)
    {
        var m = Regex.Match(c, @"^SELECT\s+", I);
        if (!m.Success) return null;
        var names = new List<string>();
        int depth = 0, start = m.Length;
        for (int i = start; ; i++)
        {
            if (i == c.Length || depth == 0 && (c[i] == ',' || !IsWord(c[i - 1]) && SelectEnd.IsMatch(c, i)))
            {
                string item = c[start..i].Trim();
                if (item == "*" || item.EndsWith(".*")) return null;
                var alias = Regex.Match(item, @"[\w)\u0002]\s+(?:AS\s+)?(\w+|" + Ph + ")$", I);
                var column = Regex.Match(item, @"^(?:(?:\w+|" + Ph + @")\s*\.\s*)*([A-Za-z_]\w*|" + Ph + ")$");
                if (alias.Success && !alias.Groups[1].Value.Equals("END", StringComparison.OrdinalIgnoreCase))
                    names.Add(Name(alias.Groups[1].Value, parts, true));
                else
                    names.Add(column.Success ? Name(column.Groups[1].Value, parts, false) : "");
                if (i == c.Length || c[i] != ',') return names;
                start = i + 1;
            }
            else if (c[i] == '(') depth++;
            else if (c[i] == ')') depth--;
        }
    }

    static bool IsWord(char ch) => char.IsLetterOrDigit(ch) || ch == '_';

    static string Name(string token, List<(string pg, string text)> parts, bool alias)
    {
        if (token[0] != '\u0001') return token;
        var part = parts[int.Parse(token[1..^1])];
        return part.pg[0] == '\'' && !alias ? "" : part.text;
    }
}
