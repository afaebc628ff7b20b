// Stand-in of the payment terminal that speaks "protocol 88" over TCP: a device, answered, not
// rebuilt. It listens on a loopback port, ACKs each command frame, and answers a status poll with
// ReadyToPayment when idle and, after a command, with that command's record, laid out as the
// plug-in's src/Protocol88Responses.cs reads it. Its card and paper vouchers come from its caller.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Protocol88Terminal
{
    /// <summary>The presented card: its vouchers, as a count of each value.</summary>
    public sealed class Card
    {
        public Card(string number, string issuer, params Denomination[] vouchers)
        {
            Number = number;
            Issuer = issuer;
            Vouchers = vouchers.ToList();
        }

        public string Number { get; }
        public string Issuer { get; }
        public List<Denomination> Vouchers { get; }
    }

    public sealed class Denomination
    {
        public Denomination(int count, decimal value)
        {
            Count = count;
            Value = value;
        }

        public int Count { get; set; }
        public decimal Value { get; }
    }

    public sealed class PaperVoucher
    {
        public PaperVoucher(string barcode, string issuer, decimal value)
        {
            Barcode = barcode;
            Issuer = issuer;
            Value = value;
        }

        public string Barcode { get; }
        public string Issuer { get; }
        public decimal Value { get; }
    }

    public sealed class Terminal : IDisposable
    {
        private const byte ACK = 0x06, NAK = 0x15;
        // Result codes as the plug-in's HelpersToResultCodes numbers them.
        private const int Approved = 1, Refused = 2, NotSignificant = 6, HostNotConnected = 9;
        private readonly TcpListener listener;
        private readonly HashSet<string> taken = new HashSet<string>();
        private readonly List<(DateTime Date, string Issuer, int Count, decimal Sum)> takings = new List<(DateTime, string, int, decimal)>();
        private byte[] pending;

        /// <summary>Listens on 127.0.0.1:port (0 picks a free port).</summary>
        public Terminal(int port, Card card, IEnumerable<PaperVoucher> vouchers)
        {
            Card = card;
            Vouchers = vouchers.ToList();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
        public Card Card { get; set; }
        public List<PaperVoucher> Vouchers { get; }
        /// <summary>Answers as if the terminal's own host were unreachable.</summary>
        public bool HostUnreachable { get; set; }

        public void Dispose() => listener.Stop();

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        for (byte[] body = ReadFrame(stream); body != null; body = ReadFrame(stream))
                        {
                            byte[] reply = Answer(body);
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (IOException) { }
            }
        }

        /// <summary>SOH, four ASCII digits = body length + 2, STX, body, ETX, XOR of the body.
        /// Null when the peer closed; empty when the XOR doesn't match.</summary>
        private static byte[] ReadFrame(Stream stream)
        {
            byte[] head = Read(stream, 6);
            if (head == null)
                return null;
            int length = int.Parse(Encoding.ASCII.GetString(head, 1, 4)) - 2;
            byte[] rest = Read(stream, length + 2);
            if (rest == null)
                return null;
            byte[] body = rest.Take(length).ToArray();
            return Lrc(body) == rest[length + 1] ? body : new byte[0];
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count; )
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                    return null;
                read += n;
            }
            return buffer;
        }

        private static byte[] Frame(byte[] body)
        {
            var frame = new List<byte> { 0x01 };
            frame.AddRange(Encoding.ASCII.GetBytes((body.Length + 2).ToString("0000")));
            frame.Add(0x02);
            frame.AddRange(body);
            frame.Add(0x04);
            frame.Add(Lrc(body));
            return frame.ToArray();
        }

        private byte[] Answer(byte[] body)
        {
            if (body.Length == 0)
                return new[] { NAK };
            string request = Encoding.ASCII.GetString(body);
            string record;
            switch (body[0])
            {
                case 12: // status: the last command's record, else ReadyToPayment (2)
                    byte[] status = pending ?? new byte[] { 12, 2 };
                    pending = null;
                    return Frame(status);
                case 9:
                    record = Balance();
                    break;
                case 8: // typology at 1, the sum in cents at 2, the barcode at 14
                    decimal sum = long.Parse(request.Substring(2, 12)) / 100m;
                    record = body[1] == 1 ? CardPayment(sum) : VoucherPayment(request.Substring(14, 50).Trim(), sum);
                    break;
                case 10:
                    record = Refund(request.Substring(14, 50).Trim());
                    break;
                case 11: // the day as yyMMdd at 1
                    record = DayTotal(DateTime.ParseExact(request.Substring(1, 6), "yyMMdd", CultureInfo.InvariantCulture));
                    break;
                default:
                    return new[] { NAK };
            }
            pending = new[] { body[0] }.Concat(Encoding.ASCII.GetBytes(record)).ToArray();
            return new[] { ACK };
        }

        private string Balance()
        {
            return Header(NotSignificant) + Site + Text(Card.Number, 16)
                + Number(Card.Vouchers.Sum(v => v.Count), 8) + Money(Card.Vouchers.Sum(v => v.Count * v.Value)) + "ELE"
                + Text(Card.Issuer, 8) + Text(Card.Issuer, 24) + AuthType() + Text("", 8) + Number(0, 8) + Money(0)
                + Text("", 5 * 24) + Number(0, 4);
        }

        /// <summary>As many of the card's vouchers as cover the sum, no more than it holds, by value.</summary>
        private string CardPayment(decimal sum)
        {
            var used = new List<(int Count, decimal Value)>();
            if (!HostUnreachable)
                foreach (Denomination vouchers in Card.Vouchers)
                {
                    int count = Math.Min(vouchers.Count, (int)Math.Ceiling(Math.Max(sum - used.Sum(u => u.Count * u.Value), 0m) / vouchers.Value));
                    if (count == 0)
                        continue;
                    vouchers.Count -= count;
                    used.Add((count, vouchers.Value));
                }
            int total = used.Sum(u => u.Count);
            decimal paid = used.Sum(u => u.Count * u.Value);
            if (total > 0)
                takings.Add((DateTime.Now, Card.Issuer, total, paid));
            return Header(HostUnreachable ? HostNotConnected : total > 0 ? Approved : Refused) + "1" + Number(0, 4) + Text(Card.Number, 16)
                + Number(total, 8) + Money(paid) + Money(Math.Max(paid - sum, 0m)) + Money(Math.Max(sum - paid, 0m)) + Now()
                + Site + "ELE" + Text(Card.Issuer, 8) + Text(Card.Issuer, 24) + Text("", 8)
                + AuthType() + Text("", 8) + Number(used.Count, 4) + string.Concat(used.Select(u => Number(u.Count, 8) + Money(u.Value)))
                + Number(total, 8) + Money(paid) + Text("", 5 * 24) + Number(0, 4);
        }

        /// <summary>A paper voucher of the list, each taken once.</summary>
        private string VoucherPayment(string barcode, decimal sum)
        {
            PaperVoucher voucher = Vouchers.FirstOrDefault(v => v.Barcode == barcode);
            int result = HostUnreachable ? HostNotConnected : voucher == null || taken.Contains(barcode) ? Refused : Approved;
            decimal value = result == Approved ? voucher.Value : 0m;
            if (result == Approved)
            {
                taken.Add(barcode);
                takings.Add((DateTime.Now, voucher.Issuer, 1, value));
            }
            return Header(result) + "2" + Number(0, 4) + Money(value) + Money(Math.Max(value - sum, 0m)) + Money(Math.Max(sum - value, 0m))
                + Now() + Text(voucher?.Issuer ?? "", 8);
        }

        /// <summary>Gives a taken paper voucher back.</summary>
        private string Refund(string barcode)
        {
            PaperVoucher voucher = Vouchers.FirstOrDefault(v => v.Barcode == barcode);
            int result = HostUnreachable ? HostNotConnected : voucher != null && taken.Remove(barcode) ? Approved : Refused;
            if (result == Approved)
                takings.Add((DateTime.Now, voucher.Issuer, -1, -voucher.Value));
            return Header(result) + "2" + Money(result == Approved ? voucher.Value : 0m) + Now() + AuthType();
        }

        /// <summary>Per issuer, what the terminal took on that day.</summary>
        private string DayTotal(DateTime day)
        {
            var issuers = HostUnreachable ? new List<IGrouping<string, (DateTime Date, string Issuer, int Count, decimal Sum)>>()
                : takings.Where(t => t.Date.Date == day).GroupBy(t => t.Issuer).ToList();
            return Header(HostUnreachable ? HostNotConnected : Approved) + Site + Number(issuers.Count, 4)
                + string.Concat(issuers.Select(i => Text(i.Key, 8) + Text(i.Key, 24) + Text("", 8 + 24) + Number(i.Sum(t => t.Count), 8) + Money(i.Sum(t => t.Sum))));
        }

        /// <summary>The terminal's result (0: executed), its host's, and the host's message.</summary>
        private static string Header(int hostResult)
        {
            string message = hostResult == Approved ? "APPROVED" : hostResult == Refused ? "REFUSED" : hostResult == HostNotConnected ? "HOST NOT CONNECTED" : "";
            return "00" + Number(hostResult, 2) + Text(message, 41);
        }

        private static byte Lrc(byte[] body) => body.Aggregate((byte)0, (lrc, b) => (byte)(lrc ^ b));
        /// <summary>The restaurant's code (16) and the terminal's id (8).</summary>
        private const string Site = "RESTAURANT      TERM0001";
        private string AuthType() => HostUnreachable ? "F" : "N";
        private static string Now() => DateTime.Now.ToString("yyMMddHHmmss", CultureInfo.InvariantCulture);
        private static string Text(string text, int width) => text.PadRight(width).Substring(0, width);
        private static string Number(long number, int width) => number.ToString(new string('0', width), CultureInfo.InvariantCulture);
        private static string Money(decimal sum) => Number((long)(sum * 100), 12);
    }

    public static class Program
    {
        /// <summary>Terminal [--port N] [--card NUMBER:ISSUER:COUNTxVALUE,...] [--voucher BARCODE:ISSUER:VALUE]... [--offline]</summary>
        public static void Main(string[] args)
        {
            int port = 1001;
            var card = new Card("", "");
            var vouchers = new List<PaperVoucher>();
            bool offline = false;
            for (int i = 0; i < args.Length; i++)
            {
                string[] value = i + 1 < args.Length ? args[i + 1].Split(':') : new string[0];
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--card":
                        card = new Card(value[0], value[1], value[2].Split(',').Select(d => d.Split('x'))
                            .Select(d => new Denomination(int.Parse(d[0]), decimal.Parse(d[1], CultureInfo.InvariantCulture))).ToArray());
                        i++;
                        break;
                    case "--voucher": vouchers.Add(new PaperVoucher(value[0], value[1], decimal.Parse(value[2], CultureInfo.InvariantCulture))); i++; break;
                    case "--offline": offline = true; break;
                    default: throw new ArgumentException($"Unknown argument {args[i]}");
                }
            }
            var terminal = new Terminal(port, card, vouchers) { HostUnreachable = offline };
            Console.WriteLine($"Protocol 88 terminal listening on 127.0.0.1:{terminal.Port}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
