/*
 * Plain data holder for an account's ID, email, name, token and list of stores, with no behavior
 * of its own.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

using VellevanX.Core.DBContext;
using VellevanX.Core.Objects;
using VellevanX.Core.Security;

namespace ServerYB.Model {
    public class Account {
        public string userID { get; set; }
        public string email { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string token { get; set; }
        public List<Store> stores { get; set; }
    }
}
