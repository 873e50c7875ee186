/*
 * Updates the ordering, personalization, bulk-shipping, lamination and address settings of a book
 * in one of the caller's stores. The row is found by lower-cased store path, owner and the id
 * parameter, and a missing row throws. Immediate ordering needs the project's added-pages flag,
 * and turning ordering off is refused while open pre-orders exist; both refusals throw before
 * anything is saved. Payee and ship-to addresses are updated only while ordering or bulk shipping
 * is on. All changes then go in one SubmitChanges, and the cache entry is invalidated.
 */
using System;
using System.Linq;
using System.Data.Linq;

using VellevanX.Core;
using VellevanX.Core.DBContext;
using ServerYB.Model;

namespace ServerYB.Handlers
{
    public class SaveBookHandler : HandlerBase<Boolean>
    {
        public SaveBookHandler()
        {
            tokenRequired = true;
        }

        protected override void UpdateResponse(System.Web.HttpContext context)
        {
            int bookID;
            string storePath = parameter["storePath"];

            VellevanXDataContext db = DataContext;
            
            UserProjectStore book = null;
            if (storePath != null && int.TryParse(parameter["id"], out bookID))
            {
                book = db.UserProjectStores.FirstOrDefault(m => m.Store.pathLowerCase == storePath.ToLower() && m.Store.userID == userID && m.projectPK == bookID);
            }

            if (book != null)
            {
                short orderType;
                // Captured before the flag is overwritten, so the pre-order check below applies
                // only when ordering was on before this request.
                bool wasOrdering = book.orderEnabled;

                book.orderEnabled = parameter.IsTrue("canOrder");
                book.enablePersonalization = parameter.IsTrue("canPersonalize");
                book.enableBulkShipping = parameter.IsTrue("canBulkShip");

                if (book.orderEnabled)
                {
                    // An orderType that does not parse leaves the stored type unchanged while
                    // ordering stays enabled.
                    if (short.TryParse(parameter["orderType"], out orderType))
                    {
                        // Tests the USERPROJECT_ADDED_PAGES bit. When flags lack it,
                        // ORDER_TYPE_IMMEDIATE throws; other order types pass.
                        if (orderType == UserProjectStore.ORDER_TYPE_IMMEDIATE && !((book.UserProject.flags & UserProject.USERPROJECT_ADDED_PAGES) > 0))
                        {
                            throw new Exception("Cannot enable immediate ordering on books with unlocked sections");
                        }
                        book.orderType = orderType;
                    }
                }
                else
                {
                    // A pre-order counts as open when its verisign result code is null or 0 and
                    // its status is neither Cancelled nor Complete.
                    if (wasOrdering && book.PreOrders.Count(o => (!o.verisignResultCode.HasValue || o.verisignResultCode.Value == 0) && o.preOrderStatus != (int)BatchRelease.PreOrderStatus.Cancelled && o.preOrderStatus != (int)BatchRelease.PreOrderStatus.Complete) > 0)
                    {
                        throw new Exception("Cannot disable ordering while there are outstanding pre-orders");
                    }

                    // Ordering is off, so the order type is cleared to 0.
                    book.orderType = 0;
                }

                // Set the cover for lamination
                short lamination;
                // A missing or non-numeric coverLamination keeps the current value.
                if (short.TryParse(parameter["coverLamination"], out lamination))
                {
                    book.coverLamination = lamination;
                }

                if (book.orderEnabled)
                {
                    UpdateAddress(book, UserStoreAddress.STORE_ADDRESS_PAYEE_TYPE, "pay");						
                }

                if (book.enableBulkShipping)
                {
					UpdateAddress(book, UserStoreAddress.STORE_ADDRESS_SHIP_TO_TYPE, "ship");
                }

                db.SubmitChanges(ConflictMode.FailOnFirstConflict);

                if (Global.UseCache)
                {
                    Global.Cache.Invalidate(book.storeID, book.projectPK);
                }
            }
            else
            {
                // Also reached when storePath is null or id is not an integer.
                throw new Exception("Book could not be found");
            }

            // break out of serialization abnormalities
            response.data = false;
        }

        /// <summary>
        /// Copies the prefixed fields (for example payName and payStreet) into the book's address
        /// of the given type, adding one if none exists. Without a prefix+"Name" parameter nothing
        /// changes; the other fields are copied even when they are absent.
        /// </summary>
        private void UpdateAddress(UserProjectStore book, short type, string prefix)
        {
			if (parameter[prefix + "Name"] == null)
			{
				// There is no address specified
				return;
			}

			UserStoreAddress address = book.Addresses.FirstOrDefault(a => a.type == type);
			if (address == null)
			{
				// The new address joins book.Addresses, so the SubmitChanges in UpdateResponse
				// saves it with the book.
				address = new UserStoreAddress() { type = type };
				book.Addresses.Add(address);
			}

			address.name = parameter[prefix + "Name"];
			address.name2 = parameter[prefix + "Name2"];
			address.street = parameter[prefix + "Street"];
			address.street2 = parameter[prefix + "Street2"];
			address.city = parameter[prefix + "City"];
			address.state = parameter[prefix + "State"];
			address.postal = parameter[prefix + "Postal"];
			address.countryISOCode = parameter[prefix + "Country"];
        }
    }
}
