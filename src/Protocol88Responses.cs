/*
 * Decodes the ASCII records inside pinpad replies into typed answers by cutting fixed-offset
 * substrings. Every record starts with the 45-character result block read by
 * StatusPPResultAnswerCode. Payment and refund records then add a typology digit, while balance
 * and day-total records add a restaurant code and terminal id through StatusPPHeader. Variable
 * parts, such as voucher denominations, day-total rows and printable rows, are sized by a count or
 * length field read just before them. The payment and refund classes also have debug constructors
 * that build an answer without any terminal reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;

namespace Resto.Front.Api.SellaRel
{
	/// <summary>
	/// Result of one status poll. PinpadCommand says which record is filled, and EnumPPStates is
	/// set only for a StatusPP reply. StatusPPParse fills at most one of the record properties per
	/// answer.
	/// </summary>
	public class StatusPPAnswer {
		public EnumCommand PinpadCommand { get; set; }

		public EnumPPStateResponse EnumPPStates { get; set; }

		public StatusPPDayTotal DayTotal { get; set; }

		public StatusPPBalance Balance { get; set; }

		public StatusPPPayment Payment { get; set; }

		public StatusPPRefund Refund { get; set; }
	}

	/// <summary>
	/// Adds the restaurant code at offset 45 (16 characters) and the terminal id at 61 (8
	/// characters), so subclass fields start at 69.
	/// </summary>
	public class StatusPPHeader : StatusPPResultAnswerCode {
		public StatusPPHeader(string message) : base(message) {
			RestuarantCode = message.Substring(45, 16);
			TerminalId = message.Substring(61, 8);
		}

		public string RestuarantCode { get; set; }

		public string TerminalId { get; set; }
	}

	/// <summary>
	/// Balance record from offset 69: card number (16), vouchers available (8), spendable sum in
	/// cents (12), technology (3), issuer id (8) and description (24). These are followed by the
	/// authorisation type (1) and code (8), the recharged voucher count (8) and sum (12), and five
	/// 24-character print lines. Last come a 4-digit length at 289 and that many characters of
	/// printable rows from 293.
	/// </summary>
	public class StatusPPBalance : StatusPPHeader {
		public StatusPPBalance(string message) : base(message) {
			CardNumber = message.Substring(69, 16);
			NumberOfVouchersAvailiable = Convert.ToInt32(message.Substring(85, 8));
			// The field is parsed as Int32 and divided by 100, so "000000012345" gives 123.45.
			DisposableSum = (decimal) Convert.ToInt32(message.Substring(93, 12)) / 100;
			DisposableSum = Math.Round(DisposableSum, 2, MidpointRounding.ToEven);
			TransactionTechnology = message.Substring(105, 3);
			EmitentId = message.Substring(108, 8);
			EmitentDescription = message.Substring(116, 24).Trim();
			EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
			// Only F, in either case, means offline; any other character, including a blank,
			// counts as online.
			AuthType = message.Substring(140, 1).ToUpper().Equals("F") ? EnumAuthType.Offline : EnumAuthType.Online;
			AuthCode = message.Substring(141, 8);
			TotalAmountOfRechargedVouchers = message.Substring(149, 8).ToInt();
			TotalAmountOfRechargedVouchersSum = message.Substring(157, 12).ToCurrency();
			HeaderClashRow1 = message.Substring(169, 24).Trim();
			HeaderClashRow2 = message.Substring(193, 24).Trim();
			HeaderClashRow3 = message.Substring(217, 24).Trim();
			Line1ClashTrailer = message.Substring(241, 24).Trim();
			Line2ClashTrailer = message.Substring(265, 24).Trim();

			// This is a character count, not a row count: it is the length of the block handed to
			// GetList.
			int numClashRows = message.Substring(289, 4).ToInt();
			ClashRows = StatusPPBalanceClashRow.GetList(message.Substring(293, numClashRows));
		}

		public string CardNumber { get; set; }

		public int NumberOfVouchersAvailiable { get; set; }

		public decimal DisposableSum { get; set; }

		public string TransactionTechnology { get; set; }

		public string EmitentId { get; set; }

		public string EmitentDescription { get; set; }

		public string EmitentToPrint { get; set; }

		public EnumAuthType AuthType { get; set; }

		public string AuthCode { get; set; }

		public int TotalAmountOfRechargedVouchers { get; set; }

		public decimal TotalAmountOfRechargedVouchersSum { get; set; }

		public string HeaderClashRow1 { get; set; }

		public string HeaderClashRow2 { get; set; }

		public string HeaderClashRow3 { get; set; }

		public string Line1ClashTrailer { get; set; }

		public string Line2ClashTrailer { get; set; }

		public List<StatusPPBalanceClashRow> ClashRows { get; set; }
	}

	/// <summary>
	/// One printable row. Length is 24 or 48 as GetList chooses, and Text is trimmed.
	/// </summary>
	public class StatusPPBalanceClashRow {
		public int Length { get; set; }

		public string Text { get; set; }

		/// <summary>
		/// Splits the block into 25-char rows: a digit type followed by 24 text characters. Types 3
		/// to 9 mark a 48-char row and skip a further 24 characters. A non-digit type byte skips its
		/// 25-char slot.
		/// </summary>
		public static List<StatusPPBalanceClashRow> GetList(string message) {
			List<StatusPPBalanceClashRow> result = new List<StatusPPBalanceClashRow>();

			for (int i = 0; i < message.Length; i += 25) {
				// For type digit 3, the row reads 48 characters from i+1. The body then adds 24
				// and the loop adds 25, so the next type digit is read at i+49.
				if (int.TryParse(message.Substring(i, 1), out int length)) {
					result.Add(new StatusPPBalanceClashRow {
						Length = length < 3 ? 24 : 48,
						Text = message.Substring(i + 1, length < 3 ? 24 : 48).Trim()
					});

					if (length >= 3) {
						i += 24;
					}
				}
			}

			return result;
		}
	}

	/// <summary>
	/// After the header, a 4-digit row count at offset 69 is followed by that many 84-character
	/// rows from 73. A count of 2 therefore takes 168 characters. With a count of 0, Rows stays
	/// null.
	/// </summary>
	public class StatusPPDayTotal : StatusPPHeader {
		public StatusPPDayTotal(string message) : base(message) {
			int count = Convert.ToInt32(message.Substring(69, 4));
			if (count > 0) {
				Rows = StatusPPDayTotalRows.GetList(message.Substring(73, 84 * count));
			}
		}

		public List<StatusPPDayTotalRows> Rows { get; set; }
	}

	/// <summary>
	/// One 84-character row: issuer id (8), issuer description (24), voucher type (8) and its
	/// description (24), number of vouchers (8) and amount (12).
	/// </summary>
	public class StatusPPDayTotalRows {
		public StatusPPDayTotalRows(string message) {
			EmitentId = message.Substring(0, 8).Trim();
			EmitentDescription = message.Substring(8, 24).Trim();
			EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
			TypoBuno = message.Substring(32, 8);
			TypoBunoDescription = message.Substring(40, 24);
			NumeroBuoni = message.Substring(64, 8).ToInt();
			Price = message.Substring(72, 12).ToCurrency();
		}

		public string EmitentId { get; set; }

		public string EmitentDescription { get; set; }

		public string EmitentToPrint { get; }

		public string TypoBuno { get; set; }

		public string TypoBunoDescription { get; set; }

		public int NumeroBuoni { get; set; }

		public decimal Price { get; set; }

		/// <summary>
		/// Cuts the block into consecutive 84-character slices. A block whose length is not a
		/// multiple of 84 throws on its last slice.
		/// </summary>
		public static List<StatusPPDayTotalRows> GetList(string message) {
			List<StatusPPDayTotalRows> result = new List<StatusPPDayTotalRows>();

			for (int i = 0; i < message.Length; i += 84) {
				result.Add(new StatusPPDayTotalRows(message.Substring(i, 84)));
			}

			return result;
		}
	}

	/// <summary>
	/// The typology digit picks the detail layout. Card gets the electronic record; every other
	/// typology gets the voucher record.
	/// </summary>
	public class StatusPPPayment : StatusPPPaymentRefundPrefix {
		public StatusPPPayment(string message) : base(message) {
			if (this.Type.Equals(EnumPagamentoTypology.Card)) {
				this.StatusPPPaymentDetail = new StatusPPPaymentElectronic(message);
			} else {
				this.StatusPPPaymentDetail = new StatusPPPaymentVoucher(message);
			}
		}

		/// <summary>
		/// With debug false, the base stays empty and StatusPPPaymentDetail stays null.
		/// </summary>
		public StatusPPPayment(decimal sum, decimal voucherSum, Emitent emitent, bool debug) : base(debug) {
			if (debug) {
				this.StatusPPPaymentDetail = new StatusPPPaymentVoucher(debug: true, sum, voucherSum, emitent);
			}
		}

		public IStatusPPPayment StatusPPPaymentDetail;
	}

	/// <summary>
	/// Card payment record from offset 46, after the result block and typology digit. The fixed
	/// part runs to offset 202. After it come 20 characters per denomination used, the total
	/// voucher count (8) and amount (12), five 24-character print lines, and a 4-digit length of
	/// the printable rows. Every offset from there on is therefore computed from
	/// NumeroTagliValoreUtilizzati.
	/// </summary>
	public class StatusPPPaymentElectronic : IStatusPPPayment {
		public StatusPPPaymentElectronic(string message) {
			DataLength = message.Substring(46, 4).ToInt();
			CardNumber = message.Substring(50, 16);
			NumberOfVouchers = message.Substring(66, 8).ToInt();
			ResultSum = message.Substring(74, 12).ToCurrency();
			ChangeSum = message.Substring(86, 12).ToCurrency();
			IntegrSum = message.Substring(98, 12).ToCurrency();
			// ParseExact with the invariant culture throws on a malformed date field, so the whole
			// answer fails to build.
			Date = DateTime.ParseExact(message.Substring(110, 12), "yyMMddHHmmss", CultureInfo.InvariantCulture);
			RestuarantCode = message.Substring(122, 16);
			TerminalId = message.Substring(138, 8);
			CardType = message.Substring(146, 3);
			EmitentId = message.Substring(149, 8);
			EmitentDescription = message.Substring(157, 24).Trim();
			EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
			TypoBuno = message.Substring(181, 8);
			AuthType = message.Substring(189, 1).ToUpper().Equals("F") ? EnumAuthType.Offline : EnumAuthType.Online;
			AuthCode = message.Substring(190, 8);
			NumeroTagliValoreUtilizzati = message.Substring(198, 4).ToInt();
			// For example, 2 denominations take 40 characters, so the total voucher count starts
			// at 242 and the amount at 250.
			int numeroTagliValoreLength = 20 * NumeroTagliValoreUtilizzati;
			int startIndex = 202 + numeroTagliValoreLength;
			NumeroBuoniUtilizzatiList = NumeroBuoniUtilizzati.GetList(message.Substring(202, numeroTagliValoreLength));
			NumeroComplessivoBuoni = message.Substring(startIndex, 8);
			startIndex += 8;
			ImportoComplessivoBuoni = message.Substring(startIndex, 12).ToCurrency();
			startIndex += 12;
			HeaderClashRow1 = message.Substring(startIndex, 24);
			startIndex += 24;
			HeaderClashRow2 = message.Substring(startIndex, 24);
			startIndex += 24;
			HeaderClashRow3 = message.Substring(startIndex, 24);
			startIndex += 24;
			Line1ClashTrailer = message.Substring(startIndex, 24);
			startIndex += 24;
			Line2ClashTrailer = message.Substring(startIndex, 24);
			startIndex += 24;

			// startIndex now points at the 4-digit length, and the rows start right after it.
			int numClashRows = message.Substring(startIndex, 4).ToInt();
			ClashRows = StatusPPBalanceClashRow.GetList(message.Substring(startIndex + 4, numClashRows));
		}

		// Totale Card >
		// Numero Tessera
		public string CardNumber { get; set; }

		// Totale numero Buoni
		public int NumberOfVouchers { get; set; }

		// Importo totale
		public decimal ResultSum { get; set; }

		// Resto da rendere
		public decimal ChangeSum { get; set; }

		// Importo da integrare
		public decimal IntegrSum { get; set; }

		//  Data / Time
		public DateTime Date { get; set; }

		// Tessera Ristorante
		public string RestuarantCode { get; set; }

		// Codice Terminale
		public string TerminalId { get; set; }

		// Tipo Card
		public string CardType { get; set; }

		// Emittente
		public string EmitentId { get; set; }

		// Descrizione Emittente
		public string EmitentDescription { get; set; }

		public string EmitentToPrint { get; }

		// Tipo Buono
		public string TypoBuno { get; set; }

		// Tipo Autorizzazione
		public EnumAuthType AuthType { get; set; }

		// Codice Autorizzazione
		public string AuthCode { get; set; }

		// Numero Tagli Valore utilizzati
		public int NumeroTagliValoreUtilizzati { get; set; }

		// Numero Buoni utilizzati
		public List<NumeroBuoniUtilizzati> NumeroBuoniUtilizzatiList { get; set; }

		// Numeros Totale Buoni
		public string NumeroComplessivoBuoni { get; set; }

		// Importo complessivo Buoni
		public decimal ImportoComplessivoBuoni { get; set; }

		//  Logo Pagamento
		public string HeaderClashRow1 { get; set; }

		// Messagio di accemso al pagamento
		public string HeaderClashRow2 { get; set; }

		// Messagio di accemso al pagamento
		public string HeaderClashRow3 { get; set; }

		// Messagio di invito al cliente
		public string Line1ClashTrailer { get; set; }

		// Messagio di invito al cliente
		public string Line2ClashTrailer { get; set; }

		// Messagi e caratteri grafici
		public List<StatusPPBalanceClashRow> ClashRows { get; set; }

		// Estensione lunghezza
		public int DataLength { get; set; }
	}

	/// <summary>
	/// One denomination entry of 20 characters: the number of vouchers (8) first, then the
	/// denomination's value (12).
	/// </summary>
	public class NumeroBuoniUtilizzati {
		// Taglio Valore
		public decimal VoucherSum { get; set; }

		// Numero Buoni utilizzati del presente taglio
		public int NumeroBuoni { get; set; }

		public static List<NumeroBuoniUtilizzati> GetList(string message) {
			List<NumeroBuoniUtilizzati> result = new List<NumeroBuoniUtilizzati>();

			List<string> listOfChunks = new List<string>(ChunksUpto(message, 20));

			foreach (string element in listOfChunks) {
				result.Add(new NumeroBuoniUtilizzati {
					NumeroBuoni = element.Substring(0, 8).ToInt(),
					VoucherSum = element.Substring(8, 12).ToCurrency()
				});
			}

			return result;
		}

		/// <summary>
		/// Yields slices of maxChunkSize characters, and the last slice may be shorter. GetList's
		/// fixed Substring calls throw on a slice shorter than 20 characters.
		/// </summary>
		private static IEnumerable<string> ChunksUpto(string str, int maxChunkSize) {
			for (int i = 0; i < str.Length; i += maxChunkSize) {
				yield return str.Substring(i, Math.Min(maxChunkSize, str.Length - i));
			}
		}
	}

	/// <summary>
	/// The first 45 characters of every record: the terminal's result code at 0 (2 digits), its
	/// host's result code at 2 (2 digits) and the host's message at 4 (41 characters).
	/// </summary>
	public class StatusPPResultAnswerCode {
		/// <summary>
		/// Lets StatusPPPaymentRefundPrefix build an answer without a record. Result, ResultGT and
		/// HostMessage then keep their defaults unless set.
		/// </summary>
		protected StatusPPResultAnswerCode() { }

		public StatusPPResultAnswerCode(string message) {
			Result = message.Substring(0, 2).ToInt();
			ResultGT = message.Substring(2, 2).ToInt();
			HostMessage = message.Substring(4, 41).Trim();
		}

		public int Result { get; set; }

		public int ResultGT { get; set; }

		public string HostMessage { get; set; }
	}

	/// <summary>
	/// Payment and refund records: the result codes, then the typology at offset 45 (1 digit).
	/// </summary>
	public class StatusPPPaymentRefundPrefix : StatusPPResultAnswerCode {
		public StatusPPPaymentRefundPrefix(string message) : base(message) {
			// The digit is cast straight to EnumPagamentoTypology, so an unexpected digit gives an
			// unnamed enum value rather than an error.
			Type = (EnumPagamentoTypology) message.Substring(45, 1).ToInt();
		}

		/// <summary>
		/// A debug answer is an approved one for a hand-entered voucher; with debug false nothing
		/// is set.
		/// </summary>
		public StatusPPPaymentRefundPrefix(bool debug) {
			if (debug) {
				ResultGT = 1;
				Type = EnumPagamentoTypology.VoucherHand;
			}
		}

		public EnumPagamentoTypology Type { get; set; }
	}

	/// <summary>
	/// Voucher payment record from offset 46: data length (4), the voucher's sum (12, cents), the
	/// change (12), the amount still due (12), date yyMMddHHmmss (12) and issuer id (8).
	/// </summary>
	public class StatusPPPaymentVoucher : IStatusPPPayment {
		public StatusPPPaymentVoucher(string message) {
			DataLength = message.Substring(46, 4).ToInt();
			ResultSum = message.Substring(50, 12).ToCurrency();
			ChangeSum = message.Substring(62, 12).ToCurrency();
			IntegrSum = message.Substring(74, 12).ToCurrency();
			// The date is parsed exactly with the invariant culture, so a malformed date field
			// throws.
			Date = DateTime.ParseExact(message.Substring(86, 12), "yyMMddHHmmss", CultureInfo.InvariantCulture);
			EmitentId = message.Substring(98, 8);
			EmitentToPrint = HelpersToResultCodes.GetDescriptionByEmitent(EmitentId);
		}

		/// <summary>
		/// A hand-entered voucher of voucherSum against the sum left to pay: a surplus is the
		/// change, a shortfall the amount still due.
		/// </summary>
		public StatusPPPaymentVoucher(bool debug, decimal sum, decimal voucherSum, Emitent emitent) {
			// Example: with 8.00 left to pay, a 10.00 voucher gives 2.00 change and nothing due,
			// while a 5.00 voucher gives no change and 3.00 due. Date is the local time at
			// construction. A null emitent leaves both issuer fields null.
			Date = DateTime.Now;
			ResultSum = voucherSum;
			ChangeSum = Math.Max(voucherSum - sum, 0m);
			IntegrSum = Math.Max(sum - voucherSum, 0m);
			EmitentId = emitent?.Code;
			EmitentToPrint = emitent?.Description;
		}

		public decimal ResultSum { get; set; }

		public decimal ChangeSum { get; set; }

		public decimal IntegrSum { get; set; }

		public DateTime Date { get; set; }

		public string EmitentId { get; set; }

		public string EmitentToPrint { get; set; }

		public int DataLength { get; set; }
	}

	/// <summary>
	/// Refund record from offset 46: the refunded sum (12, cents), date yyMMddHHmmss (12) and the
	/// authorisation type (1, "F" where the terminal authorised it offline).
	/// </summary>
	public class StatusPPRefund : StatusPPPaymentRefundPrefix {
		public StatusPPRefund(string message) : base(message) {
			StornoSum = message.Substring(46, 12).ToCurrency();
			// A malformed date field makes ParseExact throw, so the refund answer is not built.
			Date = DateTime.ParseExact(message.Substring(58, 12), "yyMMddHHmmss", CultureInfo.InvariantCulture);
			AuthType = message.Substring(70, 1).ToUpper().Equals("F") ? EnumAuthType.Offline : EnumAuthType.Online;
		}

		/// <summary>
		/// Only the date is set here, to local now; StornoSum stays zero.
		/// </summary>
		public StatusPPRefund(bool debug) : base(debug) {
			Date = DateTime.Now;
		}

		public EnumAuthType AuthType { get; set; }

		public DateTime Date { get; set; }

		public decimal StornoSum { get; set; }
	}
}
