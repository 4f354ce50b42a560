// Stand-in for SQL Server under Entity Framework 6 (EF6.Sqlite provider): value conversion between CLR values
// and SQLite storage (as EF Core's SQLite provider stores them), and SQL Server-like comparison (case-insensitive
// strings, NULL sorts first).
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace EF6.Sqlite
{
    internal static class Values
    {
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss.FFFFFFF";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static Type ClrType(TypeUsage type)
        {
            var edm = type?.EdmType;
            if (edm is EnumType en) edm = en.UnderlyingType;
            return (edm as PrimitiveType)?.ClrEquivalentType;
        }

        /// <summary>A CLR value as stored in SQLite: DateTime/Guid/decimal as TEXT, bool/enum as INTEGER.</summary>
        public static object ToStore(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case DBNull _: return v;
                case string _: return v;
                case byte[] _: return v;
                case bool b: return b ? 1L : 0L;
                case DateTime d: return d.ToString(DateTimeFormat, Inv);
                case DateTimeOffset o: return o.ToString(DateTimeFormat + "zzz", Inv);
                case TimeSpan t: return t.ToString("c", Inv);
                case Guid g: return g.ToString().ToUpperInvariant();
                case decimal m: return m.ToString("0.0###########################", Inv);
                case double _: return v;
                case float f: return (double)f;
                case char c: return c.ToString();
                case Enum e: return System.Convert.ToInt64(e, Inv);
                default: return System.Convert.ToInt64(v, Inv);
            }
        }

        public static bool IsNumeric(object v) =>
            v is int || v is long || v is short || v is byte || v is sbyte || v is decimal || v is double || v is float
            || v is uint || v is ulong || v is ushort || v is bool;

        private static bool IsIntegral(Type t) =>
            t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte);

        /// <summary>Converts a value (from SQLite or from evaluation) to the CLR type; null/DBNull give null.</summary>
        public static object Convert(object v, Type t)
        {
            if (v == null || v is DBNull) return null;
            if (t == null || t == v.GetType()) return v;
            if (t == typeof(string))
            {
                if (v is byte[] bytes) return System.Text.Encoding.UTF8.GetString(bytes);
                if (v is bool bo) return bo ? "1" : "0";
                if (v is DateTime || v is Guid || v is decimal) return ToStore(v);
                return System.Convert.ToString(v, Inv);
            }
            if (t == typeof(bool))
            {
                if (v is string s) return s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase);
                return System.Convert.ToDecimal(v, Inv) != 0;
            }
            if (t == typeof(DateTime))
            {
                if (v is string s) return DateTime.Parse(s, Inv, DateTimeStyles.RoundtripKind);
                if (v is DateTimeOffset o) return o.DateTime;
            }
            if (t == typeof(DateTimeOffset))
            {
                if (v is string s) return DateTimeOffset.Parse(s, Inv);
                if (v is DateTime d) return new DateTimeOffset(DateTime.SpecifyKind(d, DateTimeKind.Unspecified), TimeSpan.Zero);
            }
            if (t == typeof(TimeSpan) && v is string ts) return TimeSpan.Parse(ts, Inv);
            if (t == typeof(Guid))
            {
                if (v is string s) return Guid.Parse(s);
                if (v is byte[] b) return new Guid(b);
            }
            if (t == typeof(byte[]) && v is string str) return System.Text.Encoding.UTF8.GetBytes(str);
            if (v is string num) v = decimal.Parse(num, NumberStyles.Float, Inv);
            if (v is bool flag) v = flag ? 1 : 0;
            if (IsIntegral(t) && (v is double || v is float || v is decimal))
                v = Math.Truncate(System.Convert.ToDecimal(v, Inv));
            return System.Convert.ChangeType(v, t, Inv);
        }

        /// <summary>Compares two non-null values as SQL Server would (case-insensitive strings).</summary>
        public static int Compare(object a, object b)
        {
            // Strings compare case-insensitively whatever the column's collation, and trailing
            // spaces count, so "a" and "a " differ here; SQL Server takes case sensitivity from
            // the collation and ignores trailing spaces when it compares strings for equality.
            if (a is string sa && b is string sb) return StringComparer.InvariantCultureIgnoreCase.Compare(sa, sb);
            if (IsNumeric(a) && IsNumeric(b))
            {
                if (a is double || a is float || b is double || b is float)
                    return System.Convert.ToDouble(a, Inv).CompareTo(System.Convert.ToDouble(b, Inv));
                return System.Convert.ToDecimal(a, Inv).CompareTo(System.Convert.ToDecimal(b, Inv));
            }
            if (a is byte[] ba && b is byte[] bb)
            {
                for (var i = 0; i < Math.Min(ba.Length, bb.Length); i++)
                    if (ba[i] != bb[i]) return ba[i].CompareTo(bb[i]);
                return ba.Length.CompareTo(bb.Length);
            }
            if (a.GetType() != b.GetType()) b = Convert(b, a.GetType());
            return ((IComparable)a).CompareTo(b);
        }

        /// <summary>Ordering with NULL before any value (SQL Server's ascending order).</summary>
        public static int CompareNullsFirst(object a, object b)
        {
            if (a == null) return b == null ? 0 : -1;
            return b == null ? 1 : Compare(a, b);
        }

        /// <summary>Equality for grouping, DISTINCT and set operations: NULLs are equal to each other.</summary>
        public static readonly IEqualityComparer<object> Equality = new ValueEquality();

        private sealed class ValueEquality : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b)
            {
                if (a == null || b == null) return a == null && b == null;
                if (a is object[] xa && b is object[] xb) return xa.Length == xb.Length && xa.Zip(xb, Equals).All(e => e);
                if (a is Row ra && b is Row rb) return Equals(ra.Values, rb.Values);
                return Compare(a, b) == 0;
            }

            public int GetHashCode(object v)
            {
                switch (v)
                {
                    case null: return 0;
                    case object[] xs: return xs.Aggregate(17, (h, x) => h * 31 + GetHashCode(x));
                    case Row r: return GetHashCode(r.Values);
                    case string s: return StringComparer.InvariantCultureIgnoreCase.GetHashCode(s);
                    case byte[] b: return b.Length;
                    case double _: case float _: return System.Convert.ToDouble(v, Inv).GetHashCode();
                    default: return IsNumeric(v) ? System.Convert.ToDecimal(v, Inv).GetHashCode() : v.GetHashCode();
                }
            }
        }
    }

    /// <summary>A row of named values: a table row, a projected row, or a join/apply pair named by its variables.</summary>
    internal sealed class Row
    {
        private static readonly ConditionalWeakTable<EdmType, Dictionary<string, int>> Schemas =
            new ConditionalWeakTable<EdmType, Dictionary<string, int>>();

        public readonly Dictionary<string, int> Names;
        public readonly object[] Values;

        public Row(Dictionary<string, int> names, object[] values)
        {
            Names = names;
            Values = values;
        }

        public object this[string name] =>
            Names.TryGetValue(name, out var i) ? Values[i] : throw new InvalidOperationException("No member " + name);

        public static Dictionary<string, int> Schema(EdmType type) =>
            Schemas.GetValue(type, t => Schema(Members(t).Select(m => m.Name)));

        public static Dictionary<string, int> Schema(IEnumerable<string> names)
        {
            var d = new Dictionary<string, int>();
            foreach (var n in names) d[n] = d.Count;
            return d;
        }

        public static IEnumerable<EdmMember> Members(EdmType type) =>
            type is RowType row ? row.Properties : type is StructuralType st ? st.Members : Enumerable.Empty<EdmMember>();
    }
}
