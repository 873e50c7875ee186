/*
 * Turns ManageBookDetail rows into BookManagement objects that carry order counts, profit per
 * cover style, addresses and adviser details. The query overload maps every row by project key.
 * When it is given an empty cache key, it also fills that key from the first row.
 */
using System.Collections.Generic;
using System.Linq;
using VellevanX.Core.DBContext;
using System.Linq.Expressions;

namespace ServerYB.Model {
    public class BookManagement {
        public OrderHistory orders { get; set; }
        public OrderHistory preOrders { get; set; }
        public Address paymentAddress { get; set; }
        public Address shipAddress { get; set; }
        public Styles<float> profit { get; set; }
        public bool canBulkShip { get; set; }
        public string AdviserFullName { get; set; }
        public string AdviserEmail { get; set; }
        public bool userHasAnyStore { get; set; }

        public static Dictionary<long, BookManagement> Parse(IQueryable<ManageBookDetail> query, CacheKey key = null, bool userHasAnyStore = false) {
            var result = new Dictionary<long, BookManagement>();
            BookManagement m = null;
            // Only an empty key is filled, and only once. A key that already carries AsOf and an
            // ID is left alone, and a null key turns this off.
            bool cache = key != null && key.IsEmpty;
            foreach (var r in query) {
                m = Parse(r);
                // The parameter overrides the hasAnyStore value that the row overload just set.
                m.userHasAnyStore = userHasAnyStore;
                // Dictionary.Add throws if two rows share a projectPK.
                result.Add(r.projectPK, m);
                if (cache) {
                    key.From(r);
                    cache = false;
                }
            }
            return result;
        }
        public static BookManagement Parse(ManageBookDetail m) {
            // Nullable row values default to false or 0, so a row with no hard-cover profit yields
            // profit.hardCover of 0.
            var result = new BookManagement {
                canBulkShip = m.enableBulkShipping ?? false,
                profit = new Styles<float> {
                    hardCover = m.hardProfit ?? 0,
                    softCover = m.softProfit ?? 0,
                    eBook = m.eBookProfit ?? 0
                }
            };

            result.AdviserFullName = m.AdviserFullName;
            result.AdviserEmail = m.AdviserEmail;
            result.userHasAnyStore = m.hasAnyStore;

            // An address is built only when its name field is non-empty. Otherwise shipAddress
            // stays null, even if the street fields are set.
            if (!string.IsNullOrEmpty(m.bulkName)) {
                result.shipAddress = new Address {
                    type = AddressType.Shipping,
                    name = m.bulkName,
                    name2 = m.bulkName2,
                    street = m.bulkStreet,
                    street2 = m.bulkStreet2,
                    city = m.bulkCity,
                    state = m.bulkState,
                    postal = m.bulkPostal,
                    country = m.bulkCountry
                };
            }
            if (!string.IsNullOrEmpty(m.revenueName)) {
                result.paymentAddress = new Address {
                    type = AddressType.Payment,
                    name = m.revenueName,
                    name2 = m.revenueName2,
                    street = m.revenueStreet,
                    street2 = m.revenueStreet2,
                    city = m.revenueCity,
                    state = m.revenueState,
                    postal = m.revenuePostal,
                    country = m.revenueCountry
                };
            }
            result.orders = new OrderHistory {
                hardCover = m.orderCountHard,
                softCover = m.orderCountSoft,
                eBook = m.orderCountEbook
            };
            // Pre-orders also carry distinctCount, which the orders history does not set.
            result.preOrders = new OrderHistory {
                hardCover = m.preOrderCountHard,
                softCover = m.preOrderCountSoft,
                eBook = m.preOrderCountEbook,
                distinctCount = m.preOrderCountDistinct
            };
            return result;
        }
    }
}
