/*
 * Models orders in two tables behind one interface: rows of Orders with their item lines, and
 * store pre-orders of one SKU each, the latter shown as an order through PreOrderAdapter. Tax
 * cancellation is shared by both kinds: OrderTax asks the tax service first and only then flags
 * the row, and each class then sets its own flag. PreOrderQueueSummary counts the pending
 * pre-orders of a release batch; ConvertPreOrder uses that count to decide whether to call the
 * database function that turns them into orders. PendingRefunds lists refunds with status P,
 * taking the amounts and gateway from whichever table holds the refunded number.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Reflection;
using Gateways;
using VellevanX.Core.DBContext;

namespace VellevanX.Core.Objects
{
    public class OrderItem
    {
        public string VellevanSKU { get; set; }
        public int quantity { get; set; }
        public float price { get; set; }
    }

    /// <summary>
    /// Shared by both order kinds so the service call and the row update always happen in the same
    /// order.
    /// </summary>
    internal static class OrderTax
    {
        /// <summary>Cancels the tax document with the tax service and records that on the row of table whose keyColumn is key.</summary>
        internal static void Cancel(string taxDocumentCode, string table, string keyColumn, string key)
        {
            // The exception is thrown before the update, so a refused cancellation leaves
            // taxCancelled false in the database.
            if (!TaxService.CancelTax(taxDocumentCode))
                throw new ApplicationException("The tax service did not cancel " + taxDocumentCode);
            // Table and key column are put into the SQL in quotes, while the key value is sent as
            // a parameter.
            VellevanXDataContext.GetInstance().Scalar("UPDATE \"" + table + "\" SET \"taxCancelled\" = true WHERE \"" + keyColumn + "\" = @p0", key);
        }
    }

    /// <summary>
    /// GetOrder fills the object, so the other members are meant to be read after it.
    /// </summary>
    public interface IVellevanOrder
    {
        void GetOrder(string orderNumber);
        List<OrderItem> IOrderItemList { get; }
        string PaymentGateway { get; }
        bool isYearbookPaymentProcessor { get; }
    }

    [Table(Name = "UserProjectStorePreOrders")]
    public class UserProjectStorePreOrder : Entity
    {
        [Column(IsPrimaryKey = true)] public string preOrderNumber { get; set; }
        [Column] public Guid storeID { get; set; }
        [Column] public long projectPK { get; set; }
        [Column] public Guid? batchID { get; set; }
        [Column] public string vellevanSKU { get; set; }
        [Column] public int quantity { get; set; }
        [Column] public float price { get; set; }
        [Column] public int? verisignResultCode { get; set; }
        [Column] public short preOrderStatus { get; set; }
        [Column] public string paymentGateway { get; set; }
        [Column] public bool yearbookPaymentProcessor { get; set; }
        [Column] public string taxDocumentCode { get; set; }
        [Column] public bool taxCancelled { get; set; }
        /// <summary>
        /// Read-only int view of the stored short status.
        /// </summary>
        public int PreOrderStatus { get { return preOrderStatus; } }

        /// <summary>Loads the pre-order of that number into this object.</summary>
        public void GetPreOrder(string orderNumber)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                // The number is trimmed and upper-cased before matching, so " p1 " finds the row
                // stored as "P1".
                UserProjectStorePreOrder row = db.UserProjectStorePreOrders.FirstOrDefault(p => p.preOrderNumber == orderNumber.Trim().ToUpper());
                if (row == null)
                    throw new ApplicationException("Pre-order " + orderNumber + " could not be found");
                // Every property marked Column is copied from the fetched row onto this object;
                // PreOrderStatus has no attribute but reads the copied field.
                foreach (PropertyInfo p in typeof(UserProjectStorePreOrder).GetProperties().Where(p => p.GetCustomAttribute<ColumnAttribute>() != null))
                    p.SetValue(this, p.GetValue(row));
            }
        }

        public bool UseTaxService()
        {
            // The tax service is used only when a document code exists and it has not been
            // cancelled yet.
            return !string.IsNullOrEmpty(taxDocumentCode) && !taxCancelled;
        }

        public void CancelTax()
        {
            OrderTax.Cancel(taxDocumentCode, "UserProjectStorePreOrders", "preOrderNumber", preOrderNumber);
            // The in-memory flag is set only after OrderTax.Cancel returns, matching the database
            // row.
            taxCancelled = true;
        }

        /// <summary>
        /// Uses none of this object's fields, so it can be called on any instance.
        /// </summary>
        public List<UserProjectStorePreOrder> GetOrdersInBatch(Guid batchID)
        {
            using (var db = VellevanXDataContext.GetInstance())
                return db.UserProjectStorePreOrders.Where(p => p.batchID == batchID).ToList();
        }

        /// <summary>Turns the pre-orders in the queue into orders; OK when there were any, ActionFailed otherwise.</summary>
        public void ConvertPreOrder(long projectPK, string batchID, string eYearbookRelease, PreOrderQueueSummary queue, ref ReturnCodes returnCode)
        {
            // With no pending pre-orders the database function is not called at all; otherwise
            // batchID must parse as a Guid, and only the exact string "true" counts as an
            // e-yearbook release.
            int converted = queue.PreOrderCount == 0 ? 0 : (int)VellevanXDataContext.GetInstance().Scalar("SELECT \"ConvertPreOrders\"(@p0, @p1, @p2, @p3, @p4)",
                projectPK, Guid.Parse(batchID), eYearbookRelease == "true", queue.PaymentGateway, queue.SendInvoiceEmail);
            // The result depends only on the number of pre-orders the function reports converting:
            // one or more gives OK, zero gives ActionFailed.
            returnCode = converted > 0 ? ReturnCodes.OK : ReturnCodes.ActionFailed;
        }
    }

    public class VellevanOrder : IVellevanOrder
    {
        public string orderNumber { get; set; }
        public string PaymentGateway { get; set; }
        public bool isYearbookPaymentProcessor { get; set; }
        public string taxDocumentCode { get; set; }
        public bool taxCancelled { get; set; }
        public List<OrderItem> IOrderItemList { get; private set; }

        public VellevanOrder()
        {
        }

        public VellevanOrder(string orderNumber)
        {
            this.orderNumber = orderNumber;
        }

        public VellevanOrder(string orderNumber, string connection) : this(orderNumber)
        {
        }

        public void GetOrder(string orderNumber)
        {
            var db = VellevanXDataContext.GetInstance();
            // Columns are aliased to the property names so the query result fills a VellevanOrder
            // directly.
            VellevanOrder row = db.Query<VellevanOrder>("SELECT \"orderNumber\", \"paymentGateway\" AS \"PaymentGateway\", \"yearbookPaymentProcessor\" AS \"isYearbookPaymentProcessor\", "
                + "\"taxDocumentCode\", \"taxCancelled\" FROM \"Orders\" WHERE \"orderNumber\" = @p0", orderNumber.Trim()).FirstOrDefault();
            // An unknown number throws, so a loaded order always has a number, gateway fields and
            // item list.
            if (row == null)
                throw new ApplicationException("Order " + orderNumber + " could not be found");
            this.orderNumber = row.orderNumber;
            PaymentGateway = row.PaymentGateway;
            isYearbookPaymentProcessor = row.isYearbookPaymentProcessor;
            taxDocumentCode = row.taxDocumentCode;
            taxCancelled = row.taxCancelled;
            // Items come back in line order, using the number as stored, not as passed in.
            IOrderItemList = db.Query<OrderItem>("SELECT \"vellevanSKU\" AS \"VellevanSKU\", quantity, price FROM \"OrderItems\" WHERE \"orderNumber\" = @p0 ORDER BY line", row.orderNumber);
        }

        public bool UseTaxService()
        {
            return !string.IsNullOrEmpty(taxDocumentCode) && !taxCancelled;
        }

        public void CancelTax()
        {
            OrderTax.Cancel(taxDocumentCode, "Orders", "orderNumber", orderNumber);
            taxCancelled = true;
        }
    }

    /// <summary>A pre-order seen as an order.</summary>
    public class PreOrderAdapter : IVellevanOrder
    {
        private readonly UserProjectStorePreOrder _preOrder;

        public PreOrderAdapter(UserProjectStorePreOrder preOrder)
        {
            _preOrder = preOrder;
        }

        /// <summary>
        /// Loads only when the wrapped pre-order has no number yet, so an adapter made from an
        /// already loaded pre-order ignores the argument and does not query again.
        /// </summary>
        public void GetOrder(string orderNumber)
        {
            if (_preOrder.preOrderNumber == null)
                _preOrder.GetPreOrder(orderNumber);
        }

        public List<OrderItem> IOrderItemList
        {
            // Builds a new one-item list on each read, so changes made to it are not kept.
            get { return new List<OrderItem> { new OrderItem { VellevanSKU = _preOrder.vellevanSKU, quantity = _preOrder.quantity, price = _preOrder.price } }; }
        }

        public string PaymentGateway { get { return _preOrder.paymentGateway; } }
        public bool isYearbookPaymentProcessor { get { return _preOrder.yearbookPaymentProcessor; } }
    }

    /// <summary>The pending pre-orders of a book in a store's release batch.</summary>
    public class PreOrderQueueSummary
    {
        public Guid BatchID { get; set; }
        public bool SendInvoiceEmail { get; set; }
        public string PaymentGateway { get; set; }
        public int PreOrderCount { get; private set; }

        public void LoadPreOrderQueueSummary(long projectPK, Guid storeID, Guid batchID)
        {
            using (var db = VellevanXDataContext.GetInstance())
            {
                BatchID = batchID;
                // Counts the batch's pre-orders for that book and store whose status is neither
                // Complete nor Cancelled.
                PreOrderCount = db.UserProjectStorePreOrders.Count(p => p.projectPK == projectPK && p.storeID == storeID && p.batchID == batchID
                    && p.preOrderStatus != (int)BatchRelease.PreOrderStatus.Complete && p.preOrderStatus != (int)BatchRelease.PreOrderStatus.Cancelled);
            }
        }
    }

    public class PendingRefundItem
    {
        public int refundPK { get; set; }
        public string orderNumber { get; set; }
        public double amount { get; set; }
        public double orderTotal { get; set; }
        public string paymentGateway { get; set; }
        public string paymentResult { get; set; }
    }

    public class PendingRefunds
    {
        public List<PendingRefundItem> GetPendingrefunds()
        {
            // The refund number may belong to an order or to a pre-order; coalesce prefers the
            // order, and for a pre-order the total is price times quantity, e.g. 12.5 × 4 gives
            // 50.
            return VellevanXDataContext.GetInstance().Query<PendingRefundItem>("SELECT r.\"refundPK\", r.\"orderNumber\", r.amount, "
                + "coalesce(o.total, p.price * p.quantity)::double precision AS \"orderTotal\", coalesce(o.\"paymentGateway\", p.\"paymentGateway\") AS \"paymentGateway\", "
                + "coalesce(o.\"paymentResult\", p.\"paymentResult\") AS \"paymentResult\" FROM \"Refunds\" r "
                + "LEFT JOIN \"Orders\" o ON o.\"orderNumber\" = r.\"orderNumber\" LEFT JOIN \"UserProjectStorePreOrders\" p ON p.\"preOrderNumber\" = r.\"orderNumber\" "
                + "WHERE r.status = 'P' ORDER BY r.\"refundPK\"");
        }

        public string GetOrderNumberByRefundPK(int refundPK)
        {
            return (string)VellevanXDataContext.GetInstance().Scalar("SELECT \"orderNumber\" FROM \"Refunds\" WHERE \"refundPK\" = @p0", refundPK);
        }
    }
}
