/*
 * Answers an account-detail request in one of two ways. When a token came with the request, it
 * checks the token and returns only the user ID and the user's stores. Otherwise it finds the
 * account by lower-cased e-mail, checks the password, issues a new token, sets the app cookies and
 * returns the full profile. Both paths call AccountStores, which records a last-login update
 * before listing the stores by name.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VellevanX.Core;
using VellevanX.Core.DBContext;
using VellevanX.Core.DataAccessServices;
using ServerYB.Model;
using Core.Helpers;
using System.Linq;

// Used to get the user/account detail. If the user has logged in this will
// return the user name and ID as well as a list of stores they have
//

namespace ServerYB.Handlers {
	public class AccountDetailHandler : HandlerBase<Account>, IHttpHandler {
		protected override void UpdateResponse(HttpContext context) {
			if (tokenSent) {
				// ensure user is still logged in, no session, no cache
				if (!tokenValid) {
					// A token was sent but failed validation, so no data is returned and the
					// caller must log in again.
					response.returnCode = ReturnCodes.kUserMustLogin_AccountServices_InvalidAccountTokenForUpdate;
				} else {
					using (var db = VellevanXDataContext.GetInstance()) {
						response.data = new Account {
							userID		= userID,
							stores		= AccountStores(userID, context.Server, db)
						};
					}
				}
			} else {
				using (var db = VellevanXDataContext.GetInstance()) {
					// Comparing against emailAddressLowerCase with ToLower makes the e-mail lookup
					// case-insensitive.
					var account = db.Accounts.FirstOrDefault(a => a.emailAddressLowerCase == parameter["email"].ToLower());
					if (account == null || !account.IsPassword(parameter["password"])) {
						// An unknown e-mail and a wrong password get the same return code and
						// message.
						response.returnCode = ReturnCodes.kAccountAccessFailureDetail_AccountServices_PasswordFailed;
						response.message = "E-mail address or password could not be verified";
					} else {
						var token		= account.MakeToken(context.Request.UserHostAddress, Global.InstallationID);
						// userID is set from the issued token's account ID and is used in the
						// response.
						userID			= token.token.accountID;
						var tokenHash	= token.ToHash();
						response.data = new Account
						{
							email = account.emailAddress,
							userID = userID,
							firstName = account.firstName,
							lastName = account.lastName,
							token = tokenHash,
							stores = AccountStores(account.id, context.Server, db)
						};
						AppCookieManager.SetAppCookies(tokenHash, account.firstName, account.lastName, account.emailAddress, true);
					}
				}
			}
		}

		private List<Store> AccountStores(string userID, HttpServerUtility server, VellevanXDataContext db) {
			int? accountExisted = 0;
			// The last-login update runs on every detail request, including token-only ones.
			// accountExisted is filled by ref but is not read here.
			db.UpdateLastLogin(userID, Global.InstallationID.ToString(), ref accountExisted);

			return db.StoreDetails.Where(s => s.ownerID == userID).OrderBy(s => s.name).ToStoreList(server);
		}
	}
}
