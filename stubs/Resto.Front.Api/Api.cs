// Stand-in of the front (POS) program's plug-in SDK: only the types and members that the
// plug-in calls, written from those calls. InMemoryFront.cs is the front behind them.
using System;
using System.Collections.Generic;
using System.Globalization;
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
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>What the front hands to a loaded plug-in; the front sets it before creating one.</summary>
    public static class PluginContext
    {
        public static IOperationService Operations { get; internal set; }
        public static INotificationService Notifications { get; internal set; }
        public static ILog Log { get; internal set; }
        internal static Action<string> ShutdownHandler;

        public static void Shutdown(string reason) => ShutdownHandler?.Invoke(reason);
    }

    public interface IFrontPlugin : IDisposable { }

    public interface ILog
    {
        void Debug(object message);
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IOperationService
    {
        IEnumerable<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        IEnumerable<IDiscountType> GetDiscountTypes();
        IEnumerable<IProduct> GetActiveProducts();
        IEnumerable<IRemovalType> GetActiveRemovalTypes();
        IHostTerminalSettings GetHostTerminalSettings();
        IRestaurant GetHostRestaurant();
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit);
        void AddErrorMessage(string message, string source);
        void AddNotificationMessage(string message, string source, TimeSpan? timeout = null);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> onClick);
        IPrinterRef TryGetReceiptChequePrinter(bool allowDefault);
        void Print(IPrinterRef printer, Document document);
        /// <summary>The credentials of the front's plug-in user; null where the front has none.</summary>
        ICredentials GetCredentials();
        IEditSession CreateEditSession();
        IEditSessionResult SubmitChanges(ICredentials credentials, IEditSession editSession);
        void ChangePaymentItemSum(decimal sum, decimal tipsSum, decimal changeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
    }

    public interface INotificationService
    {
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionOpening { get; }
        IObservable<(IReceiptPrinter printer, IViewManager viewManager)> CafeSessionClosing { get; }
        IObservable<(IOrder order, IPointOfSale pos, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        IObservable<(IOrder order, IOperationService operationService, IViewManager viewManager)> BeforeDoCheque { get; }
        IObservable<(string code, IOrder order, IOperationService operationService, IViewManager viewManager)> OrderEditBarcodeScanned { get; }
        IObservable<IScreen> ScreenChanged { get; }
        IObservable<(CultureInfo culture, CultureInfo uiCulture)> CurrentCultureChanged { get; }
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;
        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class LicenseRestrictionException : Exception { public LicenseRestrictionException(string message) : base(message) { } }
    public class PaymentSystemRegistrationException : Exception { public PaymentSystemRegistrationException(string message) : base(message) { } }
    public class PaymentActionFailedException : Exception { public PaymentActionFailedException(string message) : base(message) { } }
    public class PaymentActionCancelledException : Exception { }
}

namespace Resto.Front.Api.Extensions
{
    /// <summary>Data that a payment carries between the front's payment steps.</summary>
    public interface IPaymentDataContext
    {
        T GetCustomData<T>();
        void SetCustomData<T>(T data);
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext { }
}

namespace Resto.Front.Api.Data.Common
{
    public interface IHostTerminalSettings { CultureInfo Culture { get; } }
}

namespace Resto.Front.Api.Data.Security
{
    public interface IUser { string Name { get; } }
    public interface ICredentials { }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { MENU }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        string Number { get; }
        bool CanSetOpenPrice { get; }
        ProductType Type { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface IRestaurant
    {
        string CompanyName { get; }
        string Name { get; }
        string Address { get; }
    }

    public interface IPointOfSale { }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, CreditCard }
    public enum PaymentStatus { NEW, PENDING, DELETED }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        IPaymentType Type { get; }
        decimal Sum { get; }
        PaymentStatus Status { get; }
        bool IsExternal { get; }
        bool IsPrepay { get; }
    }

    public interface IDiscountType { string Name { get; } }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { NEW, Bill }
    public enum OrderItemStatus { NOT_PRINTED, PRINTED }
    public enum OrderItemCourse { NOT_SPECIFIED }
    public enum WriteoffType { WITHOUT_WRITEOFF }

    public interface IOrder
    {
        Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        decimal ResultSum { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        IUser Waiter { get; }
        IUser Cashier { get; }
        IReadOnlyList<IOrderGuest> Guests { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
    }

    public interface IOrderGuest { string Name { get; } }

    public interface IOrderRootItem
    {
        OrderItemStatus Status { get; }
        bool Deleted { get; }
    }

    public interface IOrderProductItem : IOrderRootItem
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
    }

    public interface IRemovalType { WriteoffType WriteoffType { get; } }

    public sealed class WriteoffOptions
    {
        private WriteoffOptions(IRemovalType removalType) => RemovalType = removalType;
        public IRemovalType RemovalType { get; }
        public static WriteoffOptions WithoutWriteoff(IRemovalType removalType) => new WriteoffOptions(removalType);
    }
}

namespace Resto.Front.Api.Data.Print
{
    public interface IPrinterRef { }
    public class Document { public XElement Markup { get; set; } }
}

namespace Resto.Front.Api.Data.Cheques
{
    public class ReceiptSlip { public XElement Doc { get; set; } }
    public interface IReceiptPrinter { void Print(ReceiptSlip slip); }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen { }
    public interface IOrderEditScreen : IScreen { }
}

namespace Resto.Front.Api.Data.View
{
    public enum ButtonWidth { SHORT, WIDE }
    public interface IInputDialogResult { }
    public class StringInputDialogResult : IInputDialogResult { public string Result { get; set; } }
    public class BarcodeInputDialogResult : IInputDialogResult { public string Barcode { get; set; } }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ChangeProgressBarMessage(string message);
        void ShowOkPopup(string title, string message);
        void ShowErrorPopup(string message);
        bool ShowYesNoPopup(string title, string message);
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.WIDE);
        T ShowChooserPopup<T>(string title, string subtitle, IReadOnlyList<T> items, Func<T, string> textGetter, T selectedItem = default, ButtonWidth buttonWidth = ButtonWidth.WIDE);
        string ShowKeyboard(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword);
        IInputDialogResult ShowExtendedKeyboardDialog(string title, string initialText, bool isMultiline, int maxLength, bool capitalize, bool isPassword, bool enableCardSlider, bool enableBarcode);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface INewOrderProductItemStub { }
    public interface INewPaymentItemStub { }
}

namespace Resto.Front.Api.Editors
{
    public interface IEditSession
    {
        bool HasChanges { get; }
        INewOrderProductItemStub AddOrderProductItem(decimal amount, IProduct product, IOrder order, IOrderGuest guest, object productSize, OrderItemCourse course, int seat);
        void SetOpenPrice(decimal price, INewOrderProductItemStub item, IOrder order);
        void DeleteOrderItem(IOrder order, IOrderRootItem item);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderRootItem> items);
        INewPaymentItemStub AddExternalPaymentItem(decimal sum, bool isProcessed, string additionalData, string comment, IPaymentType paymentType, IOrder order);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrder order);
    }

    public interface IEditSessionResult
    {
        IOrderProductItem Get(INewOrderProductItemStub stub);
        IPaymentItem Get(INewPaymentItemStub stub);
    }
}
