using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.UI;
using Resto.Front.Api.SellaRel.Resources;

namespace Resto.Front.Api.SellaRel
{
	public class CalnoZaPaymentProcessor : IPaymentProcessor, IDisposable
	{
		/// <summary>
		/// Returns the active menu product whose number matches the configured ProductNumber and
		/// that allows an open price. It throws when none is found, so callers can rely on a
		/// non-null result.
		/// </summary>
		public static IProduct GetAdditionalDishToMealVoucher()
		{
			var product = PluginContext.Operations.GetActiveProducts().FirstOrDefault(
				prod => prod.CanSetOpenPrice && prod.Number.Equals(PluginHelpers.Config.ProductNumber)
						&& prod.Type == ProductType.MENU);
			if (product == null) throw new Exception(Language.SpecialDishNotConfiguredOperationHalted);

			return product;
		}

		#region IPaymentProcessor
		/// <summary>
		/// Determines whether the payment can be performed silently (automatically) without any UI.
		/// </summary>
		/// <param name="sum">The sum.</param>
		/// <param name="orderId">The order id.</param>
		/// <param name="paymentTypeId">The payment type id.</param>
		/// <param name="context"></param>
		/// <returns>
		/// 	<c>true</c> if this instance can pay silently; otherwise, <c>false</c>.
		/// </returns>
		public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
		{
			PluginContext.Log.Info("CanPaySilently.  Operation not supported.");
			return false;
		}
		/// <summary>
		/// Menu ids 10000 to 50000 are matched in CollectData's switch. The debug entry appears
		/// only when both DebugButton and DebugMode are set, and Continue always comes last.
		/// </summary>
		private List<CalnoZaPaymentButtonMenu> CalnoZaVoucherMenu
		{
			get
			{
				var results = new List<CalnoZaPaymentButtonMenu>
				{
					new CalnoZaPaymentButtonMenu(10000, Language.MenuAddBPElettronico),
					new CalnoZaPaymentButtonMenu(20000, Language.MenuAddBPCartaceo),
					new CalnoZaPaymentButtonMenu(30000, Language.MenuDeleteBPCartaceo)
				};
				if (PluginHelpers.Config.DebugButton && PluginHelpers.Config.DebugMode)
					results.Add(new CalnoZaPaymentButtonMenu(50000, Language.DebugDeleteAnyBPCartaceo));
				results.Add(new CalnoZaPaymentButtonMenu(40000, Language.MenuContinue));
				return results;
			}
		}
		/// <summary>
		/// Runs the voucher menu until the cashier continues or cancels. Vouchers are stored in the
		/// plugin database as they are added, not in the payment context.
		/// </summary>
		public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
			IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info("CollectData.");

			// The config is reloaded on every payment so changes to ProductNumber or the debug and
			// offline flags apply without a restart.
			PluginHelpers.ReloadConfig();

			#region CHECK IF PLUGIN CAN ADD VOUCHER
			// Vouchers are only taken for an order with a positive sum that is still in NEW
			// status.
			if (PluginContext.Operations.GetOrderById(orderId).ResultSum <= 0m)
			{
				throw new PaymentActionFailedException(Language.EM_SystemDoesnTWorkWithZeroSum);
			}

			if (PluginContext.Operations.GetOrderById(orderId).Status != OrderStatus.NEW)
			{
				throw new PaymentActionFailedException(Language.PleaseChangeStatusOfThisOrderFromBillToDefaultNew);
			}
			// The surcharge product must exist before any voucher is taken, because surplus
			// vouchers are booked through it later.
			try
			{
				GetAdditionalDishToMealVoucher();
			}
			catch
			{
				PluginContext.Operations.AddErrorMessage(
					string.Format(Language.Product0WithOpenPriceNotConfiguredWithOpenPriceNotConfiguredPaymentOperationCanTBeContinued, PluginHelpers.Config.ProductNumber), PaymentSystemName);

				PluginContext.Log.Error("CollectData : Product \"" + PluginHelpers.Config.ProductNumber + "\" with open price not configured. with open price not configured. Payment operation can't be continued. ");
				throw new PaymentActionFailedException(
					string.Format(Language.Product0WithOpenPriceNotConfiguredWithOpenPriceNotConfiguredPaymentOperationCanTBeContinued, PluginHelpers.Config.ProductNumber));
			}
			#endregion CHECK IF PLUGIN CAN ADD VOUCHER

			if (PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId).Any())
				PluginContext.Log.Warn(string.Format("CollectData :: We have some information for order {0}", orderId));

			var working = true;
			var protocol88 = new Protocol88(viewManager);
			protocol88.Status += Client_Status;
			var order = PluginContext.Operations.GetOrderById(orderId);
			var sumInfo = order.ResultSum;
			bool cancel = false;
			context.GetCustomData<CollectDataVouchers>();

			#region correct this Sum
			if (order.Payments.Any())
			{
				// When the order already carries payments, the amount to cover is the order sum
				// minus live payments of other types. Deleted and pending payments, and this
				// plugin's own payments, are left out. For example, 40.00 with 15.00 paid by cash
				// gives 25.00.
				var sumOfPays = order?.Payments
						.Where(p => p.Status != PaymentStatus.DELETED && p.Status != PaymentStatus.PENDING
						 && p.Type.Id != SellaRel.PaymentType.Id)
						.Sum(s => s.Sum);

				sumInfo = (order.ResultSum - sumOfPays) ?? 0;
			}
			#endregion

