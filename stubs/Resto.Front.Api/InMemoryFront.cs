// Stand-in of the front (POS) program that loads the plug-in: an in-memory front with
// products, payment types, orders, edit sessions, printers and a view manager that asks on a
// TextReader and writes on a TextWriter. It grants no licence module.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Subjects;
using System.Xml.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.InMemory
{
    public sealed class InMemoryFront : IOperationService, INotificationService, IHostTerminalSettings
    {
        private readonly ICredentials pluginCredentials = new Credentials();

        /// <summary>Creates the front and hands it to plug-ins through PluginContext.</summary>
        public InMemoryFront(TextReader input, TextWriter output)
        {
            Log = new Log(output);
            ViewManager = new ViewManager(input, output);
            ReceiptPrinter = new Printer("receipt printer", output);
            ChequePrinter = new Printer("cheque printer", output);
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Log = Log;
            PluginContext.ShutdownHandler = reason => { ShutdownReason = reason; Log.Warn($"Plug-in shut down: {reason}"); };
        }

        /// <summary>A restaurant with two dishes, the open-price product, a credit-card payment type
        /// bound to "CalnoZaPayment", a discount type, a removal type, a cashier and printers.</summary>
        public static InMemoryFront Sample(TextReader input, TextWriter output, string productNumber, string discountName)
        {
            var front = new InMemoryFront(input, output) { PluginUser = new User("Cashier") };
            front.Products.Add(new Product("1", "Pasta", 8.5m));
            front.Products.Add(new Product("2", "Water", 1.5m));
            front.Products.Add(new Product(productNumber, "Meal voucher change", 0m) { CanSetOpenPrice = true });
            front.PaymentTypes.Add(new PaymentType("Cash", PaymentTypeKind.Cash, "Cash"));
            front.PaymentTypes.Add(new PaymentType("CalnoZaPayment", PaymentTypeKind.CreditCard, "CalnoZaPayment"));
            front.DiscountTypes.Add(new DiscountType(discountName));
            front.RemovalTypes.Add(new RemovalType(WriteoffType.WITHOUT_WRITEOFF));
            return front;
        }

        public Log Log { get; }
        public ViewManager ViewManager { get; }
        public Printer ReceiptPrinter { get; }
        public Printer ChequePrinter { get; }
        public CultureInfo Culture { get; set; } = CultureInfo.InvariantCulture;
        public Restaurant Restaurant { get; } = new Restaurant();
        /// <summary>The plug-in's user; without one the front gives plug-ins no credentials.</summary>
        public User PluginUser { get; set; }
        public List<Product> Products { get; } = new List<Product>();
        public List<PaymentType> PaymentTypes { get; } = new List<PaymentType>();
        public List<DiscountType> DiscountTypes { get; } = new List<DiscountType>();
        public List<RemovalType> RemovalTypes { get; } = new List<RemovalType>();
        public List<Order> Orders { get; } = new List<Order>();
        public Order CurrentOrder { get; set; }
        /// <summary>Error and notification messages shown to the cashier.</summary>
        public List<string> Messages { get; } = new List<string>();
        public List<(string Caption, Action<(IViewManager, IReceiptPrinter)> OnClick)> PluginButtons { get; } = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        public string ShutdownReason { get; private set; }

        public Order CreateOrder(params Product[] dishes)
        {
            var order = new Order(Orders.Count + 1, PluginUser);
            foreach (Product dish in dishes)
                order.Items.Add(new OrderItem(dish, 1m, dish.Price));
            Orders.Add(order);
            return order;
        }

        public IEnumerable<IPaymentType> GetPaymentTypes() => PaymentTypes;
        public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).SystemKey;
        public IEnumerable<IDiscountType> GetDiscountTypes() => DiscountTypes;
        public IEnumerable<IProduct> GetActiveProducts() => Products;
        public IEnumerable<IRemovalType> GetActiveRemovalTypes() => RemovalTypes;
        public IHostTerminalSettings GetHostTerminalSettings() => this;
        public IRestaurant GetHostRestaurant() => Restaurant;
        public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new InvalidOperationException($"Order {orderId} not found.");
        public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit)
        {
            if (CurrentOrder != null)
                edit((CurrentOrder, this, ViewManager));
        }

        public void AddErrorMessage(string message, string source) => Show($"error from {source}: {message}");
        /// <summary>
        /// The timeout is ignored. The message is only stored in Messages and logged, not shown to
        /// the cashier for a while as the front shows its notifications.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan? timeout = null) => Show($"notification from {source}: {message}");

        private void Show(string message)
        {
            Messages.Add(message);
            Log.Info(message);
        }

        /// <summary>The licence of every plug-in module is refused.</summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor) =>
            throw new LicenseRestrictionException($"Payment system '{paymentProcessor.PaymentSystemKey}' not registered: this front grants no licence module.");

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> onClick)
        {
            (string, Action<(IViewManager, IReceiptPrinter)>) button = (caption, onClick);
            PluginButtons.Add(button);
            return new Disposable(() => PluginButtons.Remove(button));
        }

        /// <summary>
        /// allowDefault is ignored and the cheque printer always comes back, never null, whereas
        /// the front's Try method can give nothing when no printer is set up.
        /// </summary>
        public IPrinterRef TryGetReceiptChequePrinter(bool allowDefault) => ChequePrinter;
        public void Print(IPrinterRef printer, Document document) => ((Printer)printer).Write(document.Markup);
        public ICredentials GetCredentials() => PluginUser == null ? null : pluginCredentials;
        public IEditSession CreateEditSession() => new EditSession();

        public IEditSessionResult SubmitChanges(ICredentials credentials, IEditSession editSession)
        {
            CheckCredentials(credentials);
            var session = (EditSession)editSession;
            foreach (Action change in session.Changes)
                change();
            session.Changes.Clear();
            return session;
        }

        /// <summary>
        /// tipsSum, changeSum and order are ignored, and only the payment item's Sum changes,
        /// whereas the front also takes the tips and change sums passed in.
        /// </summary>
        public void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal changeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials)
        {
            CheckCredentials(credentials);
            ((PaymentItem)paymentItem).Sum = sum;
        }

        private void CheckCredentials(ICredentials credentials)
        {
            if (credentials == null || credentials != GetCredentials())
                throw new InvalidOperationException("Invalid credentials.");
        }

        public Subject<(IReceiptPrinter, IViewManager)> CafeSessionOpening { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<(IReceiptPrinter, IViewManager)> CafeSessionClosing { get; } = new Subject<(IReceiptPrinter, IViewManager)>();
        public Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)> NavigatingToPaymentScreen { get; } = new Subject<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext)>();
        public Subject<(IOrder, IOperationService, IViewManager)> BeforeDoCheque { get; } = new Subject<(IOrder, IOperationService, IViewManager)>();
        public Subject<(string, IOrder, IOperationService, IViewManager)> OrderEditBarcodeScanned { get; } = new Subject<(string, IOrder, IOperationService, IViewManager)>();
        public Subject<IScreen> ScreenChanged { get; } = new Subject<IScreen>();
        public Subject<(CultureInfo, CultureInfo)> CurrentCultureChanged { get; } = new Subject<(CultureInfo, CultureInfo)>();
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionOpening => CafeSessionOpening;
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> INotificationService.CafeSessionClosing => CafeSessionClosing;
        IObservable<(IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> INotificationService.NavigatingToPaymentScreen => NavigatingToPaymentScreen;
        IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> INotificationService.BeforeDoCheque => BeforeDoCheque;
        IObservable<(string code, IOrder order, IOperationService operationService, IViewManager viewManager)> INotificationService.OrderEditBarcodeScanned => OrderEditBarcodeScanned;
        IObservable<IScreen> INotificationService.ScreenChanged => ScreenChanged;
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> INotificationService.CurrentCultureChanged => CurrentCultureChanged;
    }

    /// <summary>Applies its changes, in order, when the front submits it; then hands back what they created.</summary>
    internal sealed class EditSession : IEditSession, IEditSessionResult
    {
        internal readonly List<Action> Changes = new List<Action>();

        public bool HasChanges => Changes.Count > 0;

        /// <summary>
        /// guest, productSize, course and seat are ignored, and the item joins the order's flat
        /// Items list at the product's own price, whereas the front places it under the given
        /// guest, size, course and seat.
        /// </summary>
        public INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, object productSize, OrderItemCourse course, int seat)
        {
            var created = new Created<OrderItem>();
            Changes.Add(() => ((Order)order).Items.Add(created.Value = new OrderItem((Product)product, amount, ((Product)product).Price)));
            return created;
        }

        public void SetOpenPrice(decimal price, INewOrderProductItemStub item, IOrder order) =>
            Changes.Add(() => ((Created<OrderItem>)item).Value.Price = price);

        public void DeleteOrderItem(IOrder order, IOrderRootItem item) => Changes.Add(() =>
        {
            if (item.Status != OrderItemStatus.NOT_PRINTED)
                throw new InvalidOperationException("A printed item is deleted through a removal type.");
            ((Order)order).Items.Remove((OrderItem)item);
        });

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items) => Changes.Add(() =>
        {
            if (writeoffOptions?.RemovalType == null)
                throw new InvalidOperationException("A printed item is deleted through a removal type.");
            foreach (OrderItem item in items)
                item.Deleted = true;
        });

        public INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string comment, IPaymentType paymentType, IOrder order)
        {
            var created = new Created<PaymentItem>();
            Changes.Add(() => ((Order)order).Payments.Add(created.Value = new PaymentItem(paymentType, sum) { IsExternal = true }));
            return created;
        }

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order) => DeletePayment(paymentItem, order, true);
        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order) => DeletePayment(paymentItem, order, false);

        private void DeletePayment(IPaymentItem paymentItem, IOrder order, bool external) => Changes.Add(() =>
        {
            if (paymentItem.IsExternal != external)
                throw new InvalidOperationException($"Payment {paymentItem.Id} is {(external ? "not " : "")}external.");
            ((Order)order).Payments.Remove((PaymentItem)paymentItem);
        });

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order) =>
            Changes.Add(() => ((Order)order).Discounts.Add((discountType, sum)));

        public IOrderProductItem Get(INewOrderProductItemStub stub) => ((Created<OrderItem>)stub).Value;
        public IPaymentItem Get(INewPaymentItemStub stub) => ((Created<PaymentItem>)stub).Value;

        private sealed class Created<T> : INewOrderProductItemStub, INewPaymentItemStub { public T Value; }
    }

    public sealed class Order : IOrder
    {
        public Order(int number, IUser waiter)
        {
            Number = number;
            Waiter = Cashier = waiter;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public int Number { get; }
        public OrderStatus Status { get; set; } = OrderStatus.NEW;
        /// <summary>The live items' sum less the discounts.</summary>
        public decimal ResultSum => Items.Where(i => !i.Deleted).Sum(i => i.ResultSum) - Discounts.Sum(d => d.Sum);
        public DateTime OpenTime { get; } = DateTime.Now;
        public DateTime? CloseTime { get; }
        public IUser Waiter { get; }
        public IUser Cashier { get; }
        public List<Guest> Guests { get; } = new List<Guest> { new Guest() };
        public List<OrderItem> Items { get; } = new List<OrderItem>();
        public List<PaymentItem> Payments { get; } = new List<PaymentItem>();
        public List<(IDiscountType Type, decimal Sum)> Discounts { get; } = new List<(IDiscountType, decimal)>();
        // Plug-ins see the order as it is when they read it, as the front hands out snapshots.
        IReadOnlyList<IOrderGuest> IOrder.Guests => Guests.ToList();
        IReadOnlyList<IOrderRootItem> IOrder.Items => Items.ToList();
        IReadOnlyList<IPaymentItem> IOrder.Payments => Payments.ToList();
    }

    public sealed class OrderItem : IOrderProductItem
    {
        public OrderItem(Product product, decimal amount, decimal price)
        {
            Product = product;
            Amount = amount;
            Price = price;
        }

        public IProduct Product { get; }
        public decimal Amount { get; }
        public decimal Price { get; set; }
        public decimal ResultSum => Amount * Price;
        public OrderItemStatus Status { get; set; } = OrderItemStatus.NOT_PRINTED;
        public bool Deleted { get; set; }
    }

    public sealed class PaymentItem : IPaymentItem
    {
        public PaymentItem(IPaymentType type, decimal sum)
        {
            Type = type;
            Sum = sum;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public IPaymentType Type { get; }
        public decimal Sum { get; set; }
        public PaymentStatus Status { get; set; } = PaymentStatus.NEW;
        public bool IsExternal { get; set; }
        public bool IsPrepay { get; set; }
    }

    public sealed class Product : IProduct
    {
        public Product(string number, string name, decimal price)
        {
            Number = number;
            Name = name;
            Price = price;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public string Number { get; }
        public decimal Price { get; }
        public bool CanSetOpenPrice { get; set; }
        public ProductType Type => ProductType.MENU;
    }

    public sealed class PaymentType : IPaymentType
    {
        public PaymentType(string name, PaymentTypeKind kind, string systemKey)
        {
            Name = name;
            Kind = kind;
            SystemKey = systemKey;
        }

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; }
        public PaymentTypeKind Kind { get; }
        /// <summary>The key of the payment system that the type is bound to.</summary>
        public string SystemKey { get; }
    }

    public sealed class DiscountType : IDiscountType
    {
        public DiscountType(string name) => Name = name;
        public string Name { get; }
    }

    public sealed class RemovalType : IRemovalType
    {
        public RemovalType(WriteoffType writeoffType) => WriteoffType = writeoffType;
        public WriteoffType WriteoffType { get; }
    }

    public sealed class User : IUser
    {
        public User(string name) => Name = name;
        public string Name { get; }
    }

    public sealed class Guest : IOrderGuest { public string Name => "Guest 1"; }

    public sealed class Restaurant : IRestaurant
    {
        public string CompanyName { get; } = "Sample Company";
        public string Name { get; } = "Sample Restaurant";
        public string Address { get; } = "1 Sample Street";
    }

    public sealed class OrderEditScreen : IOrderEditScreen { }
    public sealed class PointOfSale : IPointOfSale { }
    internal sealed class Credentials : ICredentials { }

    public sealed class PaymentDataContext : IPaymentDataContext
    {
        public object CustomData { get; private set; }
        public T GetCustomData<T>() => CustomData is T data ? data : default;
        public void SetCustomData<T>(T data) => CustomData = data;
    }

    internal sealed class Disposable : IDisposable
    {
        private readonly Action dispose;
        public Disposable(Action dispose) => this.dispose = dispose;
        public void Dispose() => dispose();
    }

    public sealed class Printer : IReceiptPrinter, IPrinterRef
    {
        private readonly string name;
        private readonly TextWriter output;

        public Printer(string name, TextWriter output)
        {
            this.name = name;
            this.output = output;
        }

        public List<XElement> Printed { get; } = new List<XElement>();

        public void Print(ReceiptSlip slip) => Write(slip.Doc);

        public void Write(XElement document)
        {
            Printed.Add(document);
            output.WriteLine($"[{name}]{Environment.NewLine}{document}");
        }
    }

    public sealed class Log : ILog
    {
        private readonly TextWriter output;
        public Log(TextWriter output) => this.output = output;
        public List<string> Lines { get; } = new List<string>();
        public void Debug(object message) => Write("DEBUG", message?.ToString());
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message) => Write("ERROR", message);

        private void Write(string level, string message)
        {
            Lines.Add($"{level} {message}");
            output.WriteLine($"{DateTime.Now:HH:mm:ss} {level} {message}");
        }
    }

    /// <summary>Popups, choosers and keyboards write on the output and read the cashier's answer
    /// from the input, one line each: a chooser takes the item's number, an empty line closes it;
    /// a yes/no popup takes "y"; an extended keyboard takes "scan:CODE" as a scanned barcode.</summary>
    public sealed class ViewManager : IViewManager
    {
        private readonly TextReader input;
        private readonly TextWriter output;

        public ViewManager(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = output;
        }

        public void ChangeProgressBarMessage(string message) => output.WriteLine($"[progress] {message}");
        public void ShowOkPopup(string title, string message) => output.WriteLine($"[{title}] {message}");
        public void ShowErrorPopup(string message) => output.WriteLine($"[error] {message}");
        public bool ShowYesNoPopup(string title, string message) => Ask($"[{title}] {message} (y/n)") == "y";

        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.WIDE) =>
            ShowChooserPopup(title, string.Empty, items, textGetter, selectedItem, buttonWidth);

        /// <summary>
        /// selectedItem and buttonWidth are ignored, so nothing is preselected and an empty or
        /// unreadable answer gives default, whereas the front's chooser opens with the given item
        /// selected.
        /// </summary>
        public T ShowChooserPopup<T>(string title, string subtitle, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.WIDE)
        {
            output.WriteLine($"[{title}] {subtitle}");
            for (int i = 0; i < items.Count; i++)
                output.WriteLine($"  {i + 1}. {textGetter(items[i])}");
            return int.TryParse(Ask("Number of the item, or an empty line to close:"), out int n) && n >= 1 && n <= items.Count ? items[n - 1] : default;
        }

        /// <summary>
        /// initialText, isMultiline, maxLength, capitalize and isPassword are ignored, and the
        /// answer is the raw input line, whereas the front's keyboard opens with initialText and
        /// limits the input to maxLength.
        /// </summary>
        public string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword) => Ask($"[{title}]");

        /// <summary>
        /// Of the front's keyboard options, only the barcode is imitated, through the "scan:"
        /// prefix. enableCardSlider and enableBarcode are ignored, so a scan is accepted even when
        /// barcodes are not enabled.
        /// </summary>
        public IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, bool enableCardSlider, bool enableBarcode)
        {
            string line = Ask($"[{title}]");
            if (line == null)
                return null;
            if (line.StartsWith("scan:"))
                return new BarcodeInputDialogResult { Barcode = line.Substring(5) };
            return new StringInputDialogResult { Result = line };
        }

        private string Ask(string prompt)
        {
            output.WriteLine(prompt);
            string line = input.ReadLine();
            output.WriteLine($"> {line}");
            return line;
        }
    }
}
