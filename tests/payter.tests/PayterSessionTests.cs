/*
 * Drives card sessions through the payment service against a simulated Payter terminal that
 * listens on the port named in the plug-in's configuration. The constructor selects the device,
 * points the plug-in's log and ticket paths into the host's temporary root, and copies every line
 * the terminal logs into a locked list. Each test then calls StartConnected with a terminal mode,
 * which starts the terminal before the service and waits for the plug-in's first status poll.
 * Results are read back from the service's status and inserted amount, from the lines the terminal
 * logged and from the clearings it recorded.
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
using Payter.Terminal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace payter.tests
{
    /// <summary>
    /// Card sessions through the running payment service with the Payter PVP plug-in (id "PayterPVP"), whose SDK
    /// stand-in talks to the simulated terminal (stubs/payter/terminal) started here on 127.0.0.1:3183, the port of
    /// root/'s payment-device-payterpvp.json.
    /// </summary>
    public class PayterSessionTests : IDisposable
    {
        private const int TerminalPort = 3183;
        private readonly PaymentServiceHost _host = new PaymentServiceHost();
        private readonly PayterTerminal _terminal = new PayterTerminal(TerminalPort);
        private readonly List<string> _terminalLines = new List<string>();

        public PayterSessionTests()
        {
            _host.SetDevices(("CreditCard", "PayterPVP"));
            // These paths are written into the JSON before the host starts;
            // TerminalThatDoesNotConnectLeavesNoSessionToOpen reads the plug-in's log from this
            // log path.
            _host.EditConfig("payment-device-payterpvp.json", j =>
            {
                j["global"]["LogFilePath"] = Path.Combine(_host.Root, "static", "logs");
                j["global"]["TicketPath"] = Path.Combine(_host.Root, "data", "receipts", "payment");
            });
            // The handler and TerminalReceived lock the same list, so a line added while a test
            // scans it cannot break the scan.
            _terminal.Log += line => { lock (_terminalLines) _terminalLines.Add(line); };
        }

        public void Dispose()
        {
            _host.Dispose();
            _terminal.Dispose();
        }

        /// <summary>Starts terminal and service, and waits until the plug-in has connected and polled the terminal.</summary>
        private void StartConnected(string mode)
        {
            // The mode is set before Start, so the terminal already answers the first transaction
            // in that mode.
            _terminal.Mode = mode;
            _terminal.Start();
            _host.Start();
            Assert.True(PaymentServiceHost.Wait(() => _terminal.StatusRequests > 0, 20000), "the plug-in never polled the terminal");
        }

        private bool TerminalReceived(string prefix)
        {
            lock (_terminalLines) return _terminalLines.Any(l => l.StartsWith("< " + prefix));
        }

        private bool Open(decimal amount)
        {
            var message = new PaymentOpenResumeMessage { Amount = amount };
            message.PaymentTypes.Add(ProtoEPaymentType.CreditCard);
            return _host.Client.OpenSession(message).Data;
        }

        private bool Refund(decimal amount) => _host.Client.Refund(new PaymentDecimalMessage { Data = amount }).Data;

        private bool Close() => _host.Client.CloseSession(new Empty()).Data;

        private ProtoEPaymentStatus Status() => _host.Client.GetStatus(new Empty()).Status;

        private decimal Inserted() => _host.Client.GetInsertedAmount(new Empty()).Data;

        /// <summary>Opens a session of amount, waits for the approval (the service suspends by itself), refunds and closes.</summary>
        private void PaySession(decimal amount, decimal refund)
        {
            Assert.True(Open(amount));
            // After the approval, Refund captures the amount less the refund and Close ends the
            // session; tests use this when they only need an earlier completed payment.
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension), "no approval");
            Assert.True(Refund(refund));
            Assert.True(Close());
        }

        [Fact]
        public void ApprovedPaymentIsCapturedLessTheRefundAndClosed()
        {
            StartConnected("approve");

            Assert.True(Open(5.00m));
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension), "no approval");
            Assert.Equal(5.00m, Inserted());
            Assert.True(Refund(1.50m));
            Assert.Equal(3.50m, Inserted());
            Assert.True(Close());
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());

            // One clearing is recorded, in cents: 500 authorised for the 5.00 session and 350
            // captured, the 5.00 less the 1.50 refunded.
            var clearing = Assert.Single(_terminal.Clearings);
            Assert.True(clearing.Accepted);
            Assert.Equal(500u, clearing.Authorised);
            Assert.Equal(350u, clearing.Captured);
        }

        [Fact]
        public async Task RefusedPaymentIsStreamedTakesNothingAndCloses()
        {
            StartConnected("refuse");
            using var refused = _host.Client.ListenPaymentRefused(new Empty());
            // The refused stream is given 300 ms to set up before the session opens.
            await Task.Delay(300);

            Assert.True(Open(5.00m));
            using var wait = new CancellationTokenSource(10000);
            // MoveNext is bounded by a 10 s token, so a missing refusal fails the test instead of
            // hanging it.
            Assert.True(await refused.ResponseStream.MoveNext(wait.Token));
            Assert.Equal("PayterPVP", refused.ResponseStream.Current.DeviceId);
            Assert.Equal(1, refused.ResponseStream.Current.Status);
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InError));
            Assert.Equal(0m, Inserted());

            Assert.True(Close());
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            // A refused session takes nothing, and closing it produces no clearing.
            Assert.Empty(_terminal.Clearings);
        }

        [Fact]
        public void SuspendWhileWaitingForTheCardCancelsTheTransaction()
        {
            StartConnected("wait");

            Assert.True(Open(5.00m));
            // Mode 'wait' leaves the transaction open at the terminal, and the suspend comes only
            // after the terminal has received TXN.
            Assert.True(PaymentServiceHost.Wait(() => TerminalReceived("TXN")));
            Assert.True(_host.Client.SuspendSession(new Empty()).Data);
            // Checked without waiting, so the CANCEL line must already be logged when
            // SuspendSession returns.
            Assert.True(TerminalReceived("CANCEL"));
            Assert.Equal(ProtoEPaymentStatus.InSuspension, Status());
            Assert.Equal(0m, Inserted());

            Assert.True(Close());
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            Assert.Empty(_terminal.Clearings);
        }

        [Fact]
        public void TerminalThatDoesNotConnectLeavesNoSessionToOpen()
        {
            // No terminal listens on the configured port.
            _host.Start();
            // With no terminal started, the test watches the plug-in's own log files for up to 20
            // s; the constructor set where they are written.
            string logs = Path.Combine(_host.Root, "static", "logs");
            Assert.True(PaymentServiceHost.Wait(() => Directory.GetFiles(logs, "payment-device-payterpvp_*.log")
                .Any(f => File.ReadAllText(f).Contains("StartupProcedure() ERROR")), 20000), "the plug-in never tried to connect");

            // With the plug-in unconnected the session does not open and the service reports
            // InError.
            Assert.False(Open(5.00m));
            Assert.Equal(ProtoEPaymentStatus.InError, Status());
        }

        [Fact]
        public void ClosingWithoutRefundReleasesTheAuthorisation()
        {
            StartConnected("approve");

            Assert.True(Open(2.00m));
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension), "no approval");
            Assert.True(Close());

            // Closing straight after the approval still sends exactly one clearing, accepted with
            // nothing captured.
            var clearing = Assert.Single(_terminal.Clearings);
            Assert.True(clearing.Accepted);
            Assert.Equal(0u, clearing.Captured);
        }

        [Fact]
        public void CaptureNeverReusesThePreviousTransactionData()
        {
            StartConnected("approve");
            PaySession(3.00m, 0m);

            // This authorisation comes without EMV data: the plug-in has nothing of its own to clear.
            _terminal.Mode = "payonly";
            // The terminal's mode is changed between sessions without restarting it, and the
            // second session still reaches approval.
            Assert.True(Open(4.00m));
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension), "no approval");
            // Its record fails, and the refund says so.
            Assert.False(Refund(0m));
            Assert.True(Close());

            // Only the first session's clearing exists, 300 cents for its 3.00 with no refund; the
            // failed second record must not produce a clearing built from the first one's data.
            var clearing = Assert.Single(_terminal.Clearings);
            Assert.Equal(300u, clearing.Captured);
        }
    }
}
