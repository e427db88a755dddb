/*
 * Drives card payments end to end. Each test starts the terminal script in a chosen mode on a pty
 * link, points the service's device configuration at that link, starts the service and waits until
 * the device is available. Tests then call the gRPC client and check both the service's answers
 * and the event lines the terminal prints. The cases are approval, full refund, denial, cancel
 * before a card, keep-alive loss and a vanished link. Dispose stops the service first, then the
 * terminal, then removes the pty folder.
 */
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

namespace nayax.tests
{
    /// <summary>
    /// Card payments through the running payment service with the Nayax Marshall plug-in (021)
    /// talking to the terminal stand-in (stubs/marshall) on a pty pair.
    /// </summary>
    public class CardPaymentTests : IDisposable
    {
        private readonly PaymentServiceHost _host = new PaymentServiceHost();
        private readonly string _ptyFolder = Directory.CreateTempSubdirectory("nayax-").FullName;
        /// <summary>
        /// Not readonly, because a test may dispose it early and set it to null so that Dispose
        /// skips it.
        /// </summary>
        private MarshallTerminal _terminal;

        private ServicePayment.ServicePaymentClient Client => _host.Client;

        /// <summary>Starts the stand-in, then the service with only the Nayax device, and waits for the handshake.</summary>
        private void Start(string mode)
        {
            _terminal = new MarshallTerminal(_ptyFolder, mode);
            _host.SetDevices(("CreditCard", "NayaxMarshall"));
            // The port is the path of the link the script creates, known before the service
            // starts.
            _host.EditConfig("payment-device-nayaxmarshall.json", j => j["CommPort"] = _terminal.Port);
            _host.Start();
            // 20 s covers service start-up plus the terminal handshake; the host output is shown
            // if the wait fails.
            Assert.True(PaymentServiceHost.Wait(() => Client.IsAvailable(new Empty()).Data, 20000), _host.Output);
        }

        private static PaymentOpenResumeMessage Card(decimal amount) =>
            new PaymentOpenResumeMessage { Amount = amount, PaymentTypes = { ProtoEPaymentType.CreditCard } };

        private ProtoEPaymentStatus Status() => Client.GetStatus(new Empty()).Status;

        [Fact]
        public async Task ApprovedPaymentIsCommittedByRefundZeroAndClosed()
        {
            Start("approve");
            // The stream is opened and given 300 ms before the session opens, so the subscription
            // is in place when the insertion event is sent.
            using var money = Listen.Start(Client.ListenMoneyInserted(new Empty()));
            await Task.Delay(300);

            Assert.True(Client.OpenSession(Card(2.5m)).Data);
            // The terminal receives the amount in cents: 2.5 becomes 250.
            Assert.Equal("EVENT VEND_REQUEST 250", _terminal.WaitFor("EVENT VEND_REQUEST"));
            var inserted = money.Next(15000);
            Assert.Equal(2.5m, (decimal)inserted.Amount);
            Assert.Equal("NayaxMarshall", inserted.DeviceId);
            Assert.Equal(ProtoEPaymentType.CreditCard, inserted.PaymentType);
            // After approval, the session waits InSuspension for the Refund call.
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension));

            // Nothing is given back: Refund(0) commits the charge (Vend Success).
            Assert.True(Client.Refund(new PaymentDecimalMessage { Data = 0m }).Data);
            Assert.Equal("EVENT VEND_SUCCESS 250", _terminal.WaitFor("EVENT VEND_SUCCESS"));
            // The inserted amount stays 2.5 after the charge is committed.
            Assert.Equal(2.5m, (decimal)Client.GetInsertedAmount(new Empty()).Data);

            Assert.True(Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            _terminal.WaitFor("EVENT SESSION_COMPLETE");
            _terminal.WaitFor("EVENT READER_DISABLE");
            Assert.False(_terminal.Saw("EVENT VEND_FAILURE"));
        }

