// Stand-in for SQL Server (not SQL Server): runs the T-SQL that EKU_WcfService sends on one shared SQLite
// database (Microsoft.Data.Sqlite), translating only what SQLite lacks.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

/// <summary>One statement's outcome: a result set (Columns not null) or a row count (-1: none).</summary>
class Result {
    public string[]? Columns;
    public List<object?[]> Rows = new();
    public int Affected = -1;
}

class SqlError : Exception {
    public int Number;
    public SqlError(int number, string message) : base(message) { Number = number; }
}

class TSql {
    const RegexOptions Opt = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    const string DateFormat = "'%Y-%m-%d %H:%M:%f'";
    readonly SqliteConnection connection;

    public TSql(string dataSource) {
        connection = new SqliteConnection("Data Source=" + dataSource);
        connection.Open();
        // sample standard deviation, NULL for fewer than two values, as SQL Server's STDEV
        connection.CreateAggregate("STDEV", (n: 0L, sum: 0.0, squares: 0.0),
            ((long n, double sum, double squares) a, double? x) => x == null ? a : (a.n + 1, a.sum + x.Value, a.squares + x.Value * x.Value),
            ((long n, double sum, double squares) a) => a.n < 2 ? (double?)null : Math.Sqrt(Math.Max(0, (a.squares - a.sum * a.sum / a.n) / (a.n - 1))));
    }

    /// <summary>Runs a batch; each statement's outcome is added to results, also when a later one fails.</summary>
    public void Run(string batch, List<(string Name, object? Value)> parameters, List<Result> results) {
        // One SQLite connection serves every session, and the lock runs one batch at a time, where
        // SQL Server runs sessions concurrently.
        lock (this) {
            var tableVariables = new List<string>();
            try {
                batch = StripComments(batch);
                foreach (Match m in Regex.Matches(batch, @"\bDECLARE\s+@(\w+)\s+TABLE\b", Opt))
                    tableVariables.Add(m.Groups[1].Value);
                foreach (var name in tableVariables)
                    batch = Regex.Replace(batch, "@" + name + @"\b", "tv_" + name);
                // Statements are split only at semicolons outside parentheses, strings and
                // brackets; SQL Server also separates statements written without a semicolon,
                // which here stay in one piece.
                foreach (var statement in Split(batch, ';')) {
                    var text = statement.Trim();
                    if (text.Length == 0) continue;
                    var declare = Regex.Match(text, @"^DECLARE\s+(tv_\w+)\s+TABLE\s*(\(.*\))$", Opt);
                    if (declare.Success) {
                        Execute("DROP TABLE IF EXISTS temp." + declare.Groups[1].Value, parameters);
                        Execute("CREATE TEMP TABLE " + declare.Groups[1].Value + " " + declare.Groups[2].Value, parameters);
                    }
                    else if (Regex.IsMatch(text, @"^MERGE\b", Opt))
                        results.Add(Merge(Translate(text), parameters));
                    else
                        results.Add(Execute(Translate(text), parameters));
                }
            }
            catch (SqliteException e) {
                // Error numbers are 50000 plus SQLite's code rather than SQL Server's own, such as
                // 2627 for a duplicate primary key.
                throw new SqlError(50000 + e.SqliteErrorCode, e.Message);
            }
            catch (InvalidOperationException e) {
                // 137 is SQL Server's number for an undeclared variable; here every
                // InvalidOperationException from the SQLite provider gets it.
                throw new SqlError(137, e.Message);
            }
            finally {
                foreach (var name in tableVariables)
                    Execute("DROP TABLE IF EXISTS temp.tv_" + name, parameters);
            }
        }
    }

    Result Execute(string sql, List<(string Name, object? Value)> parameters, params (string, object?)[] more) {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters.Concat(more))
            if (sql.Contains(name, StringComparison.Ordinal) && !command.Parameters.Contains(name))
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        var result = new Result();
        if (reader.FieldCount == 0) {
            result.Affected = reader.RecordsAffected;
            return result;
        }
        result.Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
        while (reader.Read()) {
            var row = new object?[reader.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            result.Rows.Add(row);
        }
        result.Affected = result.Rows.Count;
        return result;
    }

