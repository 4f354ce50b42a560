// Stand-in for SQL Server under Entity Framework 6 (EF6.Sqlite provider): evaluates EF6 store command trees in
// memory over the rows read from the SQLite tables, with SQL's three-valued logic and SQL Server's semantics for
// the canonical functions (DATEDIFF boundaries, 1-based string positions, case-insensitive comparison).
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EF6.Sqlite
{
    internal sealed class Env
    {
        private readonly string name;
        private readonly object value;
        private readonly Env next;

        public Env(string name, object value, Env next)
        {
            this.name = name;
            this.value = value;
            this.next = next;
        }

        public object Lookup(string n)
        {
            for (var e = this; e != null; e = e.next)
                if (e.name == n) return e.value;
            throw new InvalidOperationException("Unbound variable " + n);
        }
    }

    internal sealed class Evaluator
    {
        private readonly Func<EntitySetBase, List<KeyValuePair<long, Row>>> readTable;
        private readonly Func<string, object> parameter;
        private readonly Dictionary<EntitySetBase, List<object>> scans = new Dictionary<EntitySetBase, List<object>>();

        public Evaluator(Func<EntitySetBase, List<KeyValuePair<long, Row>>> readTable, Func<string, object> parameter)
        {
            this.readTable = readTable;
            this.parameter = parameter;
        }

        private static Env Bind(Env env, string name, object value) => new Env(name, value, env);

        public List<object> Items(DbExpression e, Env env) => (List<object>)Eval(e, env) ?? new List<object>();

        private static bool IsTrue(object v) => v is bool b && b;

        public object Eval(DbExpression e, Env env)
        {
            switch (e)
            {
                case DbScanExpression s:
                    if (!scans.TryGetValue(s.Target, out var rows))
                        scans[s.Target] = rows = readTable(s.Target).Select(kv => (object)kv.Value).ToList();
                    return rows;
                case DbFilterExpression f:
                    return Items(f.Input.Expression, env)
                        .Where(x => IsTrue(Eval(f.Predicate, Bind(env, f.Input.VariableName, x)))).ToList();
                case DbProjectExpression p:
                    return Items(p.Input.Expression, env)
                        .Select(x => Eval(p.Projection, Bind(env, p.Input.VariableName, x))).ToList();
                case DbJoinExpression j:
                    return Join(j, env);
                case DbCrossJoinExpression cj:
                    return CrossJoin(cj, env);
                case DbApplyExpression a:
                    return Apply(a, env);
                case DbSortExpression so:
                    return Sort(Items(so.Input.Expression, env), so.Input.VariableName, so.SortOrder, env);
                case DbSkipExpression sk:
                    return Sort(Items(sk.Input.Expression, env), sk.Input.VariableName, sk.SortOrder, env)
                        .Skip(System.Convert.ToInt32(Eval(sk.Count, env))).ToList();
                case DbLimitExpression l:
                    // WithTies is not looked at, so the limit always takes exactly that many
                    // items, where SQL Server's TOP WITH TIES would also return rows tied with the
                    // last one.
                    return Items(l.Argument, env).Take(System.Convert.ToInt32(Eval(l.Limit, env))).ToList();
                case DbDistinctExpression d:
                    return Items(d.Argument, env).Distinct(Values.Equality).ToList();
                case DbUnionAllExpression u:
                    return Items(u.Left, env).Concat(Items(u.Right, env)).ToList();
                case DbIntersectExpression i:
                    return Items(i.Left, env).Intersect(Items(i.Right, env), Values.Equality).ToList();
                case DbExceptExpression x:
                    return Items(x.Left, env).Except(Items(x.Right, env), Values.Equality).ToList();
                case DbElementExpression el:
                {
                    var first = Items(el.Argument, env).FirstOrDefault();
                    return first is Row r && r.Values.Length == 1 && !(el.ResultType.EdmType is RowType) ? r.Values[0] : first;
                }
                case DbIsEmptyExpression ie:
                    return Items(ie.Argument, env).Count == 0;
                case DbGroupByExpression g:
                    return GroupBy(g, env);
                case DbQuantifierExpression q:
                {
                    var results = Items(q.Input.Expression, env)
                        .Select(x => Eval(q.Predicate, Bind(env, q.Input.VariableName, x)) as bool?).ToList();
                    if (q.ExpressionKind == DbExpressionKind.Any)
                        return results.Any(r => r == true) ? true : results.Any(r => r == null) ? (bool?)null : false;
                    return results.Any(r => r == false) ? false : results.Any(r => r == null) ? (bool?)null : true;
                }
                case DbNewInstanceExpression n:
                {
                    var args = n.Arguments.Select(a => Eval(a, env)).ToList();
                    if (n.ResultType.EdmType is CollectionType) return args;
                    return new Row(Row.Schema(n.ResultType.EdmType), args.ToArray());
                }
                case DbPropertyExpression pr:
                    return Eval(pr.Instance, env) is Row row ? row[pr.Property.Name] : null;
                case DbVariableReferenceExpression v:
                    return env.Lookup(v.VariableName);
                case DbParameterReferenceExpression pa:
                    return parameter(pa.ParameterName);
                case DbConstantExpression c:
                    return c.Value;
                case DbNullExpression _:
                    return null;
                case DbCastExpression ca:
                    return Values.Convert(Eval(ca.Argument, env), Values.ClrType(ca.ResultType));
                case DbComparisonExpression cmp:
                    return Comparison(cmp, env);
                case DbArithmeticExpression ar:
                    return Arithmetic(ar, env);
                case DbAndExpression and:
                {
                    var l = Eval(and.Left, env) as bool?;
                    if (l == false) return false;
                    var r = Eval(and.Right, env) as bool?;
                    return r == false ? false : l == null || r == null ? (bool?)null : true;
                }
                case DbOrExpression or:
                {
                    var l = Eval(or.Left, env) as bool?;
                    if (l == true) return true;
                    var r = Eval(or.Right, env) as bool?;
                    return r == true ? true : l == null || r == null ? (bool?)null : false;
                }
                case DbNotExpression not:
                {
                    var v = Eval(not.Argument, env) as bool?;
                    return v == null ? (bool?)null : !v.Value;
                }
                case DbIsNullExpression isNull:
                    return Eval(isNull.Argument, env) == null;
                case DbLikeExpression like:
                    return Like(Eval(like.Argument, env) as string, Eval(like.Pattern, env) as string, Eval(like.Escape, env) as string);
                case DbInExpression inx:
                {
                    var item = Eval(inx.Item, env);
                    if (item == null) return null;
                    var list = inx.List.Select(i => Eval(i, env)).ToList();
                    if (list.Any(i => i != null && Values.Compare(item, i) == 0)) return true;
                    return list.Any(i => i == null) ? (bool?)null : false;
                }
                case DbCaseExpression cs:
                    for (var i = 0; i < cs.When.Count; i++)
                        if (IsTrue(Eval(cs.When[i], env))) return Eval(cs.Then[i], env);
                    return Eval(cs.Else, env);
                case DbFunctionExpression fn:
                    return Function(fn, env);
                case DbTreatExpression t:
                    return Eval(t.Argument, env);
                default:
                    // Expression kinds not listed above throw NotSupportedException here instead
                    // of running as they would on SQL Server.
                    throw new NotSupportedException("EF6.Sqlite does not evaluate " + e.ExpressionKind);
            }
        }

        private List<object> Join(DbJoinExpression j, Env env)
        {
            var left = Items(j.Left.Expression, env);
            var right = Items(j.Right.Expression, env);
            var names = Row.Schema(new[] { j.Left.VariableName, j.Right.VariableName });
            var result = new List<object>();
            var rightMatched = new bool[right.Count];
            foreach (var l in left)
            {
                var matched = false;
                var envL = Bind(env, j.Left.VariableName, l);
                for (var i = 0; i < right.Count; i++)
                {
                    if (!IsTrue(Eval(j.JoinCondition, Bind(envL, j.Right.VariableName, right[i])))) continue;
                    matched = rightMatched[i] = true;
                    result.Add(new Row(names, new[] { l, right[i] }));
                }
                if (!matched && j.ExpressionKind != DbExpressionKind.InnerJoin)
                    result.Add(new Row(names, new[] { l, null }));
            }
            if (j.ExpressionKind == DbExpressionKind.FullOuterJoin)
                for (var i = 0; i < right.Count; i++)
                    if (!rightMatched[i]) result.Add(new Row(names, new[] { null, right[i] }));
            return result;
        }

        private List<object> CrossJoin(DbCrossJoinExpression cj, Env env)
        {
            var names = Row.Schema(cj.Inputs.Select(i => i.VariableName));
            IEnumerable<object[]> product = new[] { new object[0] };
            foreach (var input in cj.Inputs)
            {
                var items = Items(input.Expression, env);
                product = product.SelectMany(p => items.Select(x => p.Concat(new[] { x }).ToArray())).ToList();
            }
            return product.Select(p => (object)new Row(names, p)).ToList();
        }

        private List<object> Apply(DbApplyExpression a, Env env)
        {
            var names = Row.Schema(new[] { a.Input.VariableName, a.Apply.VariableName });
            var result = new List<object>();
            foreach (var x in Items(a.Input.Expression, env))
            {
                var applied = Items(a.Apply.Expression, Bind(env, a.Input.VariableName, x));
                foreach (var y in applied) result.Add(new Row(names, new[] { x, y }));
                if (applied.Count == 0 && a.ExpressionKind == DbExpressionKind.OuterApply)
                    result.Add(new Row(names, new[] { x, null }));
            }
            return result;
        }

        private List<object> Sort(List<object> items, string variable, IList<DbSortClause> order, Env env)
        {
            var keyed = items.Select((x, i) => new
            {
                Item = x,
                Index = i,
                Keys = order.Select(o => Eval(o.Expression, Bind(env, variable, x))).ToArray()
            }).ToList();
            keyed.Sort((a, b) =>
            {
                for (var k = 0; k < order.Count; k++)
                {
                    var c = Values.CompareNullsFirst(a.Keys[k], b.Keys[k]);
                    if (c != 0) return order[k].Ascending ? c : -c;
                }
                // Items whose sort keys tie keep their input order, which SQL Server does not
                // promise.
                return a.Index.CompareTo(b.Index);
            });
            return keyed.Select(k => k.Item).ToList();
        }

        private List<object> GroupBy(DbGroupByExpression g, Env env)
        {
            var groups = new Dictionary<object, List<object>>(Values.Equality);
            var keys = new List<object[]>();
            foreach (var x in Items(g.Input.Expression, env))
            {
                var key = g.Keys.Select(k => Eval(k, Bind(env, g.Input.VariableName, x))).ToArray();
                if (!groups.TryGetValue(key, out var members))
                {
                    groups[key] = members = new List<object>();
                    keys.Add(key);
                }
                members.Add(x);
            }
            if (g.Keys.Count == 0 && keys.Count == 0)
            {
                keys.Add(new object[0]);
                groups[keys[0]] = new List<object>();
            }
            var schema = Row.Schema(((CollectionType)g.ResultType.EdmType).TypeUsage.EdmType);
            return keys.Select(key =>
            {
                var members = groups[key];
                var values = key.ToList();
                foreach (var agg in g.Aggregates)
                {
                    var args = members.Select(m => Eval(agg.Arguments[0], Bind(env, g.Input.GroupVariableName, m))).ToList();
                    if (agg is DbFunctionAggregate fa)
                        values.Add(Aggregate(fa.Function.Name, fa.Distinct ? args.Distinct(Values.Equality) : args, fa.ResultType));
                    else
                        values.Add(args);
                }
                return (object)new Row(schema, values.ToArray());
            }).ToList();
        }

        private static object Aggregate(string name, IEnumerable<object> args, TypeUsage resultType)
        {
            var values = args.Where(a => a != null).ToList();
            var type = Values.ClrType(resultType);
            switch (name)
            {
                case "Count":
                case "BigCount":
                    return Values.Convert(values.Count, type);
                case "Max":
                case "Min":
                    if (values.Count == 0) return null;
                    var best = values[0];
                    foreach (var v in values.Skip(1))
                        if (name == "Max" ? Values.Compare(v, best) > 0 : Values.Compare(v, best) < 0) best = v;
                    return Values.Convert(best, type);
                case "Sum":
                case "Avg":
                    if (values.Count == 0) return null;
                    if (values.Any(v => v is double || v is float))
                    {
                        var sd = values.Sum(v => System.Convert.ToDouble(v, CultureInfo.InvariantCulture));
                        return Values.Convert(name == "Sum" ? sd : sd / values.Count, type);
                    }
                    var sm = values.Sum(v => System.Convert.ToDecimal(v, CultureInfo.InvariantCulture));
                    return Values.Convert(name == "Sum" ? sm : sm / values.Count, type);
                default:
                    // Aggregates other than Count, BigCount, Max, Min, Sum and Avg, such as StDev
                    // and Var, throw here, while SQL Server computes them.
                    throw new NotSupportedException("EF6.Sqlite does not evaluate aggregate " + name);
            }
        }

        private object Comparison(DbComparisonExpression cmp, Env env)
        {
            var l = Eval(cmp.Left, env);
            var r = Eval(cmp.Right, env);
            if (l == null || r == null) return null;
            var c = Values.Compare(l, r);
            switch (cmp.ExpressionKind)
            {
                case DbExpressionKind.Equals: return c == 0;
                case DbExpressionKind.NotEquals: return c != 0;
                case DbExpressionKind.GreaterThan: return c > 0;
                case DbExpressionKind.GreaterThanOrEquals: return c >= 0;
                case DbExpressionKind.LessThan: return c < 0;
                default: return c <= 0;
            }
        }

        private object Arithmetic(DbArithmeticExpression ar, Env env)
        {
            var args = ar.Arguments.Select(a => Eval(a, env)).ToList();
            if (args.Any(a => a == null)) return null;
            var type = Values.ClrType(ar.ResultType);
            if (type == typeof(double) || type == typeof(float))
            {
                var d = args.Select(a => System.Convert.ToDouble(a, CultureInfo.InvariantCulture)).ToList();
                return Values.Convert(Arith(ar.ExpressionKind, d[0], d.Count > 1 ? d[1] : 0), type);
            }
            var m = args.Select(a => System.Convert.ToDecimal(a, CultureInfo.InvariantCulture)).ToList();
            var result = ArithDecimal(ar.ExpressionKind, m[0], m.Count > 1 ? m[1] : 0);
            return Values.Convert(type != typeof(decimal) && ar.ExpressionKind == DbExpressionKind.Divide ? Math.Truncate(result) : result, type);
        }

        private static double Arith(DbExpressionKind k, double a, double b) =>
            k == DbExpressionKind.Plus ? a + b : k == DbExpressionKind.Minus ? a - b : k == DbExpressionKind.Multiply ? a * b
            : k == DbExpressionKind.Divide ? a / b : k == DbExpressionKind.Modulo ? a % b : -a;

        private static decimal ArithDecimal(DbExpressionKind k, decimal a, decimal b) =>
            k == DbExpressionKind.Plus ? a + b : k == DbExpressionKind.Minus ? a - b : k == DbExpressionKind.Multiply ? a * b
            : k == DbExpressionKind.Divide ? a / b : k == DbExpressionKind.Modulo ? a % b : -a;

        private static readonly Dictionary<string, Regex> LikeCache = new Dictionary<string, Regex>();

        public static object Like(string input, string pattern, string escape)
        {
            if (input == null || pattern == null) return null;
            var cacheKey = escape + "\u0001" + pattern;
            Regex regex;
            lock (LikeCache)
            {
                // Matching always ignores case here, while on SQL Server it follows the collation
                // of the compared column, which ignores case only by default.
                if (!LikeCache.TryGetValue(cacheKey, out regex))
                    LikeCache[cacheKey] = regex = new Regex(LikeToRegex(pattern, escape),
                        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            }
            return regex.IsMatch(input);
        }

        private static string LikeToRegex(string pattern, string escape)
        {
            var sb = new StringBuilder(@"\A");
            for (var i = 0; i < pattern.Length; i++)
            {
                var c = pattern[i];
                if (!string.IsNullOrEmpty(escape) && c == escape[0] && i + 1 < pattern.Length)
                    sb.Append(Regex.Escape(pattern[++i].ToString()));
                else if (c == '%') sb.Append(".*");
                else if (c == '_') sb.Append('.');
                else if (c == '[' && pattern.IndexOf(']', i + 1) > i + 1)
                {
                    var end = pattern.IndexOf(']', i + 1);
                    var set = pattern.Substring(i + 1, end - i - 1);
                    sb.Append('[').Append(set.StartsWith("^") ? "^" + Regex.Escape(set.Substring(1)).Replace(@"\-", "-") : Regex.Escape(set).Replace(@"\-", "-")).Append(']');
                    i = end;
                }
                else sb.Append(Regex.Escape(c.ToString()));
            }
            return sb.Append(@"\z").ToString();
        }

        private object Function(DbFunctionExpression fn, Env env)
        {
            var args = fn.Arguments.Select(a => Eval(a, env)).ToList();
            var type = Values.ClrType(fn.ResultType);
            if (args.Count == 1 && fn.Arguments[0].ResultType.EdmType is CollectionType)
                return Aggregate(fn.Function.Name, ((List<object>)args[0] ?? new List<object>())
                    .Select(x => x is Row r && r.Values.Length == 1 ? r.Values[0] : x), fn.ResultType);
            // Functions outside the Edm namespace, such as SQL Server's own store functions, throw
            // here, where SQL Server would run them.
            if (fn.Function.NamespaceName != "Edm")
                throw new NotSupportedException("EF6.Sqlite does not evaluate store function " + fn.Function.FullName);
            switch (fn.Function.Name)
            {
                // Each evaluation reads the process clock afresh, so rows of one query can see
                // different times; SQL Server evaluates GETDATE and its kin once per query, on the
                // server's clock.
                case "CurrentDateTime": return DateTime.Now;
                case "CurrentUtcDateTime": return DateTime.UtcNow;
                case "CurrentDateTimeOffset": return DateTimeOffset.Now;
                case "NewGuid": return Guid.NewGuid();
            }
            if (args.Any(a => a == null)) return null;
            return Values.Convert(Canonical(fn.Function.Name, args), type);
        }

        private static DateTime Date(object v) => v is DateTimeOffset o ? o.DateTime : (DateTime)v;
        private static int Int(object v) => System.Convert.ToInt32(v, CultureInfo.InvariantCulture);
        private static double Dbl(object v) => System.Convert.ToDouble(v, CultureInfo.InvariantCulture);
        private static decimal Dec(object v) => System.Convert.ToDecimal(v, CultureInfo.InvariantCulture);

        private static object AddTo(object v, Func<DateTime, DateTime> add) =>
            v is DateTimeOffset o ? (object)new DateTimeOffset(add(o.DateTime), o.Offset) : add((DateTime)v);

        /// <summary>Number of unit boundaries crossed from a to b, as SQL Server's DATEDIFF counts them.</summary>
        private static long Diff(object a, object b, long unitTicks) =>
            Date(b).Ticks / unitTicks - Date(a).Ticks / unitTicks;

        private static object Canonical(string name, List<object> a)
        {
            switch (name)
            {
                case "Year": return Date(a[0]).Year;
                case "Month": return Date(a[0]).Month;
                case "Day": return Date(a[0]).Day;
                case "Hour": return Date(a[0]).Hour;
                case "Minute": return Date(a[0]).Minute;
                case "Second": return Date(a[0]).Second;
                case "Millisecond": return Date(a[0]).Millisecond;
                case "DayOfYear": return Date(a[0]).DayOfYear;
                case "TruncateTime": return AddTo(a[0], d => d.Date);
                case "CreateDateTime":
                    return new DateTime(Int(a[0]), Int(a[1]), Int(a[2]), Int(a[3]), Int(a[4]), 0).AddSeconds(Dbl(a[5]));
                case "AddYears": return AddTo(a[0], d => d.AddYears(Int(a[1])));
                case "AddMonths": return AddTo(a[0], d => d.AddMonths(Int(a[1])));
                case "AddDays": return AddTo(a[0], d => d.AddDays(Int(a[1])));
                case "AddHours": return AddTo(a[0], d => d.AddHours(Int(a[1])));
                case "AddMinutes": return AddTo(a[0], d => d.AddMinutes(Int(a[1])));
                case "AddSeconds": return AddTo(a[0], d => d.AddSeconds(Int(a[1])));
                case "AddMilliseconds": return AddTo(a[0], d => d.AddMilliseconds(Int(a[1])));
                case "DiffYears": return Date(a[1]).Year - Date(a[0]).Year;
                case "DiffMonths": return (Date(a[1]).Year - Date(a[0]).Year) * 12 + Date(a[1]).Month - Date(a[0]).Month;
                case "DiffDays": return Diff(a[0], a[1], TimeSpan.TicksPerDay);
                case "DiffHours": return Diff(a[0], a[1], TimeSpan.TicksPerHour);
                case "DiffMinutes": return Diff(a[0], a[1], TimeSpan.TicksPerMinute);
                case "DiffSeconds": return Diff(a[0], a[1], TimeSpan.TicksPerSecond);
                case "DiffMilliseconds": return Diff(a[0], a[1], TimeSpan.TicksPerMillisecond);
                case "Concat": return string.Concat(a.Select(x => Values.Convert(x, typeof(string))));
                // Like LIKE, these string tests and Replace always ignore case, where on SQL
                // Server the result depends on the collation.
                case "Contains": return ((string)a[0]).IndexOf((string)a[1], StringComparison.OrdinalIgnoreCase) >= 0;
                case "StartsWith": return ((string)a[0]).StartsWith((string)a[1], StringComparison.OrdinalIgnoreCase);
                case "EndsWith": return ((string)a[0]).EndsWith((string)a[1], StringComparison.OrdinalIgnoreCase);
                case "IndexOf": return ((string)a[1]).IndexOf((string)a[0], StringComparison.OrdinalIgnoreCase) + 1;
                // Length counts every character, trailing spaces included, whereas SQL Server's
                // LEN, which EF6 uses for it, leaves trailing spaces out.
                case "Length": return ((string)a[0]).Length;
                case "ToLower": return ((string)a[0]).ToLowerInvariant();
                case "ToUpper": return ((string)a[0]).ToUpperInvariant();
                case "Trim": return ((string)a[0]).Trim(' ');
                case "LTrim": return ((string)a[0]).TrimStart(' ');
                case "RTrim": return ((string)a[0]).TrimEnd(' ');
                case "Reverse": return new string(((string)a[0]).Reverse().ToArray());
                case "Replace":
                    return Regex.Replace((string)a[0], Regex.Escape((string)a[1]), ((string)a[2]).Replace("$", "$$"), RegexOptions.IgnoreCase);
                case "Substring":
                {
                    var s = (string)a[0];
                    var start = Math.Max(Int(a[1]) - 1, 0);
                    var end = Math.Min(Int(a[1]) - 1 + Int(a[2]), s.Length);
                    return start >= end ? "" : s.Substring(start, end - start);
                }
                case "Left": return ((string)a[0]).Substring(0, Math.Min(Int(a[1]), ((string)a[0]).Length));
                case "Right":
                {
                    var s = (string)a[0];
                    return s.Substring(s.Length - Math.Min(Int(a[1]), s.Length));
                }
                case "Abs": return a[0] is double || a[0] is float ? (object)Math.Abs(Dbl(a[0])) : Math.Abs(Dec(a[0]));
                case "Ceiling": return a[0] is double || a[0] is float ? (object)Math.Ceiling(Dbl(a[0])) : Math.Ceiling(Dec(a[0]));
                case "Floor": return a[0] is double || a[0] is float ? (object)Math.Floor(Dbl(a[0])) : Math.Floor(Dec(a[0]));
                case "Round":
                    // Rounding goes through decimal even for a double argument, so a double too
                    // large for decimal throws here, where SQL Server's ROUND on float works.
                    return Math.Round(Dec(a[0]), a.Count > 1 ? Int(a[1]) : 0, MidpointRounding.AwayFromZero);
                case "Truncate":
                {
                    var scale = (decimal)Math.Pow(10, a.Count > 1 ? Int(a[1]) : 0);
                    return Math.Truncate(Dec(a[0]) * scale) / scale;
                }
                case "Power": return Math.Pow(Dbl(a[0]), Dbl(a[1]));
                case "BitWiseAnd": return System.Convert.ToInt64(a[0]) & System.Convert.ToInt64(a[1]);
                case "BitWiseOr": return System.Convert.ToInt64(a[0]) | System.Convert.ToInt64(a[1]);
                case "BitWiseXor": return System.Convert.ToInt64(a[0]) ^ System.Convert.ToInt64(a[1]);
                case "BitWiseNot": return ~System.Convert.ToInt64(a[0]);
                default:
                    throw new NotSupportedException("EF6.Sqlite does not evaluate canonical function " + name);
            }
        }
    }
}
