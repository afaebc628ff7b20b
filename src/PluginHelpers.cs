using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.SellaRel.Properties;
using Resto.Front.Api.SellaRel.Resources;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SellaRel
{
	public static class PluginHelpers
	{
		/// <summary>
		/// The configuration file, beside the plug-in's assembly.
		/// </summary>
		public static string ConfigFile => Path.Combine(Path.GetDirectoryName(typeof(PluginHelpers).Assembly.Location), "SellaRel.config.json");

		public static SellaRelConfig Config { get; private set; }

		public static CalnoZaPaperVoucher DBVoucher => new CalnoZaPaperVoucher();

		/// <summary>
		/// Reads the configuration file, written first from the defaults of Properties.Settings
		/// where it is missing.
		/// </summary>
		public static void ReloadConfig() {
			if (!File.Exists(ConfigFile)) {
				Settings settings = Settings.Default;
				File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(new SellaRelConfig {
					DebugMode = settings.DebugMode,
					DebugButton = settings.DebugButton,
					TerminalPort = settings.TerminalPort,
					TerminalTimeout = settings.TerminalTimeout,
					TerminalIpAddress = settings.TerminalIpAddress,
					DiscountSystem = settings.DiscountSystem,
					PrintToPos = settings.PrintToPos,
					ProductNumber = settings.ProductNumber,
					MaxPaperVoucherInOrder = settings.MaxPaperVoucherInOrder,
					OfflineToVoucher = settings.OfflineToVoucher,
					DateBeforeAt = settings.DateBeforeAt,
					ClientCheque = settings.ClientCheque.Cast<string>().ToList()
				}, Formatting.Indented));
			}
			Config = JsonConvert.DeserializeObject<SellaRelConfig>(File.ReadAllText(ConfigFile));
		}

		public static string menuSelect(CalnoZaPaymentButtonMenu item) {
			return item.Name;
		}

		/// <summary>
		/// The card's balance; a card with no vouchers or a zero sum is a failure. Unless
		/// showOnlyErrors, the balance is shown to the cashier.
		/// </summary>
		public static bool GetResultInfo(StatusPPBalance balance, Guid orderId, IViewManager viewManager, bool showOnlyErrors = false) {
			if (!GetResultInfo(balance, Language.CanTGetBalanceInformationFromCard, viewManager, true))
				return false;
			if (balance.NumberOfVouchersAvailiable <= 0 || balance.DisposableSum <= 0m) {
				Tell(viewManager, Language.HostAnswerNNoExistsVouchersOrSumEquals000);
				return false;
			}
			if (!showOnlyErrors)
				viewManager.ShowOkPopup(Language.GetBalanceCard, $"{Language.CardNumber}: {balance.CardNumber.HideCardNumber()}\n" +
					$"{Language.Vouchers}: {balance.NumberOfVouchersAvailiable}\n{Language.Sum}: {balance.DisposableSum:F2}");
			return true;
		}

		/// <summary>
		/// A card payment: a card that paid with no vouchers is a failure.
		/// </summary>
		public static bool GetResultInfo(StatusPPPayment payment, Guid orderId, List<NumeroBuoniUtilizzati> vouchers, IViewManager viewManager, bool showOnlyErrors = false) {
			if (!GetResultInfo(payment, Language.CanTMakePaymentActionByCard, viewManager, showOnlyErrors, true))
				return false;
			if (vouchers?.Any(v => v.NumeroBuoni > 0) == true)
				return true;
			Tell(viewManager, Language.HostAnswerNNoExistsVouchersOrSumEquals000);
			return false;
		}

		public static bool GetResultInfo(StatusPPPayment payment, Guid orderId, string barCode, IViewManager viewManager, bool showOnlyErrors = false) {
			return GetResultInfo(payment, $"{Language.CanTExecutePaymentWithThisVoucherInformation} {barCode}", viewManager, showOnlyErrors, true);
		}

		public static bool GetResultInfo(StatusPPRefund refund, Guid orderId, string voucherNumber, IViewManager viewManager, bool showOnlyErrors = false) {
			return GetResultInfo(refund, $"{Language.Voucher} {voucherNumber}", viewManager, showOnlyErrors);
		}

		public static bool GetResultInfo(StatusPPDayTotal dayTotal, IViewManager viewManager) {
			return GetResultInfo(dayTotal, Language.TotalByVouchers, viewManager, false);
		}

		/// <summary>
		/// True where the terminal answered with success. A missing answer or a failure is told to
		/// the cashier with the result codes and their texts, under the operation; a success only
		/// unless showOnlyErrors, and without the operation where it tells a failure.
		/// </summary>
		private static bool GetResultInfo(StatusPPResultAnswerCode answer, string operation, IViewManager viewManager, bool showOnlyErrors, bool operationTellsFailure = false) {
			if (answer == null) {
				Tell(viewManager, $"{operation}\n{string.Format(Language.HostAnswerN0, Language.NoConnectionToHost)}");
				return false;
			}
			string result = $"{string.Format(Language.HostAnswer01HostMessage2, answer.Result, HelpersToResultCodes.GetDescriptionByResult(answer.Result), answer.HostMessage)}\n" +
				string.Format(Language.HostAnswerGT01HostMessage2, answer.ResultGT, HelpersToResultCodes.GetDescriptionByResult(answer.ResultGT), answer.HostMessage);
			string text = $"{operation}\n{result}";
			if (!HelpersToResultCodes.IsSuccess(answer)) {
				Tell(viewManager, text);
				return false;
			}
			if (!showOnlyErrors)
				PluginContext.Operations.AddNotificationMessage(operationTellsFailure ? result : text, Name.PaymentSystemName, TimeSpan.FromSeconds(4));
			return true;
		}

		private static void Tell(IViewManager viewManager, string text) {
			PluginContext.Log.Warn(text);
			if (viewManager != null)
				viewManager.ShowErrorPopup(text);
			else
				PluginContext.Operations.AddErrorMessage(text, Name.PaymentSystemName);
		}

		/// <summary>
		/// Lists the vouchers (number, issuer, value, state) and, where withTotals, their totals.
		/// </summary>
		public static void PrintVouchersInfo(List<Vouchers> vouchers, ref XElement doc, bool withTotals) {
			foreach (Vouchers voucher in vouchers)
				doc.Add(new XElement("pair",
					new XAttribute("left", $"{(voucher.Type == (int) EnumPagamentoTypology.Card ? voucher.CardVoucher.HideCardNumber() : voucher.CardVoucher)} {voucher.Emitent}"),
					new XAttribute("right", $"{voucher.Count} x {voucher.Sum:F2} {(EnumVoucherState) voucher.State}")));
			if (withTotals)
				doc.Add(new XElement("pair",
					new XAttribute("left", $"{Language.Total}: {vouchers.Sum(v => v.Count)} {Language.Vouchers}"),
					new XAttribute("right", $"{vouchers.Sum(v => v.TotalSum):F2}")));
		}

		/// <summary>
		/// The report of the vouchers used in the shift: paper ones, then electronic ones by card,
		/// then the total. Where closing, it is marked as the shift's closing report.
		/// </summary>
		public static XElement PrintUsedVouchersInSession(IReceiptPrinter printer, int shiftId, bool closing) {
			var doc = new XElement("doc", new XElement("center", $"{Language.SessionReportCalnoZa} #{shiftId}"));
			if (closing)
				doc.Add(new XElement("center", $"{Language.CloseSession} {DateTime.Now:yyyy-MM-dd HH:mm:ss}"));
			List<Vouchers> vouchers = DBVoucher.GetVouchersByShiftId(shiftId);

			doc.Add(new XElement("left", Language.PrintCartaceo));
			PrintVouchersInfo(vouchers.Where(v => v.Type != (int) EnumPagamentoTypology.Card).ToList(), ref doc, true);

			doc.Add(new XElement("left", Language.PrintElettronico));
			foreach (var card in vouchers.Where(v => v.Type == (int) EnumPagamentoTypology.Card).GroupBy(v => v.CardVoucher)) {
				doc.Add(new XElement("left", $"{Language.ByCard} {card.Key.HideCardNumber()}"));
				PrintVouchersInfo(card.ToList(), ref doc, true);
			}

			doc.Add(new XElement("np"));
			doc.Add(new XElement("pair",
				new XAttribute("left", Language.TotalByVouchers),
				new XAttribute("right", $"{vouchers.Sum(v => v.TotalSum):F2}")));
			return doc;
		}
	}
}