			do
			{
				List<Vouchers> vouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);

				PluginContext.Log.Debug("Get vch.");

				// The remaining amount is re-read from the voucher table on every pass, so it
				// reflects vouchers added or refunded in the previous pass. At zero or below the
				// cashier is told that the vouchers cover the bill, but the menu still opens.
				if ((sumInfo - (vouchers?.Sum(s => s.TotalSum) ?? 0m)) <= 0m)
				{
					viewManager.ShowOkPopup("CalnoZaPayment", Language.GM_NumbersOfVouchersAreEnoughtToOrder);
				}
				PluginContext.Log.Debug("Show menuCollectData.");
				var result = viewManager.ShowChooserPopup("CalnoZaPayment",
				string.Format(Language._0NResultSum1NVoucherSum2, "CalnoZaPayment", sumInfo, vouchers?.Sum(s => s.TotalSum))
				, CalnoZaVoucherMenu, PluginHelpers.menuSelect)?.Id;

				switch (result)
				{
					case 10000: //Electronic by card

						int maximumVouchersOfOrder = 1;
						decimal sumOfOneVoucher = 0m;
						StatusPPBalance balance = protocol88.GetBalance()?.Balance;

						if (balance != null)
						{
							//Check Balance
							if (!PluginHelpers.GetResultInfo(balance, orderId, viewManager, true))
								break;

							// The per-voucher value is the balance divided by the voucher count,
							// rounded to cents with banker's rounding. For example, 22.50 over 5
							// vouchers gives 4.50.
							sumOfOneVoucher = decimal.Round(balance.DisposableSum / balance.NumberOfVouchersAvailiable, 2, MidpointRounding.ToEven);

							// The suggested voucher count is the remaining amount over the
							// unrounded per-voucher value, rounded up. For example, 10.00 left at
							// 4.50 each gives ceiling(2.22) = 3.
							maximumVouchersOfOrder = (int)decimal.Ceiling((sumInfo - (vouchers?.Sum(s => s.TotalSum) ?? 0m)) / (balance.DisposableSum / balance.NumberOfVouchersAvailiable));

							//We show the user a notice of how many vouchers might be needed to pay the amount to print the check
							//If the client payed all amount in the first step, then no more voucher will be required.
							if (!viewManager.ShowYesNoPopup("CalnoZaPayment",
								$"Total vouchers: {balance.NumberOfVouchersAvailiable}\nSum of each voucher: {sumOfOneVoucher}\nWe don't recommend to use more than {maximumVouchersOfOrder} voucher(s).\nThis operation is non-returnable.\nContinue?"))
								break;

							// The card payment is requested for the whole remaining amount, capped
							// at the suggested number of vouchers. Each voucher reported back by
							// the terminal is then stored as PaySent.
							StatusPPPayment statusPPPayment = protocol88.PaymentByCard((sumInfo - (vouchers?.Sum(s => s.TotalSum) ?? 0m)), order.Number, maximumVouchersOfOrder)?.Payment;
							//Объявим результат транзакции
							if (!PluginHelpers.GetResultInfo(statusPPPayment, orderId, (statusPPPayment?.StatusPPPaymentDetail as StatusPPPaymentElectronic)?.NumeroBuoniUtilizzatiList, viewManager))
								break;

							var cardDetail = (StatusPPPaymentElectronic)statusPPPayment.StatusPPPaymentDetail;
							foreach (var item in cardDetail.NumeroBuoniUtilizzatiList)
							{
								//Добавляем ваучер
								PluginHelpers.DBVoucher.AddVoucherInOrder(order.Id, order.Number,
												 item.NumeroBuoni,
												 cardDetail.EmitentToPrint,
												 cardDetail.EmitentId,
												 item.VoucherSum,
												 cardDetail.Date,
												 EnumVoucherState.PaySent,
												 EnumPagamentoTypology.Card,
												 cardDetail.CardNumber,
												 cashier.Name
												 );

							}

							PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);

							PluginContext.Operations.AddNotificationMessage(
								$"Added {cardDetail.NumeroBuoniUtilizzatiList.Count()} voucher(s) by card {cardDetail.CardNumber.HideCardNumber()}",
								"CalnoZaPayment", TimeSpan.FromSeconds(4));

							PluginContext.Log.Info($"CollectData (by Card): OrderId {orderId} / Reciept {order.Number} / {cardDetail.CardNumber.HideCardNumber()} had {balance.NumberOfVouchersAvailiable:F} voucher(s) to {balance.DisposableSum} EUR (each voucher equal {sumOfOneVoucher:F} EUR).");

						}
						else
						{
							throw new PaymentActionFailedException(Language.NoConnectionToHost);
						}
						break;
					// The prompt numbers the voucher as one more than those already on the order.
					// Both typed text and scanned barcodes are accepted, and any other dialog
					// result aborts the payment.
					case 20000: //Paper voucher
						Emitent emitent = null;
						int count = 1;
						string barCode = string.Empty;

