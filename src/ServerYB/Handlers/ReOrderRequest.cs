/*
 * Data-only classes describing a reorder request, with auto-properties and no behaviour.
 * ReOrderRequest identifies the project, order number and version, along with the new client and
 * user ids, bulk-shipping flags, and store and batch ids. It also carries replacement name and
 * address fields, a reason code, a comment and a list of ReOrdersItems. Each ReOrdersItems entry
 * describes one order line: its number and line index, recipient address, quantity, product
 * identifiers, SKU and shipping method.
 */
using System;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using VellevanX.Core;
using VellevanX.Core.Helpers;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;

namespace ServerYB.Handlers
{
    public class ReOrderRequest
    {
        public long projectPK { get; set; }

        public bool sendEmail { get; set; }

        public string orderNumber { get; set; }

        public long version { get; set; }

        public string newClientID { get; set; }

        public string newUserID { get; set; }

        public bool isBulkShipping { get; set; }

        public bool isChangingBulkShipping { get; set; }

        public Guid storeID { get; set; }

        public Guid batchID { get; set; }

        // Order Changes
        public string changeFirstName { get; set; }

        public string changeLastName { get; set; }

        public string changeAddress1 { get; set; }

        public string changeAddress2 { get; set; }

        public string changeCity { get; set; }

        public string changeZip { get; set; }

        public string changeCountry { get; set; }

        public string changeState { get; set; }

        public short reason { get; set; }

        public string comment { get; set; }

        public string youSendIt { get; set; }

        public string identityName { get; set; }

        public string baseProjectTitle { get; set; }

        /// <summary>
        /// Not initialised here, so it stays null until a caller or deserializer sets it.
        /// </summary>
        public List<ReOrdersItems> itemsList { get; set;}
    }
    
    /// <summary>
    /// Unlike projectPK on the request, productPK and productStylePK are held as strings.
    /// </summary>
    public class ReOrdersItems
    {
        public string number { get; set; }
        public short line { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string city { get; set; }
        public string zip { get; set; }
        public string country { get; set; }
        public string state { get; set; }
        public short quantity { get; set; }
        public string productPK { get; set; }
        public string productStylePK { get; set; }
        public string vellevanSKU { get; set; }
        public string productDescription { get; set; }
        public string shippingMethod { get; set; }
    }
}
