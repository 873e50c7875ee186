// Stand-ins for the payment gateways (Verisign/PayPal Payflow, Braintree, PayPal) and the sales-tax service, which
// can't be had here. No money moves and no tax is filed: a refund is answered from the request alone, approved for a
// non-empty transaction id and an amount that is not negative, refused otherwise, the answer saying which; a tax
// document is cancelled when it has a code.
using System;

namespace Gateways
{
    public static class PaymentGateway
    {
        public static bool Refund(string gateway, string transactionID, double amount, out string answer)
        {
            if (string.IsNullOrEmpty(transactionID))
                answer = "Refused: " + gateway + " refund has no transaction id";
            else if (amount < 0)
                answer = "Refused: " + gateway + " refund of " + transactionID + " for a negative amount " + amount;
            else
                answer = "Approved: " + gateway + " refund of " + transactionID + " for " + (amount == 0 ? "the whole transaction" : amount.ToString("0.00"));
            return answer.StartsWith("Approved:");
        }
    }

    public static class TaxService
    {
        public static bool CancelTax(string documentCode)
        {
            return !string.IsNullOrEmpty(documentCode);
        }
    }
}
