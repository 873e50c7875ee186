/*
 * Store model, built from StoreDetail rows or from the store columns of BookDetail rows. It also
 * holds cache-key builders and NormalizeImageUrl, which other models use for image links.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using VellevanX.Core.DBContext;
using VellevanX.Core.DataAccessServices;
using System;

using System.Data.SqlClient;
using System.Web.UI;

namespace ServerYB.Model {
	public class Store {
		public System.Guid	id				{ get; set; }
		public string		name			{ get; set; }
		public string		path			{ get; set; }
		public string		ownerID			{ get; set; }
		public string		postalCode		{ get; set; }
		public string		logoURL			{ get; set; }
		public short		bookCount		{ get; set; }
		public List<BookCommon>	books		{ get; set; }

		/// <summary>
		/// Both overloads use the "Store." prefix, so a GUID key and a path key have the same form.
		/// </summary>
		public static string CacheKey(Guid id) { return string.Format("Store.{0}", id); }
		public static string CacheKey(string path) { return string.Format("Store.{0}", path); }

		/// <summary>
		/// Every row becomes a Store. An empty key is filled from the first row only.
		/// </summary>
		public static List<Store> Parse(IQueryable<StoreDetail> query, HttpServerUtility server, CacheKey key = null) {
			var list = new List<Store>();
			var first = key != null && key.IsEmpty;
			foreach (var s in query) {
				list.Add(Store.Parse(s, server));
				if (first) {
					key.From(s);
					first = false;
				}
			}
			return list;
		}

		public static Store Parse(BookDetail b) {
			return new Store {
				id					= b.storeID ?? System.Guid.Empty,
				name				= b.storeName,
				path				= b.storePath,
				ownerID				= b.storeOwnerID,
				logoURL				= Store.NormalizeImageUrl(b.storeLogoUrl, b.storeModifiedOn),
				postalCode			= b.storePostalCode
			};
		}
		public static Store Parse(StoreDetail s, HttpServerUtility server) {
			return new Store {
				id					= s.id,
				name				= s.name,
				path				= s.path,
				ownerID				= s.ownerID,
				logoURL				= Store.NormalizeImageUrl(s.thumbUrl, s.modifiedOn),
				bookCount			= (short)s.bookCount,
				postalCode			= s.postalCode
			};
		}

		/// <summary>
		/// A relative URL gets Global.PublicImageUrl as a prefix. Any URL starting with "http",
		/// including https, is kept as it is. A stamp appends its Ticks as a query value:
		/// "logo.png" with a stamp becomes PublicImageUrl + "logo.png?t=" followed by the ticks. A
		/// null or empty url gives an empty string.
		/// </summary>
		public static string NormalizeImageUrl(string url, DateTime? stamp = null) {
			if (string.IsNullOrEmpty(url))
				return string.Empty;
			if (!url.StartsWith("http"))
				url = Global.PublicImageUrl + url;
			if (stamp != null && stamp.HasValue)
				url = url + "?t=" + stamp.Value.Ticks;
			return url;
		}
	}
}
