// Stand-in for SQL Server under Entity Framework 6 (EF6.Sqlite provider): the command EF6 executes. A query tree
// is evaluated in memory over the SQLite tables' rows; an insert, update or delete tree is written back with
// parameterized SQL, filling identity keys (SQLite rowid) and rowversion values and returning them as EF6 asks.
// A command with plain text runs as SQL on the SQLite connection.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace EF6.Sqlite
{
    public sealed class EfSqliteCommand : DbCommand
    {
        /// <summary>
        /// Rowversion values come from this process-wide counter, seeded from the clock and bumped
        /// once per insert or update statement, so every row changed by one update gets the same
        /// value. SQL Server gives each changed row its own value from a counter it keeps per
        /// database.
        /// </summary>
        private static long rowVersion = DateTime.UtcNow.Ticks;
        private readonly EfSqliteParameterCollection parameters = new EfSqliteParameterCollection();
        private string commandText;

        internal DbCommandTree Tree { get; set; }

        public override string CommandText
        {
            get => commandText ?? Tree?.ToString() ?? "";
            set
            {
                commandText = value;
                Tree = null;
            }
        }

        /// <summary>
        /// CommandTimeout is stored but never read here, so no command is cut off after the timeout
        /// as SqlCommand would cut it off.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbTransaction DbTransaction { get; set; }

        private EfSqliteConnection Conn => (EfSqliteConnection)DbConnection
            ?? throw new InvalidOperationException("The command has no connection.");

        /// <summary>
        /// Cancel does nothing here, whereas SqlCommand.Cancel tries to stop a running command.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqliteParameter();

        public override int ExecuteNonQuery()
        {
            switch (Tree)
            {
                case DbModificationCommandTree m:
                    return Modify(m, out _);
                case DbQueryCommandTree _:
                    using (var reader = ExecuteDbDataReader(CommandBehavior.Default)) while (reader.Read()) { }
                    return -1;
                default:
                    using (var sql = PlainSql()) return sql.ExecuteNonQuery();
            }
        }

        public override object ExecuteScalar()
        {
            using (var reader = ExecuteDbDataReader(CommandBehavior.Default))
                return reader.Read() ? reader.GetValue(0) : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            switch (Tree)
            {
                case DbQueryCommandTree q:
                {
                    var items = NewEvaluator().Items(q.Query, null);
                    return new RowReader(items, ((CollectionType)q.Query.ResultType.EdmType).TypeUsage, -1);
                }
                case DbModificationCommandTree m:
                {
                    var affected = Modify(m, out var returned);
                    var returning = (m as DbInsertCommandTree)?.Returning ?? (m as DbUpdateCommandTree)?.Returning;
                    return new RowReader(returned, returning?.ResultType ?? TypeUsage.CreateDefaultTypeUsage(
                        PrimitiveType.GetEdmPrimitiveType(PrimitiveTypeKind.Int32)), affected);
                }
                default:
                    return PlainSql().ExecuteReader(behavior);
            }
        }

        private SqliteCommand PlainSql()
        {
            var sql = Conn.Sql(CommandText);
            foreach (DbParameter p in parameters)
                sql.Parameters.AddWithValue(p.ParameterName, Values.ToStore(p.Value is DBNull ? null : p.Value));
            return sql;
        }

        private Evaluator NewEvaluator() => new Evaluator(set => ReadTable(set, null), parameters.ValueOf);

        private static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        private static string TableName(EntitySetBase set) => Quote((set as EntitySet)?.Table ?? set.Name);

        /// <summary>Reads a table's rows (or the one with the given rowid), each value converted to its column's CLR type.</summary>
        private List<KeyValuePair<long, Row>> ReadTable(EntitySetBase set, long? rowid)
        {
            var columns = set.ElementType.Members.OfType<EdmProperty>().ToList();
            var names = Row.Schema(set.ElementType);
            var types = columns.Select(c => Values.ClrType(c.TypeUsage)).ToArray();
            var text = "SELECT rowid, " + string.Join(", ", columns.Select(c => Quote(c.Name))) + " FROM " + TableName(set)
                + (rowid.HasValue ? " WHERE rowid = @p0" : "");
            var result = new List<KeyValuePair<long, Row>>();
            using (var command = rowid.HasValue ? Conn.Sql(text, rowid.Value) : Conn.Sql(text))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var values = new object[columns.Count];
                    for (var i = 0; i < values.Length; i++) values[i] = Values.Convert(reader.GetValue(i + 1), types[i]);
                    result.Add(new KeyValuePair<long, Row>(reader.GetInt64(0), new Row(names, values)));
                }
            }
            return result;
        }

        private static bool IsRowVersion(EdmProperty p) =>
            p.StoreGeneratedPattern == StoreGeneratedPattern.Computed
            && (p.TypeUsage.EdmType.Name == "rowversion" || p.TypeUsage.EdmType.Name == "timestamp");

        private static byte[] NextRowVersion()
        {
            var bytes = BitConverter.GetBytes(Interlocked.Increment(ref rowVersion));
            if (BitConverter.IsLittleEndian) Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>Runs an insert, update or delete tree; returns the rows affected and the Returning rows.</summary>
        private int Modify(DbModificationCommandTree tree, out List<object> returned)
        {
            var target = tree.Target;
            var set = ((DbScanExpression)target.Expression).Target;
            var evaluator = NewEvaluator();
            var rowVersionColumn = set.ElementType.Members.OfType<EdmProperty>().FirstOrDefault(IsRowVersion);
            IList<DbModificationClause> clauses = new List<DbModificationClause>();
            DbExpression predicate = null, returning = null;
            switch (tree)
            {
                case DbInsertCommandTree insert:
                    clauses = insert.SetClauses;
                    returning = insert.Returning;
                    break;
                case DbUpdateCommandTree update:
                    clauses = update.SetClauses;
                    predicate = update.Predicate;
                    returning = update.Returning;
                    break;
                case DbDeleteCommandTree delete:
                    predicate = delete.Predicate;
                    break;
            }
            var columns = new List<string>();
            var values = new List<object>();
            foreach (DbSetClause clause in clauses)
            {
                columns.Add(((DbPropertyExpression)clause.Property).Property.Name);
                values.Add(evaluator.Eval(clause.Value, null));
            }
            if (rowVersionColumn != null && !(tree is DbDeleteCommandTree) && !columns.Contains(rowVersionColumn.Name))
            {
                columns.Add(rowVersionColumn.Name);
                values.Add(NextRowVersion());
            }

            var rowids = new List<long>();
            if (tree is DbInsertCommandTree)
            {
                var text = columns.Count == 0
                    ? "INSERT INTO " + TableName(set) + " DEFAULT VALUES"
                    : "INSERT INTO " + TableName(set) + " (" + string.Join(", ", columns.Select(Quote)) + ") VALUES ("
                      + string.Join(", ", columns.Select((c, i) => "@p" + i)) + ")";
                using (var command = Conn.Sql(text, values.ToArray())) command.ExecuteNonQuery();
                using (var command = Conn.Sql("SELECT last_insert_rowid()")) rowids.Add((long)command.ExecuteScalar());
            }
            else
            {
                // An update or delete picks its rows by evaluating the predicate in memory, then
                // writes them one at a time by rowid, rather than as the one set-based statement
                // SQL Server runs.
                rowids = ReadTable(set, null)
                    .Where(kv => evaluator.Eval(predicate, new Env(target.VariableName, kv.Value, null)) is bool b && b)
                    .Select(kv => kv.Key).ToList();
                var text = tree is DbDeleteCommandTree
                    ? "DELETE FROM " + TableName(set)
                    : "UPDATE " + TableName(set) + " SET " + string.Join(", ", columns.Select((c, i) => Quote(c) + " = @p" + (i + 1)));
                foreach (var rowid in rowids)
                {
                    if (columns.Count == 0 && !(tree is DbDeleteCommandTree)) continue;
                    using (var command = Conn.Sql(text + " WHERE rowid = @p0", new object[] { rowid }.Concat(values).ToArray()))
                        command.ExecuteNonQuery();
                }
            }

            returned = new List<object>();
            if (returning != null)
                foreach (var rowid in rowids)
                foreach (var row in ReadTable(set, rowid))
                    returned.Add(evaluator.Eval(returning, new Env(target.VariableName, row.Value, null)));
            return rowids.Count;
        }
    }
}
