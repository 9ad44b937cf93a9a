/*
 * Lets the front pay an order with bonus points through PaymentApi, keeping per-order state in an
 * M2Data record held by M2Plugin.Storage. CollectData makes sure the record has a client and
 * stores the spendable bonus total. OnPaymentAdded reads that record, attaches the client to the
 * order, and then sets the payment item to that total or deletes it. Pay recalculates the purchase
 * for the actual sum, reserves the points, and stores the result. The return methods send REFUND
 * requests, the silent variants throw NotSupportedException, and every try block reports failures
 * as PaymentActionFailedException after logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Common;
using static Resto.Front.Api.PluginContext;

namespace Resto.Front.Api.M2Plugin
{
    public class M2PaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// PIN read from application settings; OnPaymentAdded authenticates its payment item edits
        /// with it rather than with the cashier passed in.
        /// </summary>
        private static string AuthPin => Properties.Settings.Default.payment_pin;

        public string PaymentSystemKey { get { return "M2"; } }

        public string PaymentSystemName { get { return "M2"; } }

        /// <summary>
        /// Returns false for every input, declaring silent payment unavailable; the Silently
        /// methods below throw NotSupportedException to match.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return false;
        }

        /// <summary>
        /// Ensures a client is bound to the order's record, then asks PaymentApi how many points
        /// the order could spend and stores that total where OnPaymentAdded reads it.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                M2Data m2Data = M2Plugin.Storage.GetData(orderId);

                // A missing record and a record without a client both lead to FindClient with the
                // view manager; a null result aborts the payment.
                if( m2Data == null || m2Data.client == null)
                {
                    ClientResponse client = M2Plugin.FindClient(viewManager);
                    if (client == null)
                    {
                        throw new PaymentActionFailedException("Клиент не найден");
                    }

                    // Replaces any existing record for the order with a new one that holds only
                    // the order id and the client.
                    M2Plugin.Storage.RemoveData(orderId, true);
                    M2Plugin.Storage.AddData(new M2Data()
                    {
                        orderId = orderId,
                        client = client,
                    }, true);

                    // Re-read so that m2Data refers to the record as storage returns it, which the
                    // assignments at the end of the try block update.
                    m2Data = M2Plugin.Storage.GetData(orderId);
                }

                string err;
                // Called without the sum that Pay passes; transport errors come back through err
                // and service errors through purchase.error, and both are checked.
                PurchaseResponse purchase = PaymentApi.GetPurchase(PluginContext.Operations.GetOrderById(orderId), m2Data.client, out err);

                if (!string.IsNullOrEmpty(err))
                {
                    throw new PaymentActionFailedException(err);
                }

                if( !string.IsNullOrEmpty(purchase.error?.message))
                {
                    throw new PaymentActionFailedException(purchase.error.message);
                }

                // Find how much bonuses are spendable
                decimal bonus = purchase.data.Sum(a => a.PointSpent.GetValueOrDefault());
                // A zero total means nothing can be paid: for example, data items whose PointSpent
                // values are null and 0 sum to 0, so the payment is refused.
                if (bonus == 0)
                {
                    throw new PaymentActionFailedException("Недостаточно бонусов для списания");
                }

                // Stored on the shared record, where OnPaymentAdded later uses bonus as the
                // payment item's sum.
                m2Data.purchase = purchase;
                m2Data.bonus = bonus;
            }
            catch (PaymentActionFailedException ex)
            {
                // Already the exception type the front expects, so only its message is logged
                // before it is rethrown unchanged.
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full, stack trace included, and converted to a
                // PaymentActionFailedException carrying only its message.
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
            finally
            {
                // Runs on both success and failure, so the plugin's button is refreshed whether or
                // not a client and bonus were recorded.
                M2Plugin.RefreshButton();
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Handled exactly like an ordinary return, which sends a REFUND purchase built from
            // the stored record.
            ReturnPayment(sum, orderId, paymentTypeId, transactionId, pointOfSale, cashier, printer, viewManager, context);
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            // Consistent with CanPaySilently returning false, silent cancellation is not
            // supported.
            throw new NotSupportedException();
        }

        public void OnPaymentAdded(
            IOrder order,
            IPaymentItem paymentItem,
            IUser cashier,
            IOperationService operationService,
            IReceiptPrinter printer,
            IViewManager viewManager,
            IPaymentDataContext context)
        {

            // Needs the record CollectData stored, including its client and bonus, because both
            // are read directly.
            M2Data m2Data = M2Plugin.Storage.GetData(order.Id);
            PluginContext.Log.Info("Max bonus: " + m2Data.bonus);

            // Attaches the client's phone and full name to the order before the payment item is
            // adjusted.
            Helper.AddOrReplaceClient(order.Id, m2Data.client.data.Phone, m2Data.client.data.FullName, operationService);

            // Re-fetched after the client update so that the edits below receive the order's
            // current state.
            order = PluginContext.Operations.GetOrderById(order.Id);

            // A zero bonus removes the new payment item; otherwise its sum becomes the bonus, so a
            // recorded bonus of 150 makes the item 150. Both edits authenticate with the settings
            // PIN.
            if (m2Data.bonus == 0)
            {
                operationService.DeletePaymentItem(paymentItem, order, operationService.AuthenticateByPin(AuthPin));
            } else
            {
                operationService.ChangePaymentItemSum(m2Data.bonus, 0, m2Data.bonus, paymentItem, order, operationService.AuthenticateByPin(AuthPin));
            }

        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Nothing to do here
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // We don't need to do anything
            return false;
        }

        /// <summary>
        /// Repeats the purchase calculation for the actual sum, then reserves that sum for the
        /// order and the client's OID; the record changes only after both calls succeed.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            PluginContext.Log.Info(string.Format("Pay order '{0}' for sum {1}", order.Id, sum));

            try
            {
                M2Data m2Data = M2Plugin.Storage.GetData(order.Id);
                // Without a record there is no client to charge, so the payment fails.
                if (m2Data == null)
                {
                    throw new PaymentActionFailedException("Error");
                }

                string err;
                // Passes the sum, unlike CollectData, and checks transport and service errors the
                // same way.
                PurchaseResponse purchase = PaymentApi.GetPurchase(PluginContext.Operations.GetOrderById(order.Id), m2Data.client, out err, sum);
                if (!string.IsNullOrEmpty(err))
                {
                    throw new PaymentActionFailedException(err);
                }

                if (!string.IsNullOrEmpty(purchase.error?.message))
                {
                    throw new PaymentActionFailedException(purchase.error.message);
                }

                decimal bonus = purchase.data.Sum(a => a.PointSpent.GetValueOrDefault());
                // Only a zero total is rejected here; any positive total, for example 50 against a
                // sum of 100, goes on to ReserveBonus.
                if (bonus == 0)
                {
                    throw new PaymentActionFailedException("Недостаточно бонусов для списания");
                }

                // Reserves using the paid sum itself, not the computed total, keyed by order id
                // and the client's OID as text.
                BaseResponse reserve = PaymentApi.ReserveBonus(purchase, order.Id, sum, m2Data.client.data.OID.ToString(), out err);
                if (!string.IsNullOrEmpty(err))
                {
                    throw new PaymentActionFailedException(err);
                }

                if (!string.IsNullOrEmpty(reserve.error?.message))
                {
                    throw new PaymentActionFailedException(reserve.error.message);
                }

                // Written only after the reservation succeeds, so a failed call leaves the record
                // from CollectData untouched.
                m2Data.purchase = purchase;
                // The bonus now holds the charged sum, replacing the spendable maximum that
                // CollectData set.
                m2Data.bonus = sum;

            }
            catch (PaymentActionFailedException ex)
            {
                // Same error handling as CollectData, but without the button refresh.
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds a REFUND purchase through M2Plugin.GetOrder from the order's stored fiscal and
        /// non-fiscal data, client and purchase, sends it, then marks the record refunded and saves
        /// it.
        /// </summary>
        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            try
            {
                PluginContext.Log.Info(string.Format("Return payment for order: '{0}' for sum {1}", orderId != null ? orderId.ToString() : "<NULL>", sum));

                // When orderId is null, orderId.Value throws, and the general catch turns that
                // into a PaymentActionFailedException.
                M2Data m2Data = M2Plugin.Storage.GetData(orderId.Value);
                if (m2Data == null)
                {
                    throw new PaymentActionFailedException("Error");
                }

                Guid guid;
                string err;
                PaymentApi.SendPurchase(M2Plugin.GetOrder(Operations.GetOrderById(orderId.Value), m2Data.non_fiscal, m2Data.fiscal, m2Data.client, m2Data.purchase, out guid, "REFUND"), out err);

                // Only err decides success; refunded is set only when err is empty.
                if (!string.IsNullOrEmpty(err))
                {
                    throw new PaymentActionFailedException(err);
                }

                m2Data.refunded = true;
                // Saved right after marking, so the refunded flag is kept in storage.
                M2Plugin.Storage.SaveAndSync(orderId.Value, false);

            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Resends the request stored on the record with its check type switched to REFUND, instead
        /// of rebuilding the request from the order.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            try
            {
                PluginContext.Log.Info(string.Format("Return payment without order for order: '{0}' for sum {1}",
                                       orderId != null ? orderId.ToString() : "<NULL>", sum));

                M2Data m2Data = M2Plugin.Storage.GetData(orderId.Value);
                if (m2Data == null)
                {
                    throw new PaymentActionFailedException("Error");
                }

                var request = m2Data.request;
                request.TypeCheck = "REFUND";
                string err;
                PaymentApi.SendPurchase(request, out err);

                // Unlike ReturnPayment, a successful send here neither marks the record refunded
                // nor saves it.
                if (!string.IsNullOrEmpty(err))
                {
                    throw new PaymentActionFailedException(err);
                }
            }
            catch (PaymentActionFailedException ex)
            {
                PluginContext.Log.Error(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error(ex.ToString());
                throw new PaymentActionFailedException(ex.Message);
            }
        }
    }
}
