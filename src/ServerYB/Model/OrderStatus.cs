/*
 * Declares order states with explicit, non-contiguous values: 0 to 4, then 8 to 11, then 80 to
 * 112, and finally 200, 210, 300 and 400. Because each value is explicit, reordering the members
 * does not change any number.
 */
using System.Web;

namespace ServerYB.Model
{
    public enum OrderStatus
    {
        readyForProcessing = 0,
        failed = 1,
        received = 2,
        shipped = 3,
        voided = 4,
        complete = 8,
        printed = 9,
        paypalPending = 10,
        paymentPending = 11,
        rendering = 80,
        renderSuccess = 100,
        renderFail = 101,
        holdForReview = 102,
        dispatchSuccess = 110,
        dispatchFail = 111,
        qualityReview = 112,
        reorder = 200,
        cancel = 210,
        refund = 300,
        upgrade = 400,
    }
}
