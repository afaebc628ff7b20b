/*
 * Watches POS screen changes and, when an order-edit screen opens, removes the plugin's additional
 * meal-voucher dish from the current order and refunds the order's paper vouchers through the
 * terminal. OnNext passes work to TryEditCurrentOrder through
 * PluginContext.Operations.TryEditCurrentOrder, which supplies the order, operation service and
 * view manager. Matching dish lines are deleted and submitted first. If the voucher store then
 * holds records for the order, RemoveAllVouchersFromOrder sends a refund per paper voucher through
 * one Protocol88 instance, records each outcome and shows a notification. Client_Status relays
 * Protocol88 progress to the log and progress bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.SellaRel.Resources;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SellaRel
{
    /// <summary>
    /// As an IObserver of IScreen, only OnNext does work; OnCompleted and OnError just log.
    /// </summary>
    public class ScreenChanged : IObserver<IScreen>
    {
        public void OnCompleted() => PluginContext.Log.Debug("ScreenChanged.OnCompleted");

        public void OnError(Exception error)
        {
            PluginContext.Log.Error($"ScreenChanged.OnError : {error.Message}");
            PluginContext.Log.Debug(error);
        }

        /// <summary>
        /// Any screen that is not an IOrderEditScreen is logged and otherwise ignored.
        /// </summary>
        public void OnNext(IScreen screen)
        {
            PluginContext.Log.Debug($"ScreenChanged.OnNext {screen.GetType()}");

            if (screen is IOrderEditScreen)
            {
                // The tuple's Item1, Item2 and Item3 are passed straight through as order,
                // operation service and view manager.
                PluginContext.Operations.TryEditCurrentOrder(x => TryEditCurrentOrder(x.Item1, x.Item2, x.Item3));
            }
        }

        private void TryEditCurrentOrder(IOrder order, IOperationService operationService, IViewManager viewManager)
        {
            // Every product line is compared to this dish by Id, not by name.
            Resto.Front.Api.Data.Assortment.IProduct dish = CalnoZaPaymentProcessor.GetAdditionalDishToMealVoucher();

            foreach (var item in order.Items)
            {
                var orderItem = item as IOrderProductItem;
                // Deleted lines and items that are not IOrderProductItem are skipped.
                if (item.Deleted || orderItem == null) continue;

                if (orderItem.Product.Id.Equals(dish.Id))
                {
                    // A new edit session is created for each matching line, so two copies of the
                    // dish give two separate submissions.
                    var editSession = operationService.CreateEditSession();

                    PluginContext.Log.Debug("TryEditCurrentOrder :: Find " + orderItem.Product.Name);

                    // A dish still in NOT_PRINTED status can be deleted directly; any other status is
                    // treated as printed and needs a removal type.
                    if (item.Status.Equals(OrderItemStatus.NOT_PRINTED))
                    {
                        // The order is fetched again by its Id for the session instead of using
                        // the order argument directly.
                        editSession.DeleteOrderItem(operationService.GetOrderById(order.Id), orderItem);
                        PluginContext.Log.Debug($"TryEditCurrentOrder ::  OrderId : {order.Id} delete {orderItem.Product.Id} {orderItem.Product.Name}");
                    }
                    else
                    {
                        // If no active removal type has WriteoffType.WITHOUT_WRITEOFF, FirstOrDefault returns
                        // null and the write-off is refused as not supported.
                        var removal = operationService.GetActiveRemovalTypes().FirstOrDefault(s => s.WriteoffType == WriteoffType.WITHOUT_WRITEOFF);

                        if (removal?.WriteoffType == WriteoffType.WITHOUT_WRITEOFF)
                        {
                            // The single line is wrapped in a list because DeletePrintedOrderItems
                            // takes a collection of IOrderRootItem.
                            editSession.DeletePrintedOrderItems(string.Empty, WriteoffOptions.WithoutWriteoff(removal), operationService.GetOrderById(order.Id), new List<IOrderRootItem>() { orderItem });
                        }
                        else
                        {
                            // Throwing here leaves this session unsubmitted and also stops the
                            // remaining lines and the voucher refunds below.
                            throw new NotSupportedException($"TryEditCurrentOrder :: Write-off type '{removal?.WriteoffType}' is not supported.");
                        }

                        PluginContext.Log.Debug($"RecalculateAddons ::  OrderId : {order.Id} delete (D) {orderItem.Product.Id} {orderItem.Product.Name}");
                    }

                    // SubmitChanges is called only when the session recorded a change.
                    if (editSession.HasChanges)
                    {
                        operationService.SubmitChanges(editSession);
                    }
                }
            }


            // This lookup counts vouchers of every type; RemoveAllVouchersFromOrder then narrows
            // them to Voucher and returns early if none are left.
            if (PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id).Any())
            {
                RemoveAllVouchersFromOrder(order, viewManager);
            }

        }
        private void RemoveAllVouchersFromOrder(IOrder order, IViewManager viewManager)
        {

            // One Protocol88 instance serves the whole loop; Status is attached before the refunds
            // and detached at the end.
            var protocol88 = new Protocol88(viewManager);
            protocol88.Status += Client_Status;

            // Only paper vouchers (Voucher) are refunded here.
            var vouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id)?.Where(c => c.Type == (int) EnumPagamentoTypology.Voucher);

            if (!vouchers.Any()) return;

            foreach (var voucher in vouchers)
            {
                // A voucher with no card code is skipped; the vouchers after it are still refunded.
                if (string.IsNullOrEmpty(voucher.CardVoucher)) continue;

                // The defaults assume success: RefundSent, Online and the current time. They
                // change only if the terminal result fails or supplies a date.
                EnumVoucherState state = EnumVoucherState.RefundSent;
                EnumAuthType authType = EnumAuthType.Online;
                DateTime dateOperation = DateTime.Now;

                // Vouchers in this loop are always Voucher, never VoucherHand, so this condition is always true and
                // every voucher goes to the terminal.
                if (!(voucher.CardVoucher.ToUpper().StartsWith("DBG") && voucher.Type == (int) EnumPagamentoTypology.VoucherHand))
                {
                    // Each voucher's refund is sent with the order's full ResultSum and its
                    // Number, together with that voucher's code.
                    var result = protocol88.RefundByVoucher(order.ResultSum, order.Number, voucher.CardVoucher).Refund;

                    // When GetResultInfo returns false the state becomes RefundUnsent, and the
                    // auth type is taken from the result if there is one; otherwise it stays
                    // Online.
                    if (!PluginHelpers.GetResultInfo(result, order.Id, voucher.CardVoucher, null, true))
                    {
                        state = EnumVoucherState.RefundUnsent;
                        authType = result?.AuthType ?? authType;
                    }
                    else
                    {
                        // On success the terminal's date replaces DateTime.Now as the operation
                        // date.
                        dateOperation = result.Date;
                    }
                }

                // This call runs whether or not the refund succeeded, passing the chosen state;
                // the cashier name falls back to an empty string. The four-second notification
                // appears only when it returns true.
                if (PluginHelpers.DBVoucher.DelVoucherInOrder(order.Id, authType, voucher.CardVoucher, state, dateOperation, order?.Cashier?.Name ?? string.Empty))
                {
                    PluginContext.Operations.AddNotificationMessage(
                        string.Format(Language.Voucher0HasRefundedWithState1, voucher.CardVoucher, state), "CalnoZaPayment", TimeSpan.FromSeconds(4));
                }

            }



            // The handler is detached before Dispose, so no further status text reaches this view
            // manager.
            protocol88.Status -= Client_Status;
            protocol88.Dispose();
        }

        /// <summary>
        /// Each status text goes to the debug log and replaces the current progress-bar message.
        /// </summary>
        private void Client_Status(string status, IViewManager viewManager)
        {
            PluginContext.Log.Debug(status);
            viewManager.ChangeProgressBarMessage(status);
        }

    }
}