    /// <summary>
    /// MERGE target AS t USING source AS s ON cond WHEN ... OUTPUT items INTO table, with SQL Server's meaning:
    /// every source row without a matching target row takes the NOT MATCHED BY TARGET clause where its condition holds; every matched pair
    /// the first WHEN MATCHED clause whose condition holds; one OUTPUT row per action.
    /// </summary>
    Result Merge(string sql, List<(string Name, object? Value)> parameters) {
        var m = Regex.Match(sql, @"^MERGE\s+(?<target>\S+)\s+AS\s+(?<t>\w+)\s+USING\s+(?<source>\S+)\s+AS\s+(?<s>\w+)\s+ON\s+(?<on>.*?)\s+(?<clauses>WHEN\s.*?)\s*OUTPUT\s+(?<output>.*?)\s+INTO\s+(?<into>\w+)$", Opt);
        // Source and target must be plain names and OUTPUT must go INTO a table; SQL Server also
        // accepts a subquery as source and OUTPUT returned to the client.
        if (!m.Success) throw new SqlError(102, "MERGE form not supported by the stand-in: " + sql);
        string target = m.Groups["target"].Value, t = m.Groups["t"].Value, source = m.Groups["source"].Value, s = m.Groups["s"].Value;
        string on = m.Groups["on"].Value;
        string? insert = null, insertCondition = "1";
        var matched = new List<(string Condition, string Action)>();
        foreach (var clause in Regex.Split(m.Groups["clauses"].Value, @"\bWHEN\s+", Opt).Where(c => c.Trim().Length > 0)) {
            var c = Regex.Match(clause.Trim(), @"^(?<not>NOT\s+MATCHED(\s+BY\s+TARGET)?|MATCHED)(\s+AND\s+(?<cond>.*?))?\s+THEN\s+(?<action>.*)$", Opt);
            if (c.Groups["not"].Value.StartsWith("NOT", StringComparison.OrdinalIgnoreCase)) (insert, insertCondition) = (c.Groups["action"].Value, c.Groups["cond"].Success ? c.Groups["cond"].Value : "1");
            else matched.Add((c.Groups["cond"].Success ? c.Groups["cond"].Value : "1", c.Groups["action"].Value));
        }

        // all pairs and conditions are taken before anything changes
        var pairs = Execute($"SELECT {s}.rowid, {t}.rowid" + string.Concat(matched.Select(c => $", CASE WHEN {c.Condition} THEN 1 ELSE 0 END")) + $" FROM {source} AS {s} JOIN {target} AS {t} ON {on}", parameters).Rows;
        var unmatched = Execute($"SELECT {s}.rowid FROM {source} AS {s} WHERE NOT EXISTS (SELECT 1 FROM {target} AS {t} WHERE {on}) AND ({insertCondition})", parameters).Rows;
        var actions = new List<(string Action, long SourceRow, long TargetRow)>();
        foreach (var pair in pairs) {
            int first = Enumerable.Range(0, matched.Count).FirstOrDefault(i => (long)pair[2 + i]! == 1, -1);
            if (first < 0) continue;
            if (actions.Any(a => a.TargetRow == (long)pair[1]!))
                throw new SqlError(8672, "The MERGE statement attempted to UPDATE or DELETE the same row more than once.");
            actions.Add((matched[first].Action, (long)pair[0]!, (long)pair[1]!));
        }
        if (insert != null) actions.AddRange(unmatched.Select(u => (insert, (long)u[0]!, 0L)));

        var output = Split(m.Groups["output"].Value, ',').Select(o => o.Trim()).ToArray();
        foreach (var (action, sourceRow, targetRow) in actions) {
            (string, object?)[] rows = { ("@merge_s", sourceRow), ("@merge_t", targetRow) };
            object?[] deleted = Execute($"SELECT * FROM {target} WHERE rowid = @merge_t", parameters, rows).Rows.FirstOrDefault() ?? new object?[0];
            string kind = action.TrimStart().Substring(0, 6).ToUpperInvariant();
            long newRow = targetRow;
            if (kind == "INSERT") {
                var i = Regex.Match(action, @"^\s*INSERT\s*(?<columns>\(.*?\))\s*VALUES\s*\((?<values>.*)\)\s*$", Opt);
                Execute($"INSERT INTO {target} {i.Groups["columns"].Value} SELECT {i.Groups["values"].Value} FROM {source} AS {s} WHERE {s}.rowid = @merge_s", parameters, rows);
                newRow = (long)Execute("SELECT last_insert_rowid()", parameters).Rows[0][0]!;
            }
            else if (kind == "UPDATE") {
                var set = Regex.Replace(Regex.Replace(action, @"^\s*UPDATE\s+SET\s+", "", Opt), @"(^|,)\s*" + t + @"\s*\.", "$1", Opt);
                Execute($"UPDATE {target} AS {t} SET {set} FROM {source} AS {s} WHERE {t}.rowid = @merge_t AND {s}.rowid = @merge_s", parameters, rows);
            }
            else
                Execute($"DELETE FROM {target} WHERE rowid = @merge_t", parameters, rows);
            var inserted = kind == "DELETE" ? new Result() : Execute($"SELECT * FROM {target} WHERE rowid = @merge_t", parameters, ("@merge_t", newRow));
            var values = output.Select((item, n) => ("@merge_o" + n, item.Equals("$action", StringComparison.OrdinalIgnoreCase) ? kind
                : Column(item.StartsWith("DELETED.", StringComparison.OrdinalIgnoreCase) ? deleted : inserted.Rows.FirstOrDefault(), target, item.Substring(item.IndexOf('.') + 1)))).ToArray();
            Execute($"INSERT INTO {m.Groups["into"].Value} VALUES ({string.Join(", ", values.Select(v => v.Item1))})", parameters, values);
        }
        return new Result { Affected = actions.Count };
    }

