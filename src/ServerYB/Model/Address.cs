/*
 * Plain data holder for a postal address. The type field tells which role it plays, and
 * BookManagement fills it as Shipping or Payment from flat row fields.
 */
using VellevanX.Core.DBContext;
using System.Linq.Expressions;

namespace ServerYB.Model {
    public class Address {
        public AddressType type { get; set; }
        public string name { get; set; }
        public string name2 { get; set; }
        public string street { get; set; }
        public string street2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postal { get; set; }
        public string country { get; set; }
    }
}
