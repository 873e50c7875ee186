/*
 * Exercises the order handlers for tax cancellation, pre-order batch conversion and refund
 * approval. Every purchase is a row inserted straight into the database. Order and PreOrder create
 * uniquely numbered purchases, Approve files refund rows and submits all their keys in one
 * request, and Status reads back each refund's status and result text for an order. Payment result
 * strings hold a kind prefix, with a transaction id after the colon that the refund messages echo.
 */
using System;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ServerYB.Tests
{
    public class OrderTests
    {
        static string Number(string prefix)
        {
            // The hash cast to uint is below 4294967296, so the modulo leaves it unchanged and D10
            // pads it to ten digits. For example, a hash of -1 gives the prefix plus 4294967295.
            return prefix + ((uint)Guid.NewGuid().GetHashCode() % 10000000000L).ToString("D10");
        }

        static string Order(long book, string gateway, string result, double total = 40, bool idd = false, string taxDocument = null)
        {
            string number = Number("O");
            Host.Sql("INSERT INTO \"Orders\" (\"orderNumber\", \"projectPK\", total, \"paymentGateway\", \"paymentResult\", \"isIDD\", \"taxDocumentCode\") VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                number, book, total, gateway, result, idd, taxDocument);
            Host.Sql("INSERT INTO \"OrderItems\" VALUES (@p0, 1, 'YBHARD', 1, 1, @p1)", number, total);
            return number;
        }

        static string PreOrder(long book, Guid store, Guid batch, string result = "PP:T1", string taxDocument = null)
        {
            string number = Number("P");
            // Every pre-order is priced 45, which the conversion test expects as the total of each
            // order it produces.
            Host.Sql("INSERT INTO \"UserProjectStorePreOrders\" (\"preOrderNumber\", \"storeID\", \"projectPK\", \"batchID\", \"emailAddress\", price, \"paymentResult\", \"taxDocumentCode\") "
                + "VALUES (@p0, @p1, @p2, @p3, 'kim@example.org', 45, @p4, @p5)", number, store, book, batch, result, taxDocument);
            return number;
        }

        static string[] Approve(params (string order, double amount)[] refunds)
        {
            // Each refund row is inserted first to get its key; the keys are then joined with a
            // comma and a space into one query value.
            var pks = refunds.Select(r => Host.Sql("INSERT INTO \"Refunds\" (\"orderNumber\", amount) VALUES (@p0, @p1) RETURNING \"refundPK\"", r.order, r.amount).ToString()).ToList();
            JObject answer = JObject.Parse(Host.Get("ApproveRefundHandler.ashx?refundPKs=" + string.Join(", ", pks)));
            // The message field is itself JSON text holding an array, so it is parsed a second
            // time. Callers index the results in the order their refunds were passed.
            return JArray.Parse((string)answer["message"]).Select(r => (string)r["result"]).ToArray();
        }

        static string Status(string order)
        {
            // Yields e.g. "A Approved: ..." for an accepted refund, or only the status letter when
            // no result text is stored.
            return (string)Host.Sql("SELECT string_agg(status || coalesce(' ' || \"refundResult\", ''), ',') FROM \"Refunds\" WHERE \"orderNumber\" = @p0", order);
        }

        [Fact]
        public void CancelTaxCancelsTheTaxOfAnOrderOrPreOrder()
        {
            long book = Host.Book(Host.Account().id, "Book");
            string order = Order(book, "payflow", "CC:T1", taxDocument: "DOC1");
            string preOrder = PreOrder(book, Guid.NewGuid(), Guid.NewGuid(), taxDocument: "DOC2");

            Assert.Equal(0, (int)JObject.Parse(Host.Get("CancelTaxHandler.ashx?isPreOrder=false&orderNumber=" + order))["returnCode"]);
            Assert.Equal(0, (int)JObject.Parse(Host.Get("CancelTaxHandler.ashx?isPreOrder=true&orderNumber=" + preOrder))["returnCode"]);
            Assert.Equal(true, Host.Sql("SELECT \"taxCancelled\" FROM \"Orders\" WHERE \"orderNumber\" = @p0", order));
            Assert.Equal(true, Host.Sql("SELECT \"taxCancelled\" FROM \"UserProjectStorePreOrders\" WHERE \"preOrderNumber\" = @p0", preOrder));
            // Leaving out isPreOrder is reported in the message.
            Assert.Equal("Parameter isPreOrder was not supplied for canceling tax", (string)JObject.Parse(Host.Get("CancelTaxHandler.ashx?orderNumber=" + order))["message"]);
        }

        [Fact]
        public void ConvertPreOrdersTurnsTheBatchIntoOrdersAndPollSaysWhenDone()
        {
            var (user, token) = Host.Account();
            string path = Host.Unique("st");
            Guid store = Host.Store(user, "Store", path), batch = Guid.NewGuid();
            long book = Host.Book(user, "Book", store);
            string first = PreOrder(book, store, batch), second = PreOrder(book, store, batch);
            Host.Sql("INSERT INTO \"BatchReleases\" VALUES (@p0, @p1, @p2, 0)", batch, book, store);
            Func<int> poll = () => (int)JObject.Parse(Host.Get("ConvertPreOrdersHandler.ashx?poll=true&batchID=" + batch))["returnCode"];

            // Before the conversion runs, polling the batch answers 3.
            Assert.Equal(3, poll());
            Host.Get("ConvertPreOrdersHandler.ashx?sendInvoice=true&totalTax=0&shipping=0&paymentGateway=braintree&eYearbookRelease=false&currencyCode=USD&bookID="
                + book + "&storeID=" + store + "&storePath=" + path + "&batchID=" + batch);
            // Waits up to 50 checks of 100 ms, five seconds in all, for the release status to
            // reach 8 before polling again.
            for (int i = 0; i < 50 && (int)Host.Sql("SELECT status FROM \"BatchReleases\" WHERE \"batchID\" = @p0", batch) != 8; i++)
                Thread.Sleep(100);

            Assert.Equal(0, poll());
            // Each converted order reuses its pre-order's number with the P prefix swapped for O,
            // takes the pre-order price 45 and uses the requested gateway.
            Assert.Equal(2L, Host.Sql("SELECT count(*) FROM \"Orders\" WHERE \"orderNumber\" IN (@p0, @p1) AND total = 45 AND \"paymentGateway\" = 'braintree'", "O" + first.Substring(1), "O" + second.Substring(1)));
            // Conversion also moves the listing from order type 1, set by Host.Book, to 2.
            Assert.Equal((short)2, Host.Sql("SELECT \"orderType\" FROM \"UserProjectStores\" WHERE \"projectPK\" = @p0", book));
        }

        [Fact]
        public void ApproveRefundRefundsThroughTheGatewayAndAcceptsIt()
        {
            string order = Order(Host.Book(Host.Account().id, "Book"), "payflow", "CC:TX1");

            Assert.Equal(new[] { "Refund request for order " + order + " accepted, refund issued successfully." }, Approve((order, 15)));
            // The transaction id from after the colon and the amount formatted to two decimals
            // both appear in the stored result.
            Assert.Equal("A Approved: Verisign payflow refund of TX1 for 15.00", Status(order));
        }

        [Fact]
        public void ApproveRefundSaysTheRefundWasIssuedWhenItsAcceptanceCannotBeSaved()
        {
            string order = Order(Host.Book(Host.Account().id, "Book"), "payflow", "CC:TX7");
            Host.Sql("CREATE OR REPLACE FUNCTION \"RaiseDiskFull\"() RETURNS trigger AS $$ BEGIN RAISE EXCEPTION 'disk full'; END $$ LANGUAGE plpgsql");
            // The trigger fires only on the update that accepts this order's refund, so refunds of
            // other orders are untouched. The expected message says the refund was issued before
            // the save failed.
            Host.Sql("CREATE TRIGGER \"fail" + order + "\" BEFORE UPDATE ON \"Refunds\" FOR EACH ROW WHEN (NEW.status = 'A' AND NEW.\"orderNumber\" = '" + order + "') EXECUTE FUNCTION \"RaiseDiskFull\"()");
            try
            {
                Assert.EndsWith("disk full - The refund for order " + order + " has been issued, but could not be marked as accepted", Approve((order, 15)).Single());
            }
            finally
            {
                // Dropped in finally so the trigger never outlives the test, even when the
                // assertion fails.
                Host.Sql("DROP TRIGGER \"fail" + order + "\" ON \"Refunds\"");
            }
        }

        [Fact]
        public void ApproveRefundFollowsTheOrdersKindAndPaymentResult()
        {
            long book = Host.Book(Host.Account().id, "Book");
            string braintree = Order(book, "braintree", "BT:TX2", 30), paypal = PreOrder(book, Guid.NewGuid(), Guid.NewGuid(), "PP:TX3");
            string idd = Order(book, "payflow", "CC:TX4", idd: true), zero = Order(book, "payflow", "CC:TX5");
            string echeck = Order(book, "eCheck", "EC:6"), bad = Order(book, "payflow", "unknown");

            // The tests index the results in the order given here: results[2] is the IDD order,
            // results[3] the zero refund, results[5] the unknown payment result.
            string[] results = Approve((braintree, 30), (paypal, 45), (idd, 10), (zero, 0), (echeck, 40), (bad, 5));

            // Here the result records a refund of the whole transaction rather than an amount.
            Assert.Equal("A Approved: Braintree (yearbook merchant) refund of TX2 for the whole transaction", Status(braintree));
            Assert.Equal("A Approved: PayPal (yearbook merchant) refund of TX3 for 45.00", Status(paypal));
            Assert.Equal("Order " + idd + " is an IDD order that has not been cancelled. It must be cancelled before a refund can be issued.", results[2]);
            // Refused refunds stay pending as P, while the zero-amount refund is marked accepted.
            Assert.Equal("P", Status(idd));
            Assert.StartsWith("Refund request for order " + zero + " is for $0.00", results[3]);
            Assert.Equal("A", Status(zero));
            // The eCheck refund queues exactly one mail with the cancellation subject.
            Assert.Equal(1L, Host.Sql("SELECT count(*) FROM \"UserEmails\" WHERE \"toAddresses\" = 'finance@127.0.0.1' AND subject = @p0", "eCheck Order " + echeck + " canceled"));
            Assert.Equal("Bad payment response message from original order. - No refund has been issued for " + bad, results[5]);
            Assert.Equal("P", Status(bad));
            // Approving the already accepted zero refund again is refused because it is no longer
            // pending.
            Assert.Equal(new[] { "Unable to approve " + zero + " because is not in pending status" },
                JArray.Parse((string)JObject.Parse(Host.Get("ApproveRefundHandler.ashx?refundPKs=" + Host.Sql("SELECT \"refundPK\" FROM \"Refunds\" WHERE \"orderNumber\" = @p0", zero)))["message"]).Select(r => (string)r["result"]));
        }
    }
}
