/*
 * Tests the plugin's rules directly, without a terminal: how a terminal message is framed and
 * parsed, how each record is built and read back at its fixed offsets, how voucher states in the
 * database decide what an order shows and what is sent again, how host answers reach the cashier,
 * and how the configuration file is rebuilt from defaults. The local helpers build a record as
 * ASCII text, frame it like a terminal reply and parse it, so each field sits at the offset a real
 * answer would use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Xunit;

namespace Resto.Front.Api.SellaRel.Tests
{
    /// <summary>The rules that the jobs rest on: the terminal's frames and records, the voucher
    /// states in the database, the terminal's answers told to the cashier, the configuration.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Every reply record starts this way: "00", a two-digit host result that is read back as
        /// ResultGT (for example "06" gives 6), and a host message padded to 41 characters, which
        /// is read back trimmed.
        /// </summary>
        private static string Header(string hostResult) => "00" + hostResult + "HOST MESSAGE".PadRight(41);

        /// <summary>
        /// A balance record with a chosen voucher count and a twelve-digit amount in cents, so
        /// "000000001500" is read back as 15. The trailing rows are the receipt lines, each a
        /// one-character code and padded text, which come back as ClashRows.
        /// </summary>
        private static string Balance(int vouchers, string cents) => Header("06") + "RESTAURANT".PadRight(16) + "TERM0001" + "1234567812345678"
            + vouchers.ToString("00000000") + cents + "ELE" + "ISSUER01" + "ISSUER01".PadRight(24) + "F" + "AUTH0001" + "00000000" + "000000000000"
            + new string(' ', 120) + "0074" + "4" + "Logo".PadRight(48) + "1" + "Thank you".PadRight(24);

        /// <summary>
        /// The command byte goes before the record and the pair is framed, so StatusPPParse sees
        /// exactly what a terminal reply would contain.
        /// </summary>
        private static StatusPPAnswer Parse(byte command, string record) =>
            Protocol88Messages.StatusPPParse(Protocol88Packets.FrameMessage(new[] { command }.Concat(Encoding.ASCII.GetBytes(record)).ToArray()));

        [Fact]
        public void Framing_TheLengthIsTheBodyPlusTwo_AndTheLrcIsTheXorOfTheBody()
        {
            // For a three-byte body the frame is 0x01, the length "0005" in four ASCII digits (3 +
            // 2), 0x02, the body, 0x04, and then the XOR of the body bytes as the check byte.
            Assert.Equal(new byte[] { 0x01, (byte)'0', (byte)'0', (byte)'0', (byte)'5', 0x02, 0x0C, 0x30, 0x31, 0x04, 0x0C ^ 0x30 ^ 0x31 },
                Protocol88Packets.FrameMessage(new byte[] { 0x0C, 0x30, 0x31 }));
        }

        [Fact]
        public void StatusPPParse_ReadsAStatusReply_AndRefusesBrokenFrames()
        {
            // The smallest status reply is the command byte 12 followed by one state byte, and 2
            // is read as ReadyToPayment.
            StatusPPAnswer status = Protocol88Messages.StatusPPParse(Protocol88Packets.FrameMessage(new byte[] { 12, 2 }));
            Assert.Equal((EnumCommand.StatusPP, EnumPPStateResponse.ReadyToPayment), (status.PinpadCommand, status.EnumPPStates));

            byte[] frame = Protocol88Packets.FrameMessage(new byte[] { 12, 2 });
            // Each broken input gives null rather than an exception: no frame, a frame cut inside
            // its header (5 bytes) or inside its body (7 bytes), a body without a state byte, and
            // a length field that is not all digits.
            Assert.Null(Protocol88Messages.StatusPPParse(null));
            Assert.Null(Protocol88Messages.StatusPPParse(frame.Take(5).ToArray()));
            Assert.Null(Protocol88Messages.StatusPPParse(frame.Take(7).ToArray()));
            Assert.Null(Protocol88Messages.StatusPPParse(Protocol88Packets.FrameMessage(new byte[] { 12 })));
            frame[3] = (byte)'x';
            Assert.Null(Protocol88Messages.StatusPPParse(frame));
        }

        [Fact]
        public void Records_AreReadBackAtTheirOffsets()
        {
            // The two trailing receipt rows come back joined as "Logo|Thank you", and the "F" flag
            // is read as an offline authorisation.
            StatusPPBalance balance = Parse(9, Balance(5, "000000001500")).Balance;
            Assert.Equal((6, "HOST MESSAGE", "TERM0001", "1234567812345678", 5, 15m, "ISSUER01", EnumAuthType.Offline, "Logo|Thank you"),
                (balance.ResultGT, balance.HostMessage, balance.TerminalId, balance.CardNumber, balance.NumberOfVouchersAvailiable, balance.DisposableSum,
                balance.EmitentToPrint, balance.AuthType, string.Join("|", balance.ClashRows.Select(r => r.Text))));

            // A card payment record: after the header come the type "1", the card number, the
            // voucher count, three twelve-digit cent amounts, a yyMMddHHmmss stamp, the issuer
            // fields, the "N" flag (online), and a list of "0002" rows, each an eight-digit count
            // and a cent amount.
            StatusPPPayment card = Parse(8, Header("01") + "1" + "0000" + "1234567812345678" + "00000003" + "000000001100" + "000000000100" + "000000000000"
                + "261214093000" + "RESTAURANT".PadRight(16) + "TERM0001" + "ELE" + "ISSUER01" + "ISSUER01".PadRight(24) + "00000001" + "N" + "AUTH0001"
                + "0002" + "00000002000000000450" + "00000001000000000200" + "00000003" + "000000001100" + new string(' ', 120) + "0000").Payment;
            var electronic = (StatusPPPaymentElectronic)card.StatusPPPaymentDetail;
            Assert.Equal((EnumPagamentoTypology.Card, 1, "1234567812345678", 11m, 1m, new DateTime(2026, 12, 14, 9, 30, 0), "ISSUER01", EnumAuthType.Online),
                (card.Type, card.ResultGT, electronic.CardNumber, electronic.ResultSum, electronic.ChangeSum, electronic.Date, electronic.EmitentToPrint, electronic.AuthType));
            // The row "00000002000000000450" is split into 2 vouchers and 4.50.
            Assert.Equal(new[] { (2, 4.5m), (1, 2m) }, electronic.NumeroBuoniUtilizzatiList.Select(v => (v.NumeroBuoni, v.VoucherSum)));

            // A paper voucher record with type "2" is shorter and is parsed into the voucher
            // detail, whose third amount is the integration sum.
            StatusPPPayment paper = Parse(8, Header("02") + "2" + "0000" + "000000000500" + "000000000000" + "000000000500" + "261214093000" + "ISSUER02").Payment;
            var voucher = (StatusPPPaymentVoucher)paper.StatusPPPaymentDetail;
            Assert.Equal((EnumPagamentoTypology.Voucher, 2, 5m, 0m, 5m, new DateTime(2026, 12, 14, 9, 30, 0), "ISSUER02"),
                (paper.Type, paper.ResultGT, voucher.ResultSum, voucher.ChangeSum, voucher.IntegrSum, voucher.Date, voucher.EmitentToPrint));

            StatusPPRefund refund = Parse(10, Header("09") + "2" + "000000000500" + "261214093000" + "F").Refund;
            Assert.Equal((9, 5m, new DateTime(2026, 12, 14, 9, 30, 0), EnumAuthType.Offline), (refund.ResultGT, refund.StornoSum, refund.Date, refund.AuthType));

            // A day total record carries its issuer rows after the terminal fields; the row
            // "00000002000000000800" gives 2 vouchers for 8.00.
            StatusPPDayTotal dayTotal = Parse(11, Header("01") + "RESTAURANT".PadRight(16) + "TERM0001" + "0001"
                + "ISSUER02" + "ISSUER02".PadRight(24) + new string(' ', 32) + "00000002" + "000000000800").DayTotal;
            Assert.Equal(("ISSUER02", 2, 8m), dayTotal.Rows.Select(r => (r.EmitentToPrint, r.NumeroBuoni, r.Price)).Single());
        }

        [Fact]
        public void MessageBuilders_LayOutTheirFields()
        {
            using (new Till())
            {
                // The amount is sent in cents: 12.345 becomes "000000001234", so the fraction of a
                // cent is dropped. The order number 42 is written as eight digits near the end of
                // the record.
                byte[] card = Protocol88Messages.Payment(12.345m, "", "", 42, "", EnumPagamentoTypology.Card);
                Assert.Equal(new byte[] { 8, 1 }, card.Take(2));
                Assert.Equal("000000001234" + new string('0', 50) + "00000000" + "1" + "00000000" + "00000042" + new string('0', 12),
                    Encoding.ASCII.GetString(card, 2, card.Length - 2));

                byte[] refund = Protocol88Messages.Refund(5m, "P1", "", 7, "");
                Assert.Equal(new byte[] { 10, 2 }, refund.Take(2));
                // In the refund record the text field starts at byte 14 and is padded with spaces
                // to 50 characters.
                Assert.Equal("P1" + new string(' ', 48), Encoding.ASCII.GetString(refund, 14, 50));

                // Balance, DayTotal and StatusPP give plain records with no frame: the command
                // byte followed by fixed text. The day total writes its date as yyMMdd, and
                // StatusPP(true) ends in the byte 1.
                Assert.Equal("\u0009" + "00000000" + "11", Encoding.ASCII.GetString(Protocol88Messages.Balance()));
                Assert.Equal("\u000B" + "261214" + "00000000" + "1", Encoding.ASCII.GetString(Protocol88Messages.DayTotal(new DateTime(2026, 12, 14))));
                Assert.Equal("\u000C" + "00000000" + "\u0001", Encoding.ASCII.GetString(Protocol88Messages.StatusPP(true)));
            }
        }

        [Fact]
        public void Vouchers_PayAndRefundStates_DecideWhatIsOnTheOrder_AndWhatIsSentAgain()
        {
            using (var till = new Till())
            {
                Guid order = Guid.NewGuid();
                till.AddVoucher(order, "A", 5m, issuer: "E1");
                // Voucher B is stored as PayUnsent, so it belongs to the order and is also waiting
                // to be sent as a payment.
                till.AddVoucher(order, "B", 3.5m, state: EnumVoucherState.PayUnsent);
                // A null issuer matches any issuer, while a different issuer or a different
                // payment type does not match.
                Assert.True(till.Db.VoucherExists("A", null, EnumPagamentoTypology.Voucher));
                Assert.True(till.Db.VoucherExists("A", "E1", EnumPagamentoTypology.Voucher));
                Assert.False(till.Db.VoucherExists("A", "E2", EnumPagamentoTypology.Voucher));
                Assert.False(till.Db.VoucherExists("A", null, EnumPagamentoTypology.VoucherHand));

                // Moving A to RefundUnsent takes it off the order. A second call for A returns
                // false because A is no longer there, and A now appears only in the list of
                // refunds still to be sent.
                Assert.True(till.Db.DelVoucherInOrder(order, EnumAuthType.Offline, "A", EnumVoucherState.RefundUnsent, DateTime.Now, "Cashier"));
                Assert.False(till.Db.DelVoucherInOrder(order, EnumAuthType.Online, "A", EnumVoucherState.RefundSent, DateTime.Now, "Cashier"));
                Assert.False(till.Db.VoucherExists("A", null, EnumPagamentoTypology.Voucher));
                Assert.Equal("B", till.Db.GetVouchersByOrderId(order).Single().CardVoucher);
                Assert.Equal("B", till.Db.GetUnsentPayVouchersByOrderId(order).Single().CardVoucher);
                Assert.Equal("A", till.Db.GetUnsentRefundVouchersByOrderId(order).Single().CardVoucher);

                till.Db.UpdateVoucherStateInOrder("B", 3m, DateTime.Now, EnumVoucherState.PaySent);
                // A is in a refund state, so this update leaves it as it was: the order still
                // shows only B, now PaySent with 3, and A is still waiting to be sent as a refund.
                till.Db.UpdateVoucherStateInOrder("A", 5m, DateTime.Now, EnumVoucherState.PaySent);
                Assert.Equal(((int)EnumVoucherState.PaySent, 3m), till.Db.GetVouchersByOrderId(order).Select(v => (v.State, v.TotalSum.Value)).Single());
                Assert.Empty(till.Db.GetUnsentPayVouchersByOrderId(order));
                Assert.Single(till.Db.GetUnsentRefundVouchersByOrderId(order));

                // Deleting returns whether a row was removed, so a second delete of the same card
                // returns false.
                Assert.True(till.Db.DeleteVoucher("A"));
                Assert.False(till.Db.DeleteVoucher("A"));
            }
        }

        [Fact]
        public void GroupIds_AreGivenOnceToTheNewVouchers_AndFollowThePaymentItem()
        {
            using (var till = new Till())
            {
                Guid order = Guid.NewGuid();
                till.AddVoucher(order, "A", 5m);
                // Each call gives one new group id to the order's vouchers that have none yet. A
                // gets its group here, B gets a second group in the next call, and C, in a refund
                // state, gets none.
                till.Db.AddGroupIdToNullByOrderId(order);
                till.AddVoucher(order, "B", 3m);
                till.AddVoucher(order, "C", 2m, state: EnumVoucherState.RefundSent);
                till.Db.AddGroupIdToNullByOrderId(order);

                // Ids 1 to 3 follow the order in which A, B and C were added.
                Guid? first = till.Db.GetVoucherById(1).GroupId, second = till.Db.GetVoucherById(2).GroupId;
                Assert.NotNull(first);
                Assert.NotNull(second);
                Assert.NotEqual(first, second);
                Assert.Null(till.Db.GetVoucherById(3).GroupId);

                Guid payment = Guid.NewGuid();
                // Vouchers A and B are listed in the order they were added. Only the vouchers
                // passed in take the payment id, so B keeps its own group.
                till.Db.UpdatePaymentItem(till.Db.GetVouchersByOrderId(order).Where(v => v.GroupId == first), payment);
                Assert.Equal(new Guid?[] { payment, second }, till.Db.GetVouchersByOrderId(order).Select(v => v.GroupId));
            }
        }

        [Fact]
        public void AChange_IsTakenOnlyOnce()
        {
            using (var till = new Till())
            {
                // UpdateOrder returns the change as JSON, which is read back as the code that
                // identifies this change.
                QRCodeClass code = JsonConvert.DeserializeObject<QRCodeClass>(till.Db.UpdateOrder(Guid.NewGuid(), 2m, DateTime.Now.AddDays(1)));
                Assert.False(till.Db.GetChangeInOrder(code));
                // Once a change is recorded against the code, GetChangeInOrder returns true for
                // it, so the same change is not taken a second time.
                till.Db.AddChangeToOrder(Guid.NewGuid(), code);
                Assert.True(till.Db.GetChangeInOrder(code));
            }
        }

        [Fact]
        public void GetResultInfo_TellsAMissingAnswerOrAFailure_AndShowsTheBalanceOnlyWhereAsked()
        {
            using (var till = new Till())
            {
                var viewManager = till.Front.ViewManager;
                // With no answer at all the result is false, and the error names the voucher and
                // says that the host could not be reached.
                Assert.False(PluginHelpers.GetResultInfo((StatusPPRefund)null, Guid.Empty, "P1", viewManager));
                Assert.Contains("[error] Voucher P1\nHost answer:\nNo connection to the host.", till.Screen.ToString());

                // Without a view manager the text goes to the front messages with an "error"
                // prefix. A known GT code is given its own text and the host message, and an
                // unknown code such as 42 is shown as an unknown error.
                Assert.False(PluginHelpers.GetResultInfo(Parse(10, Header("02") + "2" + "000000000000" + "261214093000" + "N").Refund, Guid.Empty, "P1", null));
                Assert.Contains(till.Front.Messages, m => m.StartsWith("error") && m.Contains("Host answer GT 2: Transaction refused. Host message: HOST MESSAGE"));
                Assert.False(PluginHelpers.GetResultInfo(Parse(10, Header("42") + "2" + "000000000000" + "261214093000" + "N").Refund, Guid.Empty, "P1", null));
                Assert.Contains(till.Front.Messages, m => m.Contains("Host answer GT 42: Unknown error code"));

                // A balance with no vouchers or a zero sum counts as a failure, and a payment with
                // only zero amounts is refused with the same text, so that text appears twice on
                // the screen.
                Assert.False(PluginHelpers.GetResultInfo(Parse(9, Balance(0, "000000000000")).Balance, Guid.Empty, viewManager));
                Assert.Contains("no vouchers exist or the sum equals 0.00", till.Screen.ToString());
                Assert.False(PluginHelpers.GetResultInfo(Parse(8, Header("01") + "2" + "0000" + new string('0', 36) + "261214093000" + "ISSUER02").Payment,
                    Guid.Empty, new System.Collections.Generic.List<NumeroBuoniUtilizzati>(), viewManager));
                Assert.Equal(2, till.Screen.ToString().Split(new[] { "[error] Host answer:\nno vouchers exist" }, StringSplitOptions.None).Length - 1);

                StatusPPBalance balance = Parse(9, Balance(5, "000000001500")).Balance;
                // With the last flag set, a good balance still returns true but shows no card
                // details. By default it shows the card number masked down to its last four
                // digits, the voucher count and the sum with two decimals.
                Assert.True(PluginHelpers.GetResultInfo(balance, Guid.Empty, viewManager, true));
                Assert.DoesNotContain("Card number", till.Screen.ToString());
                Assert.True(PluginHelpers.GetResultInfo(balance, Guid.Empty, viewManager));
                Assert.Contains("Card number: ************5678\nVouchers: 5\nSum: 15.00", till.Screen.ToString());
            }
        }

        [Fact]
        public void Config_IsWrittenFromTheSettingsDefaultsWhereMissing_AndReadBack()
        {
            // The shipped configuration is kept so that the finally block can write it back for
            // the other tests.
            string shipped = Till.ShippedConfig;
            try
            {
                // With no file present, ReloadConfig writes one from the settings defaults. The
                // default receipt ends with the {{QRCode}} placeholder line.
                File.Delete(PluginHelpers.ConfigFile);
                PluginHelpers.ReloadConfig();
                SellaRelConfig config = JsonConvert.DeserializeObject<SellaRelConfig>(File.ReadAllText(PluginHelpers.ConfigFile));
                Assert.Equal(("999999999", 1001, "CalnoZa Discount", 9L), (config.ProductNumber, config.TerminalPort, config.DiscountSystem, config.DateBeforeAt));
                Assert.Equal("{{QRCode}}", config.ClientCheque.Last());

                // Only the product number is changed. After the reload, the other fields such as
                // the terminal address still come from the shipped text.
                File.WriteAllText(PluginHelpers.ConfigFile, shipped.Replace("999999999", "12345"));
                PluginHelpers.ReloadConfig();
                Assert.Equal(("12345", "127.0.0.1"), (PluginHelpers.Config.ProductNumber, PluginHelpers.Config.TerminalIpAddress));
            }
            finally
            {
                File.WriteAllText(PluginHelpers.ConfigFile, shipped);
            }
        }
    }
}
