/*
 * Cancels the tax recorded for an order or a pre-order named by request parameters, and reports
 * the outcome through the inherited response. The orderNumber and isPreOrder parameters must both
 * be non-empty. Exactly the text "true" loads a UserProjectStorePreOrder, and any other value
 * loads a VellevanOrder. In either branch CancelTax runs only when UseTaxService returns true, but
 * the return code becomes OK either way. Missing parameters and any thrown exception leave the
 * code at UnknownError and set a message.
 */
using System;
using System.Web;

using VellevanX.Core;
using VellevanX.Core.Objects;
using ServerYB.Model;
using VellevanX.Core.DBContext;

namespace ServerYB.Handlers
{
    public class CancelTaxHandler : HandlerBase<BookCommon>
    {
        protected override void UpdateResponse(HttpContext context)
        {
            // Stays UnknownError unless the OK assignment inside the try is reached, so every
            // failure path reports this code.
            ReturnCodes returnCode = ReturnCodes.UnknownError;
            String errorMessage = String.Empty;

            String orderNumber = parameter["orderNumber"];
            String isPreOrder = parameter["isPreOrder"];

            try
            {
                if (!String.IsNullOrEmpty(orderNumber))
                {
                    if(!String.IsNullOrEmpty(isPreOrder))
                    {
                        // The comparison is case-sensitive, so "True" or "1" take the
                        // regular-order branch.
                        if (isPreOrder == "true")
                        {
                            UserProjectStorePreOrder preOrder = new UserProjectStorePreOrder();

                            preOrder.GetPreOrder(orderNumber);

                            if(preOrder.UseTaxService())
                            {
                                preOrder.CancelTax();
                            }
                        }
                        else
                        {
                            VellevanOrder order = new VellevanOrder(orderNumber);
                            order.GetOrder(orderNumber);

                            if( order.UseTaxService())
                            {
                                order.CancelTax();
                            }
                        }

                        returnCode = ReturnCodes.OK;
                    }
                    else
                    {
                        errorMessage = "Parameter isPreOrder was not supplied for canceling tax";
                    }
                }
                else
                {
                    errorMessage = "Order Number was not supplied for canceling tax";
                }
            }
            catch (Exception ex)
            {
                errorMessage = "Error Canceling Tax for " + orderNumber + ": " + ex.Message;
            }

            response.returnCode = returnCode;
            response.message = errorMessage;
        }
    }
}
