/*
 * Defines the book record sent to clients, and maps BookDetail rows into it. ParseStores groups
 * consecutive rows into Store objects with book counts, Parse maps every row to a flat list, and
 * both can fill an empty CacheKey from the first row.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace ServerYB.Model {
	public class BookCommon {
		public long		id					{ get; set; }
		public string	clientID			{ get; set; }
		public string	ownerID				{ get; set; }
		public string	title				{ get; set; }
		public string	thumbURL			{ get; set; }
		public string	path				{ get; set; }
		public string	storeName			{ get; set; }
		public System.Guid? storeID			{ get; set; }
		public string	storePath			{ get; set; }
		public string	storeLogoURL		{ get; set; }
		public string	storeOwnerID		{ get; set; }
		public short	yearEnding			{ get; set; }
		public LaminationType	lamination	{ get; set; }
		public CoverType		cover		{ get; set; }
		public Ordering		ordering		{ get; set; }
		public List<Section> sections		{ get; set; }
		public bool		allSectionsLocked	{ get; set; }
		public bool		canPersonalize		{ get; set; }
		public Styles<float> retail			{ get; set; }
		public string	AdviserFullName		{ get; set; }
		public string	AdviserEmail		{ get; set; }

		/// <summary>
		/// Rows must arrive grouped by storeID, because a new Store starts whenever a row's storeID
		/// differs from the previous row's. Stores A,A,B give two stores with counts 2 and 1, but
		/// A,B,A give three stores. An empty query gives an empty list.
		/// </summary>
		public static List<Store> ParseStores(IQueryable<VellevanX.Core.DBContext.BookDetail> query, HttpServerUtility server, CacheKey key = null) {
			Store store = null;
			short bookCount = 0;
			var stores = new List<Store>();

			// The key is filled only when one is passed in and it is still empty, and only from
			// the first row.
			var keyEmpty = key != null && key.IsEmpty;
			foreach (VellevanX.Core.DBContext.BookDetail b in query) {
				if (store == null || !store.id.Equals(b.storeID)) {
					// A change of store closes the previous one, recording its count before it is
					// added to the list.
					if (store != null) {
						store.bookCount	= bookCount;
						stores.Add(store);
					}
					store = Store.Parse(b);
					store.books = new List<BookCommon>();
					bookCount			= 0;
				}
				store.books.Add(BookCommon.Parse(b, server));
				if (keyEmpty) {
					key.From(b);
					keyEmpty = false;
				}
				bookCount++;
			}
			// The last store has no following change to close it, so it is added here.
			if (store != null) {
				store.bookCount	= bookCount;
				stores.Add(store);
			}
			return stores;
		}

		/// <summary>
		/// Materializes the query with ToList and maps rows in order, with no grouping by store.
		/// </summary>
		public static List<BookCommon> Parse(IQueryable<VellevanX.Core.DBContext.BookDetail> query, HttpServerUtility server, CacheKey key) {
			var books = new List<BookCommon>();
			var first = (key != null && key.IsEmpty);
			foreach (var b in query.ToList()) {
				books.Add(Parse(b, server));
				if (first) {
					key.From(b);
					first = false;
				}
			}
			return books;
		}

		/// <summary>
		/// Both titles are URL-encoded. Null columns fall back to defaults: lamination 0 (none),
		/// cover both, yearEnding 0 and retail prices 0. allSectionsLocked is true when the
		/// allSectionsLocked bit is set in flags.
		/// </summary>
		public static BookCommon Parse(VellevanX.Core.DBContext.BookDetail b, HttpServerUtility server) {
			var book = new BookCommon {
				id				= b.projectPK,
				title			= server.UrlEncode(b.projectTitle),
				ownerID			= b.bookOwnerID,
				clientID		= b.clientID,
				thumbURL		= Store.NormalizeImageUrl(b.thumbnailURL, b.bookModifiedOn),
				path			= b.bookPath,
				lamination		= (LaminationType)(b.coverLamination ?? 0),
				cover			= (CoverType)(b.coverType ?? (int)CoverType.both),
				yearEnding		= b.yearbookYearEnding ?? 0,
				allSectionsLocked = ((b.flags & (int)BookStatus.allSectionsLocked) > 0),
				AdviserEmail	= b.AdviserEmail,
				AdviserFullName	= b.AdviserFullName,
				retail			= new Styles<float> {
					hardCover = b.hardRetail ?? 0,
					softCover = b.softRetail ?? 0,
					eBook = b.eBookRetail ?? 0
				}
			};
			if (!string.IsNullOrEmpty(b.storeName)) { // store details are only set for a store entry
				book.storeName				= server.UrlEncode(b.storeName);
				book.storeLogoURL			= Store.NormalizeImageUrl(b.storeLogoUrl, b.storeModifiedOn);
				book.storeID				= b.storeID;
				book.storePath				= b.storePath;
				book.storeOwnerID			= b.storeOwnerID;
				// enablePersonalization and orderType are read with .Value, so rows that name a
				// store must carry both.
				book.canPersonalize		= b.enablePersonalization.Value;
				book.ordering = new Ordering {
					type				= (OrderType)b.orderType.Value,
					enabled				= b.orderEnabled ?? false,
					hasOrders			= b.hasOrders ?? false,
					hasPreOrders		= b.hasPreOrders ?? false
				};
			}
			return book;
		}
	}
}
