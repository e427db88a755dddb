using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using draveza.testing;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace valina.tests
{
    /// <summary>
    /// Card payments through the payment service with the Valina (016) and Valina BE (010)
    /// plug-ins. Their vendor libraries are the C stand-ins embedded in ComValinaNet/ComValinaBENet:
    /// the terminal is the file named as CommPortDevice, and the customer's action is written to
    /// "&lt;CommPortDevice&gt;.ctl" (approve, refuse &lt;code&gt;, clearing).
    /// </summary>
    public class ValinaTests : IDisposable
    {
        private readonly PaymentServiceHost _host = new PaymentServiceHost();
        private readonly StandInProcess _standIn = new StandInProcess();

        public void Dispose()
        {
            _host.Dispose();
            _standIn.Dispose();
        }

        /// <summary>
        /// Makes the plug-in the service's only device, with its terminal at a file of the temp root
        /// (created only when the terminal is there) and an optional first customer action. The
        /// wrappers extract their library under TMPDIR, which is kept inside the temp root.
        /// </summary>
        private string Start(string plugin, string deviceId, bool present = true, string control = null)
        {
            string dev = Path.Combine(_host.Root, plugin + "-terminal");
            if (present) File.WriteAllText(dev, "");
            if (control != null) File.WriteAllText(dev + ".ctl", control);
            _host.EditConfig("payment-device-" + plugin + ".json", j => j["terminal"]["CommPortDevice"] = dev);
            _host.SetDevices(("CreditCard", deviceId));
            string tmp = Path.Combine(_host.Root, "tmp");
            Directory.CreateDirectory(tmp);
            _host.Environment["TMPDIR"] = tmp;
            _standIn.Start();
            _host.Start();
            return dev;
        }

        private bool CardAvailable() =>
            _host.Client.GetAvailablePaymentDevices(new Empty()).PaymentTypes.Contains(ProtoEPaymentType.CreditCard);

        private ProtoEPaymentStatus Status() => _host.Client.GetStatus(new Empty()).Status;

        private static PaymentOpenResumeMessage Card(decimal amount)
        {
            var message = new PaymentOpenResumeMessage { Amount = amount };
            message.PaymentTypes.Add(ProtoEPaymentType.CreditCard);
            return message;
        }

        private string[] Files(string folder, string pattern) =>
            Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : Array.Empty<string>();

        private string PaymentReceipts => Path.Combine(_host.Root, "data", "receipts", "payment");

        /// <summary>
        /// Approved at open for 25.00, 5.00 given back, so 20.00 recorded; the close leaves the
        /// service ready, and the customer receipt of the debit went to the receipt service.
        /// </summary>
        private async Task ApprovedPaymentIsRecordedAndClosedWithReceipt(string plugin, string deviceId)
        {
            string dev = Start(plugin, deviceId, control: "approve\n");
            Assert.True(PaymentServiceHost.Wait(CardAvailable, 20000), _host.Log);
            using var money = Listen.Start(_host.Client.ListenMoneyInserted(new Empty()));
            await Task.Delay(300);

            Assert.True(_host.Client.OpenSession(Card(25m)).Data);
            var inserted = money.Next();
            Assert.Equal(25m, (decimal)inserted.Amount);
            Assert.Equal(deviceId, inserted.DeviceId);
            Assert.False(File.Exists(dev + ".ctl"));
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension));

            Assert.True(_host.Client.Refund(new PaymentDecimalMessage { Data = 5m }).Data);
            Assert.Equal(20m, (decimal)_host.Client.GetInsertedAmount(new Empty()).Data);
            Assert.True(_host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());

            Assert.Contains(Files(_standIn.Folder, "bank-*.txt"), f => File.ReadAllText(f).Contains("DEBIT 20.00 EUR"));
            Assert.Contains(Files(PaymentReceipts, "CustomerReceipt_*.txt"), f => File.ReadAllText(f).Contains("DEBIT 20.00 EUR"));
            Assert.True(PaymentServiceHost.Wait(CardAvailable));
        }

        [Fact]
        public Task Valina_ApprovedPaymentIsRecordedAndClosedWithReceipt() =>
            ApprovedPaymentIsRecordedAndClosedWithReceipt("valina", "Valina");

        [Fact]
        public Task ValinaBE_ApprovedPaymentIsRecordedAndClosedWithReceipt() =>
            ApprovedPaymentIsRecordedAndClosedWithReceipt("valinabe", "ValinaBE");

        [Fact]
        public async Task RefusedPaymentIsStreamedAndTheSessionCloses()
        {
            Start("valinabe", "ValinaBE", control: "refuse 12\n");
            Assert.True(PaymentServiceHost.Wait(CardAvailable, 20000), _host.Log);
            using var refused = Listen.Start(_host.Client.ListenPaymentRefused(new Empty()));
            await Task.Delay(300);

            Assert.True(_host.Client.OpenSession(Card(3m)).Data);
            var refusal = refused.Next();
            Assert.Equal("ValinaBE", refusal.DeviceId);
            Assert.Equal(12, refusal.Status);
            Assert.Equal(0m, (decimal)_host.Client.GetInsertedAmount(new Empty()).Data);
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InError));

            // Nothing is held on the card: the close needs no record.
            Assert.True(_host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            Assert.DoesNotContain(Files(PaymentReceipts, "CustomerReceipt_*.txt"), f => File.ReadAllText(f).Contains("DEBIT"));
        }

        [Fact]
        public void SuspendWhileWaitingForTheCardCancelsTheAuthorisation()
        {
            Start("valina", "Valina");
            Assert.True(PaymentServiceHost.Wait(CardAvailable, 20000), _host.Log);

            Assert.True(_host.Client.OpenSession(Card(4m)).Data);
            Thread.Sleep(500);
            Assert.True(_host.Client.SuspendSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.InSuspension, Status());
            Assert.Equal(0m, (decimal)_host.Client.GetInsertedAmount(new Empty()).Data);
            Assert.Contains(Files(PaymentReceipts, "CustomerReceipt_*.txt"), f => File.ReadAllText(f).Contains("ANNULEE"));

            Assert.True(_host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            Assert.True(PaymentServiceHost.Wait(CardAvailable));
        }

        /// <summary>
        /// The terminal has run a clearing, so its applications report a new clearing date: the
        /// idle poll (a minute after start) collects the EMV and NFC clearing tickets.
        /// </summary>
        [Fact]
        public void Valina_ClearingTicketsAreCollectedWhenTheClearingDateChanges()
        {
            Start("valina", "Valina", control: "clearing\n");

            Assert.True(PaymentServiceHost.Wait(() => Files(PaymentReceipts, "*_CLEARING_TICKET_*.txt").Length == 2, 90000),
                string.Join("\n", Files(Path.Combine(_host.Root, "static", "logs"), "*alina*").Select(File.ReadAllText)));
            Assert.Contains("TELECOLLECTE EMV", File.ReadAllText(Files(PaymentReceipts, "EMV_CLEARING_TICKET_*.txt").Single()));
            Assert.Contains("TELECOLLECTE NFC", File.ReadAllText(Files(PaymentReceipts, "NFC_CLEARING_TICKET_*.txt").Single()));
        }

        [Fact]
        public void TerminalThatIsNotThereIsNotAvailable()
        {
            Start("valina", "Valina", present: false);

            // Past the plug-in's first attempt to open the terminal (5 s after start).
            Thread.Sleep(8000);
            Assert.False(CardAvailable());
            Assert.False(_host.Client.OpenSession(Card(2m)).Data);
        }
    }
}
