using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using VellevanX.Core.DBContext;

namespace VellevanX.Core.Objects
{
    public class OrderItem
    {
        public string VellevanSKU { get; set; }
    }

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
        [Column] public int? verisignResultCode { get; set; }
        [Column] public short preOrderStatus { get; set; }
        public int PreOrderStatus { get { return preOrderStatus; } }

        public void GetPreOrder(string orderNumber) { throw new NotImplementedException(); }
        public bool UseTaxService() { throw new NotImplementedException(); }
        public void CancelTax() { throw new NotImplementedException(); }
        public List<UserProjectStorePreOrder> GetOrdersInBatch(Guid batchID) { throw new NotImplementedException(); }
        public void ConvertPreOrder(long projectPK, string batchID, string eYearbookRelease, PreOrderQueueSummary queue, ref ReturnCodes returnCode) { throw new NotImplementedException(); }
    }

    public class VellevanOrder : IVellevanOrder
    {
        public VellevanOrder(string orderNumber) { }
        public VellevanOrder(string orderNumber, string connection) { }
        public void GetOrder(string orderNumber) { throw new NotImplementedException(); }
        public bool UseTaxService() { throw new NotImplementedException(); }
        public void CancelTax() { throw new NotImplementedException(); }
        public List<OrderItem> IOrderItemList { get { throw new NotImplementedException(); } }
        public string PaymentGateway { get { throw new NotImplementedException(); } }
        public bool isYearbookPaymentProcessor { get { throw new NotImplementedException(); } }
    }

    public class PreOrderAdapter : IVellevanOrder
    {
        public PreOrderAdapter(UserProjectStorePreOrder preOrder) { }
        public void GetOrder(string orderNumber) { throw new NotImplementedException(); }
        public List<OrderItem> IOrderItemList { get { throw new NotImplementedException(); } }
        public string PaymentGateway { get { throw new NotImplementedException(); } }
        public bool isYearbookPaymentProcessor { get { throw new NotImplementedException(); } }
    }

    public class PreOrderQueueSummary
    {
        public Guid BatchID { get; set; }
        public bool SendInvoiceEmail { get; set; }
        public string PaymentGateway { get; set; }
        public void LoadPreOrderQueueSummary(long projectPK, Guid storeID, Guid batchID) { throw new NotImplementedException(); }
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
        public List<PendingRefundItem> GetPendingrefunds() { throw new NotImplementedException(); }
        public string GetOrderNumberByRefundPK(int refundPK) { throw new NotImplementedException(); }
    }
}
