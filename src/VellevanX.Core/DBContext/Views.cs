/*
 * Row types for book, store and management listings, whose Table names map them to BookDetails,
 * StoreDetails and ManageBookDetails. BookDetail, ManageBookDetail and PersonalBookDetailsResult
 * derive from SegmentedResult and so share its project, store, owner and path fields. StoreDetail
 * stands alone and repeats asOf itself. PersonalBookDetailsResult has no Table attribute. Nothing
 * here holds logic; every member is a plain property that is filled from query results.
 */
using System;
using System.Data.Linq.Mapping;

namespace VellevanX.Core.DBContext
{
    /// <summary>What every book row carries for the cache key it may fill.</summary>
    public abstract class SegmentedResult
    {
        /// <summary>
        /// Not nullable, so every row of each derived type carries a timestamp here.
        /// </summary>
        public DateTime asOf { get; set; }
        /// <summary>
        /// Not nullable, unlike storeID and PersonalBookDetailsResult.personalProjectPK, so every
        /// row names a project.
        /// </summary>
        public long projectPK { get; set; }
        /// <summary>
        /// Nullable, so code that reads it must handle rows that carry no store ID.
        /// </summary>
        public Guid? storeID { get; set; }
        public string storeOwnerID { get; set; }
        public string bookOwnerID { get; set; }
        /// <summary>
        /// A separate lowercased column beside BookDetail.bookPath, so a lookup can compare against
        /// it without converting the stored value.
        /// </summary>
        public string bookPathLowerCase { get; set; }
        public string storePathLowerCase { get; set; }
    }

    /// <summary>
    /// The Name ties the class to the BookDetails table or view in the System.Data.Linq mapping.
    /// </summary>
    [Table(Name = "BookDetails")]
    public class BookDetail : SegmentedResult
    {
        public string projectTitle { get; set; }
        public string clientID { get; set; }
        public string thumbnailURL { get; set; }
        public DateTime? bookModifiedOn { get; set; }
        public string bookPath { get; set; }
        public short? coverLamination { get; set; }
        public int? coverType { get; set; }
        public short? yearbookYearEnding { get; set; }
        /// <summary>
        /// A plain int, so it defaults to 0 rather than null when nothing is set; what its bits
        /// mean is not defined here.
        /// </summary>
        public int flags { get; set; }
        public string AdviserEmail { get; set; }
        public string AdviserFullName { get; set; }
        public float? hardRetail { get; set; }
        public float? softRetail { get; set; }
        public float? eBookRetail { get; set; }
        public string storeName { get; set; }
        public string storeLogoUrl { get; set; }
        public DateTime? storeModifiedOn { get; set; }
        public string storePath { get; set; }
        public string storePostalCode { get; set; }
        /// <summary>
        /// These nullable bools have three states, so null (no value) must be told apart from
        /// false.
        /// </summary>
        public bool? enablePersonalization { get; set; }
        public short? orderType { get; set; }
        public bool? orderEnabled { get; set; }
        public bool? hasOrders { get; set; }
        public bool? hasPreOrders { get; set; }
    }

    [Table(Name = "StoreDetails")]
    public class StoreDetail
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public string path { get; set; }
        public string pathLowerCase { get; set; }
        public string ownerID { get; set; }
        public string postalCode { get; set; }
        public string thumbUrl { get; set; }
        public DateTime? modifiedOn { get; set; }
        /// <summary>
        /// Not nullable, so a store with no books reads 0.
        /// </summary>
        public int bookCount { get; set; }
        /// <summary>
        /// Declared here because StoreDetail does not derive from SegmentedResult.
        /// </summary>
        public DateTime asOf { get; set; }
    }

    [Table(Name = "ManageBookDetails")]
    public class ManageBookDetail : SegmentedResult
    {
        public bool? enableBulkShipping { get; set; }
        public float? hardProfit { get; set; }
        public float? softProfit { get; set; }
        public float? eBookProfit { get; set; }
        public string AdviserFullName { get; set; }
        public string AdviserEmail { get; set; }
        /// <summary>
        /// A plain bool, unlike the nullable flags on BookDetail, so it is false rather than null
        /// when no store is found.
        /// </summary>
        public bool hasAnyStore { get; set; }
        public string bulkName { get; set; }
        public string bulkName2 { get; set; }
        public string bulkStreet { get; set; }
        public string bulkStreet2 { get; set; }
        public string bulkCity { get; set; }
        public string bulkState { get; set; }
        public string bulkPostal { get; set; }
        public string bulkCountry { get; set; }
        public string revenueName { get; set; }
        public string revenueName2 { get; set; }
        public string revenueStreet { get; set; }
        public string revenueStreet2 { get; set; }
        public string revenueCity { get; set; }
        public string revenueState { get; set; }
        public string revenuePostal { get; set; }
        public string revenueCountry { get; set; }
        /// <summary>
        /// These counts are plain ints, so "none" reads 0 rather than null; preOrderCountDistinct
        /// is kept as its own column and is not computed from the three per-type counts.
        /// </summary>
        public int orderCountHard { get; set; }
        public int orderCountSoft { get; set; }
        public int orderCountEbook { get; set; }
        public int preOrderCountHard { get; set; }
        public int preOrderCountSoft { get; set; }
        public int preOrderCountEbook { get; set; }
        public int preOrderCountDistinct { get; set; }
    }

    /// <summary>
    /// Has no Table attribute, unlike the other row types, so it is mapped only as a result shape.
    /// </summary>
    public class PersonalBookDetailsResult : SegmentedResult
    {
        public DateTime? orderDate { get; set; }
        public DateTime? preOrderDate { get; set; }
        /// <summary>
        /// Nullable, unlike the inherited projectPK, so a row may carry a book without a personal
        /// copy.
        /// </summary>
        public long? personalProjectPK { get; set; }
        public string personalClientID { get; set; }
        public string personalThumbUrl { get; set; }
        public DateTime? modifiedOn { get; set; }
        public float? hardPrice { get; set; }
        public float? softPrice { get; set; }
        public float? eBookPrice { get; set; }
    }
}
