/*
 * Drives a payment pinpad over TCP. Each public operation first polls the terminal's status for a
 * ready state, then sends one framed command and waits for an ACK or NAK byte. It then polls again
 * and returns the terminal's parsed answer. Every status poll and every command opens its own
 * connection through Initialize and closes it through Dispose in a finally block, so tcpClient and
 * nwStream are shared state that is meaningful only between those two calls. Progress reaches the
 * UI by raising Status with either an EnumProtocol88Status name or free text, together with the
 * stored view manager.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.SellaRel
{
	public class Protocol88 : IDisposable {
		/// <summary>
		/// Handler signature for Status. The first argument is either an EnumProtocol88Status name
		/// or a message to display; the second is the view manager given to the constructor.
		/// </summary>
		public delegate void Protocol88Status(string status, IViewManager viewManager);

		private readonly IViewManager viewManager;

		/// <summary>
		/// Stream of the current connection. It is set at the end of Initialize and is meaningful
		/// only until the next Dispose.
		/// </summary>
		private NetworkStream nwStream;

		private TcpClient tcpClient;

		public Protocol88(IViewManager vManager) {
			this.viewManager = vManager;
		}

		/// <summary>
		/// Closes and drops the current connection, if there is one. Because tcpClient is set to
		/// null, a second call does nothing. nwStream is left as it was.
		/// </summary>
		public void Dispose() {
			if (this.tcpClient != null) {
				this.tcpClient?.Close();
				this.tcpClient?.Dispose();

				this.tcpClient = null;
				PluginContext.Log.Debug("Tcp client is opened. Closing connection");
			}
		}

		public event Protocol88Status Status;

		/// <summary>
		/// Opens a new connection to the configured terminal address and port, closing any earlier
		/// one first. ReceiveTimeout is TerminalTimeout in seconds, so a value of 30 gives 30000 ms
		/// and a silent terminal makes Read throw instead of blocking. Any connect failure disposes
		/// the client and is turned into a generic exception.
		/// </summary>
		private void Initialize(bool notify = true) {
			PluginContext.Log.Debug("Protocol88.Initialize started.");

			if (this.tcpClient != null) {
				this.Dispose();
			}
			this.tcpClient = new TcpClient { ReceiveTimeout = (int) PluginHelpers.Config.TerminalTimeout * 1000 };
			if (notify) {
				this.Status?.Invoke(EnumProtocol88Status.ConnectionWithPinpad.ToString(), this.viewManager);
			}
			try {
				// Every status poll and every command pays this one-second pause, because each one
				// opens its own connection.
				Thread.Sleep(1000);
				this.tcpClient.Connect(PluginHelpers.Config.TerminalIpAddress, PluginHelpers.Config.TerminalPort);
			} catch {
				this.Dispose();
				throw new Exception("Connection with pinpad failed.");
			}

			PluginContext.Log.Info("Connect with pinpad.");
			PluginContext.Log.Debug($"{PluginHelpers.Config.TerminalIpAddress}:{PluginHelpers.Config.TerminalPort}");
			if (!this.tcpClient.Connected) {
				PluginContext.Log.Error("Connection failed.");
				throw new ArgumentNullException("Connection with pinpad failed.");
			}

			PluginContext.Log.Info("Connected.");
			if (notify) {
				this.Status?.Invoke(EnumProtocol88Status.Connected.ToString(), this.viewManager);
			}

			// The stream is taken only after a successful connect. Callers read and write through
			// it until their finally block calls Dispose.
			this.nwStream = this.tcpClient.GetStream();
			PluginContext.Log.Debug("Protocol88.Initialize finished.");
		}

		/// <summary>
		/// Sends a status request and keeps resending it on the same connection until a reply
		/// parses to a non-null answer. Any exception, including a read timeout, raises
		/// ResponseFailed and returns the last value of result. That value is an empty
		/// StatusPPAnswer if no reply was parsed yet, and null after an unparsable reply. The
		/// connection is closed on every exit.
		/// </summary>
		private StatusPPAnswer GetStatus(bool inProgress = false, bool showMessages = true) {
			StatusPPAnswer result = new StatusPPAnswer();

			this.Initialize(showMessages);

			byte[] inMessageData = new byte[this.tcpClient.ReceiveBufferSize];
			try {
				while (true) {
					byte[] tosend = Protocol88Packets.FrameMessage(Protocol88Messages.StatusPP(inProgress));
					this.Log("out", tosend);
					this.nwStream.Write(tosend, 0, tosend.Length);
					this.nwStream.Flush();

					if (showMessages) {
						this.Status?.Invoke(EnumProtocol88Status.WaitingAnswer.ToString(), this.viewManager);
					}

					int byteRead = this.nwStream.Read(inMessageData, 0, this.tcpClient.ReceiveBufferSize);
					// Replies of one byte or less are not parsed, and the request is sent again.
					if (byteRead > 1) {
						this.Log("in", inMessageData);
						result = Protocol88Messages.StatusPPParse(inMessageData);

						PluginContext.Log.Debug(result);
						if (result != null) {
							return result;
						}
					}
				}
			} catch (Exception ex) {
				this.Status?.Invoke(EnumProtocol88Status.ResponseFailed.ToString(), this.viewManager);
				PluginContext.Log.Debug(ex);
			} finally {
				this.Dispose();
			}
			return result;
		}

		/// <summary>
		/// Sends a framed command and waits for the terminal's one-byte acknowledgement, resending
		/// it after an empty read or any first byte other than ACK or NAK. An exception inside the
		/// loop is swallowed and the connection closed. The check after the loop then turns
		/// anything but ACK into PaymentActionFailedException, so a timeout, a NAK and an
		/// unexpected byte all fail the same way.
		/// </summary>
		private void SendCommandToPinpad(byte[] command, bool showMessage = true) {
			PluginContext.Log.Debug("Protocol88.SendCommandToPinpad started.");
			this.Initialize(showMessage);

			byte[] inMessageData = new byte[this.tcpClient.ReceiveBufferSize];
			try {
				while (true) {
					byte[] tosend = Protocol88Packets.FrameMessage(command);
					this.Log("out", tosend);
					this.nwStream.Write(tosend, 0, tosend.Length);
					this.nwStream.Flush();

					int byteRead = this.nwStream.Read(inMessageData, 0, this.tcpClient.ReceiveBufferSize);
					if (byteRead <= 0) {
						continue;
					}

					if (inMessageData[0] == Protocol88Packets.ACK) {
						if (!showMessage) {
							break;
						}

						this.Status?.Invoke(EnumProtocol88Status.ResponseSuccessful.ToString(), this.viewManager);
						break;
					} else if (inMessageData[0] == Protocol88Packets.NAK) {
						if (showMessage) {
							this.Status?.Invoke(EnumProtocol88Status.ResponseFailed.ToString(), this.viewManager);
						}

						break;
					}
				}
			} catch (Exception) { } finally {
				this.Dispose();
			}

			if (inMessageData[0] != Protocol88Packets.ACK)
				throw new PaymentActionFailedException("Pinpad: Invalid answer");

			PluginContext.Log.Debug("Protocol88.SendCommandToPinpad finished.");
		}

		/// <summary>
		/// Waits for the ready state without progress messages and sends the balance command. It
		/// then polls until the terminal leaves OperationInProgress and returns that answer, whose
		/// Balance is filled when the reply's command byte is Balance.
		/// </summary>
		public StatusPPAnswer GetBalance() {
			PluginContext.Log.Debug("Protocol88.GetBalance started.");
			this.GetStatusInCycle(readyToPayment: true, inProgress: false, showMessages: false);

			this.Status?.Invoke(EnumProtocol88Status.BalanceRequest.ToString(), this.viewManager);

			this.SendCommandToPinpad(Protocol88Messages.Balance(), showMessage: false);

			PluginContext.Log.Debug("Protocol88.GetBalance finished.");
			return this.GetStatusInCycle(readyToPayment: false, inProgress: false, showMessages: false);
		}

		/// <summary>
		/// finalRecommendedCountOfVoucher is only shown to the user and is never sent. The card
		/// payment carries no bar code, cash number or operator code. The final poll passes
		/// inProgress true, which puts the InProgress master status in each status request.
		/// </summary>
		public StatusPPAnswer PaymentByCard(decimal sum, int recieptNumber, int finalRecommendedCountOfVoucher) {
			this.GetStatusInCycle(readyToPayment: true);

			PluginContext.Log.Debug("Protocol88.PaymentByCard started.");

			this.Status?.Invoke($"We will recommend using not more than {finalRecommendedCountOfVoucher} voucher(s).", this.viewManager);

			this.SendCommandToPinpad(Protocol88Messages.Payment(sum, string.Empty, string.Empty, recieptNumber, string.Empty, EnumPagamentoTypology.Card), showMessage: false);

			PluginContext.Log.Debug("Protocol88.PaymentByCard finished.");
			return this.GetStatusInCycle(false, inProgress: true, showMessages: false);
		}

		/// <summary>
		/// Unlike the payment methods, this one shows the ACK and NAK messages while sending. The
		/// day-total rows come back in the answer of the final poll.
		/// </summary>
		public StatusPPAnswer DayTotal(DateTime dateTime) {
			this.GetStatusInCycle(readyToPayment: true);

			PluginContext.Log.Debug("Protocol88.DayTotal started.");

			this.SendCommandToPinpad(Protocol88Messages.DayTotal(dateTime, rfu: "00000000"));

			PluginContext.Log.Debug("Protocol88.DayTotal finished.");
			return this.GetStatusInCycle(showMessages: false);
		}

		/// <summary>
		/// The voucher number travels in the bar code field. Refund sends it as a Voucher payment
		/// with the refund command byte.
		/// </summary>
		public StatusPPAnswer RefundByVoucher(decimal sum, int recieptNumber, string voucherNumber) {
			this.GetStatusInCycle(readyToPayment: true);

			PluginContext.Log.Debug($"Protocol88.RefundByVoucher started. VoucherNumber : {voucherNumber} / RecieptNumber : {recieptNumber}");

			this.SendCommandToPinpad(Protocol88Messages.Refund(sum, voucherNumber, string.Empty, recieptNumber, string.Empty));

			PluginContext.Log.Debug("Protocol88.RefundByVoucher finished.");
			return this.GetStatusInCycle(readyToPayment: false, inProgress: true, showMessages: false);
		}

		/// <summary>
		/// Same flow as RefundByVoucher, but with the payment command byte.
		/// </summary>
		public StatusPPAnswer PaymentByVoucher(decimal sum, int recieptNumber, string voucherNumber) {
			this.GetStatusInCycle(readyToPayment: true);

			PluginContext.Log.Debug($"Protocol88.PaymentByVoucher started. VoucherNumber : {voucherNumber} / RecieptNumber : {recieptNumber}");

			this.SendCommandToPinpad(Protocol88Messages.Payment(sum, voucherNumber, string.Empty, recieptNumber, string.Empty, EnumPagamentoTypology.Voucher));

			PluginContext.Log.Debug("Protocol88.PaymentByVoucher finished.");
			return this.GetStatusInCycle(readyToPayment: false, inProgress: true, showMessages: false);
		}

		/// <summary>
		/// Repeats GetStatus with a two-second pause after each non-ready poll. With readyToPayment
		/// set, a ReadyToPayment answer ends the loop at once. In both modes the loop also ends,
		/// after the pause, once an answer is neither null nor OperationInProgress. After timer
		/// polls that did not end it, the latest answer is returned anyway. With the default of 15,
		/// that is the 16th poll: 32 seconds of sleeping plus one second per connection.
		/// </summary>
		private StatusPPAnswer GetStatusInCycle(bool readyToPayment = false, bool inProgress = false, bool showMessages = true, int timer = 15) {
			PluginContext.Log.Debug("Protocol88.GetStatusInCycle started.");
			int polls = 0;

			StatusPPAnswer statusAnswer;
			bool operationInProgress;
			do {
				statusAnswer = this.GetStatus(inProgress, showMessages);
				if (readyToPayment && statusAnswer != null && statusAnswer.EnumPPStates.Equals(EnumPPStateResponse.ReadyToPayment)) {
					break;
				}

				Thread.Sleep(2000);

				polls++;
				if (polls > timer) {
					return statusAnswer;
				}

				operationInProgress = statusAnswer == null || statusAnswer.EnumPPStates.Equals(EnumPPStateResponse.OperationInProgress);
			} while (operationInProgress);

			PluginContext.Log.Debug($"Protocol88.GetStatusInCycle {statusAnswer.EnumPPStates} {statusAnswer.PinpadCommand} finished.");
			return statusAnswer;
		}

		/// <summary>
		/// Writes a hex dump of a frame to the debug log. A buffer starting with ACK or NAK logs
		/// only that byte. Otherwise the four ASCII length digits at offset 1 count the body plus
		/// ETX and checksum, so adding the six header bytes gives the whole frame, clipped to the
		/// array length. For example, digits 0012 mean a 10-byte body and 18 logged bytes.
		/// </summary>
		private void Log(string type, byte[] message) {
			byte[] body = new byte[1];
			long count = 1;

			if (message[0] == Protocol88Packets.ACK || message[0] == Protocol88Packets.NAK) {
				Array.Copy(message, 0, body, 0, count);
			} else {
				int framing = 6;
				byte[] count_b = new byte[4];
				Array.Copy(message, 1, count_b, 0, 4);

				count = Convert.ToInt32(System.Text.Encoding.ASCII.GetString(count_b)) + framing;
				count = Math.Max(0, Math.Min(count, message.Length));
				body  = new byte[count];
				Array.Copy(message, 0, body, 0, count);
			}

			PluginContext.Log.Debug($"({count:0000000}) {(type.Equals("out") ? "===>" : "<===")} {BitConverter.ToString(body).Replace("-", " ")}");
		}
	}

	/// <summary>
	/// Carries voucher totals and voucher codes between callers and has no behaviour of its own.
	/// </summary>
	public class CollectDataVouchers {
		public bool             CardExist                 { get; set; }
		public decimal          VoucherFullSum            { get; set; }
		public int              VoucherCount              { get; set; }
		public decimal          ResultSum                 { get; set; }
		public decimal          FinalCountOfVouchers      { get; set; }
		public decimal          FinalSum                  { get; set; }
		public decimal          FinalChangeSum            { get; set; }
		public decimal          FinalAdditionalSum        { get; set; }
		public List<string>     VoucherCodeList           { get; set; }
	}
}
