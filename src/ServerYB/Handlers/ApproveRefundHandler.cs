/*
 * Approves pending refunds given as a comma-separated list of refund keys, sending each one to the
 * payment partner that matches its stored payment result and then recording the outcome.
 * UpdateResponse loads the pending refunds once. For each key it checks the IDD cancellation rule
 * with isIDDNotCanceled, loads the order as a pre-order or a regular order, and then emails
 * finance or calls Verisign, BrainTree or PayPal. SetRefundStatus marks the row 'A' on success, or
 * back to 'P' when a failure happens before money is sent. Each key's message is collected, and
 * the list is serialized to JSON as the response message.
 */
using Newtonsoft.Json;
using VellevanX.Core;
using VellevanX.Core.Helpers;
using VellevanX.Core.Objects;
using VellevanX.Core.Utility;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;

namespace ServerYB.Handlers
{
    public class ApproveRefundHandler : HandlerBase<Model.BookCommon>, IHttpHandler
    {
        /// <summary>
        /// Matches a P or p followed by exactly ten digits, with optional whitespace around it. For
        /// example, " P0123456789 " matches and "P123" does not. Matching numbers are loaded as
        /// pre-orders.
        /// </summary>
        public static string PreOrderNumberValidator = @"^[\s]*[Pp][\d]{10}[\s]*$";
        protected override void UpdateResponse(HttpContext context)
        {
            // Starts as the validation failure code and becomes Success only after the whole list
            // has been processed. An empty list or an exception outside the per-key loop keeps
            // this code.
            ReturnCodes retCode = ReturnCodes.Properties_do_not_match_their_domain_validation;
            string message = string.Empty;
            try
            {
                // Keys arrive as one string such as "12,15,,20".
                string refundPKList = parameter["refundPKs"].Trim();
                if (!string.IsNullOrEmpty(refundPKList))
                {
                    // Split keeps empty and whitespace-only entries; the loop skips them without
                    // adding a result.
                    List<string> refundPKs = refundPKList.Split(',').ToList();
                    PendingRefunds pendingRefunds = new PendingRefunds();
                    // Pending refunds are read once for the whole batch. Keys that are not in this
                    // list are reported as not pending.
                    List<PendingRefundItem> items = pendingRefunds.GetPendingrefunds();
                    Regex ccPattern = new Regex(GetPaymentBridge.CCIdRegex);
                    Regex ppPattern = new Regex(GetPaymentBridge.PPIdRegex);
                    Regex btPattern = new Regex(GetPaymentBridge.BTIdRegex);
                    List<Dictionary<string, object>> results = new List<Dictionary<string, object>>();
                    // Each key has its own try block, so one failure does not stop the rest. Every
                    // non-blank key adds exactly one entry to results.
                    foreach (string refund in refundPKs)
                    {
                        string result = "";
                        if (string.IsNullOrEmpty(refund.Trim()))
                            continue;
                        string orderNumber = string.Empty;
                        int refundPK = 0;
                        // refundResult holds the partner's response text and is saved with the
                        // status, including on the 'P' rollback.
                        string id, refundResult = "";
                        // Records that money has been sent; the catch uses it to decide whether to
                        // reset the row to pending.
                        bool refundIssued = false;
                        try
                        {
                            // Compares as strings after trimming, so " 15" matches refundPK 15 but
                            // "015" does not.
                            var item = items.Where(x => x.refundPK.ToString() == refund.Trim()).FirstOrDefault();
                            if (item != null)
                            {
                                orderNumber = item.orderNumber;
                                refundPK = item.refundPK;

                                // An IDD order that is not cancelled is only reported; its refund
                                // status is not changed.
                                if (isIDDNotCanceled(orderNumber))
                                    result = $"Order {orderNumber} is an IDD order that has not been cancelled. It must be cancelled before a refund can be issued.";
                                else
                                {
                                    // Zero or negative amounts skip the payment partner but still
                                    // fall through to be marked accepted, with an empty
                                    // refundResult.
                                    if (item.amount <= 0)
                                    {
                                        result = $"Refund request for order {orderNumber} is for $0.00; marking as Accepted, but not submitting transaction to payment partner.";
                                    }
                                    else
                                    {
                                        VellevanX.Core.Objects.IVellevanOrder order = null;
                                        // Pre-order numbers are wrapped in PreOrderAdapter so the
                                        // code below works only through IVellevanOrder.
                                        if (System.Text.RegularExpressions.Regex.IsMatch(orderNumber, PreOrderNumberValidator))
                                        {
                                            VellevanX.Core.Objects.UserProjectStorePreOrder preOrder = new VellevanX.Core.Objects.UserProjectStorePreOrder();
                                            preOrder.GetPreOrder(orderNumber);
                                            order = new VellevanX.Core.Objects.PreOrderAdapter(preOrder);
                                            order.GetOrder(orderNumber);
                                        }
                                        else
                                        {
                                            VellevanX.Core.Objects.VellevanOrder regOrder = new VellevanX.Core.Objects.VellevanOrder(null, null);
                                            regOrder.GetOrder(orderNumber);
                                            order = regOrder;
                                        }

                                        var useYearbookMerchantId = VellevanX.Core.Helpers.SKUUtil.IsYearbook(order.IOrderItemList[0].VellevanSKU);

                                        // eCheck payments are not refunded electronically. Finance
                                        // is emailed to refund by hand, and the item still counts
                                        // as issued and is marked accepted.
                                        if (item.paymentGateway == ECheckPaymentProviderFactory.Current.PaymentGateway)
                                        {
                                            var emailService = new EmailService();
                                            emailService.SendEmail(new SendEmailRequest()
                                            {
                                                FromAddress = VellevanX.Core.Utility.Pilot.Access["supportEmail"],
                                                HtmlBody = false,
                                                HtmlBodyText = $"eCheck Order {orderNumber} canceled from CSI and refund has been approved. The transaction needs to be manually refunded.",
                                                Subject = $"eCheck Order {orderNumber} canceled",
                                                ToAddresses = VellevanX.Core.Utility.Pilot.Access["financeEmail"],
                                                SendAt = DateTime.UtcNow
                                            });
                                        }
                                        else if (ccPattern.IsMatch(item.paymentResult))
                                        {
                                            // Group 1 of the matched pattern is used as the
                                            // transaction id passed to the bridge.
                                            id = ccPattern.Match(item.paymentResult).Groups[1].Value;
                                            VellevanX.Core.Utility.VerisignBridge verisign = new VellevanX.Core.Utility.VerisignBridge(order.PaymentGateway);

                                            // Success is judged only by ResponseMessage starting
                                            // with "Approved:". Any other text throws, so the
                                            // catch resets the row to pending.
                                            verisign.MakeOneTimeRefund(id, 30, item.amount);
                                            refundResult = verisign.ResponseMessage;
                                            if (!refundResult.StartsWith("Approved:"))
                                            {
                                                throw new Exception("Verisign refund failed. Transaction result:\n" + refundResult);
                                            }
                                        }
                                        else if (btPattern.IsMatch(item.paymentResult))
                                        {
                                            id = btPattern.Match(item.paymentResult).Groups[1].Value;
                                            VellevanX.Core.Utility.BrainTreeBridge brainTree = new VellevanX.Core.Utility.BrainTreeBridge(isAssociationOrder: order.isYearbookPaymentProcessor);
                                            // When the requested amount is within 0.1 of the order
                                            // total, 0.0 is passed instead of the amount. For
                                            // example, 49.95 against a total of 50.00 sends 0.0,
                                            // while 25.00 against 50.00 sends 25.00.
                                            if (!brainTree.SubmitRefund(id, ref refundResult, Math.Abs(item.amount - item.orderTotal) < 0.1 ? 0.0 : item.amount))
                                            {
                                                throw new Exception("BrainTree refund failed. Transaction result:\n" + refundResult);
                                            }
                                        }
                                        else if (ppPattern.IsMatch(item.paymentResult))
                                        {
                                            id = ppPattern.Match(item.paymentResult).Groups[1].Value;
                                            VellevanX.Core.Utility.PayPalBridge paypal = new VellevanX.Core.Utility.PayPalBridge(isAssociationOrder: order.isYearbookPaymentProcessor);
                                            // Unlike the BrainTree call, the PayPal refund also
                                            // receives the order number. A false return throws
                                            // with the partner's text.
                                            if (!paypal.SubmitRefund(id, orderNumber, ref refundResult, item.amount))
                                            {
                                                throw new Exception("PayPal refund failed. Transaction result:\n" + refundResult);
                                            }
                                        }
                                        else
                                        {
                                            // A payment result that matches none of the three
                                            // patterns issues nothing and throws, which resets the
                                            // row to pending.
                                            throw new Exception("Bad payment response message from original order.");
                                        }
                                        // Set only after the partner step succeeds, so any failure
                                        // after this point is reported as issued but not marked
                                        // accepted.
                                        refundIssued = true;
                                    }
                                    // Marks the refund accepted for both zero-amount and issued
                                    // refunds, and stores the partner text when there is some.
                                    SetRefundStatus(refundPK, 'A', refundResult);
                                    // Keeps the zero-amount message instead of replacing it with
                                    // the success text.
                                    if (string.IsNullOrEmpty(result))
                                        result = $"Refund request for order {orderNumber} accepted, refund issued successfully.";
                                }
                            }
                            else
                            {
                                int pk;
                                // For keys not found in the pending list, looks up the order
                                // number so the message can name it. Non-numeric keys are echoed
                                // as given.
                                if (int.TryParse(refund, out pk))
                                    orderNumber = pendingRefunds.GetOrderNumberByRefundPK(pk);
                                result = $"Unable to approve {(!string.IsNullOrEmpty(orderNumber) ? orderNumber : refund)} because is not in pending status";
                            }
                        }
                        catch (Exception ex)
                        {
                            // Resets to 'P' only when a pending item was found and no money was
                            // sent. refundPK stays 0 for keys that were not found.
                            if (refundPK > 0 && !refundIssued)
                                SetRefundStatus(refundPK, 'P', refundResult);
                            // The message says whether money moved. For example, a failure in
                            // SetRefundStatus after a successful PayPal call yields "... has been
                            // issued, but could not be marked as accepted".
                            result = refundIssued ? $"{ex.Message} - The refund for order {orderNumber} has been issued, but could not be marked as accepted"
                                : $"{ex.Message} - No refund has been issued for {(!string.IsNullOrEmpty(orderNumber) ? orderNumber : refund)}";
                        }
                        results.Add(new Dictionary<string, object>()
                        {
                            {"pk",refund},
                            {"result",result}
                        });
                    }

                    // Success means the list was processed; failures for individual keys appear
                    // only in their own result entries.
                    retCode = ReturnCodes.Success;
                    message = JsonConvert.SerializeObject(results);
                }
                else
                    message = "Refunds pk was not supplied for refunding";
            }
            catch (Exception ex)
            {
                // Failures outside the per-key loop, such as loading the pending list, end here
                // and keep the validation failure code.
                message = "Error Refunding: " + ex.Message;
            }

            response.returnCode = retCode;
            response.message = message;
        }

