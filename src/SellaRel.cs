/*
 * Registers a credit-card payment system under the key "CalnoZaPayment" with the front host and
 * attaches handlers for shift opening and closing, cheque printing, barcode scans, screen changes
 * and a plugin-menu button. The constructor runs in a fixed order: duplicate check, culture setup,
 * local database creation, configuration load, processor creation and then subscriptions, so no
 * handler can run before storage and settings exist. The handlers share the static processor,
 * PluginHelpers.Config and the local store in PluginHelpers.DBVoucher. Before a cheque, a change
 * slip with a QR string is printed. A later scan of that string becomes a flexible-sum discount,
 * and unsent voucher pays and refunds are resent from the menu or when the shift closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.SellaRel.Properties;
using Resto.Front.Api.SellaRel.Resources;
using Resto.Front.Api.UI;
using System.Globalization;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Cheques;
using System.Data.Linq;


namespace Resto.Front.Api.SellaRel
{
    /// <summary>
    /// Settings bag with public setters, so every value can be assigned from outside after
    /// construction.
    /// </summary>
    public class SellaRelConfig
    {
        public SellaRelConfig()
        {
            // Starts the cheque template list empty, so a freshly built instance holds no null
            // list even when no lines are supplied.
            ClientCheque = new List<string>();
        }

        public bool DebugMode { get; set; }
        public bool DebugButton { get; set; }
        public int TerminalPort { get; set; }
        public long TerminalTimeout { get; set; }
        public string TerminalIpAddress { get; set; }
        public string DiscountSystem { get; set; }
        public bool PrintToPos { get; set; }
        public string ProductNumber { get; set; }
        public long MaxPaperVoucherInOrder { get; set; }
        public bool OfflineToVoucher { get; set; }
        public string NameInBackOffice { get; set; }
        public long DateBeforeAt { get; set; }
        public List<string> ClientCheque { get; set; }
    }
    public class Emitent
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    // Описываем класс, содержащий информацию о пункте меню
    public class CalnoZaPaymentButtonMenu
    {
        public CalnoZaPaymentButtonMenu(int _id, string _name)
        {
            Id = _id;
            Name = _name;
        }
        /// <summary>
        /// Get-only properties make each entry immutable; Id is the value
        /// AdditionalButtonInGeneralScreen switches on after the chooser returns the picked entry.
        /// </summary>
        public int Id { get; }
        public string Name { get; }
    }

    // Описываем класс, содержащий информацию о пункте меню string
    public class CalnoZaPaymentButtonMenuString
    {
        /// <summary>
        /// Same shape as CalnoZaPaymentButtonMenu, but with a string key instead of an int.
        /// </summary>
        public CalnoZaPaymentButtonMenuString(string _id, string _name)
        {
            Id = _id;
            Name = _name;
        }
        public string Id { get; }
        public string Name { get; }
    }

    /// <summary>
    /// Плагин для Resto.Front.Api. Взаимодействие с PaymentsPP (по протоколу 88).
    /// </summary>
    [PluginLicenseModuleId(21041918)]
    public sealed class SellaRel : IFrontPlugin
    {
        /// <summary>
        /// Shared processor instance; it is assigned in the constructor before registration, and
        /// the catch blocks and final log read its key and name.
        /// </summary>
        public static CalnoZaPaymentProcessor calnoZaPayment { get; set; }
        /// <summary>
        /// Stays null when the subscription list initializer throws, which is why Dispose checks
        /// for null before iterating.
        /// </summary>
        private readonly List<IDisposable> subscriptions;

        public SellaRel()
        {
            // if we already have CalnoZaPayment installed
            if (PluginContext.Operations.GetPaymentTypes().Where(pType =>
                    pType.Kind == PaymentTypeKind.CreditCard &&
                    PluginContext.Operations.GetPaymentSystemKey(pType) == "CalnoZaPayment"
                 ).Count() > 1)
            {
                // The host is allowed only one credit-card payment type bound to this key, so a
                // count above one (for example, two) aborts. The error is shown, the plugin is
                // shut down, and the exception stops the rest of construction.
                PluginContext.Operations.AddErrorMessage(Language.PluginConfiguredTwiceOrMorePleaseDeleteOther, "CalnoZaPayment");
                PluginContext.Shutdown(Language.PluginConfiguredTwiceOrMore);
                throw new PaymentSystemRegistrationException(Language.PluginConfiguredTwiceOrMore);
            }

            // Copies the terminal culture onto this thread and the process-wide defaults, so
            // threads started later also format numbers and dates the terminal's way.
            CultureInfo terminalCulture = PluginContext.Operations.GetHostTerminalSettings().Culture;
            Thread.CurrentThread.CurrentUICulture = terminalCulture;
            Thread.CurrentThread.CurrentCulture = terminalCulture;
            CultureInfo.DefaultThreadCurrentUICulture = terminalCulture;
            CultureInfo.DefaultThreadCurrentCulture = terminalCulture;

            // Пытаемся создать базу данных
            SQL40.Initialize();
            // The local databases are created before any subscription exists, so no notification
            // handler can reach storage before it is ready.
            CalnoZaPaperVoucher.CreateDB();
            OrderStateStorage.CreateDB();

            PluginContext.Log.Info("Load configuration...");
            // Configuration must be loaded before the handlers run, because DiscountType and the
            // cheque and scan handlers read PluginHelpers.Config.
            PluginHelpers.ReloadConfig();
            PluginContext.Log.Info($"Configuration loaded");

            // Created outside the try block because the catch handlers below read its key and name
            // for their log lines.
            calnoZaPayment = new CalnoZaPaymentProcessor();

            // Сразу !!! Подписываемя на события, связанные с плагином
            try
            {
                // Для изменения состояния, при переходе в строну экранов добавления и удаления ваучеров
                ScreenChanged _screenChanged = new ScreenChanged();

                // Registration comes first in the list. If it or any later call throws a license
                // or registration exception, the whole list is discarded, the constructor logs a
                // warning and returns, and the plugin stays loaded without handlers.
                subscriptions = new List<IDisposable>
                {
                    PluginContext.Operations.RegisterPaymentSystem(calnoZaPayment),

                    // Событие обрабатываемое перед закрытием смены
                    PluginContext.Notifications.CafeSessionClosing.Subscribe(x=>CafeSessionClosing(x.Item1, x.Item2)),
                    // Событие обрабатываемое при открытии смены
                    PluginContext.Notifications.CafeSessionOpening.Subscribe(x=>CafeSessionOpening(x.Item1, x.Item2)),
                    // Событие обрабатываемое при переходе на экран печати
                    PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(x =>NavigatingToPaymentScreen(x)),
                    // Событие обрабатываемое перед печатью чека
                    PluginContext.Notifications.BeforeDoCheque.Subscribe(x => BeforeDoCheque(x.Item1, x.Item2, x.Item3)),
                       
                    // Событие сканирования штрих-кода
                    PluginContext.Notifications.OrderEditBarcodeScanned.Subscribe(x => OrderEditBarcodeScanned(x)),
                    // Событие смены экранов
                    PluginContext.Notifications.ScreenChanged.Subscribe(_screenChanged),
                    PluginContext.Operations.AddButtonToPluginsMenu(calnoZaPayment.PaymentSystemName, x=> AdditionalButtonInGeneralScreen(x.Item1, x.Item2)),

                    // Событие обрабатываемое при смене культуры
                    PluginContext.Notifications.CurrentCultureChanged.Subscribe(x => {
                            // Keeps both the current thread culture and the defaults for new
                            // threads in step with the host whenever the terminal language
                            // changes.
                            CultureInfo.CurrentCulture = x.Item1;
                            CultureInfo.CurrentUICulture = x.Item2;
                            CultureInfo.DefaultThreadCurrentCulture = x.Item1;
                            CultureInfo.DefaultThreadCurrentUICulture = x.Item2;
                        })
                };
                PluginContext.Log.Info($"{calnoZaPayment.PaymentSystemName} registred.");
                PluginContext.Log.Info("Subscribtions finished");
                PluginContext.Log.Info("CalnoZaPayment initialized.");
            }
            catch (LicenseRestrictionException exception)
            {
                // A license restriction is only logged; returning instead of rethrowing leaves the
                // plugin instance alive with subscriptions left null.
                PluginContext.Log.Warn(exception.Message);
                return;
            }
            catch (PaymentSystemRegistrationException exception)
            {
                // Same handling as the license case, but the log names the payment system that
                // failed to register.
                PluginContext.Log.Warn(
                    $"Payment system '{calnoZaPayment.PaymentSystemKey}': '{calnoZaPayment.PaymentSystemName}' wasn't registered. Reason: {exception.Message}");
                return;
            }

            // PaymentType is looked up again on the server's list; the null-conditional keeps the
            // log working when no matching type is found, leaving the id blank.
            PluginContext.Log.Info(
                $"Payment system '{calnoZaPayment.PaymentSystemKey}': '{calnoZaPayment.PaymentSystemName}' {PaymentType?.Id} was successfully registered on server.");
        }

        /// <summary>
        /// Перебор списка всех типов оплаты для нахождения плагина CalnoZaPayment.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetPaymentTypes().FirstOrDefault(
            pType => (pType.Kind == PaymentTypeKind.CreditCard) &&
            PluginContext.Operations.GetPaymentSystemKey(pType) == "CalnoZaPayment");

        /// <summary>
        /// Evaluated on every access rather than cached. It returns the first discount type whose
        /// name equals the configured DiscountSystem with an exact, case-sensitive match, and null
        /// when none matches, including when the setting is null.
        /// </summary>
        public static IDiscountType DiscountType => PluginContext.Operations.GetDiscountTypes()
            .FirstOrDefault(discountType => discountType.Name.Equals(PluginHelpers.Config.DiscountSystem));

        /// <summary>
        /// Убираем подписку на события и прочее.
        /// </summary>
        public void Dispose()
        {
            // Each subscription is disposed once; null entries are skipped.
            if (subscriptions != null)
                foreach (IDisposable subscription in subscriptions)
                    subscription?.Dispose();
            PluginContext.Log.Info($"CalnoZaPayment finished.");
        }

        /// <summary>
        /// Attached to a Protocol88 Status event, so each status text is both logged at debug level
        /// and shown on the progress bar; every caller detaches it before disposing the client.
        /// </summary>
        private void Client_Status(string status, IViewManager viewManager)
        {
            PluginContext.Log.Debug(status);
            viewManager.ChangeProgressBarMessage(status);
        }

        /// <summary>
        /// Контент меню для плагина
        /// </summary>
        private List<CalnoZaPaymentButtonMenu> CalnoZaPluginMenu => new List<CalnoZaPaymentButtonMenu>
        {
            new CalnoZaPaymentButtonMenu(10000, Language.GetBalanceCard),
            new CalnoZaPaymentButtonMenu(20000, Language.PrintReportToCurrentShift),
            new CalnoZaPaymentButtonMenu(30000, Language.SearchReportToOldShift),
            new CalnoZaPaymentButtonMenu(40000, Language.EmergencyVouchersSender),
        };

        /// <summary>
        /// Обработка добавления кнопки. Вызов меню при нажатии на кнопку, если это необходимо
        /// </summary>
        /// <param name="viewManager"></param>
        /// <param name="printer"></param>
        private void AdditionalButtonInGeneralScreen(IViewManager viewManager, IReceiptPrinter printer)
        {
            // ShowChooserPopup returns null when the popup is cancelled, so _menu_id becomes null,
            // no case matches and nothing happens.
            int? _menu_id = viewManager.ShowChooserPopup("CalnoZaPayment", CalnoZaPluginMenu, PluginHelpers.menuSelect)?.Id;
            switch (_menu_id)
            {
                // Выбор 10000
                // Балансы ваучеров
                case 10000:
                    // Инициализируем протокол ППР ПП 
                    Protocol88 _protocol88 = new Protocol88(viewManager);

                    // Для отладки
                    _protocol88.Status += Client_Status;
                    // If GetBalance returns null, the null-conditional passes null on to
                    // GetResultInfo instead of throwing here.
                    StatusPPBalance _result = _protocol88.GetBalance()?.Balance;
                    // Если нет ошибок 
                    if (PluginHelpers.GetResultInfo(_result, Guid.Empty, viewManager))
                    {
                        decimal _res = Decimal.Round((_result.DisposableSum) / _result.NumberOfVouchersAvailiable, 2, MidpointRounding.ToEven);
                    }
                    // Отладка
                    _protocol88.Status -= Client_Status;
                    // The handler is detached before Dispose, so the client no longer holds a
                    // reference to this plugin's method.
                    _protocol88.Dispose();
                    break;
                // Выбор 20000
                // Отчет о ваучерах, выданных в данной смене
                case 20000:
                    // The report choices need a receipt printer; without one the choice ends
                    // silently.
                    if (printer is null)
                        break;

                    // Prints the report for the currently open local shift with false as the last
                    // argument, while the shift-closing handler passes true for the same report.
                    var _slip = new ReceiptSlip
                    {
                        Doc = PluginHelpers.PrintUsedVouchersInSession(printer, PluginHelpers.DBVoucher.GetOpenShift().Id, false)
                    };
                    printer.Print(_slip);
                    break;
                // Выбор 30000
                // Отчет о ваучерах более ранней смены
                case 30000:
                    if (printer is null)
                        break;

                    // Each closed shift becomes a menu entry whose Id is the shift Id, labelled
                    // "Id: opened - closed" with times in yyyy-MM-dd HH:mm, so the chosen Id can
                    // be passed straight to the report.
                    int? _shift_id = viewManager.ShowChooserPopup(Language.SearchReportToOldShift,
                        PluginHelpers.DBVoucher.GetClosedShifts().Select(s => new CalnoZaPaymentButtonMenu(s.Id, $"{s.Id}: {s.OpenedAt:yyyy-MM-dd HH:mm} - {s.ClosedAt:yyyy-MM-dd HH:mm}")).ToList(),
                        PluginHelpers.menuSelect)?.Id;
                    // A cancelled shift chooser prints nothing.
                    if (_shift_id is null)
                        break;

                    printer.Print(new ReceiptSlip
                    {
                        Doc = PluginHelpers.PrintUsedVouchersInSession(printer, _shift_id.Value, false)
                    });
                    break;
                // Выбор 40000
                // Отправка неотправленных ваучеров
                case 40000:
                    TryToSendUnfinishedVouchers(viewManager);
                    break;
            }
        }

        /// <summary>
        /// Runs only when EnableBeforeDoPrint is on and the order is NEW or Bill. The change amount
        /// is the ResultSum of the first non-deleted product item whose Product.Number equals the
        /// configured ProductNumber. With such an item, the order is stored with an expiry date and
        /// a slip is printed: restaurant header, order data, template lines and optionally the QR
        /// string.
        /// </summary>
        private void BeforeDoCheque(IOrder order, IOperationService os, IViewManager vm)
        {
            if (Properties.Settings.Default.EnableBeforeDoPrint)
                if ((order.Status == OrderStatus.NEW) || (order.Status == OrderStatus.Bill))
                {
                    // May return null; the document is still built and the order still stored, and
                    // the null is only checked right before printing.
                    IPrinterRef _printer = PluginContext.Operations.TryGetReceiptChequePrinter(true);

                    // Items are read from the order fetched again by id, while the header fields
                    // below are taken from the order passed in.
                    IOrder _order = PluginContext.Operations.TryGetOrderById(order.Id);

                    decimal? _change = null;
                    foreach (var _orderItem in _order.Items)
                    {
                        if (_orderItem is IOrderProductItem _productItem)
                            if (!_productItem.Deleted && _productItem.Product.Number.Equals(PluginHelpers.Config.ProductNumber))
                            {
                                // Only the first matching item counts; break ignores any further
                                // items with the same product number.
                                _change = _productItem.ResultSum;
                                break;
                            }
                    }

                    // With no matching item, nothing is stored and nothing is printed.
                    if (_change != null)
                    {
                        var _doc = new XElement("doc");
                        IRestaurant _restaurant = PluginContext.Operations.GetHostRestaurant();
                        _doc.Add(new XElement("center", _restaurant.CompanyName));
                        _doc.Add(new XElement("center", _restaurant.Name));
                        _doc.Add(new XElement("center", _restaurant.Address));
                        _doc.Add(new XElement("pair",
                            new XAttribute("left", "Order No."),
                            new XAttribute("right", order.Number)));
                        _doc.Add(new XElement("pair",
                            new XAttribute("left", "Open time"),
                            new XAttribute("right", order.OpenTime.ToString("yyyy-MM-dd HH:mm:ss"))));
                        _doc.Add(new XElement("pair",
                            new XAttribute("left", "Close time"),
                            new XAttribute("right", (order?.CloseTime ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss"))));
                        _doc.Add(new XElement("pair",
                            new XAttribute("left", "Waiter"),
                            new XAttribute("right", order.Waiter.Name)));
                        _doc.Add(new XElement("np"));

                        PluginContext.Log.Debug($"Found change {_change}");

                        // Добавляем дату 
                        // 00:00:00 (текущий день)
                        // + количество дней из настроек
                        // 23:59:59
                        DateTime _before_at = DateTime.Now;
                        // The expiry is the last second of the day DateBeforeAt days ahead. For
                        // example, with DateBeforeAt = 3, any time today gives today + 3 at
                        // 23:59:59; 0 gives the end of today.
                        _before_at = _before_at.Date;
                        _before_at = _before_at.AddDays(PluginHelpers.Config.DateBeforeAt);
                        _before_at = _before_at.AddHours(23);
                        _before_at = _before_at.AddMinutes(59);
                        _before_at = _before_at.AddSeconds(59);

                        // Persists the change and expiry for this order and returns the text later
                        // encoded as the QR code; this happens before the printer check, so the
                        // record exists even when nothing prints.
                        string _qrcode_string = PluginHelpers.DBVoucher.UpdateOrder(order.Id, _change.Value, _before_at);

                        // Чтение клиентского чека с ограничением по возможному введениею
                        try
                        {
                            // Each template line has {{LeftSum}} replaced by the change in "F"
                            // format (150 becomes 150.00 under a two-digit culture) and
                            // {{DateBefore}} replaced by the expiry as dd-MM-yyyy. A line
                            // containing {{QRCode}} is replaced whole by a qrcode element, or
                            // dropped when EnablePrintQRCode is off. Any exception ends template
                            // filling silently, and the slip keeps the lines added so far.
                            if (PluginHelpers.Config.ClientCheque.Any())
                                foreach (string _item in PluginHelpers.Config.ClientCheque)
                                {
                                    string _line = _item.Replace("{{LeftSum}}", _change.Value.ToString("F")).Replace("{{DateBefore}}", _before_at.ToString("dd-MM-yyyy"));
                                    if (_line.Contains("{{QRCode}}"))
                                    {
                                        if (Properties.Settings.Default.EnablePrintQRCode)
                                            _doc.Add(new XElement("qrcode", _qrcode_string));
                                    }
                                    else
                                        _doc.Add(new XElement("left", _line));
                                }
                        } catch { };

                        // The XElement tree built above becomes the markup of the printed
                        // document.
                        var _document = new Document
                        {
                            Markup = _doc
                        };

                        // Without a cheque printer, only an error is logged; the stored order
                        // record stays.
                        if (_printer != null)
                        {
                            PluginContext.Log.Debug($"Try to print.");
                            os.Print(_printer, _document);
                            PluginContext.Log.Debug($"Printed.");
                        }
                        else
                        {
                            PluginContext.Log.Error($"Printer not configured.");
                        }
                    }
                }
        }

        /// <summary>
        /// Walks the orders of the open local shift and, for each order the front still knows,
        /// resends the vouchers stored as unsent pays and then those stored as unsent refunds.
        /// Success moves a voucher to PaySent or RefundSent with the sum and date from the
        /// response. Failure is only logged and leaves the voucher as it was, so the next run from
        /// the menu or at shift close tries again. One Protocol88 client serves all orders and is
        /// created only when there are orders.
        /// </summary>
        private void TryToSendUnfinishedVouchers(IViewManager vm)
        {
            PluginContext.Log.Warn($"|-TryToSendUnfinishedVouchers started.");
            EntitySet<Orders> _orders = PluginHelpers.DBVoucher.GetOpenShift().Orders;
            if (_orders.Any())
            {
                Protocol88 _protocol88 = new Protocol88(vm);

                _protocol88.Status += Client_Status;
                for (int i = 0; i < _orders.Count; i++)
                {
                    // Orders the front can no longer find are skipped entirely, and their vouchers
                    // stay unsent.
                    IOrder _order = PluginContext.Operations.TryGetOrderById(_orders[i].OrderId);
                    if (_order != null)
                    {
                        List<Vouchers> _voucher_in_order_to_pay = PluginHelpers.DBVoucher.GetUnsentPayVouchersByOrderId(_orders[i].OrderId);
                        if (_voucher_in_order_to_pay.Any())
                        {
                            PluginContext.Log.Warn($"|-Order {_orders[i].OrderNumber} ({_orders[i].OrderId}) found {_voucher_in_order_to_pay.Count()} pay(s).");
                            PluginContext.Log.Warn($"|--Try to refund...");

                            for (int j = 0; j < _voucher_in_order_to_pay.Count(); j++)
                            {
                                // Re-read on every pass, so any change made by the previous
                                // iteration's state update is seen when the amount is computed.
                                List<Vouchers> _voucher_by_order = PluginHelpers.DBVoucher.GetVouchersByOrderId(_orders[i].OrderId);

                                // The amount sent is the order ResultSum minus the sum of all
                                // stored vouchers for the order; for example, 500 with stored
                                // vouchers of 200 and 100 sends 200. A null voucher list makes the
                                // whole difference null, so 0 is sent.
                                StatusPPPayment _result = _protocol88.PaymentByVoucher(
                                    (_order.ResultSum - _voucher_by_order?.Sum(s => s.Sum)) ?? 0,
                                    _orders[i].OrderNumber.Value,
                                    _voucher_in_order_to_pay[j].CardVoucher).Payment;

                                // Если что-то изменилось, временно данные сбрасываются в плагине(в функции) и в конце сохраняются....
                                if (PluginHelpers.GetResultInfo(_result,
                                    _order.Id,
                                    _voucher_in_order_to_pay[j].CardVoucher,
                                    vm,
                                    false))
                                {

                                    // The success path reads the sum and date from the
                                    // voucher-specific payment detail and stores them with the
                                    // PaySent state.
                                    PluginHelpers.DBVoucher.UpdateVoucherStateInOrder(_voucher_in_order_to_pay[j].CardVoucher,
                                        ((StatusPPPaymentVoucher)_result.StatusPPPaymentDetail).ResultSum,
                                        ((StatusPPPaymentVoucher)_result.StatusPPPaymentDetail).Date,
                                        EnumVoucherState.PaySent);

                                    PluginContext.Log.Warn($"Order: {_orders[i].OrderId} / Voucher: {_voucher_in_order_to_pay[j].CardVoucher} / sent to pay ");
                                }
                                else
                                {
                                    // Both result codes and their descriptions are logged; the
                                    // voucher keeps its unsent state for the next attempt.
                                    PluginContext.Log.Warn($"Order: {_orders[i].OrderId} / Voucher: {_voucher_in_order_to_pay[j].CardVoucher} / not sent to pay / Result: {_result.Result} / Result: {HelpersToResultCodes.GetDescriptionByResult(_result.Result)} / ResultGT: {_result.ResultGT} / Result: {HelpersToResultCodes.GetDescriptionByResult(_result.ResultGT)}");
                                }
                            }
                        }
                        // Refunds for an order are handled only after all of its pay vouchers.
                        List<Vouchers> _voucher_in_order_to_refund = PluginHelpers.DBVoucher.GetUnsentRefundVouchersByOrderId(_orders[i].OrderId);
                        if (_voucher_in_order_to_refund.Any())
                        {
                            // Это сверка с предыдущими платежами и расчет остатка.
                            // Но мы это делать не будем
                            for (int j = 0; j < _voucher_in_order_to_refund.Count(); j++)
                            {
                                List<Vouchers> _voucher_by_order = PluginHelpers.DBVoucher.GetVouchersByOrderId(_orders[i].OrderId);

                                // Refunds send the full order ResultSum and the front order
                                // Number, rather than a remainder and the stored OrderNumber used
                                // for pays.
                                StatusPPRefund _result = _protocol88.RefundByVoucher(
                                    _order.ResultSum,
                                    _order.Number,
                                    _voucher_in_order_to_refund[j].CardVoucher).Refund;

                                // This call passes no view manager, unlike the pay path, which
                                // passes vm and false.
                                if (PluginHelpers.GetResultInfo(_result,
                                    _order.Id,
                                    _voucher_in_order_to_refund[j].CardVoucher,
                                    null))
                                {

                                    // Stores the reversed sum and date from the refund response
                                    // with the RefundSent state.
                                    PluginHelpers.DBVoucher.UpdateVoucherStateInOrder(_voucher_in_order_to_refund[j].CardVoucher,
                                        _result.StornoSum,
                                        _result.Date,
                                        EnumVoucherState.RefundSent);
                                    PluginContext.Log.Warn($"Order: {_orders[i].OrderId} / Voucher: {_voucher_in_order_to_refund[j].CardVoucher} / sent to pay ");
                                }
                                else
                                {
                                    PluginContext.Log.Warn($"Order: {_orders[i].OrderId} / Voucher: {_voucher_in_order_to_refund[j].CardVoucher} / not sent to pay / Result: {_result.Result} / Result: {HelpersToResultCodes.GetDescriptionByResult(_result.Result)} / ResultGT: {_result.ResultGT} / Result: {HelpersToResultCodes.GetDescriptionByResult(_result.ResultGT)}");
                                }
                            }
                        }
                    }
                }
                // Detached and disposed inside the if because the client exists only when there
                // were orders.
                _protocol88.Status -= Client_Status;
                _protocol88.Dispose();
            }
            PluginContext.Log.Warn($"|-TryToSendUnfinishedVouchers finished.");
        }

        /// <summary>
        /// Событие обрабатываемое при закрытии смены
        /// </summary>
        /// <param name="printer"></param>
        /// <param name="vm"></param>
        private void CafeSessionClosing(IReceiptPrinter printer, IViewManager vm)
        {
            // Does nothing when the local store reports no open shift.
            if (PluginHelpers.DBVoucher.GetOpenShift() is null) return;

            // Все неотправленные оплаты и возвраты, которые остались незакрытыми в смене
            TryToSendUnfinishedVouchers(vm);

            // Отправляем какая сумма была использована в текущей смене
            Protocol88 _protocol88 = new Protocol88(vm);

            _protocol88.Status += Client_Status;

            StatusPPDayTotal _result = _protocol88.DayTotal(DateTime.Now).DayTotal;
            // A failed day total is only logged; the report is still printed and the local shift
            // still closed.
            if (!PluginHelpers.GetResultInfo(_result, vm))
                PluginContext.Log.Error("Something wrong on ClosingSession.");
            

            _protocol88.Status -= Client_Status;

            _protocol88.Dispose();

            // Если подключен принтер
            if (printer != null)
            {
                // Printing must come before CloseShift, because the report looks up the still-open
                // shift's Id; here the flag is true, unlike the menu reports.
                var _slip = new ReceiptSlip
                {
                    Doc = PluginHelpers.PrintUsedVouchersInSession(printer, PluginHelpers.DBVoucher.GetOpenShift().Id, true)
                };

                printer.Print(_slip);
            }
            // Закрываем смену в локальной БД
            PluginHelpers.DBVoucher.CloseShift();
        }

        /// <summary>
        /// Событие обрабатываемое при открытии смены
        /// </summary>
        /// <param name="printer"></param>
        /// <param name="vm"></param>
        private void CafeSessionOpening(IReceiptPrinter printer, IViewManager vm)
        {
            // Открытие смены в локальной БД
            PluginHelpers.DBVoucher.GetOpenShift();
        }

        /// <summary>
        /// Событие обрабатываемое перехода на диалоговое окно выбора способа оплаты
        /// </summary>
        /// <param name="x"></param>
        private void NavigatingToPaymentScreen((IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) x)
        {
            return;
        }

        /// <summary>
        /// Сканированный штрих-код для скидки на ВИП-vouchers
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        private bool OrderEditBarcodeScanned((string code, IOrder order, IOperationService operationService, IViewManager viewManager) obj)
        {
            // Without the configured discount type, scans are not handled and false is returned,
            // the same result as for unparsable input.
            if (DiscountType is null)
            {
                return false;
            }
            try
            {
                PluginContext.Log.Debug($"{obj.code}");
                if (string.IsNullOrEmpty(obj.code))
                {
                    PluginContext.Operations.AddErrorMessage(Language.SellaRel_OrderEditBarcodeScanned_NothingToRead, "Resto.Front.Api.SellaRel");
                    // An empty scan shows an error message but returns true.
                    return true;
                }
                string _json_converted = obj.code;
                // Adds outer braces only where missing, so "a":1 becomes {"a":1} and text already
                // in braces is unchanged.
                if (!_json_converted.StartsWith("{"))
                    _json_converted = "{" + _json_converted;
                if (!_json_converted.EndsWith("}"))
                    _json_converted += "}";

                PluginContext.Log.Debug($"{_json_converted}");

                if (string.IsNullOrEmpty(_json_converted))
                    return false;
                // Text that is not valid JSON for QRCodeClass throws a JsonException, which
                // returns false with no message, so ordinary barcodes are left alone.
                QRCodeClass _qrCode = JsonConvert.DeserializeObject<QRCodeClass>(_json_converted);
                // Three checks run in order, each throwing an ArgumentException with a localized
                // text that the general catch shows as a popup: change already used in another
                // order, expiry at or before now, and change of zero or less.
                if (PluginHelpers.DBVoucher.GetChangeInOrder(_qrCode))
                {
                    throw new ArgumentException(Language.ChangeFromOrderCanTBeAddedThisDiscountAddedInOtherOrder);
                }
                if (_qrCode.BeforeAt <= DateTime.Now)
                    throw new ArgumentException(Language.ChangeFromOrderCanTBeAddedDateExpiried);
                if (_qrCode.Change <= 0)
                    throw new ArgumentException(Language.ChangeFromOrderCanTBeAddedChangeCanTBeLess0);

                // A flexible-sum discount of the scanned change is added to the order fetched
                // again by id and submitted in one edit session.
                IEditSession _editSession = obj.operationService.CreateEditSession();

                _editSession.AddFlexibleSumDiscount(_qrCode.Change, DiscountType, PluginContext.Operations.TryGetOrderById(obj.order.Id));

                obj.operationService.SubmitChanges(_editSession);

                // Recorded only after SubmitChanges succeeds, so a failed submission leaves the QR
                // code usable again.
                PluginHelpers.DBVoucher.AddChangeToOrder(obj.order.Id, _qrCode);
                PluginContext.Log.Info(string.Format(Language.ChangeFromOrder0SuccessfulAddedTo1, _qrCode.OrderId, obj.order.Id));
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure, including the check exceptions above, is logged with full
                // detail at debug level and shown as a popup, and false is returned.
                PluginContext.Log.Error($"OrderEditBarcodeScanned :: Error description started.");
                PluginContext.Log.Debug(ex);
                obj.viewManager.ShowErrorPopup(ex.Message);
                PluginContext.Log.Error($"OrderEditBarcodeScanned :: Error description finished.");
            }
            return false;
        }
    }
}
