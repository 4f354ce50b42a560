// Stand-in for SQL Server under Entity Framework 6 (EF6.Sqlite provider): the ADO.NET connection, transaction,
// parameter collection and result reader that EF6 runs its commands through, over Microsoft.Data.Sqlite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace EF6.Sqlite
{
    public sealed class EfSqliteConnection : DbConnection
    {
        static EfSqliteConnection()
        {
            SQLitePCL.Batteries_V2.Init();
        }

        internal readonly SqliteConnection Inner;
        internal SqliteTransaction Current;

        public EfSqliteConnection() : this(null) { }

        public EfSqliteConnection(string connectionString)
        {
            Inner = new SqliteConnection(connectionString);
            Inner.StateChange += (s, e) => OnStateChange(e);
        }

        public override string ConnectionString
        {
            get => Inner.ConnectionString;
            set => Inner.ConnectionString = value;
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        /// <summary>
        /// The factory hands out plain SQLite objects, not the wrappers in this file, unlike
        /// SqlConnection, whose factory creates SqlClient objects.
        /// </summary>
        protected override DbProviderFactory DbProviderFactory => SqliteProviderFactory.Instance;

        public override void Open()
        {
            Inner.Open();
            using (var pragma = Inner.CreateCommand())
            {
                pragma.CommandText = "PRAGMA foreign_keys = ON;";
                pragma.ExecuteNonQuery();
            }
        }

        public override void Close()
        {
            Current = null;
            Inner.Close();
        }

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            // Every isolation level except ReadUncommitted runs as Serializable, whereas SQL
            // Server honours ReadCommitted, RepeatableRead, Snapshot and the others as asked.
            Current = Inner.BeginTransaction(isolationLevel == IsolationLevel.ReadUncommitted
                ? IsolationLevel.ReadUncommitted : IsolationLevel.Serializable);
            return new EfSqliteTransaction(this, Current);
        }

        protected override DbCommand CreateDbCommand() => new EfSqliteCommand { Connection = this };

        /// <summary>A plain SQLite command on this connection, inside its open transaction.</summary>
        internal SqliteCommand Sql(string text, params object[] values)
        {
            var command = Inner.CreateCommand();
            command.Transaction = Current;
            command.CommandText = text;
            for (var i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, Values.ToStore(values[i]));
            return command;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    internal sealed class EfSqliteTransaction : DbTransaction
    {
        private readonly EfSqliteConnection connection;
        private readonly SqliteTransaction inner;

        public EfSqliteTransaction(EfSqliteConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            this.inner = inner;
        }

        protected override DbConnection DbConnection => connection;
        public override IsolationLevel IsolationLevel => inner.IsolationLevel;

        public override void Commit()
        {
            inner.Commit();
            Done();
        }

        public override void Rollback()
        {
            inner.Rollback();
            Done();
        }

        private void Done()
        {
            if (connection.Current == inner) connection.Current = null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                Done();
            }
            base.Dispose(disposing);
        }
    }

    internal sealed class EfSqliteParameterCollection : DbParameterCollection
    {
        private readonly List<DbParameter> items = new List<DbParameter>();

        private static string Bare(string name) => name?.TrimStart('@', ':', '$');

        public override int Count => items.Count;
        public override object SyncRoot => items;
        public override int Add(object value)
        {
            items.Add((DbParameter)value);
            return items.Count - 1;
        }
        public override void AddRange(Array values)
        {
            foreach (var v in values) Add(v);
        }
        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        public override int IndexOf(object value) => items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => items.FindIndex(p => Bare(p.ParameterName) == Bare(parameterName));
        public override void Insert(int index, object value) => items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        protected override void SetParameter(int index, DbParameter value) => items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = value;

        public object ValueOf(string name)
        {
            var i = IndexOf(name);
            if (i < 0) throw new InvalidOperationException("No value for parameter " + name);
            var v = items[i].Value;
            return v is DBNull ? null : v;
        }
    }

    /// <summary>Reads evaluated rows in the flat, column-ordered shape EF6 expects of a store query.</summary>
    internal sealed class RowReader : DbDataReader
    {
        private readonly List<object[]> rows;
        private readonly string[] names;
        private readonly Type[] types;
        private readonly string[] storeTypes;
        private int index = -1;
        private bool closed;

        public RowReader(IEnumerable<object> items, TypeUsage elementType, int recordsAffected)
        {
            var members = Row.Members(elementType.EdmType).ToList();
            if (members.Count == 0)
            {
                names = new[] { "C1" };
                types = new[] { Values.ClrType(elementType) };
                storeTypes = new[] { elementType.EdmType.Name };
            }
            else
            {
                names = members.Select(m => m.Name).ToArray();
                types = members.Select(m => Values.ClrType(m.TypeUsage)).ToArray();
                storeTypes = members.Select(m => m.TypeUsage.EdmType.Name).ToArray();
            }
            rows = items.Select(x => (x is Row r && members.Count > 0 ? r.Values : new[] { x })
                .Select((v, i) => Values.Convert(v, types[i])).ToArray()).ToList();
            RecordsAffected = recordsAffected;
        }

        public override int RecordsAffected { get; }
        public override int FieldCount => names.Length;
        public override bool HasRows => rows.Count > 0;
        public override bool IsClosed => closed;
        public override int Depth => 0;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool Read() => !closed && ++index < rows.Count;
        /// <summary>
        /// Only one result set is ever offered, where SqlDataReader can step through several.
        /// </summary>
        public override bool NextResult() => false;
        public override void Close() => closed = true;
        public override string GetName(int ordinal) => names[ordinal];
        public override int GetOrdinal(string name) => Array.IndexOf(names, name);
        public override Type GetFieldType(int ordinal) => types[ordinal] ?? typeof(object);
        public override string GetDataTypeName(int ordinal) => storeTypes[ordinal];
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        /// <summary>
        /// Reading a value before Read, or after the last row, fails here with an index error on
        /// the row list, where SqlDataReader throws InvalidOperationException.
        /// </summary>
        public override object GetValue(int ordinal) => rows[index][ordinal] ?? DBNull.Value;
        public override bool IsDBNull(int ordinal) => rows[index][ordinal] == null;

        public override int GetValues(object[] values)
        {
            var n = Math.Min(values.Length, FieldCount);
            for (var i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }

        private T Get<T>(int ordinal) => (T)Values.Convert(rows[index][ordinal], typeof(T));

        public override bool GetBoolean(int ordinal) => Get<bool>(ordinal);
        public override byte GetByte(int ordinal) => Get<byte>(ordinal);
        public override char GetChar(int ordinal) => GetString(ordinal)[0];
        public override DateTime GetDateTime(int ordinal) => Get<DateTime>(ordinal);
        public override decimal GetDecimal(int ordinal) => Get<decimal>(ordinal);
        public override double GetDouble(int ordinal) => Get<double>(ordinal);
        public override float GetFloat(int ordinal) => Get<float>(ordinal);
        public override Guid GetGuid(int ordinal) => Get<Guid>(ordinal);
        public override short GetInt16(int ordinal) => Get<short>(ordinal);
        public override int GetInt32(int ordinal) => Get<int>(ordinal);
        public override long GetInt64(int ordinal) => Get<long>(ordinal);
        public override string GetString(int ordinal) => Get<string>(ordinal);

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var data = Get<byte[]>(ordinal);
            if (buffer == null) return data.Length;
            var n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            Array.Copy(data, dataOffset, buffer, bufferOffset, n);
            return n;
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            var data = GetString(ordinal);
            if (buffer == null) return data.Length;
            var n = (int)Math.Max(0, Math.Min(length, data.Length - dataOffset));
            data.CopyTo((int)dataOffset, buffer, bufferOffset, n);
            return n;
        }
    }
}
