/*
 * Holds order counts for each cover style, plus profit and a distinct count, with a cache key
 * built from the book path.
 */
using System.Web;
using VellevanX.Core.DBContext;

namespace ServerYB.Model {
	public class OrderHistory {
		public int softCover { get; set; }
		public int hardCover { get; set; }
		public int eBook { get; set; }
		public float profit { get; set; }
		public int distinctCount { get; set; }

		/// <summary>
		/// For example, "a/b" gives "OrderHistory.a/b".
		/// </summary>
		public static string CacheKey(string bookPath) {
			return "OrderHistory." + bookPath;
		}
	}
}
