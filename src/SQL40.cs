using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Resto.Front.Api.SellaRel
{
	/// <summary>
	/// The plug-in's local database: the file SellaRel.sqlite beside the plug-in's assembly,
	/// opened through Mono's ADO.NET provider "Mono.Data.Sqlite" in place of SQL Server Compact
	/// 4.0, which does not run here.
	/// </summary>
	public static class SQL40
	{
		public static string FileName { get; private set; }

		public static void Initialize() {
			FileName = Path.Combine(Path.GetDirectoryName(typeof(SQL40).Assembly.Location), "SellaRel.sqlite");
		}

		public static IDbConnection Connection() {
			DbConnection connection = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
			connection.ConnectionString = $"Data Source={FileName}";
			return connection;
		}

		internal static void Execute(string sql) {
			using (IDbConnection connection = Connection()) {
				connection.Open();
				using (IDbCommand command = connection.CreateCommand()) {
					command.CommandText = sql;
					command.ExecuteNonQuery();
				}
			}
		}
	}

	/// <summary>
	/// The tables of orders, shifts and changes taken by later orders.
	/// </summary>
	public static class OrderStateStorage
	{
		public static void CreateDB() {
			SQL40.Execute("CREATE TABLE IF NOT EXISTS Shifts (Id INTEGER PRIMARY KEY, OpenedAt DATETIME NOT NULL, ClosedAt DATETIME NULL)");
			SQL40.Execute("CREATE TABLE IF NOT EXISTS Orders (OrderId GUID PRIMARY KEY, OrderNumber INTEGER NULL, ShiftId INTEGER NOT NULL, Change DECIMAL NULL, BeforeAt DATETIME NULL)");
			SQL40.Execute("CREATE TABLE IF NOT EXISTS UsedChanges (ChangeOrderId GUID PRIMARY KEY, OrderId GUID NOT NULL)");
		}
	}

	/// <summary>
	/// The vouchers of the orders, with the orders and shifts that they belong to.
	/// </summary>
	public class CalnoZaPaperVoucher : DataContext
	{
		private const int PaySent = (int) EnumVoucherState.PaySent;
		private const int PayUnsent = (int) EnumVoucherState.PayUnsent;

		public CalnoZaPaperVoucher() : base(SQL40.Connection()) { }

		public static void CreateDB() {
			SQL40.Execute("CREATE TABLE IF NOT EXISTS Vouchers (Id INTEGER PRIMARY KEY, OrderId GUID NOT NULL, OrderNumber INTEGER NULL, " +
				"Count INTEGER NULL, Emitent TEXT NULL, EmitentCode TEXT NULL, Sum DECIMAL NULL, TotalSum DECIMAL NULL, Date DATETIME NOT NULL, " +
				"State INTEGER NOT NULL, Type INTEGER NOT NULL, CardVoucher TEXT NULL, CashierName TEXT NULL, GroupId GUID NULL, AuthType INTEGER NULL)");
		}

		private Table<Vouchers> VoucherTable => GetTable<Vouchers>();

		private Table<Orders> OrderTable => GetTable<Orders>();

		private Table<Shifts> ShiftTable => GetTable<Shifts>();

		private IQueryable<Vouchers> OnOrders => VoucherTable.Where(v => v.State == PaySent || v.State == PayUnsent);

		public void AddVoucherInOrder(Guid orderId, int orderNumber, int count, string emitent, string emitentCode, decimal sum, DateTime date,
			EnumVoucherState state, EnumPagamentoTypology typology, string cardVoucher, string cashierName) {
			VoucherTable.InsertOnSubmit(new Vouchers {
				Id = (VoucherTable.Select(v => (int?) v.Id).Max() ?? 0) + 1,
				OrderId = orderId, OrderNumber = orderNumber, Count = count, Emitent = emitent, EmitentCode = emitentCode,
				Sum = sum, TotalSum = sum * count, Date = date, State = (int) state, Type = (int) typology,
				CardVoucher = cardVoucher, CashierName = cashierName
			});
			if (!OrderTable.Any(o => o.OrderId == orderId))
				OrderTable.InsertOnSubmit(new Orders { OrderId = orderId, OrderNumber = orderNumber, ShiftId = GetOpenShift().Id });
			SubmitChanges();
		}

		/// <summary>
		/// The vouchers on the order now: refunded ones are off it.
		/// </summary>
		public List<Vouchers> GetVouchersByOrderId(Guid orderId) {
			return OnOrders.Where(v => v.OrderId == orderId).OrderBy(v => v.Id).ToList();
		}

		public Vouchers GetVoucherById(int id) {
			return VoucherTable.Where(v => v.Id == id).ToList().FirstOrDefault();
		}

		/// <summary>
		/// Whether the voucher is on any order now; a null emitentCode matches any issuer.
		/// </summary>
		public bool VoucherExists(string barCode, string emitentCode, EnumPagamentoTypology typology) {
			return OnOrders.Where(v => v.CardVoucher == barCode && v.Type == (int) typology).ToList()
				.Any(v => emitentCode == null || v.EmitentCode == emitentCode);
		}

		/// <summary>
		/// Takes the voucher off the order with its refund state; the row stays for reports and
		/// for sending again.
		/// </summary>
		public bool DelVoucherInOrder(Guid orderId, EnumAuthType authType, string cardVoucher, EnumVoucherState state, DateTime date, string cashierName) {
			List<Vouchers> vouchers = OnOrders.Where(v => v.OrderId == orderId && v.CardVoucher == cardVoucher).ToList();
			foreach (Vouchers voucher in vouchers) {
				voucher.State = (int) state;
				voucher.AuthType = (int) authType;
				voucher.Date = date;
				voucher.CashierName = cashierName;
			}
			SubmitChanges();
			return vouchers.Any();
		}

		public bool DeleteVoucher(string cardVoucher) {
			List<Vouchers> vouchers = VoucherTable.Where(v => v.CardVoucher == cardVoucher).ToList();
			VoucherTable.DeleteAllOnSubmit(vouchers);
			SubmitChanges();
			return vouchers.Any();
		}

		public void AddGroupIdToNullByOrderId(Guid orderId) {
			Guid groupId = Guid.NewGuid();
			OnOrders.Where(v => v.OrderId == orderId && v.GroupId == null).ToList().ForEach(v => v.GroupId = groupId);
			SubmitChanges();
		}

		/// <summary>
		/// The group's vouchers take the payment item's id as their group id.
		/// </summary>
		public void UpdatePaymentItem(IEnumerable<Vouchers> group, Guid paymentItemId) {
			foreach (Vouchers voucher in group)
				VoucherTable.Where(v => v.Id == voucher.Id).ToList().ForEach(v => v.GroupId = paymentItemId);
			SubmitChanges();
		}

		public List<Vouchers> GetUnsentPayVouchersByOrderId(Guid orderId) {
			return VoucherTable.Where(v => v.OrderId == orderId && v.State == PayUnsent).ToList();
		}

		public List<Vouchers> GetUnsentRefundVouchersByOrderId(Guid orderId) {
			return VoucherTable.Where(v => v.OrderId == orderId && v.State == (int) EnumVoucherState.RefundUnsent).ToList();
		}

		/// <summary>
		/// The voucher's unsent rows (a state's value + 1) take the sent state.
		/// </summary>
		public void UpdateVoucherStateInOrder(string cardVoucher, decimal sum, DateTime date, EnumVoucherState state) {
			foreach (Vouchers voucher in VoucherTable.Where(v => v.CardVoucher == cardVoucher && v.State == (int) state + 1).ToList()) {
				voucher.State = (int) state;
				voucher.Sum = sum;
				voucher.TotalSum = sum * voucher.Count;
				voucher.Date = date;
			}
			SubmitChanges();
		}

		/// <summary>
		/// The vouchers used in the shift's orders.
		/// </summary>
		public List<Vouchers> GetVouchersByShiftId(int shiftId) {
			return (from o in OrderTable where o.ShiftId == shiftId join v in OnOrders on o.OrderId equals v.OrderId select v).ToList();
		}

		/// <summary>
		/// The open shift; one is opened where there is none.
		/// </summary>
		public Shifts GetOpenShift() {
			Shifts shift = ShiftTable.Where(s => s.ClosedAt == null).ToList().FirstOrDefault();
			if (shift != null)
				return shift;
			shift = new Shifts { Id = (ShiftTable.Select(s => (int?) s.Id).Max() ?? 0) + 1, OpenedAt = DateTime.Now };
			ShiftTable.InsertOnSubmit(shift);
			SubmitChanges();
			return shift;
		}

		public List<Shifts> GetClosedShifts() {
			return ShiftTable.Where(s => s.ClosedAt != null).OrderByDescending(s => s.Id).ToList();
		}

		public void CloseShift() {
			ShiftTable.Where(s => s.ClosedAt == null).ToList().ForEach(s => s.ClosedAt = DateTime.Now);
			SubmitChanges();
		}

		/// <summary>
		/// Stores the order's change and its expiry, and returns the text of its QR code.
		/// </summary>
		public string UpdateOrder(Guid orderId, decimal change, DateTime beforeAt) {
			Orders order = OrderTable.Where(o => o.OrderId == orderId).ToList().FirstOrDefault();
			if (order == null) {
				order = new Orders { OrderId = orderId, ShiftId = GetOpenShift().Id };
				OrderTable.InsertOnSubmit(order);
			}
			order.Change = change;
			order.BeforeAt = beforeAt;
			SubmitChanges();
			return JsonConvert.SerializeObject(new QRCodeClass { OrderId = orderId, Change = change, BeforeAt = beforeAt });
		}

		/// <summary>
		/// Whether the change of the QR code was already taken by an order.
		/// </summary>
		public bool GetChangeInOrder(QRCodeClass qrCode) {
			return GetTable<UsedChanges>().Any(c => c.ChangeOrderId == qrCode.OrderId);
		}

		public void AddChangeToOrder(Guid orderId, QRCodeClass qrCode) {
			GetTable<UsedChanges>().InsertOnSubmit(new UsedChanges { ChangeOrderId = qrCode.OrderId, OrderId = orderId });
			SubmitChanges();
		}
	}

	[Table(Name = "Vouchers")]
	public class Vouchers
	{
		[Column(IsPrimaryKey = true)] public int Id { get; set; }
		[Column] public Guid OrderId { get; set; }
		[Column] public int? OrderNumber { get; set; }
		[Column] public int? Count { get; set; }
		[Column] public string Emitent { get; set; }
		[Column] public string EmitentCode { get; set; }
		[Column] public decimal? Sum { get; set; }
		[Column] public decimal? TotalSum { get; set; }
		[Column] public DateTime Date { get; set; }
		/// <summary>An EnumVoucherState.</summary>
		[Column] public int State { get; set; }
		/// <summary>An EnumPagamentoTypology.</summary>
		[Column] public int Type { get; set; }
		[Column] public string CardVoucher { get; set; }
		[Column] public string CashierName { get; set; }
		[Column] public Guid? GroupId { get; set; }
		[Column] public int? AuthType { get; set; }
	}

	[Table(Name = "Orders")]
	public class Orders
	{
		[Column(IsPrimaryKey = true)] public Guid OrderId { get; set; }
		[Column] public int? OrderNumber { get; set; }
		[Column] public int ShiftId { get; set; }
		[Column] public decimal? Change { get; set; }
		[Column] public DateTime? BeforeAt { get; set; }
	}

	[Table(Name = "Shifts")]
	public class Shifts
	{
		private EntitySet<Orders> orders = new EntitySet<Orders>();

		[Column(IsPrimaryKey = true)] public int Id { get; set; }
		[Column] public DateTime OpenedAt { get; set; }
		[Column] public DateTime? ClosedAt { get; set; }

		[Association(Storage = "orders", OtherKey = "ShiftId")]
		public EntitySet<Orders> Orders { get => orders; set => orders.Assign(value); }
	}

	/// <summary>
	/// The change of the order ChangeOrderId, taken by the order OrderId.
	/// </summary>
	[Table(Name = "UsedChanges")]
	public class UsedChanges
	{
		[Column(IsPrimaryKey = true)] public Guid ChangeOrderId { get; set; }
		[Column] public Guid OrderId { get; set; }
	}

	/// <summary>
	/// The text of a change coupon's QR code.
	/// </summary>
	public class QRCodeClass
	{
		public Guid OrderId { get; set; }
		public decimal Change { get; set; }
		public DateTime BeforeAt { get; set; }
	}

	/// <summary>
	/// One voucher in a payment's custom data.
	/// </summary>
	public class VoucherContext
	{
		public int Count { get; set; }
		public string EmitentCode { get; set; }
		public decimal Value { get; set; }
	}
}
