/*
 * Builds the unframed command bodies sent to the pinpad and parses its status replies. Each
 * builder starts with an EnumCommand byte and appends fixed-width ASCII fields, padded with zeros
 * or spaces, plus single enum bytes. Protocol88Packets.FrameMessage then wraps the body for the
 * wire. The print-to-POS flag in the payment, balance and day-total bodies is read from
 * PluginHelpers.Config on every call. StatusPPParse works the other way: it strips the frame and
 * hands the ASCII record to the response class that matches the command byte.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.SellaRel
{
	public static class Protocol88Messages {
		/// <summary>
		/// A refund is a voucher payment sent with the storno flag, which makes the command byte Refund
		/// (10) instead of Payment (8).
		/// </summary>
		public static byte[] Refund(decimal sum, string barCode, string cashNumber, int RecieptNumber, string operatorCode, string rfu = "00000000") {
			return Protocol88Messages.Payment(sum, barCode, cashNumber, RecieptNumber, operatorCode, EnumPagamentoTypology.Voucher, rfu, isStorno: true);
		}

		/// <summary>
		/// Body layout, 101 bytes when every field fits its width: command (1), typology (1), sum
		/// in cents as 12 digits, bar code (50), RFU (8), print flag (1), cash number (8), receipt
		/// number (8) and operator code (12).
		/// </summary>
		public static byte[] Payment(decimal sum, string barCode, string cashNumber, int RecieptNumber, string operatorCode, EnumPagamentoTypology enumPagamentoTypology, string rfu = "00000000", bool isStorno = false) {
			EnumPrintDataToPos enumPrintDataToPos = PluginHelpers.Config.PrintToPos ? EnumPrintDataToPos.Enabled : EnumPrintDataToPos.Disabled;

			// A cash number longer than 8 characters or an operator code longer than 12 makes a
			// padding count negative. The string constructor then throws
			// ArgumentOutOfRangeException.
			if (barCode.Length > 50)
				throw new Exception("Incorrect Barcode length");

			if (rfu.Length < 1 && rfu.Length > 8)
				throw new Exception("Incorrect RFU length");

			byte command_type = isStorno ? (byte) EnumCommand.Refund : (byte) EnumCommand.Payment;

			// 12.34 becomes "000000001234". The cast to long drops any fraction of a cent, so
			// 12.345 also gives 1234.
			byte[] sum_b = System.Text.Encoding.ASCII.GetBytes(((long) (100 * sum)).ToString("000000000000"));

			// Voucher bar codes are padded on the right with spaces and card ones with zeros, so
			// an empty card bar code becomes 50 zeros.
			byte[] barCode_b = System.Text.Encoding.ASCII.GetBytes(barCode + new string(' ', 50 - barCode.Length));
			if (enumPagamentoTypology.Equals(EnumPagamentoTypology.Card)) {
				barCode_b = System.Text.Encoding.ASCII.GetBytes(barCode + new string('0', 50 - barCode.Length));
			}

			// RFU, cash number and operator code are right-aligned with leading zeros; for
			// example, cash number "12" becomes "00000012".
			byte[] rfu_b = System.Text.Encoding.ASCII.GetBytes(new string('0', 8 - rfu.Length) + rfu);

			byte[] cashNumber_b = System.Text.Encoding.ASCII.GetBytes(new string('0', 8 - cashNumber.Length) + cashNumber);

			byte[] RecieptNumber_b = System.Text.Encoding.ASCII.GetBytes(RecieptNumber.ToString("00000000"));

			byte[] operatorCode_b = System.Text.Encoding.ASCII.GetBytes(new string('0', 12 - operatorCode.Length) + operatorCode);

			List<byte> buffer_common = new List<byte> {
				command_type,
				(byte) enumPagamentoTypology
			};

			buffer_common.AddRange(sum_b);
			buffer_common.AddRange(barCode_b);
			buffer_common.AddRange(rfu_b);
			buffer_common.Add((byte) enumPrintDataToPos);
			buffer_common.AddRange(cashNumber_b);
			buffer_common.AddRange(RecieptNumber_b);
			buffer_common.AddRange(operatorCode_b);
			PluginContext.Log.Debug($"Protocol88Message.{(isStorno ? "Refund" : "Payment")} :: Sum : {sum} / BarCode : {barCode} / CashNumber : {cashNumber} /" +
			 $" RecieptNumber : {RecieptNumber} /" + $" OperatorCode : {operatorCode} / RFU : {rfu} /" +
			 $" PagamentoTypology : {enumPagamentoTypology} /" + $" PrintToPos : {enumPrintDataToPos}");
			return buffer_common.ToArray();
		}

		/// <summary>
		/// Body: command byte, RFU (8), print flag and the card-balance mode byte, 11 bytes in all.
		/// </summary>
		public static byte[] Balance(string rfu = "00000000", EnumSaldoCard enumSaldoCard = EnumSaldoCard.RechargeEnabled) {
			EnumPrintDataToPos enumPrintDataToPos = PluginHelpers.Config.PrintToPos ? EnumPrintDataToPos.Enabled : EnumPrintDataToPos.Disabled;

			if (rfu.Length < 1 && rfu.Length > 8)
				throw new Exception("Incorrect RFU length");

			byte[] rfu_b = System.Text.Encoding.ASCII.GetBytes(new string('0', 8 - rfu.Length) + rfu);

			List<byte> buffer_common = new List<byte> { (byte) EnumCommand.Balance };

			buffer_common.AddRange(rfu_b);
			buffer_common.Add((byte) enumPrintDataToPos);
			buffer_common.Add((byte) enumSaldoCard);
			PluginContext.Log.Debug($"Protocol88Message.Balance :: RFU : {rfu} / PrintToPos : {enumPrintDataToPos} / SaldoCard : {enumSaldoCard}");
			return buffer_common.ToArray();
		}

		/// <summary>
		/// Body: command byte, the date as two-digit year, month and day, RFU (8) and the print
		/// flag, 16 bytes in all.
		/// </summary>
		public static byte[] DayTotal(DateTime dateTime, string rfu = "00000000") {
			EnumPrintDataToPos enumPrintDataToPos = PluginHelpers.Config.PrintToPos ? EnumPrintDataToPos.Enabled : EnumPrintDataToPos.Disabled;

			if (rfu.Length < 1 && rfu.Length > 8)
				throw new Exception("Incorrect RFU length");

			byte[] rfu_b = System.Text.Encoding.ASCII.GetBytes(new string('0', 8 - rfu.Length) + rfu);

			byte[] dateTime_b = System.Text.Encoding.ASCII.GetBytes(dateTime.ToString("yyMMdd"));

			List<byte> buffer_common = new List<byte> { (byte) EnumCommand.DayTotal };

			buffer_common.AddRange(dateTime_b);
			buffer_common.AddRange(rfu_b);
			buffer_common.Add((byte) enumPrintDataToPos);
			PluginContext.Log.Debug($"Protocol88Message.DayTotal :: DateTime : {dateTime} /" + $" RFU : {rfu} /" + $" PrintToPos : {enumPrintDataToPos}");
			return buffer_common.ToArray();
		}

		/// <summary>
		/// Status request: command byte, RFU (8) and one byte telling the terminal whether a
		/// payment is in progress, 10 bytes in all. Protocol88 sets inProgress when it polls for
		/// the outcome of a payment or refund.
		/// </summary>
		public static byte[] StatusPP(bool inProgress, string rfu = "00000000") {
			byte paymentStatus = inProgress ? (byte) EnumMasterPaymentStatus.InProgress : (byte) EnumMasterPaymentStatus.NoPayment;
			if (rfu.Length < 1 && rfu.Length > 8)
				throw new Exception("Incorrect RFU length");

			byte[] rfu_b = System.Text.Encoding.ASCII.GetBytes(new string('0', 8 - rfu.Length) + rfu);

			List<byte> buffer_common = new List<byte> { (byte) EnumCommand.StatusPP };

			buffer_common.AddRange(rfu_b);
			buffer_common.Add(paymentStatus);
			PluginContext.Log.Debug($"Protocol88Message.StatusPP :: PaymentStatus : {paymentStatus} /" + $" RFU : {rfu}");
			return buffer_common.ToArray();
		}

		/// <summary>
		/// Returns null for any reply it cannot frame, which callers treat as "keep polling". The
		/// four ASCII digits after SOH count the body plus 2; the payload starts after the 6-byte
		/// SOH+length+STX header. Subtracting 2 leaves the body without the trailing ETX, so the
		/// first payload byte is the command code and the rest is the ASCII record.
		/// </summary>
		public static StatusPPAnswer StatusPPParse(byte[] messageFull) {
			// An array shorter than the six-byte header cannot hold a payload.
			if (messageFull == null || messageFull.Length < 6) {
				return null;
			}

			byte[] count_b = new byte[4];
			Array.Copy(messageFull, 1, count_b, 0, 4);
			long count;

			try {
				// Non-numeric length digits make Convert throw, and that is mapped to null. Length
				// digits of 0012 give a count of 10.
				count = Convert.ToInt32(System.Text.Encoding.ASCII.GetString(count_b)) - 2;
			} catch {
				return null;
			}

			// The count must be positive and fit in the array after the header; otherwise the
			// reply is dropped.
			if (count < 1 || count > messageFull.Length - 6) {
				return null;
			}

			byte[] message_b = new byte[count];
			Array.Copy(messageFull, 6, message_b, 0, count);

			List<byte> message_list = new List<byte>(message_b);
			// message_list drops the command byte so that only the ASCII record is decoded.
			// message_b keeps it, so the state byte of a StatusPP reply sits at index 1.
			message_list.RemoveRange(0, 1);

			StatusPPAnswer result = new StatusPPAnswer {
				PinpadCommand = (EnumCommand) message_b[0],
			};

			string message = string.Empty;
			// A record of one character or none stays the empty string.
			if (message_list.Count > 1) {
				message = System.Text.Encoding.ASCII.GetString(message_list.ToArray());
			}

			// For a StatusPP reply the terminal state comes from the second byte. Other known
			// codes build the matching record from the ASCII text, and an unknown code returns an
			// answer with only PinpadCommand set. The record constructors read fixed offsets, so a
			// record shorter than they expect throws out of this method instead of returning null.
			switch (result.PinpadCommand) {
				case EnumCommand.StatusPP:
					if (message_b.Length < 2) {
						return null;
					}
					result.EnumPPStates = (EnumPPStateResponse) message_b[1];
					break;
				case EnumCommand.DayTotal:
					result.DayTotal = new StatusPPDayTotal(message);
					break;
				case EnumCommand.Balance:
					result.Balance = new StatusPPBalance(message);
					break;
				case EnumCommand.Payment:
					result.Payment = new StatusPPPayment(message);
					break;
				case EnumCommand.Refund:
					result.Refund = new StatusPPRefund(message);
					break;
			}

			return result;
		}
	}
}