        /// <summary>
        /// Returns true as soon as any row from the IDD lookup has a status other than cancel. No
        /// rows, or all rows cancelled, gives false.
        /// </summary>
        private bool isIDDNotCanceled(string orderNumber)
        {
            List<SqlParameter> parms = new List<SqlParameter>();
            parms.Add(new SqlParameter("@orderNumber", orderNumber));

            DBHelper dbhelper = new DBHelper("default", "default");
            using (IDataReader reader = dbhelper.GetQueryReader("VellevanX.AcctMgmt_GetIDDOrderForCancel", parms))
            {
                while (reader.Read())
                {
                    // The unboxing cast requires the column to hold a short; any other type
                    // throws.
                    short status = (short)reader["orderStatus"];
                    if (status != (short)Model.OrderStatus.cancel)
                        return true;
                }
                reader.Close();
            }
            return false;
        }

        private bool SetRefundStatus(int refundPK, char status, string refundResult = "")
        {
            DBHelper dbHelper = new DBHelper("default", "default");
            List<SqlParameter> args = new List<SqlParameter>();
            args.Add(new SqlParameter("@refundPK", refundPK));
            args.Add(new SqlParameter("@status", status));
            if (!string.IsNullOrEmpty(refundResult))
            {
                args.Add(new SqlParameter("@refundResult", refundResult));
            }

            return dbHelper.GetQueryRowCount("CSI_SetRefundStatus", args) > 0;
        }
    }
}