						#region get number of voucher
						// Lettura codice a barre del singolo BP
						IInputDialogResult inputDialogResult = viewManager.ShowExtendedKeyboardDialog(
												   $"Please enter voucher no. {(vouchers != null ? vouchers.Count() : 0) + 1} :",
												   "",
												   false, 50, false, false, false, true);
						switch (inputDialogResult)
						{
							case StringInputDialogResult addingNumberOfVoucher:
								barCode = addingNumberOfVoucher.Result;
								break;
							case BarcodeInputDialogResult addingBarCodeOfVoucher:
								barCode = addingBarCodeOfVoucher.Barcode;
								break;
							default:
								throw new PaymentActionFailedException(Language.DataNotReading);
						}
						#endregion get number of voucher

						#region init des var
						EnumVoucherState state = EnumVoucherState.PaySent;
						EnumPagamentoTypology tipology = EnumPagamentoTypology.Voucher;
						#endregion init des var

						// An empty barcode adds nothing and only returns to the menu.
						if (!string.IsNullOrEmpty(barCode))
						{
							if (PluginHelpers.DBVoucher.VoucherExists(barCode, null, EnumPagamentoTypology.Voucher))
							{
								PluginContext.Log.Warn(
									$"Voucher {barCode} added earlier.");
								viewManager.ShowErrorPopup(
									Language.VoucherExistsInSystemPleaseSelectOther);
								break;
							}

							StatusPPPayment statusPPPayment = null;
							// A barcode starting with "DBG" is accepted without the terminal only
							// in debug mode, as a hand-entered voucher with a fixed sum. It is
							// checked for duplicates again under its own typology.
							if (barCode.ToUpper().StartsWith("DBG") && PluginHelpers.Config.DebugMode)
							{
								decimal debugVoucherSum = 0m;
								tipology = EnumPagamentoTypology.VoucherHand;
								if (PluginHelpers.DBVoucher.VoucherExists(barCode, emitent?.Code, tipology))
								{
									PluginContext.Log.Warn(
									$"Voucher {barCode} added earlier.");
									viewManager.ShowErrorPopup(Language.VoucherExistsInSystemPleaseSelectOther);
									break;
								}
								if (barCode.ToUpper().StartsWith("DBG"))
								{
									debugVoucherSum = 4.5m;
								}
								PluginContext.Log.Debug("voucherSum accepted");
								debugVoucherSum = decimal.Round(debugVoucherSum, 2, MidpointRounding.ToEven);
								statusPPPayment = new StatusPPPayment((sumInfo - (vouchers?.Sum(s => s.TotalSum) ?? 0m)), debugVoucherSum, emitent, true);
								PluginContext.Log.Debug("result recieved");
							}
							else
							{
								//Utili per inviare un pagamento con un libretto
								statusPPPayment = protocol88.PaymentByVoucher((sumInfo - (vouchers?.Sum(s => s.TotalSum) ?? 0m)),
																			  order.Number,
																			  barCode).Payment;
							}

							//Объявим результат транзакции
							if (!PluginHelpers.GetResultInfo(statusPPPayment, orderId, barCode, viewManager))
							{
								// When the terminal rejects the voucher, it is dropped unless
								// OfflineToVoucher is on and an answer came. Then it is stored as PayUnsent
								// with a fixed sum. Any excess is stored as change and any
								// shortfall as the amount still to pay. For example, 5.00 left
								// against 3.50 gives 1.50 still to pay, and 2.00 left gives 1.50
								// change.
								if (!PluginHelpers.Config.OfflineToVoucher || statusPPPayment == null)
									break;
								PluginContext.Log.Warn("Offline mode to voucher enabled");
								if (statusPPPayment.StatusPPPaymentDetail is StatusPPPaymentVoucher statusPPPaymentVoucher)
								{
									state = EnumVoucherState.PayUnsent;
									statusPPPaymentVoucher.Date = DateTime.Now;
									statusPPPaymentVoucher.ResultSum = 3.5m;
									statusPPPaymentVoucher.ChangeSum = 0.0m;
									statusPPPaymentVoucher.IntegrSum = 0.0m;

									if ((sumInfo - (vouchers?.Sum(s => s.TotalSum) ?? 0m)) - statusPPPaymentVoucher.ResultSum < 0.0m)
									{
										statusPPPaymentVoucher.ChangeSum = Math.Abs((sumInfo - (vouchers?.Sum(s => s.TotalSum) ?? 0m)) - statusPPPaymentVoucher.ResultSum);
									}
									else
									{
										if ((sumInfo - (vouchers?.Sum(s => s.TotalSum) ?? 0m)) - statusPPPaymentVoucher.ResultSum > 0.0m)
										{
											statusPPPaymentVoucher.IntegrSum = (sumInfo - (vouchers?.Sum(s => s.TotalSum) ?? 0m)) - statusPPPaymentVoucher.ResultSum;
										}
									}
								}
							}
							var voucherDetail = (StatusPPPaymentVoucher)statusPPPayment.StatusPPPaymentDetail;
							// The voucher counter passed here is always 1, so each paper voucher
							// is its own row.
							PluginHelpers.DBVoucher.AddVoucherInOrder(order.Id, order.Number,
								   count,
								   voucherDetail.EmitentToPrint,
								   voucherDetail.EmitentId,
								   voucherDetail.ResultSum,
								   voucherDetail.Date,
								   state,
								   tipology,
								   barCode,
								   cashier.Name);

							PluginContext.Operations.AddNotificationMessage(string.Format(Language.CalnoZaPaymentProcessor_CollectData_PaperVoucher01HasBeenAddedWithState2, barCode, voucherDetail.EmitentId, state),
								"CalnoZaPayment", TimeSpan.FromSeconds(4));
							PluginContext.Log.Info($"CollectData (Added by Paper): OrderId {orderId} / Reciept {order.Number} / {barCode.HideCardNumber()}  voucher to {voucherDetail.ResultSum} EUR .");

						}
						PluginContext.Log.Debug("Let's finish");
						break;
					case 30000: //Elimination of vouchers
						var items = new List<CalnoZaPaymentButtonMenu>();

