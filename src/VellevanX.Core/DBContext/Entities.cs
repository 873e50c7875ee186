/*
 * Row classes for the yearbook tables, mapped with the LINQ to SQL Table and Column attributes
 * that EntityTable reads to build its SQL. Association properties (a store's books, a project's
 * options, a store link's store, project, pre-orders and addresses) are queries made through the
 * db field. The data context sets that field when it loads or inserts a row, so these properties
 * work only on rows that came from a context or were added to one. Each access runs the query
 * again over that context's loaded rows. GetBookTransactionsResult is not a table but the row
 * shape returned by a database function.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using VellevanX.Core.DataAccessServices;

namespace VellevanX.Core.DBContext
{
    [Table(Name = "Accounts")]
    public class DBAccount : Entity
    {
        [Column(IsPrimaryKey = true)] public string id { get; set; }
        [Column] public string emailAddress { get; set; }
        [Column] public string firstName { get; set; }
        [Column] public string lastName { get; set; }
        [Column] public string passwordHash { get; set; }
        [Column] public string passwordSalt { get; set; }
        [Column] public short status { get; set; }
        [Column] public bool emailSignup { get; set; }
        [Column] public string siteID { get; set; }
        [Column] public Guid? installationID { get; set; }
        [Column] public DateTime creationTimestamp { get; set; }
        [Column] public DateTime? lastLogin { get; set; }
        /// <summary>
        /// Lower-cased with the current culture; a null address stays null.
        /// </summary>
        public string emailAddressLowerCase { get { return emailAddress == null ? null : emailAddress.ToLower(); } }

        /// <summary>
        /// Hashes the candidate with this account's stored salt through DALAccount.HashPassword and
        /// compares the result with the stored hash; a null or empty password is refused before any
        /// hashing.
        /// </summary>
        public bool IsPassword(string password)
        {
            return !string.IsNullOrEmpty(password) && DALAccount.HashPassword(password, passwordSalt) == passwordHash;
        }

        /// <summary>
        /// The token is not yet encrypted; AccountToken.Encrypt turns it into the string that a
        /// client sends back, and issued is in UTC.
        /// </summary>
        public AccountToken MakeToken(string ipAddress, Guid installationID)
        {
            return new AccountToken
            {
                token = new AccountTokenToken { accountID = id, installationID = installationID, ipAddress = ipAddress, issued = DateTime.UtcNow }
            };
        }
    }

    [Table(Name = "UserStores")]
    public class UserStore : Entity
    {
        [Column(IsPrimaryKey = true)] public Guid id { get; set; }
        [Column] public string userID { get; set; }
        [Column] public string name { get; set; }
        [Column] public string path { get; set; }
        [Column] public string postalCode { get; set; }
        [Column] public string contactInfo { get; set; }
        [Column] public string thumbUrl { get; set; }
        [Column] public bool socialDisabled { get; set; }
        [Column] public bool isDeleted { get; set; }
        [Column] public DateTime creationTimestamp { get; set; }
        [Column] public DateTime? modificationTimestamp { get; set; }
        /// <summary>
        /// Same null-safe lower-casing as the account's e-mail address.
        /// </summary>
        public string pathLowerCase { get { return path == null ? null : path.ToLower(); } }

        public IEnumerable<UserProjectStore> StoreBooks
        {
            // Books listed in this store, found by matching storeID among the context's
            // UserProjectStores rows.
            get { return db.UserProjectStores.Where(b => b.storeID == id); }
        }

        public XElement ToXDoc(HttpServerUtility server, AccountTokenToken token)
        {
            // logoURL goes through Store.NormalizeImageUrl together with the modification time,
            // and bookCount runs the StoreBooks query.
            return new XElement("store",
                new XElement("id", id),
                new XElement("name", name),
                new XElement("path", path),
                new XElement("postalCode", postalCode),
                new XElement("logoURL", ServerYB.Model.Store.NormalizeImageUrl(thumbUrl, modificationTimestamp)),
                new XElement("bookCount", StoreBooks.Count()));
        }
    }

    [Table(Name = "UserProjects")]
    public class UserProject : Entity
    {
        /// <summary>
        /// Bit value within flags; test it with (flags &amp; USERPROJECT_ADDED_PAGES) != 0.
        /// </summary>
        public const int USERPROJECT_ADDED_PAGES = 0x01;

        /// <summary>
        /// Generated by the database: EntityTable leaves it out of INSERT and writes the returned
        /// value back into the row.
        /// </summary>
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public long pk { get; set; }
        [Column] public string userID { get; set; }
        [Column] public string clientID { get; set; }
        [Column] public string projectTitle { get; set; }
        [Column] public int flags { get; set; }
        [Column] public string thumbnailURL { get; set; }
        [Column] public short? yearbookYearEnding { get; set; }
        [Column] public string projectXML { get; set; }
        [Column] public long version { get; set; }
        [Column] public long? parentProjectPK { get; set; }
        [Column] public Guid? storeID { get; set; }
        [Column] public DateTime? publishedTimestamp { get; set; }
        [Column] public DateTime creationTimestamp { get; set; }
        [Column] public DateTime modificationTimestamp { get; set; }

        public UserProjectOption UserProjectOption
        {
            // Null when the project has no options row.
            get { return db.UserProjectOptions.FirstOrDefault(o => o.userProjectPK == pk); }
        }
    }

    [Table(Name = "UserProjectOptions")]
    public class UserProjectOption : Entity
    {
        /// <summary>
        /// Also the key of the owning UserProject, so a project has at most one options row.
        /// </summary>
        [Column(IsPrimaryKey = true)] public long userProjectPK { get; set; }
        [Column] public int coverOptions { get; set; }
    }

    [Table(Name = "UserProjectStores")]
    public class UserProjectStore : Entity
    {
        public const short ORDER_TYPE_PREORDER = 1;
        public const short ORDER_TYPE_IMMEDIATE = 2;

        /// <summary>
        /// storeID and projectPK together form the key, so a book is linked to a store at most
        /// once.
        /// </summary>
        [Column(IsPrimaryKey = true)] public Guid storeID { get; set; }
        [Column(IsPrimaryKey = true)] public long projectPK { get; set; }
        [Column] public string path { get; set; }
        [Column] public bool orderEnabled { get; set; }
        [Column] public short orderType { get; set; }
        [Column] public bool enablePersonalization { get; set; }
        [Column] public bool enableBulkShipping { get; set; }
        [Column] public short? coverLamination { get; set; }
        [Column] public float? hardRetail { get; set; }
        [Column] public float? softRetail { get; set; }
        [Column] public float? eBookRetail { get; set; }
        [Column] public DateTime creationTimestamp { get; set; }
        [Column] public DateTime? modificationTimestamp { get; set; }
        public string pathLowerCase { get { return path == null ? null : path.ToLower(); } }

        /// <summary>
        /// Each is null when no row matches the key.
        /// </summary>
        public UserStore Store { get { return db.UserStores.FirstOrDefault(s => s.id == storeID); } }
        public UserProject UserProject { get { return db.UserProjects.FirstOrDefault(p => p.pk == projectPK); } }

        public IEnumerable<VellevanX.Core.Objects.UserProjectStorePreOrder> PreOrders
        {
            get { return db.UserProjectStorePreOrders.Where(o => o.storeID == storeID && o.projectPK == projectPK); }
        }

        public ICollection<UserStoreAddress> Addresses
        {
            // Each read builds a fresh list of this link's addresses. Adding to the list fills in
            // storeID and projectPK and queues the row for insert, so the caller need not set the
            // keys. Removing an item only changes the list, and DeleteOnSubmit is still needed to
            // delete a row.
            get
            {
                return new AddedOnSubmit<UserStoreAddress>(db.UserStoreAddresses.Where(a => a.storeID == storeID && a.projectPK == projectPK), a =>
                {
                    a.storeID = storeID;
                    a.projectPK = projectPK;
                    db.UserStoreAddresses.InsertOnSubmit(a);
                });
            }
        }
    }

    /// <summary>The rows of an association; a row added to it is inserted on submit.</summary>
    internal class AddedOnSubmit<T> : Collection<T>
    {
        /// <summary>
        /// Called for each added item after it has joined the list.
        /// </summary>
        private readonly Action<T> _onAdd;

        /// <summary>
        /// The rows are copied once, and passing the list to the base wraps it without going
        /// through InsertItem, so the loaded rows are not queued again.
        /// </summary>
        public AddedOnSubmit(IEnumerable<T> rows, Action<T> onAdd) : base(rows.ToList())
        {
            _onAdd = onAdd;
        }

        protected override void InsertItem(int index, T item)
        {
            // Add and Insert both arrive here, and the item is already in the list when it is
            // queued.
            base.InsertItem(index, item);
            _onAdd(item);
        }
    }

    [Table(Name = "UserStoreAddresses")]
    public class UserStoreAddress : Entity
    {
        public const int STORE_ADDRESS_PAYEE_TYPE = 1;
        public const int STORE_ADDRESS_SHIP_TO_TYPE = 2;

        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public long pk { get; set; }
        [Column] public Guid storeID { get; set; }
        [Column] public long projectPK { get; set; }
        [Column] public short type { get; set; }
        [Column] public string name { get; set; }
        [Column] public string name2 { get; set; }
        [Column] public string street { get; set; }
        [Column] public string street2 { get; set; }
        [Column] public string city { get; set; }
        [Column] public string state { get; set; }
        [Column] public string postal { get; set; }
        [Column] public string countryISOCode { get; set; }
    }

    [Table(Name = "BatchReleases")]
    public class BatchRelease : Entity
    {
        /// <summary>A batch's status, and that of its pre-orders, in the numbers of order statuses.</summary>
        public enum PreOrderStatus { Pending = 0, Complete = 8, Cancelled = 210 }

        /// <summary>
        /// The Complete value as an int, for comparing with the int status column.
        /// </summary>
        public const int STATUS_COMPLETE = (int)PreOrderStatus.Complete;

        [Column(IsPrimaryKey = true)] public Guid batchID { get; set; }
        [Column] public long projectPK { get; set; }
        [Column] public Guid storeID { get; set; }
        [Column] public int status { get; set; }
    }

    [Table(Name = "UserProjectCollaborationRequests")]
    public class UserProjectCollaborationRequest : Entity
    {
        [Column(IsPrimaryKey = true, IsDbGenerated = true)] public long pk { get; set; }
        [Column] public long userProjectPK { get; set; }
        [Column] public bool requestStatus { get; set; }
        [Column] public string userRole { get; set; }
        [Column] public string firstName { get; set; }
        [Column] public string emailAddress { get; set; }
    }

    [Table(Name = "DBEmailTemplates")]
    public class DBEmailTemplate : Entity
    {
        [Column(IsPrimaryKey = true)] public string pk { get; set; }
        [Column] public string bodyText { get; set; }
    }

    /// <summary>
    /// Not a table: the row shape that GetBookTransactions fills, one property for each column name
    /// the function returns.
    /// </summary>
    public class GetBookTransactionsResult
    {
        public string orderNumber { get; set; }
        public DateTime? orderDate { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string vellevanSKU { get; set; }
        public int quantity { get; set; }
        public float? amount { get; set; }
        public short orderStatus { get; set; }
    }
}

namespace VellevanX.Core.DBContext
{
    [Table(Name = "UserProjectChanges")]
    public class UserProjectChange : Entity
    {
        /// <summary>
        /// projectPK and version together form the key, giving one change record per version of a
        /// project.
        /// </summary>
        [Column(IsPrimaryKey = true)] public long projectPK { get; set; }
        [Column(IsPrimaryKey = true)] public long version { get; set; }
        [Column] public string accountID { get; set; }
        [Column] public Guid installationID { get; set; }
        [Column] public string changeXML { get; set; }
        [Column] public DateTime creationTimestamp { get; set; }
    }
}
