using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Protocol88Terminal;
using Resto.Front.Api.InMemory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.SellaRel.Tests
{
    /// <summary>
    /// The in-memory front with its sample restaurant, the stand-in terminal on a loopback port
    /// that the configuration file points at, a new database, and SellaRel created as the front
    /// creates it. The cashier's answers are queued in Answers; what the cashier sees is Screen.
    /// </summary>
    public sealed class Till : IDisposable
    {
        public static readonly string ShippedConfig = File.ReadAllText(PluginHelpers.ConfigFile);
        public readonly Queue<string> Answers = new Queue<string>();
        public readonly StringWriter Screen = new StringWriter();
        public readonly Terminal Terminal;
        public readonly InMemoryFront Front;
        public readonly SellaRel Plugin;

        public Till(Action<InMemoryFront> setUp = null)
        {
            Terminal = new Terminal(0, new Card("1234567812345678", "ISSUER01", new Denomination(2, 4.5m), new Denomination(3, 2m)),
                new[] { new PaperVoucher("P1", "ISSUER02", 5m), new PaperVoucher("P2", "ISSUER02", 3m) });
            File.WriteAllText(PluginHelpers.ConfigFile, ShippedConfig);
            Configure(config => config.TerminalPort = Terminal.Port);
            File.Delete(Path.Combine(Path.GetDirectoryName(PluginHelpers.ConfigFile), "SellaRel.sqlite"));
            Front = InMemoryFront.Sample(new Script(Answers), Screen, "999999999", "CalnoZa Discount");
            setUp?.Invoke(Front);
            Plugin = new SellaRel();
        }

        public CalnoZaPaymentProcessor Processor => SellaRel.calnoZaPayment;
        public Product Pasta => Front.Products[0];
        public Product Water => Front.Products[1];
        public Product Surcharge => Front.Products[2];
        public PaymentType CalnoZa => Front.PaymentTypes[1];
        public CalnoZaPaperVoucher Db => PluginHelpers.DBVoucher;

        /// <summary>Runs the voucher menu on the order with the cashier's answers.</summary>
        public void Collect(Order order, params string[] answers)
        {
            Answer(answers);
            Processor.CollectData(order.Id, CalnoZa.Id, Front.PluginUser, Front.ReceiptPrinter, Front.ViewManager, new PaymentDataContext());
        }

        /// <summary>Changes the configuration file that the plug-in reads, as a technician would.</summary>
        public void Configure(Action<SellaRelConfig> change)
        {
            var config = JsonConvert.DeserializeObject<SellaRelConfig>(File.ReadAllText(PluginHelpers.ConfigFile));
            change(config);
            File.WriteAllText(PluginHelpers.ConfigFile, JsonConvert.SerializeObject(config));
        }

        public void AddVoucher(Guid orderId, string number, decimal sum, EnumPagamentoTypology typology = EnumPagamentoTypology.Voucher,
            EnumVoucherState state = EnumVoucherState.PaySent, string issuer = "ISSUER02") =>
            Db.AddVoucherInOrder(orderId, 1, 1, issuer, issuer, sum, DateTime.Now, state, typology, number, "Cashier");

        public void Answer(params string[] answers) => Array.ForEach(answers, Answers.Enqueue);

        /// <summary>Calls one of SellaRel's own handlers, which the front subscribes only with a licence.</summary>
        public object Handle(string handler, params object[] args)
        {
            try
            {
                return typeof(SellaRel).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Plugin, args);
            }
            catch (TargetInvocationException exception)
            {
                throw exception.InnerException;
            }
        }

        public void Dispose()
        {
            Plugin.Dispose();
            Terminal.Dispose();
        }

        private sealed class Script : TextReader
        {
            private readonly Queue<string> answers;
            public Script(Queue<string> answers) => this.answers = answers;
            public override string ReadLine() => answers.Count > 0 ? answers.Dequeue() : null;
        }
    }
}
