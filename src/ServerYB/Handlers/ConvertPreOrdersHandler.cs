/*
 * Starts or checks the conversion of a book's pre-orders in one batch. With poll=true the request
 * loads the batch's pre-orders and answers OK once any of them has complete status, or
 * ActionFailed otherwise. Without poll, parsing and conversion run inside a Task started on the
 * pool, so the request can return before the conversion ends, and polling with the same batchID is
 * how the outcome is seen. When ConvertPreOrder leaves the return code at OK, the book's store
 * rows for the given store path move to immediate ordering and the batch row is marked complete in
 * one SubmitChanges.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Dynamic;
using System.Data.Linq;

using VellevanX.Core;
using VellevanX.Core.Objects;
using ServerYB.Model;
using VellevanX.Core.DBContext;

namespace ServerYB.Handlers
{
    public class ConvertPreOrdersHandler : HandlerBase<BookCommon>
    {
        protected override void UpdateResponse(System.Web.HttpContext context)
        {
            // Raises this request's script timeout to 240 seconds.
            System.Web.HttpContext.Current.Server.ScriptTimeout = 240;

            if (parameter["poll"] == "true")
            {
                using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
                {
                    Guid batchID;
                    // A missing or unparsable batchID leaves Guid.Empty, and that value is passed
                    // on as is.
                    Guid.TryParse(parameter["batchID"], out batchID);

                    UserProjectStorePreOrder preOrder = new UserProjectStorePreOrder();

                    var preOrders = preOrder.GetOrdersInBatch(batchID);

                    // A null list and a list with no complete pre-order both count as not
                    // finished.
                    bool batchComplete = preOrders == null ? false : preOrders.FirstOrDefault(p => p.PreOrderStatus == BatchRelease.STATUS_COMPLETE) != null;
                    response.returnCode = batchComplete ? ReturnCodes.OK : ReturnCodes.ActionFailed;
                }
            }
            else
            {
                //Background Task
                Task convertPreOrderBackgroundTask = new Task(() =>
                {
                    // The closure reads parameter and writes response.returnCode, and it may run
                    // after UpdateResponse has returned. A non-numeric bookID makes the task do
                    // nothing.
                    long id = 0;
                    string storePath = parameter["storePath"];
                    if (long.TryParse(parameter["bookID"], out id))
                    {
                        string batchID = parameter["batchID"];

                        // Guid.Parse, Boolean.Parse and double.Parse throw on missing or malformed
                        // values. Such exceptions fault the task and reach the continuation below,
                        // not the caller.
                        Guid storeID = Guid.Parse(parameter["storeID"]);
                        bool sendInvoice = Boolean.Parse(parameter["sendInvoice"]);
                        double totalTax = double.Parse(parameter["totalTax"]);
                        double shipping = double.Parse(parameter["shipping"]);
                        string paymentGateway = parameter["paymentGateway"];
                        string eYearbookRelease = parameter["eYearbookRelease"]; //this parameter indicates if its an eYearbook book pre-order
                        string currencyCode = parameter["currencyCode"];

                        var preOrder = new UserProjectStorePreOrder();
                        var queue = new PreOrderQueueSummary();
                        queue.LoadPreOrderQueueSummary(id, storeID, Guid.Parse(batchID));
                        queue.BatchID = Guid.Parse(batchID);
                        queue.SendInvoiceEmail = sendInvoice;
                        queue.PaymentGateway = paymentGateway;

                        // The return code is passed by ref, so the conversion sets the value that
                        // gates the clean-up below.
                        preOrder.ConvertPreOrder(id, batchID, eYearbookRelease, queue, ref response.returnCode);

                        //Update tables for book clean-up
                        if (response.returnCode == ReturnCodes.OK)
                        {
                            using (VellevanXDataContext db = VellevanXDataContext.GetInstance())
                            {
                                var userProjStore = db.UserProjectStores.Where(p => p.Store.path == storePath && p.projectPK == id);
                                foreach (var perBook in userProjStore)
                                {
                                    // Move the orderType page from PreOrder to Immediate
                                    perBook.orderType = UserProjectStore.ORDER_TYPE_IMMEDIATE;
                                }

                                var batch = db.BatchReleases.SingleOrDefault(x => x.batchID == Guid.Parse(batchID));
                                batch.status = (int)BatchRelease.PreOrderStatus.Complete;

                                // On the first concurrency conflict this throws, and neither the
                                // store rows nor the batch status are saved.
                                db.SubmitChanges(ConflictMode.FailOnFirstConflict);
                            }
                        }
                    }
                });

                convertPreOrderBackgroundTask.Start();
                // The continuation is registered after Start, but it still runs if the task has
                // already faulted, and it logs the task's AggregateException.
                convertPreOrderBackgroundTask.ContinueWith(t => LogException(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
            }
        }


    }
}
