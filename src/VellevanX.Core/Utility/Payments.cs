using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;

namespace VellevanX.Core.Utility
{
    public static class GetPaymentBridge
    {
        public static string CCIdRegex = @"^CC:(\S+)";
        public static string BTIdRegex = @"^BT:(\S+)";
        public static string PPIdRegex = @"^PP:(\S+)";
    }

    public class ECheckPaymentProviderFactory
    {
        public static ECheckPaymentProviderFactory Current = new ECheckPaymentProviderFactory();
        public string PaymentGateway { get { return "eCheck"; } }
    }

    public class VerisignBridge
    {
        public string ResponseMessage { get; private set; }
        public VerisignBridge(string paymentGateway) { }
        public void MakeOneTimeRefund(string transactionID, int reason, double amount) { throw new NotImplementedException(); }
    }

    public class BrainTreeBridge
    {
        public BrainTreeBridge(bool isAssociationOrder = false) { }
        public bool SubmitRefund(string transactionID, ref string result, double amount) { throw new NotImplementedException(); }
    }

    public class PayPalBridge
    {
        public PayPalBridge(bool isAssociationOrder = false) { }
        public bool SubmitRefund(string transactionID, string orderNumber, ref string result, double amount) { throw new NotImplementedException(); }
    }

    public class SendEmailRequest
    {
        public string FromAddress { get; set; }
        public string ToAddresses { get; set; }
        public string Subject { get; set; }
        public bool HtmlBody { get; set; }
        public string HtmlBodyText { get; set; }
        public DateTime SendAt { get; set; }
    }

    public class EmailService
    {
        public void SendEmail(SendEmailRequest request) { throw new NotImplementedException(); }
    }

    public class DBHelper
    {
        public DBHelper(string server, string database) { }
        public DbDataReader GetQueryReader(string procedure, List<SqlParameter> parameters) { throw new NotImplementedException(); }
        public int GetQueryRowCount(string procedure, List<SqlParameter> parameters) { throw new NotImplementedException(); }
    }

}
