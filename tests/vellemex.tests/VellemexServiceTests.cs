// The Vellemex card plug-in (022) as the payment service (006) runs it: sessions over gRPC on 127.0.0.1:6002,
// the plug-in talking to the terminal stand-in stubs/vellemex on 127.0.0.1:7010 (the port of root/'s
// payment-device-vellemex.json). Run inside a network namespace (see the README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using draveza.testing;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace vellemex.tests
{
    public class VellemexServiceTests
    {
        [Fact]
        public void ApprovedPaymentIsCapturedAndClosedWithItsReceipt()
        {
            using var standIn = StartStandIn();
            using var terminal = new Terminal();
            using var host = StartHost(h => h.Environment["ConnectivityCheck__Url"] = StandInProcess.ConnectivityUrl);
            terminal.WaitUntilPolled();

            Assert.True(Open(host, 12.34m));
            Assert.True(WaitForStatus(host, ProtoEPaymentStatus.InSuspension));
            Assert.Equal(12.34m, (decimal)host.Client.GetInsertedAmount(new Empty()).Data);
            // The customer keeps everything: the refund of 0 captures the sale and releases its receipt.
            Assert.True(host.Client.Refund(new PaymentDecimalMessage { Data = 0m }).Data);
            Assert.True(host.Client.CloseSession(new Empty()).Data);

            // The amount reaches the terminal in cents, 12.34 as 1234; a refund of 0 must send
            // neither a reversal nor an amount change.
            Assert.True(terminal.WaitFor("<- financialTrxRequest posId=1 trxData{amount=1234 currency=978", 5000), terminal.Output);
            Assert.DoesNotContain("reversalRequest", terminal.Output);
            Assert.DoesNotContain("adaptAmountRequest", terminal.Output);
            // Printed and stored as a bank receipt by the receipt stand-in; kept by the plug-in too.
            foreach (string kind in new[] { "print", "bank" })
            {
                // Exactly one file of each kind must appear within 5 s, so a second print or bank
                // receipt fails the test.
                Assert.True(PaymentServiceHost.Wait(() => Directory.GetFiles(standIn.Folder, kind + "-*.txt").Length == 1, 5000), kind);
                string receipt = File.ReadAllText(Directory.GetFiles(standIn.Folder, kind + "-*.txt")[0]);
                Assert.Contains("12.34 EUR", receipt);
                Assert.Contains("CARDHOLDER COPY", receipt);
            }
            Assert.Contains("CARDHOLDER COPY", ReceiptFile(host, "CustomerReceipt"));
            Assert.Equal(ProtoEPaymentStatus.Ready, host.Client.GetStatus(new Empty()).Status);
        }

        [Fact]
        public async Task RefusedPaymentIsReportedAndTheSessionCloses()
        {
            using var terminal = new Terminal();
            using var host = StartHost();
            terminal.WaitUntilPolled();
            // Switched to refusing only after the plug-in's first polls have been answered.
            terminal.Control("refuse");
            using var refused = host.Client.ListenPaymentRefused(new Empty());
            // The first MoveNext starts before the session opens, so the refusal is not missed; it
            // has no token, so Task.WhenAny against a 15 s delay serves as the timeout.
            var first = refused.ResponseStream.MoveNext(CancellationToken.None);

            Assert.True(Open(host, 5m));
            Assert.True(await Task.WhenAny(first, Task.Delay(15000)) == first && await first);
            // The device id matches the name that StartHost passes to SetDevices.
            Assert.Equal("VelleMex", refused.ResponseStream.Current.DeviceId);
            Assert.Equal(16, refused.ResponseStream.Current.Status);
            Assert.True(WaitForStatus(host, ProtoEPaymentStatus.InError));
            Assert.Equal(0m, (decimal)host.Client.GetInsertedAmount(new Empty()).Data);
            Assert.True(host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, host.Client.GetStatus(new Empty()).Status);
            Assert.True(terminal.WaitFor("-> financialTrxResponse trxResult=1", 5000), terminal.Output);
        }

        [Fact]
        public void FullRefundReversesThePayment()
        {
            using var terminal = new Terminal();
            using var host = StartHost();
            terminal.WaitUntilPolled();

            Assert.True(Open(host, 20m));
            Assert.True(WaitForStatus(host, ProtoEPaymentStatus.InSuspension));
            // A refund of the whole 20 reverses the sale: the terminal answers with 2000 cents
            // reversed, and the inserted amount drops to 0.
            Assert.True(host.Client.Refund(new PaymentDecimalMessage { Data = 20m }).Data);

            Assert.True(terminal.WaitFor("-> reversalResponse amountRev=2000", 5000), terminal.Output);
            Assert.Equal(0m, (decimal)host.Client.GetInsertedAmount(new Empty()).Data);
            Assert.True(host.Client.CloseSession(new Empty()).Data);
            // Exactly one reversal request is sent, and the service log has no bank receipt for
            // the reversed sale.
            Assert.Equal(1, terminal.Count("<- reversalRequest"));
            Assert.DoesNotContain("Bank receipt from VelleMex", host.Log);
        }

        [Fact]
        public void FinalBalanceRunsAtTheClearingTime()
        {
            // The service's local clock is put 30 to 90 s before a full hour k through a time zone of its
            // own, and the clearing window is made 0 minutes long (ClearingStartHour 24+k, ClearingStopHour k,
            // which CBThread.ComputeClearingTime turns into exactly k:00), so the first idle poll after k:00
            // runs the final balance.
            DateTime utc = DateTime.UtcNow;
            // Worked example: at 10:20:15 UTC the second is at most 30, so the target is minute
            // 59, the offset 39 and the local time 10:59:15, 45 s before the hour; adding 41
            // minutes gives 11:01:15, so the clearing hour is 11. At 10:20:45 the target is 58,
            // the offset 38 and the local time 10:58:45, 75 s before; adding 40 minutes gives
            // 11:00:45, hour 11 again.
            int targetMinute = utc.Second <= 30 ? 59 : 58;
            // The double modulo keeps the offset in 0 to 59 when the target is below the current
            // minute: at minute 59 with target 58, -1 becomes 59.
            int offsetMinutes = ((targetMinute - utc.Minute) % 60 + 60) % 60;
            int clearingHour = utc.AddMinutes(offsetMinutes + 2).Hour;
            using var terminal = new Terminal();
            using var host = StartHost(host =>
            {
                // The zone file is written into the host's root, and TZ names it, so the service's
                // local clock runs offsetMinutes ahead of UTC; this is done in prepare, before
                // Start.
                File.WriteAllBytes(Path.Combine(host.Root, "tzif"), TimeZoneFile(offsetMinutes));
                host.Environment["TZ"] = Path.Combine(host.Root, "tzif");
                host.EditConfig("payment-device-vellemex.json", j =>
                {
                    j["ClearingStartHour"] = 24 + clearingHour;
                    j["ClearingStopHour"] = clearingHour;
                });
            });

            // Up to 200 s is allowed: the full hour comes within 90 s, and the balance then waits
            // for the next idle poll.
            Assert.True(terminal.WaitFor("-> beFinalBalanceResponse", 200000), terminal.Output);
            Assert.Contains("FINAL BALANCE", ReceiptFile(host, "MerchantReceipt"));
            // The plug-in log must give the computed hour as two digits, for example 'clearing
            // time set to 09:00'.
            Assert.Contains("clearing time set to " + clearingHour.ToString("D2") + ":00", PluginLog(host));
        }

        [Fact]
        public void AbsentTerminalIsUsedOnceItComes()
        {
            using var standIn = StartStandIn();
            using var host = StartHost(h => h.Environment["ConnectivityCheck__Url"] = StandInProcess.ConnectivityUrl);
            // With no terminal started, the plug-in's log shows a failed polling connection within
            // 30 s, and card payment is then neither offered nor openable.
            Assert.True(PaymentServiceHost.Wait(() => PluginLog(host).Contains("ThreadPollingMain connection failed"), 30000));
            Assert.DoesNotContain(ProtoEPaymentType.CreditCard, host.Client.GetAvailablePaymentDevices(new Empty()).PaymentTypes);
            Assert.False(Open(host, 5m));

            using var terminal = new Terminal();
            // The plug-in tries again a minute after the refused connection.
            terminal.WaitUntilPolled(80000);
            Assert.Contains(ProtoEPaymentType.CreditCard, host.Client.GetAvailablePaymentDevices(new Empty()).PaymentTypes);
            Assert.True(Open(host, 5m));
            // Closed while the terminal waits for the card: the card entry is aborted.
            Assert.True(host.Client.CloseSession(new Empty()).Data);
            // Closing during card entry sends an abort to the terminal, and the terminal then ends
            // the transaction with its own result line.
            Assert.True(terminal.WaitFor("<- abortCardEntryNotification abortCode=1", 5000), terminal.Output);
            Assert.True(terminal.WaitFor("-> financialTrxResponse trxResult=2", 5000), terminal.Output);
            Assert.Equal(ProtoEPaymentStatus.Ready, host.Client.GetStatus(new Empty()).Status);
        }

        private static PaymentServiceHost StartHost(Action<PaymentServiceHost> prepare = null)
        {
            var host = new PaymentServiceHost();
            host.SetDevices(("CreditCard", "VelleMex"));
            Directory.CreateDirectory(Path.Combine(host.Root, "data", "receipts", "payment"));
            // prepare runs after the device choice and the receipt folder are set up and before
            // Start, so a test can add environment variables, files and configuration edits that
            // the service starts with.
            prepare?.Invoke(host);
            host.Start();
            return host;
        }

        private static StandInProcess StartStandIn()
        {
            var standIn = new StandInProcess();
            standIn.Start();
            return standIn;
        }

        private static bool Open(PaymentServiceHost host, decimal amount)
        {
            return host.Client.OpenSession(new PaymentOpenResumeMessage { Amount = amount, PaymentTypes = { ProtoEPaymentType.CreditCard } }).Data;
        }

        private static bool WaitForStatus(PaymentServiceHost host, ProtoEPaymentStatus status)
        {
            return PaymentServiceHost.Wait(() => host.Client.GetStatus(new Empty()).Status == status, 15000);
        }

        /// <summary>
        /// Joins every vellemex plug-in log in the host's log folder; FileShare.ReadWrite lets a
        /// file be read while another process still has it open for writing.
        /// </summary>
        private static string PluginLog(PaymentServiceHost host)
        {
            var builder = new StringBuilder();
            foreach (var file in Directory.GetFiles(Path.Combine(host.Root, "static", "logs"), "payment-device-vellemex_*.log"))
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                builder.Append(new StreamReader(stream).ReadToEnd());
            }
            return builder.ToString();
        }

        private static string ReceiptFile(PaymentServiceHost host, string kind)
        {
            string folder = Path.Combine(host.Root, "data", "receipts", "payment");
            // Waits up to 5 s for a file of this kind, then Single fails the test if more than one
            // exists.
            Assert.True(PaymentServiceHost.Wait(() => Directory.GetFiles(folder, kind + "_*.txt").Length > 0, 5000), kind + " file missing");
            return File.ReadAllText(Directory.GetFiles(folder, kind + "_*.txt").Single());
        }

        /// <summary>A TZif (v2) file of one zone, offsetMinutes east of UTC, for the TZ variable.</summary>
        private static byte[] TimeZoneFile(int offsetMinutes)
        {
            var bytes = new List<byte>();
            // Writes a 32-bit value in big-endian order, the byte order TZif uses.
            void Int(int value) => bytes.AddRange(BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(value)));
            // A version 2 file repeats the header and data after the version 1 block; with no
            // transitions and no leap seconds both blocks are identical, so the loop writes the
            // same bytes twice.
            for (int block = 0; block < 2; block++)
            {
                bytes.AddRange(Encoding.ASCII.GetBytes("TZif2"));
                bytes.AddRange(new byte[15]);
                // The six header counts in TZif order: no UT/local or standard/wall indicators, no
                // leap seconds, no transitions, one local time type and four abbreviation bytes.
                foreach (int count in new[] { 0, 0, 0, 0, 1, 4 }) Int(count);
                // The single time type: its offset in seconds east of UTC, then a daylight flag of
                // 0 and an abbreviation index of 0.
                Int(offsetMinutes * 60);
                bytes.AddRange(new byte[] { 0, 0 });
                bytes.AddRange(Encoding.ASCII.GetBytes("XXX\0"));
            }
            // The version 2 footer is a TZ string with the same offset, hours 00 and offsetMinutes
            // minutes, where the minus sign means east of UTC.
            bytes.AddRange(Encoding.ASCII.GetBytes($"\nXXX-00:{offsetMinutes:D2}\n"));
            return bytes.ToArray();
        }

        /// <summary>The terminal stand-in (stubs/vellemex) on 127.0.0.1:7010, approving cards until told otherwise.</summary>
        private sealed class Terminal : IDisposable
        {
            private readonly ServiceProcess _process = new ServiceProcess(Path.Combine(AppContext.BaseDirectory, "vellemex-terminal.dll"));

            public Terminal()
            {
                _process.Start();
                Assert.True(WaitFor("listening 127.0.0.1:7010", 15000), Output);
            }

            public string Output => _process.Output;

            /// <summary>
            /// WaitFor finds the text anywhere in the output, while Count counts only the lines
            /// that start with it.
            /// </summary>
            public bool WaitFor(string text, int timeoutMs) => PaymentServiceHost.Wait(() => Output.Contains(text), timeoutMs);

            public int Count(string text) => Output.Split('\n').Count(l => l.StartsWith(text));

            /// <summary>The plug-in's startup request and first idle poll have come: its terminal is Idle.</summary>
            public void WaitUntilPolled(int timeoutMs = 30000)
            {
                // Counted rather than matched, because the startup request and the idle poll log
                // the same text.
                Assert.True(PaymentServiceHost.Wait(() => Count("<- pinpadInformationRequest") >= 2, timeoutMs), Output);
            }

            public void Control(string word) => _process.WriteLine(word);

            public void Dispose() => _process.Stop();
        }
    }
}
