/*
 * A small in-memory mapper over PostgreSQL. Each EntityTable reads its type's mapping attributes
 * once, loads all of its rows on first use, and answers LINQ queries over that list. Inserts and
 * deletes are queued, and changed rows are found by comparing their column values with a snapshot
 * taken when they were loaded. The data context calls Submit on every table inside one transaction
 * and calls Accept only after commit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Npgsql;

namespace VellevanX.Core.DBContext
{
    /// <summary>
    /// A row that knows the data context it was loaded into, so that its associations can be followed.
    /// </summary>
    public abstract class Entity
    {
        /// <summary>
        /// Set by the data context when a row is loaded or queued for insert, and used by
        /// association properties to run their queries.
        /// </summary>
        internal VellevanXDataContext db;
    }

    /// <summary>
    /// Submit writes pending changes inside the caller's transaction, and Accept must follow only
    /// after that transaction commits.
    /// </summary>
    internal interface IEntityTable
    {
        void Submit(NpgsqlConnection conn, NpgsqlTransaction tx);
        void Accept();
    }

    /// <summary>
    /// One table or view of the database: its rows are loaded once per data context and the callers'
    /// LINQ queries run over them; inserts, deletes and changed rows are written back by SubmitChanges.
    /// </summary>
    public class EntityTable<T> : IQueryable<T>, IEntityTable where T : class, new()
    {
        private static readonly string TableName = (typeof(T).GetCustomAttribute<TableAttribute>() ?? new TableAttribute { Name = typeof(T).Name }).Name;
        private static readonly PropertyInfo[] Columns = typeof(T).GetProperties().Where(p => p.GetCustomAttribute<ColumnAttribute>() != null).ToArray();
        private static readonly PropertyInfo[] Keys = Columns.Where(p => p.GetCustomAttribute<ColumnAttribute>().IsPrimaryKey).ToArray();
        /// <summary>
        /// Database-generated columns are left out of INSERT, and the first of them, if there is
        /// one, is read back with RETURNING.
        /// </summary>
        private static readonly PropertyInfo[] Inserted = Columns.Where(p => !p.GetCustomAttribute<ColumnAttribute>().IsDbGenerated).ToArray();
        private static readonly PropertyInfo Generated = Columns.FirstOrDefault(p => p.GetCustomAttribute<ColumnAttribute>().IsDbGenerated);

        private readonly VellevanXDataContext _db;
        private List<T> _rows;
        /// <summary>
        /// Column values of each row as last loaded or saved, so a row must be changed in place for
        /// its update to be detected.
        /// </summary>
        private readonly Dictionary<T, object[]> _original = new Dictionary<T, object[]>();
        private readonly List<T> _inserts = new List<T>();
        private readonly List<T> _deletes = new List<T>();

        internal EntityTable(VellevanXDataContext db)
        {
            _db = db;
        }

        private List<T> Rows
        {
            get
            {
                if (_rows == null)
                {
                    // Loaded once: every later read and query uses this list, so changes that
                    // others make after the load are not seen by this context.
                    _rows = _db.Query<T>("SELECT * FROM \"" + TableName + "\"");
                    foreach (T row in _rows)
                        _original[row] = Values(row);
                }
                return _rows;
            }
        }

        public void InsertOnSubmit(T entity)
        {
            Entity e = entity as Entity;
            if (e != null) e.db = _db;
            _inserts.Add(entity);
        }

        public void DeleteOnSubmit(T entity)
        {
            // Deleting a row that was only queued for insert simply removes it from the queue, so
            // no SQL is sent for it.
            if (!_inserts.Remove(entity))
                _deletes.Add(entity);
        }

        public void DeleteAllOnSubmit(IEnumerable<T> entities)
        {
            foreach (T entity in entities.ToList())
                DeleteOnSubmit(entity);
        }

        private static object[] Values(T row)
        {
            return Columns.Select(c => c.GetValue(row)).ToArray();
        }

        private static string Where(NpgsqlCommand cmd, T row, object[] values)
        {
            return string.Join(" AND ", Keys.Select(k =>
            {
                // Key values come from the snapshot when one exists, so a row whose key property
                // has changed is still matched by its stored key.
                cmd.Parameters.AddWithValue("k" + k.Name, values == null ? k.GetValue(row) : values[Array.IndexOf(Columns, k)]);
                return "\"" + k.Name + "\" = @k" + k.Name;
            }));
        }

        void IEntityTable.Submit(NpgsqlConnection conn, NpgsqlTransaction tx)
        {
            foreach (T row in _deletes)
            {
                using (var cmd = new NpgsqlCommand { Connection = conn, Transaction = tx })
                {
                    // A row with no snapshot (never loaded through this table) is matched by its
                    // current key values.
                    cmd.CommandText = "DELETE FROM \"" + TableName + "\" WHERE " + Where(cmd, row, _original.ContainsKey(row) ? _original[row] : null);
                    cmd.ExecuteNonQuery();
                }
            }
            foreach (T row in _inserts)
            {
                using (var cmd = new NpgsqlCommand { Connection = conn, Transaction = tx })
                {
                    cmd.CommandText = "INSERT INTO \"" + TableName + "\" (" + string.Join(", ", Inserted.Select(c => "\"" + c.Name + "\"")) + ") VALUES ("
                        + string.Join(", ", Inserted.Select(c => "@" + c.Name)) + ")" + (Generated == null ? "" : " RETURNING \"" + Generated.Name + "\"");
                    foreach (var c in Inserted)
                        cmd.Parameters.AddWithValue(c.Name, c.GetValue(row) ?? DBNull.Value);
                    // With RETURNING the scalar is the generated key, which is converted to the
                    // property's type and set on the row so callers can see it after
                    // SubmitChanges.
                    object id = cmd.ExecuteScalar();
                    if (Generated != null)
                        Generated.SetValue(row, VellevanXDataContext.ChangeType(id, Generated.PropertyType));
                }
            }
            // A table that was never read has no loaded rows, and so nothing to update.
            if (_rows == null) return;
            foreach (T row in _rows.Where(r => !_deletes.Contains(r)))
            {
                object[] before = _original[row], now = Values(row);
                // Only columns that differ from the snapshot are written, e.g. a changed name
                // alone gives SET "name" = @name WHERE the key matches.
                var changed = Columns.Where((c, i) => !Equals(before[i], now[i])).ToArray();
                if (changed.Length == 0) continue;
                using (var cmd = new NpgsqlCommand { Connection = conn, Transaction = tx })
                {
                    cmd.CommandText = "UPDATE \"" + TableName + "\" SET " + string.Join(", ", changed.Select(c => "\"" + c.Name + "\" = @" + c.Name))
                        + " WHERE " + Where(cmd, row, before);
                    foreach (var c in changed)
                        cmd.Parameters.AddWithValue(c.Name, c.GetValue(row) ?? DBNull.Value);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        void IEntityTable.Accept()
        {
            if (_rows != null)
            {
                // Because this runs only after commit, a failed submit leaves the queues and
                // snapshots as they were.
                _rows.RemoveAll(r => _deletes.Contains(r));
                _rows.AddRange(_inserts);
                foreach (T row in _rows)
                    _original[row] = Values(row);
            }
            _inserts.Clear();
            _deletes.Clear();
        }

        public IEnumerator<T> GetEnumerator() { return Rows.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public Type ElementType { get { return typeof(T); } }
        /// <summary>
        /// Queries run through LINQ to Objects over the loaded list, so filters are applied in
        /// memory, not in SQL.
        /// </summary>
        public Expression Expression { get { return Rows.AsQueryable().Expression; } }
        public IQueryProvider Provider { get { return Rows.AsQueryable().Provider; } }
    }
}
