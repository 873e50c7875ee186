/*
 * Returns a store book's transactions as raw JSON. After the token check, it resolves storePath to
 * one of the caller's user stores, then bookPath to a project-store link in that store, then that
 * link to a project record. It then serializes the GetBookTransactions result. Any failure,
 * including missing parameters or records, is logged and turned into a JSON array with one error
 * object, so the response always carries JSON.
 */
using System;
using System.Data.Linq;
using System.Web;
using Newtonsoft.Json;
using VellevanX.Core;
using VellevanX.Core.DBContext;
using VellevanX.Core.DataAccessServices;
using VellevanX.Core.Logger;
using ServerYB.Model;
using Core.Helpers;
using Core;
using System.Linq;


namespace ServerYB.Handlers {
	/// <summary>
	/// Retrieves the transactions of a store book as JSON.
	/// </summary>
	public class BookTransactionsHandler : HandlerBase<string>, IHttpHandler {

		protected override void UpdateResponse(HttpContext context) {
			skipReplace = true;
			string result = null;
			try {
				if (tokenValid && !string.IsNullOrEmpty(userID)) {
					string storePath = context.Request["storePath"];
					string bookPath = context.Request["bookPath"];
					if (!string.IsNullOrEmpty(storePath) && !string.IsNullOrEmpty(bookPath)) {
						using (var db = VellevanXDataContext.GetInstance()) {
							ISingleResult<GetBookTransactionsResult> transactions;
							// Each path lookup is case-insensitive. A null at any step leaves book
							// null, so the chain ends in the not-found exception.
							var store = db.UserStores.FirstOrDefault(us => us.userID == userID && us.pathLowerCase == storePath.ToLower());
							var bookStore = store == null ? null : db.UserProjectStores.FirstOrDefault(ups => ups.storeID == store.id && ups.pathLowerCase == bookPath.ToLower());
							var book = bookStore == null ? null : db.UserProjects.FirstOrDefault(up => up.pk == bookStore.projectPK);
							if (book != null) {
								transactions = db.GetBookTransactions(book.pk);									
								result = Newtonsoft.Json.JsonConvert.SerializeObject(transactions);								
							} else {
								throw new ApplicationException("The BookStore project record could not be found.");
							}
						}
					} else {
						throw new ApplicationException("Both the 'storePath' and 'bookPath' parameters are required.");
					}
				} else {
					throw new ApplicationException("The user token is invalid or the user is not logged in.");
				}
			} catch (Exception ex) {
				Logger.SystemEventLog.WriteException("Vellevan Server, Version 0.1.0", ex, (int)LoggingEvents.WebApiReturn, 0);
				// For example, a request without bookPath yields [{"error":"Both the 'storePath'
				// and 'bookPath' parameters are required."}].
				result = JsonConvert.SerializeObject(new[] { new { error = ex.Message } });
			}
			response.json 		= result;
		}
	}
}
