/*
 * Payment and service helpers. The refund bridges pass a gateway name to PaymentGateway.Refund,
 * and the association flag chooses between the regular and yearbook merchant names for Braintree
 * and PayPal. EmailService queues a UserEmail row instead of sending directly. DBHelper turns a
 * list of SqlParameter into a PostgreSQL function call with named arguments over a connection from
 * VellevanXDataContext. The reader's connection closes when the reader is disposed, and the
 * row-count call disposes its connection itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using Gateways;
using Npgsql;
using VellevanX.Core.DBContext;

namespace VellevanX.Core.Utility
{
    /// <summary>How an order's payment result names its gateway and transaction.</summary>
    public static class GetPaymentBridge
    {
        /// <summary>
        /// Each pattern is anchored at the start and captures everything after its prefix up to the
        /// first whitespace: "BT:abc123 x" gives group 1 = "abc123".
        /// </summary>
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
        private readonly string _paymentGateway;
        public string ResponseMessage { get; private set; }

        public VerisignBridge(string paymentGateway)
        {
            _paymentGateway = paymentGateway;
        }

        public void MakeOneTimeRefund(string transactionID, int reason, double amount)
        {
            string answer;
            // The gateway name is "Verisign " followed by the name given to the constructor;
            // callers read the gateway's answer from ResponseMessage.
            PaymentGateway.Refund("Verisign " + _paymentGateway, transactionID, amount, out answer);
            ResponseMessage = answer;
        }
    }

    public class BrainTreeBridge
    {
        private readonly bool _isAssociationOrder;

        public BrainTreeBridge(bool isAssociationOrder = false)
        {
            _isAssociationOrder = isAssociationOrder;
        }

        /// <summary>Refunds amount of the transaction, or all of it for 0.</summary>
        public bool SubmitRefund(string transactionID, ref string result, double amount)
        {
            // The flag chooses which merchant name PaymentGateway.Refund receives; result is
            // replaced by the gateway's answer.
            return PaymentGateway.Refund(_isAssociationOrder ? "Braintree (yearbook merchant)" : "Braintree", transactionID, amount, out result);
        }
    }

    public class PayPalBridge
    {
        private readonly bool _isAssociationOrder;

        public PayPalBridge(bool isAssociationOrder = false)
        {
            _isAssociationOrder = isAssociationOrder;
        }

        public bool SubmitRefund(string transactionID, string orderNumber, ref string result, double amount)
        {
            // Picks the merchant name the same way as BrainTreeBridge.
            return PaymentGateway.Refund(_isAssociationOrder ? "PayPal (yearbook merchant)" : "PayPal", transactionID, amount, out result);
        }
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

    /// <summary>Sends e-mail by queueing it in the database like every other e-mail.</summary>
    public class EmailService
    {
        public void SendEmail(SendEmailRequest request)
        {
            // Stored with emailType "Service" and a local-time creation stamp; an unset SendAt is
            // DateTime.MinValue.
            new UserEmail
            {
                fromAddress = request.FromAddress,
                toAddresses = request.ToAddresses,
                subject = request.Subject,
                bodyText = request.HtmlBodyText,
                htmlBody = request.HtmlBody,
                sendAt = request.SendAt,
                emailType = "Service",
                creationTimestamp = DateTime.Now
            }.QueueEmail();
        }
    }

    /// <summary>Runs the database's procedures (PostgreSQL functions), passing each SqlParameter by its name.</summary>
    public class DBHelper
    {
        public DBHelper(string server, string database)
        {
        }

        private static NpgsqlCommand Command(string sql, string procedure, List<SqlParameter> parameters)
        {
            // The connection always comes from VellevanXDataContext and is opened here; each
            // caller below decides when it closes.
            NpgsqlConnection conn = VellevanXDataContext.GetInstance().Open();
            string name = string.Join(".", procedure.Split('.').Select(part => "\"" + part + "\""));
            var cmd = new NpgsqlCommand(string.Format(sql, name, string.Join(", ", parameters.Select(p => "\"" + p.ParameterName.TrimStart('@') + "\" => @" + p.ParameterName.TrimStart('@')))), conn);
            foreach (SqlParameter p in parameters)
                cmd.Parameters.AddWithValue(p.ParameterName.TrimStart('@'), p.Value is char ? p.Value.ToString() : p.Value);
            return cmd;
        }

        public DbDataReader GetQueryReader(string procedure, List<SqlParameter> parameters)
        {
            // CloseConnection ties the connection to the reader, so the caller must dispose the
            // reader to release it.
            return Command("SELECT * FROM {0}({1})", procedure, parameters).ExecuteReader(CommandBehavior.CloseConnection);
        }

        public int GetQueryRowCount(string procedure, List<SqlParameter> parameters)
        {
            // Disposing cmd.Connection closes the connection once the scalar is read;
            // Convert.ToInt32 turns a bigint 5 into 5 and throws OverflowException beyond int
            // range.
            using (NpgsqlCommand cmd = Command("SELECT {0}({1})", procedure, parameters))
            using (cmd.Connection)
                return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }
}
