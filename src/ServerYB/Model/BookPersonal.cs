/*
 * Turns personal-book query rows into BookPersonal objects keyed by project PK, and the Extensions
 * ToJSON overload serializes them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using VellevanX.Core.DBContext;
using VellevanX.Core.DataAccessServices;

namespace ServerYB.Model {
	public class BookPersonal {
		public System.DateTime? latestOrder			{ get; set; }
		public System.DateTime? latestPreOrder		{ get; set; }
		public long?	id							{ get; set; }
		public string	clientID					{ get; set; }
		public string	thumbURL					{ get; set; }
		public Styles<float> prices					{ get; set; }

		/// <summary>
		/// Only the first row for each projectPK is kept, so the query's order decides which row
		/// wins. If the cache key given is empty, it is filled from the first row kept.
		/// </summary>
		public static Dictionary<long, BookPersonal> Parse(IQueryable<PersonalBookDetailsResult> query, CacheKey key = null) {
			var bookMap = new Dictionary<long, BookPersonal>();
			BookPersonal personal = null;
			var empty = key != null && key.IsEmpty;
			foreach (var r in query) {
				if (bookMap.ContainsKey(r.projectPK))  // dedupes as publishing a personalization creates a new record
					continue;
				personal = Parse(r);
				bookMap.Add(r.projectPK, personal);
				if (empty) {
					key.From(r);
					empty = false;
				}
			}
			return bookMap;
		}

		public static BookPersonal Parse(PersonalBookDetailsResult r) {
			return new BookPersonal {
				latestOrder		= r.orderDate,
				latestPreOrder	= r.preOrderDate,
				id				= r.personalProjectPK,
				clientID		= r.personalClientID,
				thumbURL		= Store.NormalizeImageUrl(r.personalThumbUrl, r.modifiedOn),
				prices			= new Styles<float> {
					eBook		= r.eBookPrice ?? 0.0f,
					hardCover	= r.hardPrice ?? 0.0f,
					softCover	= r.softPrice ?? 0.0f
				}
			};
		}
	}
}