						// Only Voucher rows are offered for deletion, which are the paper vouchers
						// recorded through this menu.
						PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId).Where(v => v.Type == (int) EnumPagamentoTypology.Voucher).ToList()
							.ForEach(vchr =>
							{
								items.Add(new CalnoZaPaymentButtonMenu(vchr.Id, vchr.CardVoucher + " (" + vchr.Emitent + ")"));
							});

						var chosen = viewManager.ShowChooserPopup(
							Language.CalnoZaPaymentProcessor_CollectData_SelectVoucherToDelete,
						items, PluginHelpers.menuSelect, null, ButtonWidth.SHORT);

						if (chosen == null)
							break;

						StatusPPRefund refundResult;
						string voucherIdInDb =
							PluginHelpers.DBVoucher.GetVoucherById(chosen.Id).CardVoucher;

						// A "DBG" voucher is refunded locally without calling the terminal.
						if (chosen.Name.ToUpper().StartsWith("DBG"))
							refundResult = new StatusPPRefund(true);
						else
							refundResult =
								protocol88.RefundByVoucher(sumInfo, order.Number, voucherIdInDb)
									.Refund;
						EnumVoucherState refundState = EnumVoucherState.RefundSent;
						DateTime date = DateTime.Now;
						EnumAuthType type = EnumAuthType.Online;
						// On a failed refund the voucher stays unless OfflineToVoucher is on. Then
						// it is removed with state RefundUnsent only if the terminal reported
						// offline authorisation. Otherwise it is removed with RefundSent and the
						// current time. A successful refund uses the terminal's date.
						if (!PluginHelpers.GetResultInfo(refundResult, orderId, voucherIdInDb, viewManager, true))
						{
							if (!PluginHelpers.Config.OfflineToVoucher)
								break;
							PluginContext.Log.Warn("Offline mode to voucher enabled");

							if (refundResult is StatusPPRefund refund)
							{
								if (refund.AuthType.Equals(EnumAuthType.Offline))
								{
									refundState = EnumVoucherState.RefundUnsent;
									type = refund.AuthType;
								}
							}
						}
						else date = refundResult.Date;

						if (PluginHelpers.DBVoucher.DelVoucherInOrder(orderId, type, voucherIdInDb, refundState, date, cashier.Name))
						{
							PluginContext.Operations.AddNotificationMessage(string.Format(Language.CalnoZaPaymentProcessor_CollectData_Voucher0HasRefundedWithState1, chosen.Id, refundState),
													 "CalnoZaPayment", TimeSpan.FromSeconds(4));
						}

						PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);
						break;
					case 40000: //Continue : Операция продолжается со списком ранее набранных примеров
						working = false;
						PluginContext.Log.Info("Button Continue Selected");
						break;
					// The debug entry refunds any paper voucher number typed in, whatever order it
					// belongs to. The row is deleted only after the terminal confirms.
					case 50000: // Debug, remove printed voucher
						var resultKeyboard = viewManager.ShowKeyboard(Language.CalnoZaPaymentProcessor_CollectData_EnterPaperVoucherNumber, "", false, 50, false, false);
						if (string.IsNullOrEmpty(resultKeyboard))
						{
							break;
						}
						refundResult = protocol88.RefundByVoucher(sumInfo,
														order.Number,
													   resultKeyboard)
							.Refund;

						if (!PluginHelpers.GetResultInfo(refundResult, orderId, resultKeyboard, viewManager, true))
							break;
						if (!PluginHelpers.DBVoucher.DeleteVoucher(resultKeyboard))
							break;
						PluginContext.Operations.AddNotificationMessage($"Voucher {resultKeyboard} has refunded.",
							"CalnoZaPayment");
						break;
					// Any other choice, including closing the chooser, refunds every paper voucher
					// first. If card vouchers remain, the cashier chooses between cancelling,
					// which ends the loop and throws, and returning to the menu. With none left,
					// the loop ends without cancelling.
					default:
						PluginContext.Log.Debug("CollectData default");

						RemoveAllVouchersFromOrder(PluginContext.Operations.GetOrderById(orderId), viewManager);

						var collectDataVouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);
						PluginContext.Log.Debug($"CollectData default {collectDataVouchers.Count()}");

						cancel = true;
						if (collectDataVouchers.Any())
						{
							working = !viewManager.ShowYesNoPopup("CalnoZaPayment",
								$"Warning in this order we found {collectDataVouchers.Count()} card vouchers!" + "\n" +
								"Do you like break operation?");
							cancel = !working;
						}
						else
						{
							working = false;
							cancel = false;
						}
						break;
				}
				PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);

				PluginContext.Log.Debug("Get collection.");

			} while (working);

			// The terminal client is unhooked and disposed only after the loop. A throw inside the
			// loop leaves this step undone.
			protocol88.Status -= Client_Status;
			protocol88.Dispose();
			if (cancel)
				throw new PaymentActionFailedException(Language.CalnoZaPaymentProcessor_CollectData_OperationHaltedByUser);

			var addedVouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId(orderId);

			// If no vouchers were collected, an existing payment of this type means there is one
			// already on the bill, so the method just returns. Otherwise the payment is cancelled.
			if (!addedVouchers.Any())
			{
				PluginContext.Log.Info("Vouchers not added.");
				if (order.Payments.Any(p => p.Type.Id == paymentTypeId))
				{
					// если оплата уже существует на чеке (т.е. оплата не нулевая) - то просто покидаем плагин
					return;
				}

				throw new PaymentActionCancelledException();
			}
			// Newly added vouchers get their GroupId set here. OnPaymentAdded groups by that value
			// to build one payment per group.
			PluginHelpers.DBVoucher.AddGroupIdToNullByOrderId(orderId);

			PluginContext.Log.Info(
				$"Added {addedVouchers.Count()}: {string.Join(", ", addedVouchers.Select(v => (v.Type == (int) EnumPagamentoTypology.Card ? v.CardVoucher + " " : string.Empty)  + " " + v.CardVoucher))}");
		}
		/// <summary>
		/// Emergency cancellation of a payment. Not supported, the call is only logged.
		/// </summary>
		/// <param name="sum">The sum.</param>
		/// <param name="orderId">The order id.</param>
		/// <param name="paymentTypeId">The payment type id.</param>
		/// <param name="transactionId">The transaction id.</param>
		/// <param name="pointOfSale">The point of sale.</param>
		/// <param name="cashier">The cashier.</param>
		/// <param name="printer">The printer.</param>
		/// <param name="viewManager">The view manager.</param>
		/// <param name="context">Payment data context</param>
		public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
			IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager,
			IPaymentDataContext context)
		{
			PluginContext.Log.Info("EmergencyCancelPayment.  Operation not supported.");
		}

		/// <summary>
		/// Silent emergency cancellation of a payment. Not supported, the call is only logged.
		/// </summary>
		/// <param name="sum">The sum.</param>
		/// <param name="orderId">The order id.</param>
		/// <param name="paymentTypeId">The payment type id.</param>
		/// <param name="transactionId">The transaction id.</param>
		/// <param name="pointOfSale">The point of sale.</param>
		/// <param name="cashier">The cashier.</param>
		/// <param name="printer">The printer.</param>
		/// <param name="context">Payment data context</param>
		public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
			IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			PluginContext.Log.Info("EmergencyCancelPaymentSilently.  Operation not supported.");
		}
		/// <summary>
		/// Forwards terminal status text to the log and to the progress bar of the view manager it
		/// belongs to.
		/// </summary>
		private void Client_Status(string status, IViewManager viewManager)
		{
			PluginContext.Log.Debug(status);
			viewManager.ChangeProgressBarMessage(status);
		}
		/// <summary>
		/// Refunds and removes every paper and hand-entered voucher (Voucher or VoucherHand) of the order.
		/// Hand-entered vouchers and "DBG" codes skip the terminal. A refund that fails still
		/// removes the row, with state RefundUnsent, per the original comment.
		/// </summary>
		private void RemoveAllVouchersFromOrder(IOrder order, IViewManager viewManager)
		{
			PluginContext.Log.Debug("RemoveAllVouchersFromOrder");

			var protocol88 = new Protocol88(viewManager);
			protocol88.Status += Client_Status;

			IEnumerable<Vouchers> vchs = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id)
				?.Where(c => c.Type == (int) EnumPagamentoTypology.Voucher || c.Type == (int) EnumPagamentoTypology.VoucherHand);

			if (!vchs.Any()) return;

			foreach (var item in vchs)
			{
				// A voucher with an empty number is skipped; the vouchers after it are still
				// refunded.
				if (string.IsNullOrEmpty(item.CardVoucher))
				{
					continue;
				}
				EnumVoucherState state = EnumVoucherState.RefundSent;
				EnumAuthType type = EnumAuthType.Online;
				DateTime date = DateTime.Now;

				if (!(item.CardVoucher.ToUpper().StartsWith("DBG") || item.Type == (int) EnumPagamentoTypology.VoucherHand))
				{
					StatusPPRefund refund = protocol88.RefundByVoucher(order.ResultSum, order.Number, item.CardVoucher).Refund;

					//ничего страшного если вернуть ваучер не получится, просто оставить его в таблице с неактивным статусом
					if (!PluginHelpers.GetResultInfo(refund, order.Id, item.CardVoucher, null, true))
					{
						state = EnumVoucherState.RefundUnsent;
						type = refund?.AuthType ?? type;
					}
					else
						date = refund.Date;
				}
				// Deletion is recorded under the order's waiter, because no cashier is passed in
				// here.
				if (PluginHelpers.DBVoucher.DelVoucherInOrder(order.Id, type, item.CardVoucher, state, date, order.Waiter.Name))
				{
					PluginContext.Operations.AddNotificationMessage(string.Format(Language.Voucher0HasRefundedWithState1, item.CardVoucher, state),
											 "CalnoZaPayment", TimeSpan.FromSeconds(4));
				}

			}
			protocol88.Status -= Client_Status;
			protocol88.Dispose();
		}
		/// <summary>
		/// Called after payment if it has been added to order.
		/// </summary>
		/// <param name="order">Order</param>
		/// <param name="paymentItem">The added payment item.</param>
		/// <param name="cashier">Cashier</param>
		/// <param name="operationService">Operation service</param>
		/// <param name="printer">Receipt printer for custom printing.</param>
		/// <param name="viewManager">View manager for interacting with user.</param>
		/// <param name="context">Payment data context</param>
		/// <exception cref="PaymentActionCancelledException">If payment is not added to order</exception>
		public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier,
			IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info("OnPaymentAdded.");
			var paymentTypeId = paymentItem.Type.Id;
			var vouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id);

			if (!vouchers.Any())
			{
				// это необходимо делать здесь, иначе потом уже трудно будет удалить эту оплату (она переведется в статус PaymentStatus.DELETED)
				operationService.ChangePaymentItemSum(0, 0, 0, paymentItem, operationService.GetOrderById(order.Id), Extensions.GetCredentials(operationService));

				var specialProduct = operationService.GetOrderById(order.Id).Items
							.OfType<IOrderProductItem>()
							.FirstOrDefault(p => p.Product.Id == GetAdditionalDishToMealVoucher().Id);

				// если в этот заказ было добавлено ваучерное блюдо, то его необходимо удалить
				if (specialProduct != null)
				{
					var dishSession = operationService.CreateEditSession();
					dishSession.DeleteOrderItem(operationService.GetOrderById(order.Id), specialProduct);
					Extensions.SubmitChanges(operationService, dishSession);
				}

				// если оплата была добавлена в заказ, то её необходимо удалить
				if (operationService.GetOrderById(order.Id).Payments.Any((p) => p.Type.Id == paymentTypeId))
				{
					foreach (var paymentItemToRemove in operationService.GetOrderById(order.Id).Payments.Where(p => p.Type.Id == paymentTypeId))
					{
						var paymentSession = operationService.CreateEditSession();
						if (paymentItemToRemove.IsExternal)
							paymentSession.DeleteExternalPaymentItem(paymentItemToRemove, operationService.GetOrderById(order.Id));
						else
							paymentSession.DeletePaymentItem(paymentItemToRemove, operationService.GetOrderById(order.Id));

						Extensions.SubmitChanges(operationService, paymentSession);
					}
				}

				throw new PaymentActionCancelledException();
			}

			// Surcharge dishes are recalculated before the payments are rebuilt and again after,
			// so the open-price surcharge always matches the voucher total against what is left to
			// pay.
			RecalculateAddons(operationService, order.Id, vouchers);

			PluginContext.Log.Debug("Find  payment item in order to CalnoZa.");

			var editSession = operationService.CreateEditSession();
			var ord = operationService.GetOrderById(order.Id);

			// Every payment of this type, including the one just added, is deleted in one session.
			// The loop below replaces them with one external payment per voucher group.
			foreach (var item in operationService.GetOrderById(order.Id).Payments.Where(p => p.Type.Id == paymentTypeId))
			{
				if (item.IsExternal)
				{
					editSession.DeleteExternalPaymentItem(item, operationService.GetOrderById(order.Id));
				}
				else
				{
					editSession.DeletePaymentItem(item, operationService.GetOrderById(order.Id));
				}
			}
			if (editSession.HasChanges)
				Extensions.SubmitChanges(operationService, editSession);

			// Перебираю все платежи в разрезе emitterCode
			foreach (var item in vouchers.OrderBy(e => e.EmitentCode).GroupBy(s => s.GroupId))
			{
				editSession = operationService.CreateEditSession();

				var id = editSession.AddExternalPaymentItem(
					item.Sum(s => s.Sum * s.Count).Value,
					false, null, null,
					paymentItem.Type, operationService.GetOrderById(order.Id));

				PluginContext.Log.Debug($"Change sum in type {paymentItem.Type.Name}");

				if (editSession.HasChanges)
				{
					var transactionResult = Extensions.SubmitChanges(operationService, editSession);
					PluginHelpers.DBVoucher.UpdatePaymentItem(item, transactionResult.Get(id).Id);
				}

			}
			RecalculateAddons(operationService, order.Id, vouchers);
		}
		private void RecalculateAddons(IOperationService operationService, Guid orderId, List<Vouchers> collectDataVouchers)
		{
			#region delete all special menu items
			// Every live surcharge dish is removed first, so repeated calls never pile up
			// surcharges. Unprinted items are deleted outright. Printed ones are deleted through a
			// removal type with no write-off, because that is the only write-off mode handled
			// here.
			foreach (var item in operationService.GetOrderById(orderId).Items)
			{

				if (item is IOrderProductItem dish && !item.Deleted && dish.Product.Id == GetAdditionalDishToMealVoucher().Id)
				{
					var session = operationService.CreateEditSession();
					PluginContext.Log.Debug($"RecalculateAddons :: Find {dish.Product.Name}");

					if (item.Status.Equals(OrderItemStatus.NOT_PRINTED))
					{
						session.DeleteOrderItem(operationService.GetOrderById(orderId), item);
						PluginContext.Log.Debug($"RecalculateAddons ::  OrderId : {orderId} delete {dish.Product.Id} {dish.Product.Name}");
					}
					else
					{
						var removalType = operationService.GetActiveRemovalTypes().FirstOrDefault(s => s.WriteoffType == WriteoffType.WITHOUT_WRITEOFF);
						if (removalType?.WriteoffType == WriteoffType.WITHOUT_WRITEOFF)
						{
							session.DeletePrintedOrderItems(
								string.Empty,
								WriteoffOptions.WithoutWriteoff(removalType),
								operationService.GetOrderById(orderId), new List<IOrderRootItem> { item });
						}
						else
							throw new NotSupportedException($"RecalculateAddons :: Write-off type '{removalType?.WriteoffType}' is not supported.");

						PluginContext.Log.Debug($"RecalculateAddons ::  OrderId : {orderId} delete (D) {dish.Product.Id} {dish.Product.Name}");

					}

					if (session.HasChanges)
						Extensions.SubmitChanges(operationService, session);
				}
			}
			#endregion delete all special menu items

			var order = operationService.GetOrderById(orderId);

			// Only live payments not of this plugin's type count as "other", since the plugin's own
			// payments are rebuilt from the voucher table; deleted and pending ones are left out.
			decimal otherPayments = order.Payments?
						.Where(p => p.Status != PaymentStatus.DELETED && p.Status != PaymentStatus.PENDING
						 && p.Type.Id != SellaRel.PaymentType.Id)
						.Sum(s => s.Sum) ?? 0m;
			PluginContext.Log.Debug($"RecalculateAddons :: Sum of other payments {otherPayments}");

			var totalVouchersSum = collectDataVouchers.Sum(
				s => s.Sum * s.Count)
				?? 0m;

			// Surplus = vouchers total − (order sum − payments of other types). For example,
			// vouchers 20.00 against a 30.00 bill with 12.00 paid otherwise give 20 − 18 = 2.00,
			// which is added as one open-price surcharge dish. A surplus of zero or less adds
			// nothing.
			var challenge = totalVouchersSum - (order.ResultSum - otherPayments);

			if (challenge > 0)
			{
				//Add
				PluginContext.Log.Debug($"RecalculateAddons ::  Found change {challenge}. Adding additional product ");

				var currentOrder = operationService.GetOrderById(orderId);
				var session = operationService.CreateEditSession();

				INewOrderProductItemStub productItem = session.AddOrderProductItem(1, GetAdditionalDishToMealVoucher(), currentOrder,
																					 currentOrder.Guests.FirstOrDefault(), null, OrderItemCourse.NOT_SPECIFIED, 0);

				session.SetOpenPrice(challenge, productItem, currentOrder);

				var res = Extensions.SubmitChanges(operationService, session);
				PluginContext.Log.Debug($"Type : {res.Get(productItem)}");
				PluginContext.Log.Debug($"Change {challenge} added successful");
			}

		}
		/// <summary>
		/// Called before payment if it has been added to order. Should be used only customer's plugins, because this "bad" way
		/// to edit paymentItem. Can be used in the office or Front.
		/// </summary>
		/// <param name="order">Order</param>
		/// <param name="paymentItem">Payment item to edit.</param>
		/// <param name="cashier">Cashier</param>
		/// <param name="operationService">Operation service</param>
		/// <param name="printer">Receipt printer for custom printing.</param>
		/// <param name="viewManager">View manager for interacting with user.</param>
		/// <param name="context">Payment data context</param>
		public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
	IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info("OnPreliminaryPaymentEditing. Operation not supported.");
			return false;
		}
		
		/// <summary>
		/// Called when the user initiates payment.
		/// Interacts with the user to obtain the remaining information to complete this payment.
		/// Performs a payment, or performs syncronous initialization of payment through network call 
		/// (you should call context.CompleteNetworkCallback() in the result of successful response from network call).
		/// </summary>
		/// <param name="sum">The sum.</param>
		/// <param name="order">The order.</param>
		/// <param name="paymentItem">Payment item.</param>
		/// <param name="transactionId">Unique identifier of transaction.</param>
		/// <param name="pointOfSale">Point of sale info.</param>
		/// <param name="cashier">The cashier.</param>
		/// <param name="operationService">The operation service.</param>
		/// <param name="printer">The printer.</param>
		/// <param name="viewManager">The view manager.</param>
		/// <param name="context">Payment data context</param>
		/// <exception cref="PaymentActionFailedException">If operation cannot be completed or network call is null and this method contains 
		/// no long-running operations</exception>
		public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale,
			IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			PluginContext.Log.Info("Pay.");
			// Payment by vouchers is refused for prepayments.
			if (paymentItem.IsPrepay)
			{
				throw new PaymentActionFailedException(Language.CalnoZaPaymentProcessor_Pay_OperationCanTWorkFromPrepayments);
			}

			PluginContext.Log.Info($"Pay : OrderId {order.Id} / ");

			PluginContext.Log.Info("Try paymentSetCustomData.");
			// Only vouchers linked to this payment item by GroupId are written to the payment's
			// custom data, as JSON with count, issuer code and value. With none, the custom data
			// is not set.
			var paymentItemVouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId(order.Id).Where(v => v.GroupId == paymentItem.Id);
			if (paymentItemVouchers.Count() > 0)
			{
				var list = new List<VoucherContext>();
				foreach (var item in paymentItemVouchers)
				{
					list.Add(new VoucherContext
					{
						Count = item.Count.Value,
						EmitentCode = item.EmitentCode,
						Value = item.Sum.Value
					});
				}
				string data = JsonConvert.SerializeObject(list);
				context.SetCustomData(data);

				PluginContext.Log.Debug(data);
			}

			PluginContext.Log.Info("paymentSetCustomData finished.");
		}
		/// <summary>
		/// Called when the user initiates payment. 
		/// 
		/// Plugin performs payment silently, or performs syncronous initialization of payment through network call 
		/// (you should call context.CompleteNetworkCallback() in result of successful response from network call).
		/// Plugin should NOT request data from the user!
		/// </summary>
		/// <param name="sum">The sum.</param>
		/// <param name="order">The order.</param>
		/// <param name="paymentItem">Payment item.</param>
		/// <param name="transactionId">Unique identifier of transaction.</param>
		/// <param name="pointOfSale">Point of sale info.</param>
		/// <param name="cashier">The cashier.</param>
		/// <param name="printer">The printer.</param>
		/// <param name="context">Payment data context</param>
		/// <exception cref="PaymentActionFailedException">If operation cannot be completed or network call is null and this method contains 
		/// no long-running operations</exception>
		public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
			IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
		{
			PluginContext.Log.Info("PaySilently.");

		}
		/// <summary>
		/// Returns payment of an order to customer or hall.
		/// </summary>
		/// <param name="sum">The sum.</param>
		/// <param name="orderId">The order id.</param>
		/// <param name="paymentTypeId">The payment type id.</param>
		/// <param name="transactionId">The transaction id.</param>
		/// <param name="pointOfSale">The point of sale.</param>
		/// <param name="cashier">The cashier.</param>
		/// <param name="printer">The printer.</param>
		/// <param name="viewManager">The view manager.</param>
		/// <param name="context">Payment data context</param>
		public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale,
			IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
		{
			// Electronic vouchers (Card) are reported as not returnable, but the return
			// continues. The slip still lists all vouchers, and then paper vouchers are refunded.
			var vouchers = PluginHelpers.DBVoucher.GetVouchersByOrderId((Guid)orderId);
			if (vouchers.Any(l => l.Type == (int) EnumPagamentoTypology.Card))
			{
				PluginContext.Log.Error(
						$"ReturnPayment: in  Order : {orderId} founded Electronic payment their can't be returned!");
				PluginContext.Operations.AddErrorMessage(
						string.Format(
							Language.CalnoZaPaymentProcessor_ReturnPayment_ReturnPaymentInOrder0FoundedElectronicPaymentTheirCanTBeReturned,
							orderId), PaymentSystemName);
			}

			var vouch = new XElement("doc");

			// The slip is built before the vouchers are removed, so it still lists every voucher
			// of the order.
			PluginHelpers.PrintVouchersInfo(vouchers, ref vouch, true);

			RemoveAllVouchersFromOrder(PluginContext.Operations.GetOrderById((Guid)orderId), viewManager);

			ReceiptSlip receiptSlip = new ReceiptSlip
			{
				Doc = vouch
			};

			if (printer != null)
			{
				PluginContext.Log.Debug("Try to print.");
				printer.Print(receiptSlip);
				PluginContext.Log.Debug("Printed.");
			}
			else
			{
				PluginContext.Log.Error("Printer not configured.");
			}

			PluginContext.Log.Info("ReturnPayment.");
		}
		/// <summary>
		/// Returns payment to customer or hall. If is impossible perform operation 
		/// silently this method is not called.
		/// </summary>
		/// <param name="sum">The sum.</param>
		/// <param name="orderId">The order id.</param>
		/// <param name="paymentTypeId">The payment type id.</param>
		/// <param name="pointOfSale">The point of sale.</param>
		/// <param name="cashier">The cashier.</param>
		/// <param name="printer">The printer.</param>
		/// <param name="viewManager">The view manager.</param>
		public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale,
			IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
		{
			PluginContext.Log.Info("ReturnPaymentWithoutOrder. Operation not supported.");
		}
		/// <summary>
		/// Initializes a new instance of the <see cref="CalnoZaPaymentProcessor"/> class.
		/// </summary>
		public CalnoZaPaymentProcessor()
		{
			try
			{
				GetAdditionalDishToMealVoucher();
			}
			catch
			{
				PluginContext.Operations.AddErrorMessage(
					string.Format(Language.Product0WithOpenPriceNotConfiguredDonTForgetCreateThisProductAndWriteIntoConfigurationFile, PluginHelpers.Config.ProductNumber),
				PaymentSystemName);

				PluginContext.Log.Error("CalnoZaPayment : Product \"" + PluginHelpers.Config.ProductNumber + "\" with open price not configured. ");
			}
		}
		#endregion

		#region IDisposable
		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
		}
		#endregion

		#region Property
		/// <summary>
		/// Gets the payment system key.
		/// </summary>
		/// <value>The payment system key.</value>
		public string PaymentSystemKey => "CalnoZaPayment";
		/// <summary>
		/// Gets the name of the payment system.
		/// </summary>
		/// <value>The name of the payment system.</value>
		public string PaymentSystemName => "CalnoZaPayment";

		#endregion
	}
}
