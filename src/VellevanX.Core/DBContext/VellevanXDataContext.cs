/*
 * Offers the surface of a LINQ to SQL data context over PostgreSQL through Npgsql. Typed table
 * properties return one EntityTable per entity type, created on first use and kept for the life of
 * the context. Database functions are called through Query and Scalar, with parameters named @p0,
 * @p1 and so on. Each query, scalar call and SubmitChanges opens its own connection and closes it
 * when done, so the context holds no connection between calls.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Linq;
using System.Reflection;
using Npgsql;
using VellevanX.Core.Utility;

namespace VellevanX.Core.DBContext
{
    /// <summary>
    /// The yearbook database (PostgreSQL through Npgsql) in the shape that LINQ to SQL gave its callers.
    /// </summary>
    public partial class VellevanXDataContext : IDisposable
    {
        private readonly string _connectionString;
        /// <summary>
        /// One table object per entity type, so every access to a property such as Accounts in this
        /// context sees the same loaded rows and pending changes.
        /// </summary>
        private readonly Dictionary<Type, object> _tables = new Dictionary<Type, object>();

        public VellevanXDataContext(string connectionString)
        {
            _connectionString = connectionString;
        }

        public static VellevanXDataContext GetInstance()
        {
            // Each call returns a new context with empty caches, using the connection string from
            // the VellevanX setting.
            return new VellevanXDataContext(Pilot.Access["VellevanX"]);
        }

        private EntityTable<T> Table<T>() where T : class, new()
        {
            object table;
            if (!_tables.TryGetValue(typeof(T), out table))
                _tables[typeof(T)] = table = new EntityTable<T>(this);
            return (EntityTable<T>)table;
        }

        public EntityTable<DBAccount> Accounts { get { return Table<DBAccount>(); } }
        public EntityTable<UserStore> UserStores { get { return Table<UserStore>(); } }
        public EntityTable<UserProject> UserProjects { get { return Table<UserProject>(); } }
        public EntityTable<UserProjectStore> UserProjectStores { get { return Table<UserProjectStore>(); } }
        public EntityTable<UserProjectOption> UserProjectOptions { get { return Table<UserProjectOption>(); } }
        public EntityTable<UserStoreAddress> UserStoreAddresses { get { return Table<UserStoreAddress>(); } }
        public EntityTable<BatchRelease> BatchReleases { get { return Table<BatchRelease>(); } }
        public EntityTable<UserProjectCollaborationRequest> UserProjectCollaborationRequests { get { return Table<UserProjectCollaborationRequest>(); } }
        public EntityTable<DBEmailTemplate> DBEmailTemplates { get { return Table<DBEmailTemplate>(); } }
        public EntityTable<UserProjectChange> UserProjectChanges { get { return Table<UserProjectChange>(); } }
        public EntityTable<UserEmail> UserEmails { get { return Table<UserEmail>(); } }
        public EntityTable<VellevanX.Core.Objects.UserProjectStorePreOrder> UserProjectStorePreOrders { get { return Table<VellevanX.Core.Objects.UserProjectStorePreOrder>(); } }
        public EntityTable<BookDetail> BookDetails { get { return Table<BookDetail>(); } }
        public EntityTable<StoreDetail> StoreDetails { get { return Table<StoreDetail>(); } }
        public EntityTable<ManageBookDetail> ManageBookDetails { get { return Table<ManageBookDetail>(); } }

        public IQueryable<PersonalBookDetailsResult> PersonalBookDetails(string userID)
        {
            return Query<PersonalBookDetailsResult>("SELECT * FROM \"PersonalBookDetails\"(@p0)", userID).AsQueryable();
        }

        public int UpdateLastLogin(string userID, string installationID, ref int? accountExisted)
        {
            // The function's result goes into accountExisted, and the method's own return value is
            // always 0.
            accountExisted = (int?)Scalar("SELECT \"UpdateLastLogin\"(@p0, @p1)", userID, installationID);
            return 0;
        }

        public int UnPublishUserProject(string userID, string bookID, ref int? resultCode)
        {
            // bookID is parsed as a long, so a non-numeric id throws before any SQL runs.
            resultCode = (int?)Scalar("SELECT \"UnPublishUserProject\"(@p0, @p1)", userID, long.Parse(bookID));
            return 0;
        }

        public ISingleResult<GetBookTransactionsResult> GetBookTransactions(long pk)
        {
            // All rows are read before returning, and the wrapper's ReturnValue is always 0.
            return new SingleResult<GetBookTransactionsResult>(Query<GetBookTransactionsResult>("SELECT * FROM \"GetBookTransactions\"(@p0)", pk));
        }

        private bool? IsCurrent(string function, object id, DateTime asOf)
        {
            // The function name is quoted into the SQL text while id and asOf are sent as
            // parameters; a NULL result comes back as null.
            return (bool?)Scalar("SELECT \"" + function + "\"(@p0, @p1)", id, asOf);
        }

        public bool? IsBookDataCurrentForStore(Guid storeID, DateTime asOf) { return IsCurrent("IsBookDataCurrentForStore", storeID, asOf); }
        public bool? IsBookPersonalizationCurrentForStore(Guid storeID, DateTime asOf) { return IsCurrent("IsBookPersonalizationCurrentForStore", storeID, asOf); }
        public bool? IsBookManagementCurrentForStore(Guid storeID, DateTime asOf) { return IsCurrent("IsBookManagementCurrentForStore", storeID, asOf); }
        public bool? IsBookDataCurrentForID(long bookID, DateTime asOf) { return IsCurrent("IsBookDataCurrentForID", bookID, asOf); }
        public bool? IsBookPersonalizationCurrentForID(long bookID, DateTime asOf) { return IsCurrent("IsBookPersonalizationCurrentForID", bookID, asOf); }
        public bool? IsBookManagementCurrentForID(long bookID, DateTime asOf) { return IsCurrent("IsBookManagementCurrentForID", bookID, asOf); }
        public bool? IsBookDataCurrentForUser(string userID, DateTime asOf) { return IsCurrent("IsBookDataCurrentForUser", userID, asOf); }
        public bool? IsBookPersonalizationCurrentForUser(string userID, DateTime asOf) { return IsCurrent("IsBookPersonalizationCurrentForUser", userID, asOf); }
        public bool? IsBookManagementCurrentForUser(string userID, DateTime asOf) { return IsCurrent("IsBookManagementCurrentForUser", userID, asOf); }

        public void SubmitChanges()
        {
            SubmitChanges(ConflictMode.FailOnFirstConflict);
        }

        public void SubmitChanges(ConflictMode failureMode)
        {
            // All tables share one connection and transaction; if any statement throws, the using
            // block ends without Commit, so nothing is written and Accept is skipped.
            using (var conn = Open())
            using (var tx = conn.BeginTransaction())
            {
                foreach (IEntityTable table in _tables.Values)
                    table.Submit(conn, tx);
                tx.Commit();
            }
            // Tables take in their inserts and deletes and retake snapshots only after commit, so
            // a failed commit cannot lose the pending state.
            foreach (IEntityTable table in _tables.Values)
                table.Accept();
        }

        /// <summary>
        /// The caller owns the returned open connection and must dispose of it.
        /// </summary>
        internal NpgsqlConnection Open()
        {
            var conn = new NpgsqlConnection(_connectionString);
            conn.Open();
            return conn;
        }

        private NpgsqlCommand Command(NpgsqlConnection conn, string sql, object[] args)
        {
            var cmd = new NpgsqlCommand(sql, conn);
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            return cmd;
        }

        /// <summary>Runs sql (parameters @p0, @p1, …) and fills one T a row, each column into the property of its name.</summary>
        internal List<T> Query<T>(string sql, params object[] args) where T : new()
        {
            var list = new List<T>();
            using (var conn = Open())
            using (var cmd = Command(conn, sql, args))
            using (var reader = cmd.ExecuteReader())
            {
                // Result columns are matched to properties by exact name; a column with no such
                // property, or with a read-only one, is skipped, and an unmatched property keeps
                // its default.
                var props = Enumerable.Range(0, reader.FieldCount).Select(i => typeof(T).GetProperty(reader.GetName(i))).ToArray();
                while (reader.Read())
                {
                    T row = new T();
                    for (int i = 0; i < props.Length; i++)
                    {
                        if (props[i] != null && props[i].CanWrite)
                            props[i].SetValue(row, ChangeType(reader.GetValue(i), props[i].PropertyType));
                    }
                    Entity e = row as Entity;
                    // Rows receive this context so that their association properties can query it.
                    if (e != null) e.db = this;
                    list.Add(row);
                }
            }
            return list;
        }

        internal object Scalar(string sql, params object[] args)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, args))
            {
                object value = cmd.ExecuteScalar();
                // Both SQL NULL and an empty result come back as null.
                return value == DBNull.Value ? null : value;
            }
        }

        internal static object ChangeType(object value, Type type)
        {
            if (value == null || value == DBNull.Value)
                return null;
            // Nullable targets are converted through their underlying type, e.g. a database bigint
            // into a long? property, while values already of the right type pass through
            // unchanged.
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            return t.IsInstanceOfType(value) ? value : Convert.ChangeType(value, t);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Holds its rows in memory, so Dispose has nothing to release.
    /// </summary>
    internal class SingleResult<T> : List<T>, ISingleResult<T>
    {
        public SingleResult(IEnumerable<T> rows) : base(rows) { }
        public object ReturnValue { get { return 0; } }
        public void Dispose() { }
    }
}