    object? Column(object?[]? row, string table, string column) {
        if (row == null || row.Length == 0) return null;
        var names = Execute($"SELECT name FROM pragma_table_info('{table.Trim('[', ']')}')", new()).Rows.Select(r => (string)r[0]!).ToList();
        return row[names.FindIndex(n => n.Equals(column.Trim('[', ']'), StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>What SQLite lacks of the service's T-SQL, rewritten in SQLite's words.</summary>
    static string Translate(string sql) {
        sql = Regex.Replace(sql, @"\bWITH\s*\(\s*NOLOCK\s*\)", " ", Opt);
        sql = Regex.Replace(sql, @"\[dbo\]\.|\bdbo\.", "", Opt);
        sql = Regex.Replace(sql, @"\(\s*MAX\s*\)", "", Opt);
        sql = Regex.Replace(sql, @"\bCAST\s*\(\s*([^()]+?)\s+AS\s+Date\s*\)", "date($1)", Opt);
        sql = Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", Opt);
        Match m;
        while ((m = Regex.Match(sql, @"\bDATEADD\s*\(", Opt | RegexOptions.RightToLeft)).Success) {
            int end = Close(sql, m.Index + m.Length);
            var a = Split(sql.Substring(m.Index + m.Length, end - m.Index - m.Length), ',');
            // The unit becomes a SQLite date modifier, so only names SQLite knows, such as day,
            // month, year, hour, minute and second, work, not SQL Server abbreviations like dd or
            // mi, and the result is text.
            sql = sql.Substring(0, m.Index) + $"strftime({DateFormat}, {a[2].Trim()}, ({a[1].Trim()}) || ' {a[0].Trim().ToLowerInvariant()}')" + sql.Substring(end + 1);
        }
        // Only TOP with a literal count is rewritten; SQL Server also accepts TOP (@n), TOP with
        // PERCENT and WITH TIES.
        while ((m = Regex.Match(sql, @"\bTOP\s+(\d+)\s", Opt)).Success) {
            int end = Close(sql, m.Index);
            sql = sql.Substring(0, m.Index) + sql.Substring(m.Index + m.Length, end - m.Index - m.Length) + " LIMIT " + m.Groups[1].Value + " " + sql.Substring(end);
        }
        return sql;
    }

    /// <summary>Index of the ')' that closes the level at start, or the end of the text.</summary>
    static int Close(string sql, int start) {
        int depth = 0;
        for (int i = start; i < sql.Length; i = Skip(sql, i)) {
            if (sql[i] == '(') depth++;
            else if (sql[i] == ')' && depth-- == 0) return i;
        }
        return sql.Length;
    }

    /// <summary>Parts of the text between the separators that stand outside parentheses, strings and brackets.</summary>
    static List<string> Split(string sql, char separator) {
        var parts = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < sql.Length; i = Skip(sql, i)) {
            if (sql[i] == '(') depth++;
            else if (sql[i] == ')') depth--;
            else if (sql[i] == separator && depth == 0) {
                parts.Add(sql.Substring(start, i - start));
                start = i + 1;
            }
        }
        parts.Add(sql.Substring(start));
        return parts;
    }

    /// <summary>Index after the string literal, bracketed name or comment at i, else i + 1.</summary>
    static int Skip(string sql, int i) {
        char c = sql[i];
        if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-') {
            int end = sql.IndexOf('\n', i);
            return end < 0 ? sql.Length : end;
        }
        if (c != '\'' && c != '[') return i + 1;
        char close = c == '[' ? ']' : '\'';
        for (int j = i + 1; j < sql.Length; j++)
            if (sql[j] == close) {
                if (j + 1 < sql.Length && sql[j + 1] == close) j++;
                else return j + 1;
            }
        return sql.Length;
    }

    static string StripComments(string sql) {
        var text = new StringBuilder();
        for (int i = 0; i < sql.Length;) {
            int next = Skip(sql, i);
            if (sql[i] != '-' || next == i + 1) text.Append(sql, i, next - i);
            i = next;
        }
        return text.ToString();
    }

    /// <summary>A parameter's value as SQLite keeps it: datetimes in one text form that sorts as they do.</summary>
    public static object? Value(object? value) => value switch {
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
        decimal d => (double)d,
        _ => value,
    };
}
