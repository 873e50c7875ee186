/*
 * Extension helpers for the handlers. Some read flags from NameValueCollection parameter sets,
 * copy them and compare them. Others are thin wrappers that pass query results to the model Parse
 * methods and serialize the output with Json.NET. The overloads that take a CacheKey pass it down,
 * so Parse can fill an empty key from the first row.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using Newtonsoft;
using VellevanX.Core;
using VellevanX.Core.DBContext;
using VellevanX.Core.DataAccessServices;

namespace ServerYB.Model {
	public static class Extensions {
		/// <summary>
		/// The check is case-insensitive, so "True" and "TRUE" return true. A missing key or any
		/// other value returns false.
		/// </summary>
		public static bool IsTrue(this NameValueCollection c, string key) {
			var cs = c[key];
			return (cs != null && cs.ToLower() == "true");
		}
		/// <summary>
		/// A key that is missing from c is added with a null value, so the result holds every
		/// requested key.
		/// </summary>
		public static NameValueCollection Spawn(this NameValueCollection c, params string[] keys) {
			var nv = new NameValueCollection();
			foreach (var k in keys)
				nv.Add(k, c[k]);
			return nv;
		}
		/// <summary>
		/// A key with several values comes across as the single comma-joined string that the
		/// indexer returns.
		/// </summary>
		public static NameValueCollection Copy(this NameValueCollection c) {
			return c.Spawn(c.AllKeys);
		}
		/// <summary>
		/// Encrypts the token through DALAccount. AccountDetailHandler returns this string as the
		/// client's token and cookie value.
		/// </summary>
		public static string ToHash(this AccountToken token) {
			var dalAccount = new DALAccount();
			return dalAccount.GetEncryptedToken(token);
		}

		public static List<Store> ToStoreList(this IQueryable<StoreDetail> stores, HttpServerUtility server) {
			return Store.Parse(stores, server);
		}
		public static BookCommon ToBook(this IQueryable<BookDetail> books, HttpServerUtility server) {
			// Only the first row is parsed. With no rows, FirstOrDefault passes null to
			// BookCommon.Parse.
			return BookCommon.Parse(books.FirstOrDefault(), server);
		}
		public static List<BookCommon> ToBookList(this IQueryable<BookDetail> books, HttpServerUtility server, CacheKey key) {
			return BookCommon.Parse(books, server, key);
		}

		public static List<Store> ToStoreList(this IQueryable<BookDetail> books, HttpServerUtility server, CacheKey key) {
			return BookCommon.ParseStores(books, server, key);
		}

		public static string ToJSON(this IQueryable<BookDetail> query, HttpServerUtility server, CacheKey key) {
			var list = BookCommon.Parse(query, server, key);
			return Newtonsoft.Json.JsonConvert.SerializeObject(list);
		}
		public static string ToJSON(this IQueryable<StoreDetail> query, HttpServerUtility server, CacheKey key) {
			var list = Store.Parse(query, server, key);
			return Newtonsoft.Json.JsonConvert.SerializeObject(list);
		}

		public static string ToStoreJSON(this IQueryable<BookDetail> query, HttpServerUtility server, CacheKey key) {
			var list = BookCommon.ParseStores(query, server, key);
			return Newtonsoft.Json.JsonConvert.SerializeObject(list);
		}

		public static string ToJSON(this IQueryable<ManageBookDetail> query, CacheKey key, bool userHasAnyStore) {
			var item = BookManagement.Parse(query, key, userHasAnyStore);
			return Newtonsoft.Json.JsonConvert.SerializeObject(item);
		}

		public static string ToJSON(this IQueryable<PersonalBookDetailsResult> query, CacheKey key) {
			var bookMap = BookPersonal.Parse(query, key);
			return Newtonsoft.Json.JsonConvert.SerializeObject(bookMap);
		}

		/// <summary>
		/// The check runs one way only: keys in other that nv lacks are ignored. So {a=1} matches
		/// {a=1,b=2}, but not the reverse. Values are compared as strings with ordinal equality.
		/// </summary>
		public static bool SameAs(this NameValueCollection nv, NameValueCollection other) {
			if (other == null)
				return false;
			foreach (var k in nv.AllKeys) {
				if (!other.AllKeys.Contains(k) || other[k] != nv[k])
					return false;
			}
			return true;
		}
	}
}
