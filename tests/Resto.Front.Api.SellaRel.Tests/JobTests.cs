/*
 * Tests the SellaRel payment plug-in one job per test, each test building its own Till in a using
 * block so that it is disposed at the end; some pass a delegate that changes the front before the
 * plug-in starts. The cashier's input is queued as strings ahead of the call that prompts for it,
 * through Collect or Answer. Results are then read back from the local database, the screen text,
 * the front's messages and log, and its printers. Paper vouchers and the card go through the
 * Terminal of Protocol88Terminal, whose HostUnreachable switch gives the offline cases, while
 * TerminalPort and TerminalTimeout in the configuration point the plug-in at another listener.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.InMemory;
using Resto.Front.Api.UI;
using Xunit;

namespace Resto.Front.Api.SellaRel.Tests
{
    /// <summary>One test a job of shared/JOBS.md, begun behind the refused licence.</summary>
    public class JobTests
    {
        /// <summary>
        /// A default Till must leave a processor, the SQL40 database file and a licence warning in
        /// the log, with no message to the cashier; a front that has lost its third product must
        /// instead report the missing open-price product 999999999 as an error.
        /// </summary>
        [Fact]
        public void Start_CreatesTheDatabaseAndTheProcessor_ThenLogsTheRefusedLicence()
        {
            using (var till = new Till())
            {
                Assert.NotNull(till.Processor);
                Assert.True(File.Exists(SQL40.FileName));
                Assert.Contains(till.Front.Log.Lines, line => line == "WARN Payment system 'CalnoZaPayment' not registered: this front grants no licence module.");
                Assert.Empty(till.Front.Messages);
            }
            using (var till = new Till(front => front.Products.RemoveAt(2)))
                Assert.Contains(till.Front.Messages, message => message.StartsWith("error") && message.Contains("Product 999999999 with open price not configured."));
        }

        [Fact]
        public void Start_RefusesTwoCreditCardTypesBoundToCalnoZaPayment()
        {
            using (var till = new Till())
            {
                till.Front.PaymentTypes.Add(new PaymentType("Meal vouchers 2", PaymentTypeKind.CreditCard, "CalnoZaPayment"));
                // A second credit-card payment type bound to CalnoZaPayment makes a new SellaRel
                // throw during registration, shut the front down with that reason, and ask the
                // cashier to delete the extra types.
                Assert.Throws<PaymentSystemRegistrationException>(() => new SellaRel());
                Assert.Equal("The plug-in is configured twice or more.", till.Front.ShutdownReason);
                Assert.Contains(till.Front.Messages, message => message.StartsWith("error") && message.Contains("Please delete the others."));
            }
        }

        [Fact]
        public void CollectData_RefusesAZeroSumOrder_OneNotNew_AndOneWithoutTheOpenPriceProduct()
        {
            using (var till = new Till())
            {
                // Three preconditions are checked in turn on one till, each ending in
                // PaymentActionFailedException with its own message: an order without items has a
                // zero sum, and an order in Bill status must go back to New.
                Assert.Equal("The system doesn't work with a zero sum.",
                    Assert.Throws<PaymentActionFailedException>(() => till.Collect(till.Front.CreateOrder())).Message);
                Order bill = till.Front.CreateOrder(till.Pasta);
                bill.Status = OrderStatus.Bill;
                Assert.Equal("Please change the status of this order from bill to new.",
                    Assert.Throws<PaymentActionFailedException>(() => till.Collect(bill)).Message);
                // With Surcharge gone, the message is the same missing-product text as in the
                // start-up test, so Surcharge is the open-price product that the plug-in looks up.
                till.Front.Products.Remove(till.Surcharge);
                Assert.StartsWith("Product 999999999 with open price not configured.",
                    Assert.Throws<PaymentActionFailedException>(() => till.Collect(till.Front.CreateOrder(till.Pasta))).Message);
            }
        }

        [Fact]
        public void CollectData_ElectronicVouchers_TheCardPaysTheRest_OneRowPerValue()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                // The strings are the cashier's answers in the order the prompts ask for them; the
                // leading 1 leads to card vouchers here, where the paper-voucher tests lead with
                // 2.
                till.Collect(order, "1", "y", "5");

                List<Vouchers> vouchers = till.Db.GetVouchersByOrderId(order.Id);
                // There is one row per voucher value, as (count, sum) pairs, and every row is
                // PaySent, of type 1, carries the card number and has a group id.
                Assert.Equal(new[] { (2, 4.5m), (1, 2m) }, vouchers.Select(v => (v.Count.Value, v.Sum.Value)));
                Assert.All(vouchers, v => Assert.Equal(((int)EnumVoucherState.PaySent, 1, "1234567812345678"), (v.State, v.Type, v.CardVoucher)));
                Assert.All(vouchers, v => Assert.NotNull(v.GroupId));
                // Worked numbers: the card holds 5 vouchers of 3 and the order totals 10, so the
                // recommended 4 is 10 / 3 rounded up, because 3 vouchers would cover only 9.
                Assert.Contains("Total vouchers: 5\nSum of each voucher: 3\nWe don't recommend to use more than 4 voucher(s).", till.Screen.ToString());
            }
        }

        [Fact]
        public void CollectData_PaperVouchers_PaidAtTheTerminal_RefusedOnesDroppedOrKeptUnsentOffline()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                // P1 is accepted, and entering it again as scan:P1 gives the exists-in-the-system
                // warning. NONE is not among the terminal's vouchers, so the terminal answers with
                // host result 2, its Refused code, which the plug-in shows as Host answer GT 2.
                till.Collect(order, "2", "", "2", "P1", "2", "scan:P1", "2", "NONE", "2", "DBG7", "5");

                // Only the accepted vouchers become rows: P1 at 5 and DBG7 at 4.5 as type 3, while
                // the refused and repeated codes leave none.
                Assert.Equal(new[] { ("P1", 2, 5m), ("DBG7", 3, 4.5m) },
                    till.Db.GetVouchersByOrderId(order.Id).Select(v => (v.CardVoucher, v.Type, v.Sum.Value)));
                Assert.Contains("The voucher exists in the system. Please select another.", till.Screen.ToString());
                Assert.Contains("Host answer GT 2: Transaction refused", till.Screen.ToString());
                Assert.Contains(till.Front.Messages, message => message.StartsWith("notification") && message.Contains("APPROVED"));
                // An approved voucher must reach the cashier as a notification and must not be
                // followed by a Can't failure message.
                Assert.DoesNotContain(till.Front.Messages, message => message.Contains("APPROVED") && message.Contains("Can't"));

                // Once the host is unreachable, every terminal record carries HostNotConnected;
                // with OfflineToVoucher set, P2 is kept as a PayUnsent row of 3.5 instead of being
                // dropped, the state from which the emergency-sender test starts.
                till.Terminal.HostUnreachable = true;
                till.Configure(config => config.OfflineToVoucher = true);
                Order offline = till.Front.CreateOrder(till.Pasta);
                till.Collect(offline, "2", "P2", "5");
                Vouchers unsent = Assert.Single(till.Db.GetVouchersByOrderId(offline.Id));
                Assert.Equal(("P2", (int)EnumVoucherState.PayUnsent, 3.5m), (unsent.CardVoucher, unsent.State, unsent.Sum.Value));
            }
        }

        [Fact]
        public void CollectData_DeletePaperVoucher_RefundsItAndTakesItOffTheOrder()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                // Option 3 removes a paper voucher by its row id, 1 here. The terminal approves
                // that refund only because it took P1 moments before. The row leaves the order but
                // stays in the database as RefundSent.
                Assert.Throws<PaymentActionCancelledException>(() => till.Collect(order, "2", "P1", "3", "1", "5"));

                Assert.Empty(till.Db.GetVouchersByOrderId(order.Id));
                Assert.Equal((int)EnumVoucherState.RefundSent, till.Db.GetVoucherById(1).State);
                Assert.Contains(till.Front.Messages, message => message.Contains("Voucher 1 has been refunded with state RefundSent."));
            }
        }

        [Fact]
        public void CollectData_DebugRefund_RefundsATypedVoucherAndDeletesItsRow()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                // Option 4 refunds by the typed barcode instead and deletes the row itself, so
                // voucher 1 no longer exists, unlike option 3, which keeps it as RefundSent.
                Assert.Throws<PaymentActionCancelledException>(() => till.Collect(order, "2", "P1", "4", "P1", "5"));

                Assert.Null(till.Db.GetVoucherById(1));
                Assert.Contains(till.Front.Messages, message => message.Contains("Voucher P1 has refunded."));
            }
        }

        [Fact]
        public void CollectData_ClosingTheMenu_RefundsPaperVouchers_ThenTheCashierGoesBackOrCancels()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                // The card voucher is row 1, so P1 becomes row 2 below.
                till.AddVoucher(order.Id, "1234567812345678", 4.5m, EnumPagamentoTypology.Card);

                Assert.Equal("Operation halted by the user.",
                    Assert.Throws<PaymentActionFailedException>(() => till.Collect(order, "2", "P1", "", "n", "", "y")).Message);
                Assert.Equal(new[] { "1234567812345678" }, till.Db.GetVouchersByOrderId(order.Id).Select(v => v.CardVoucher));
                Assert.Equal((int)EnumVoucherState.RefundSent, till.Db.GetVoucherById(2).State);
                Assert.Equal(2, Regex.Matches(till.Screen.ToString(), "we found 1 card vouchers").Count);
            }
        }

        [Fact]
        public void OnPaymentAdded_OneExternalPaymentPerVoucherGroup_TheSurplusAsSurchargeDish_NoVouchersNoPayment()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                till.AddVoucher(order.Id, "P1", 5m);
                // Each call gives a group id to the order's rows that still have none, so P1 forms
                // one group worth 5, and P2 with P3 a second group worth 7.
                till.Db.AddGroupIdToNullByOrderId(order.Id);
                till.AddVoucher(order.Id, "P2", 3m);
                till.AddVoucher(order.Id, "P3", 4m);
                till.Db.AddGroupIdToNullByOrderId(order.Id);
                var added = new PaymentItem(till.CalnoZa, 10m);
                // A deleted cash payment sits on the order during the call and is taken off before
                // the checks, so the sums compared are only the payments the plug-in left.
                var deletedCash = new PaymentItem(till.Front.PaymentTypes[0], 1m) { Status = PaymentStatus.DELETED };
                order.Payments.Add(deletedCash);
                order.Payments.Add(added);
                PaymentAdded(till, order, added);
                order.Payments.Remove(deletedCash);

                // The added payment of 10 is replaced by one external payment per group, 5 and 7,
                // and each group's rows carry that payment's id; the 2 by which 12 exceeds the
                // order's 10 is charged as one Surcharge item.
                Assert.Equal(new[] { 5m, 7m }, order.Payments.Select(p => p.Sum).OrderBy(sum => sum));
                Assert.All(order.Payments, p => Assert.True(p.IsExternal));
                Assert.All(till.Db.GetVouchersByOrderId(order.Id), v => Assert.Contains(order.Payments, p => p.Id == v.GroupId));
                Assert.Equal(2m, Assert.Single(order.Items, item => item.Product == till.Surcharge && !item.Deleted).ResultSum);

                // An order without voucher rows cancels the added payment, and the plug-in removes
                // both that payment and the order's Surcharge item.
                Order empty = till.Front.CreateOrder(till.Pasta, till.Surcharge);
                var orphan = new PaymentItem(till.CalnoZa, 8.5m);
                empty.Payments.Add(orphan);
                Assert.Throws<PaymentActionCancelledException>(() => PaymentAdded(till, empty, orphan));
                Assert.Empty(empty.Payments);
                Assert.DoesNotContain(empty.Items, item => item.Product == till.Surcharge);
            }
        }

        /// <summary>
        /// Calls the processor with the front's plug-in user, receipt printer and view manager and
        /// a new PaymentDataContext, so each call starts without custom data.
        /// </summary>
        private static void PaymentAdded(Till till, Order order, PaymentItem payment) =>
            till.Processor.OnPaymentAdded(order, payment, till.Front.PluginUser, till.Front, till.Front.ReceiptPrinter, till.Front.ViewManager, new PaymentDataContext());

        [Fact]
        public void Pay_PutsThePaymentItemsVouchersIntoItsCustomData_AndRefusesAPrepayment()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                till.AddVoucher(order.Id, "P1", 5m);
                till.AddVoucher(order.Id, "P2", 3m, issuer: "ISSUER03");
                var payment = new PaymentItem(till.CalnoZa, 8m) { IsExternal = true };
                order.Payments.Add(payment);
                // Only P1 and P2 are linked to the payment's id; P3 is added afterwards with no
                // payment id, so CustomData lists two VoucherContext entries, each of count 1,
                // with ISSUER02 where no issuer was named.
                till.Db.UpdatePaymentItem(till.Db.GetVouchersByOrderId(order.Id), payment.Id);
                till.AddVoucher(order.Id, "P3", 2m);
                var context = new PaymentDataContext();
                Pay(till, order, payment, context);

                Assert.Equal(new[] { (1, "ISSUER02", 5m), (1, "ISSUER03", 3m) },
                    JsonConvert.DeserializeObject<List<VoucherContext>>((string)context.CustomData).Select(v => (v.Count, v.EmitentCode, v.Value)));
                // The same payment, marked as a prepayment, makes Pay refuse the operation.
                payment.IsPrepay = true;
                Assert.Equal("The operation can't work from prepayments.",
                    Assert.Throws<PaymentActionFailedException>(() => Pay(till, order, payment, context)).Message);
            }
        }

        private static void Pay(Till till, Order order, PaymentItem payment, PaymentDataContext context) =>
            till.Processor.Pay(payment.Sum, order, payment, Guid.NewGuid(), new PointOfSale(), till.Front.PluginUser, till.Front, till.Front.ReceiptPrinter, till.Front.ViewManager, context);

        [Fact]
        public void ReturnPayment_RefundsPaperVouchers_PrintsTheOrdersVouchers_AndReportsElectronicOnes()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                // The empty-code voucher is row 1, P1 comes from the terminal, and the card
                // voucher is added last.
                till.AddVoucher(order.Id, "", 1m);
                till.Collect(order, "2", "P1", "5");
                till.AddVoucher(order.Id, "1234567812345678", 4.5m, EnumPagamentoTypology.Card, issuer: "ISSUER01");
                till.Processor.ReturnPayment(9.5m, order.Id, till.CalnoZa.Id, Guid.NewGuid(), new PointOfSale(), till.Front.PluginUser,
                    till.Front.ReceiptPrinter, till.Front.ViewManager, new PaymentDataContext());

                // The return refunds P1 and removes its row; the empty-code and card rows stay,
                // the card row raises the electronic-payments error, and one slip lists P1 and the
                // card number masked to its last four digits.
                Assert.Equal(new[] { "", "1234567812345678" }, till.Db.GetVouchersByOrderId(order.Id).Select(v => v.CardVoucher));
                Assert.Contains(till.Front.Messages, message => message.StartsWith("error") && message.Contains("electronic payments were found"));
                string slip = till.Front.ReceiptPrinter.Printed.Single().ToString();
                Assert.Contains("P1 ISSUER02", slip);
                Assert.Contains("************5678 ISSUER01", slip);
            }
        }

        [Fact]
        public void PluginsMenu_ShowsTheBalance_AndPrintsTheReportsOfTheCurrentAndOfAnEarlierShift()
        {
            using (var till = new Till())
            {
                Printer printer = till.Front.ReceiptPrinter;
                Menu(till, "1");
                // The balance comes from the terminal's card: 5 vouchers worth 15.00 in all, with
                // the number shown masked.
                Assert.Contains("Card number: ************5678\nVouchers: 5\nSum: 15.00", till.Screen.ToString());
                // The listener is started but never accepts, so the connection is queued by the
                // system and no reply ever comes; the plug-in can only fail through its 1 timeout
                // once the configuration is reloaded with this port.
                var silentTerminal = new TcpListener(IPAddress.Loopback, 0);
                silentTerminal.Start();
                till.Configure(config => (config.TerminalPort, config.TerminalTimeout) = (((IPEndPoint)silentTerminal.LocalEndpoint).Port, 1));
                PluginHelpers.ReloadConfig();
                Task balance = Task.Run(() => Menu(till, "1"));
                // The 30-second bound makes a plug-in that never times out fail the test instead
                // of hanging it; 0 means the balance task ended first, and Task.Exception wraps
                // what it threw in an AggregateException.
                Assert.Equal(0, Task.WaitAny(new[] { balance }, TimeSpan.FromSeconds(30)));
                Assert.IsType<PaymentActionFailedException>(balance.Exception.InnerException);
                silentTerminal.Stop();

                till.AddVoucher(till.Front.CreateOrder(till.Pasta).Id, "P1", 5m);
                // Menu 2 prints the current shift's report. After CloseShift, P2 falls into a new
                // shift, so menu 3 with 1 picks the earlier shift, whose report shows P1 but not
                // P2.
                Menu(till, "2");
                Assert.Contains("P1 ISSUER02", printer.Printed.Last().ToString());

                till.Db.CloseShift();
                till.AddVoucher(till.Front.CreateOrder(till.Pasta).Id, "P2", 3m);
                Menu(till, "3", "1");
                Assert.Contains("P1 ISSUER02", printer.Printed.Last().ToString());
                Assert.DoesNotContain("P2", printer.Printed.Last().ToString());
            }
        }

        [Fact]
        public void PluginsMenu_EmergencySender_SendsTheUnsentVoucherPayments()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                till.AddVoucher(order.Id, "P2", 3.5m, state: EnumVoucherState.PayUnsent);
                Menu(till, "4");

                Vouchers sent = Assert.Single(till.Db.GetVouchersByOrderId(order.Id));
                // After sending, the stored 3.5 is expected to become 3 and the state PaySent.
                Assert.Equal(((int)EnumVoucherState.PaySent, 3m), (sent.State, sent.Sum.Value));
            }
        }

        /// <summary>
        /// The answers are queued before the button is handled, because the handler reads them as
        /// it prompts.
        /// </summary>
        private static void Menu(Till till, params string[] answers)
        {
            till.Answer(answers);
            till.Handle("AdditionalButtonInGeneralScreen", till.Front.ViewManager, till.Front.ReceiptPrinter);
        }

        [Fact]
        public void CafeSessionOpening_OpensOneShiftInTheLocalDatabase()
        {
            using (var till = new Till())
            {
                till.Handle("CafeSessionOpening", till.Front.ReceiptPrinter, till.Front.ViewManager);
                // Opening twice must still leave exactly one shift without ClosedAt, so a second
                // opening adds none.
                till.Handle("CafeSessionOpening", till.Front.ReceiptPrinter, till.Front.ViewManager);
                // The count is read through a new DataContext on the SQL40 connection, not through
                // till.Db, so it checks what reached the database.
                using (var db = new DataContext(SQL40.Connection()))
                    Assert.Equal(1, db.GetTable<Shifts>().Count(shift => shift.ClosedAt == null));
            }
        }

        [Fact]
        public void CafeSessionClosing_SendsUnsentRefunds_AsksTheDayTotal_PrintsTheReport_AndClosesTheShift()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water);
                // The terminal approves a refund only for a barcode it has taken, so P1 must be
                // paid first; otherwise the RefundUnsent row would be refused and stay unsent.
                new Protocol88(till.Front.ViewManager).PaymentByVoucher(10m, order.Number, "P1");
                till.AddVoucher(order.Id, "P1", 5m, state: EnumVoucherState.RefundUnsent);
                till.AddVoucher(order.Id, "DBG1", 4.5m, EnumPagamentoTypology.VoucherHand);
                till.Handle("CafeSessionClosing", till.Front.ReceiptPrinter, till.Front.ViewManager);

                Assert.Equal((int)EnumVoucherState.RefundSent, till.Db.GetVoucherById(1).State);
                // Host answer 0 matches the leading 00 of the terminal's record header, its
                // executed code.
                Assert.Contains(till.Front.Messages, message => message.Contains("Total by vouchers\nHost answer 0: Command executed correctly"));
                string report = till.Front.ReceiptPrinter.Printed.Single().ToString();
                Assert.Contains("Close session", report);
                // DBG1, a VoucherHand row that never went through the terminal, must still appear
                // in the closing report.
                Assert.Contains("DBG1 ISSUER02", report);
                Assert.Single(till.Db.GetClosedShifts());
            }
        }

        [Fact]
        public void BeforeDoCheque_PrintsTheChangeSlipWithItsQrCode_AndStoresTheChange()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Surcharge, till.Surcharge);
                // Item 1 (3.7) is deleted and item 2 costs 2, so the change is 2.00, which shows
                // that deleted surcharge items don't count.
                order.Items[1].Price = 3.7m;
                order.Items[1].Deleted = true;
                order.Items[2].Price = 2m;
                till.Handle("BeforeDoCheque", order, till.Front, till.Front.ViewManager);

                XElement slip = till.Front.ChequePrinter.Printed.Single();
                Assert.Contains("you have left a 2.00 EUR", slip.ToString());
                Assert.Contains($"no later than {DateTime.Today.AddDays(9):dd-MM-yyyy}", slip.ToString());
                QRCodeClass code = JsonConvert.DeserializeObject<QRCodeClass>(slip.Element("qrcode").Value);
                // The slip names today plus 9 days as the last day, and the QR code's BeforeAt is
                // today plus 10 days minus one second, that is 23:59:59 on that same last day.
                Assert.Equal((order.Id, 2m, DateTime.Today.AddDays(10).AddSeconds(-1)), (code.OrderId, code.Change, code.BeforeAt));
                using (var db = new DataContext(SQL40.Connection()))
                    Assert.Equal(2m, db.GetTable<Orders>().Where(o => o.OrderId == order.Id).ToList().Single().Change);
            }
        }

        [Fact]
        public void OrderEditBarcodeScanned_TakesAChangeOnceAsDiscount_RefusesUsedExpiredNonPositiveAndEmptyCodes()
        {
            using (var till = new Till())
            {
                // Stores a change of 2 for a new order id, valid until tomorrow, and returns the
                // code that a scan reads back.
                string code = till.Db.UpdateOrder(Guid.NewGuid(), 2m, DateTime.Now.AddDays(1));
                Order order = till.Front.CreateOrder(till.Pasta);
                // A code that is not a change code returns false and shows no error.
                Assert.False(Scan(till, "4006381333931", order));
                Assert.DoesNotContain("[error]", till.Screen.ToString());
                // The code is still accepted with its braces trimmed, and the 2 of change comes
                // off as a discount: 8.5 - 2 = 6.5.
                Assert.True(Scan(till, code.Trim('{', '}'), order));
                Assert.Equal(6.5m, order.ResultSum);

                Scan(till, code, till.Front.CreateOrder(till.Pasta));
                Scan(till, JsonConvert.SerializeObject(new QRCodeClass { OrderId = Guid.NewGuid(), Change = 1m, BeforeAt = DateTime.Now.AddDays(-1) }), order);
                Scan(till, JsonConvert.SerializeObject(new QRCodeClass { OrderId = Guid.NewGuid(), Change = 0m, BeforeAt = DateTime.Now.AddDays(1) }), order);
                // Each scan here is refused for its own reason: a code already used on another
                // order, one past its date, one with no positive change, and an empty code, which
                // returns true with Nothing to read. The single discount across all orders shows
                // that none of them was taken.
                Assert.True(Scan(till, "", order));
                Assert.Equal(6.5m, order.ResultSum);
                Assert.Equal(1, till.Front.Orders.Sum(o => o.Discounts.Count));
                string screen = till.Screen.ToString();
                Assert.Contains("this discount was added in another order", screen);
                Assert.Contains("the date has expired", screen);
                Assert.Contains("the change can't be less than 0", screen);
                Assert.Contains(till.Front.Messages, message => message.Contains("Nothing to read."));
            }
            using (var till = new Till(front => front.DiscountTypes.Clear()))
            {
                Order order = till.Front.CreateOrder(till.Pasta);
                // Without discount types, even a valid change code returns false and the sum stays
                // 8.5.
                Assert.False(Scan(till, till.Db.UpdateOrder(Guid.NewGuid(), 2m, DateTime.Now.AddDays(1)), order));
                Assert.Equal(8.5m, order.ResultSum);
            }
        }

        private static bool Scan(Till till, string code, Order order) =>
            (bool)till.Handle("OrderEditBarcodeScanned", ValueTuple.Create<string, IOrder, IOperationService, IViewManager>(code, order, till.Front, till.Front.ViewManager));

        [Fact]
        public void ScreenChanged_OrderEditScreen_TakesTheSurchargeDishOff_AndRefundsThePaperVouchers()
        {
            using (var till = new Till())
            {
                Order order = till.Front.CreateOrder(till.Pasta, till.Water, till.Surcharge);
                // The Surcharge item is marked PRINTED.
                order.Items[2].Status = OrderItemStatus.PRINTED;
                till.AddVoucher(order.Id, "", 1m);
                till.Collect(order, "2", "P1", "5");
                till.Front.CurrentOrder = order;
                List<RemovalType> removalTypes = till.Front.RemovalTypes.ToList();
                till.Front.RemovalTypes.Clear();
                // With no removal types the screen change throws NotSupportedException; once they
                // are restored, it deletes the Surcharge item and refunds P1, row 2, while the
                // empty-code row 1 stays on the order.
                Assert.Throws<NotSupportedException>(() => new ScreenChanged().OnNext(new OrderEditScreen()));
                till.Front.RemovalTypes.AddRange(removalTypes);
                new ScreenChanged().OnNext(new OrderEditScreen());

                Assert.True(order.Items[2].Deleted);
                Assert.Equal("", Assert.Single(till.Db.GetVouchersByOrderId(order.Id)).CardVoucher);
                Assert.Equal((int)EnumVoucherState.RefundSent, till.Db.GetVoucherById(2).State);
            }
        }

        [Fact]
        public void Culture_ThePluginsThreadsFollowTheFrontsCulture()
        {
            using (new Till(front => front.Culture = new CultureInfo("it-IT")))
            {
                string culture = null;
                // The thread is started after the Till, so its CurrentCulture comes from the
                // process's default for new threads, which must then be the front's it-IT.
                var thread = new Thread(() => culture = CultureInfo.CurrentCulture.Name);
                thread.Start();
                thread.Join();
                Assert.Equal("it-IT", culture);
            }
        }

        [Fact]
        public void Dispose_LogsTheEnd()
        {
            var till = new Till();
            till.Dispose();
            // Dispose must write the end message as the last log line.
            Assert.Equal("INFO CalnoZaPayment finished.", till.Front.Log.Lines.Last());
        }
    }
}