        [Fact]
        public void FullRefundVoidsThePayment()
        {
            Start("approve");
            Assert.True(Client.OpenSession(Card(4m)).Data);
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension));

            // Only 0 or the whole amount can be given back.
            Assert.False(Client.Refund(new PaymentDecimalMessage { Data = 1m }).Data);
            Assert.True(Client.Refund(new PaymentDecimalMessage { Data = 4m }).Data);
            // A full refund sends a vend failure for the whole 400 cents instead of a success, and
            // the inserted amount drops to 0.
            Assert.Equal("EVENT VEND_FAILURE 400", _terminal.WaitFor("EVENT VEND_FAILURE"));
            Assert.Equal(0m, (decimal)Client.GetInsertedAmount(new Empty()).Data);

            Assert.True(Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            _terminal.WaitFor("EVENT READER_DISABLE");
            Assert.False(_terminal.Saw("EVENT VEND_SUCCESS"));
        }

        [Fact]
        public async Task DeniedPaymentIsRefusedAndPutsTheSessionInError()
        {
            Start("deny");
            using var refused = Listen.Start(Client.ListenPaymentRefused(new Empty()));
            await Task.Delay(300);

            Assert.True(Client.OpenSession(Card(3m)).Data);
            var refusal = refused.Next(15000);
            Assert.Equal("NayaxMarshall", refusal.DeviceId);
            Assert.Equal(ProtoEPaymentType.CreditCard, refusal.PaymentType);
            Assert.Equal(-1, refusal.Status);
            // The refusal leaves the session InError until CloseSession brings it back to Ready.
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InError));
            Assert.Equal(0m, (decimal)Client.GetInsertedAmount(new Empty()).Data);

            Assert.True(Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            _terminal.WaitFor("EVENT READER_DISABLE");
        }

        [Fact]
        public void ClosingBeforeTheCardIsPresentedCancelsTheVend()
        {
            Start("hold");
            Assert.True(Client.OpenSession(Card(2m)).Data);
            _terminal.WaitFor("EVENT VEND_REQUEST");
            // With mode hold no card is presented, so the session is still InProgress.
            Assert.Equal(ProtoEPaymentStatus.InProgress, Status());

            Assert.True(Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            // Closing mid-vend cancels it with the original amount in cents: 2 becomes 200.
            Assert.Equal("EVENT VEND_CANCEL 200", _terminal.WaitFor("EVENT VEND_CANCEL"));
            _terminal.WaitFor("EVENT READER_DISABLE");
            Assert.False(_terminal.Saw("EVENT VEND_APPROVED"));
        }

        [Fact]
        public void SilentTerminalIsNotAvailableUntilItTalksAgain()
        {
            Start("approve");
            _terminal.Send("silent");
            // Three unanswered keep-alives (3 x 1.5 s) drop the link.
            Assert.True(PaymentServiceHost.Wait(() => !Client.IsAvailable(new Empty()).Data, 15000));
            Assert.DoesNotContain(ProtoEPaymentType.CreditCard, Client.GetAvailablePaymentDevices(new Empty()).PaymentTypes);
            Assert.False(Client.OpenSession(Card(2m)).Data);

            // The terminal starts over with Reset / Config and the device is back.
            _terminal.Send("talk");
            Assert.True(PaymentServiceHost.Wait(() => Client.IsAvailable(new Empty()).Data, 15000));
        }

        [Fact]
        public void VanishedTerminalLeavesTheServiceRunning()
        {
            Start("approve");
            // The pty goes away: the next keep-alive write fails and the port is dropped.
            _terminal.Dispose();
            _terminal = null;
            // 15 s leaves time for the failing keep-alive once the pty is gone.
            Assert.True(PaymentServiceHost.Wait(() => !Client.IsAvailable(new Empty()).Data, 15000));
            // The extra 2 s gives the service time to fail after dropping the port, before IsAlive
            // is asked.
            Thread.Sleep(2000);
            Assert.True(Client.IsAlive(new Empty()).Data, _host.Output);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
        }

        public void Dispose()
        {
            // The host is disposed while the terminal still holds the link; the terminal may
            // already be null.
            _host.Dispose();
            _terminal?.Dispose();
            Directory.Delete(_ptyFolder, true);
        }
    }
}
