/*
 * Checks how the payment service counts amounts paid with the Test device. It looks at what
 * GetCounterValue reports while a session is suspended and after it closes, what lands in the
 * encrypted counter file, and what the counter script appends to its queue file.
 * PaySuspendedSession opens a Test session, optionally disables counting, and waits for the money
 * so that the session is suspended. The file and the queue are written after CloseSession returns,
 * so each test polls them. Changes to the amount base or to refunding are config edits made before
 * Start.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using draveza.testing;
using draveza.toolkit.Utils;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace draveza.service.tests
{
    /// <summary>
    /// The counters of the service after sessions of the test device (counted and refundable, so
    /// its amounts are counted when the session closes): the digital counter's encrypted file and
    /// the counter script of root/ (which writes its arguments to data/payment/counter-queue.txt).
    /// </summary>
    public class CounterTests : IDisposable
    {
        private readonly PaymentServiceHost _host = new PaymentServiceHost();

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// Both files live in the temporary root, so each test starts from the sample root's copies
        /// of them.
        /// </summary>
        private string CounterFile => Path.Combine(_host.Root, "data", "payment", "counter.dat");
        private string QueueFile => Path.Combine(_host.Root, "data", "payment", "counter-queue.txt");

        /// <summary>
        /// The counter as the running service reports it over gRPC, as opposed to what is saved in
        /// the file.
        /// </summary>
        private decimal Counter(ProtoEPaymentType type) => _host.Client.GetCounterValue(new PaymentTypeMessage { PaymentType = type }).Data;

        /// <summary>
        /// Decrypts the file and returns the Amount of the entry whose Type matches. An empty file
        /// or a missing entry both give 0, while two entries of one type make SingleOrDefault
        /// throw.
        /// </summary>
        private decimal CounterInFile(string type)
        {
            var text = File.ReadAllText(CounterFile);
            if (text.Length == 0) return 0m;
            var counters = JsonDocument.Parse(Encryption.Decrypt(text)).RootElement.GetProperty("Counters");
            return counters.EnumerateArray().Where(c => c.GetProperty("Type").ToString() == type).Select(c => c.GetProperty("Amount").GetDecimal()).SingleOrDefault();
        }

        private async Task PaySuspendedSession(decimal amount, bool disableCounter = false)
        {
            // Listening starts, with a 300 ms pause, before the open, so the device's inserted
            // money is streamed to a reader.
            using var money = Listen.Start(_host.Client.ListenMoneyInserted(new Empty()));
            await Task.Delay(300);
            var open = new PaymentOpenResumeMessage { Amount = amount };
            open.PaymentTypes.Add(ProtoEPaymentType.Test);
            Assert.True(_host.Client.OpenSession(open).Data);
            // As the payment tool does, right after the open and before the money (1 s later).
            if (disableCounter) Assert.True(_host.Client.DisableCounterForOneSession(new Empty()).Data);
            // Blocks up to 10 s for the money message; the test device inserts the whole amount,
            // so the session is then expected to be suspended.
            money.Next();
            Assert.Equal(ProtoEPaymentStatus.InSuspension, _host.Client.GetStatus(new Empty()).Status);
        }

        [Fact]
        public async Task ClosedSessionIsCountedInFileAndScriptAndSurvivesARestart()
        {
            _host.Start();
            await PaySuspendedSession(5m);
            // A refund of 2 from the 5 paid leaves 5 - 2 = 3 to be counted.
            Assert.True(_host.Client.Refund(new PaymentDecimalMessage { Data = 2m }).Data);
            // The session amount, less the refund, is counted but not saved before the close.
            Assert.True(PaymentServiceHost.Wait(() => Counter(ProtoEPaymentType.Test) == 3m));
            // Before the close, the file still holds no Test amount and the queue file is empty.
            Assert.Equal(0m, CounterInFile("Test"));
            Assert.Equal(string.Empty, File.ReadAllText(QueueFile));

            Assert.True(_host.Client.CloseSession(new Empty()).Data);

            Assert.True(PaymentServiceHost.Wait(() => CounterInFile("Test") == 3m));
            Assert.Equal(3m, Counter(ProtoEPaymentType.Test));
            Assert.Equal(3m, (decimal)_host.Client.GetTotalCounterValue(new Empty()).Data);
            Assert.True(PaymentServiceHost.Wait(() => File.ReadAllText(QueueFile).Length > 0));
            // Exactly one queue line is expected; it starts with the 3 counted units, then 17, and
            // the rest of the line is not checked.
            Assert.StartsWith("3 17 ", File.ReadAllLines(QueueFile).Single());

            _host.Stop();
            // A fresh process on the same root still reports 3, read back from the counter file.
            _host.Start();
            Assert.Equal(3m, Counter(ProtoEPaymentType.Test));
        }

        [Fact]
        public async Task SessionWithTheCounterDisabledIsNotCountedButTheNextOneIs()
        {
            _host.Start();
            await PaySuspendedSession(4m, disableCounter: true);
            // A refund of zero is accepted and changes nothing; the session of 4 then closes
            // without being counted.
            Assert.True(_host.Client.Refund(new PaymentDecimalMessage { Data = 0m }).Data);
            Assert.True(_host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(0m, Counter(ProtoEPaymentType.Test));

            await PaySuspendedSession(2.5m);
            Assert.True(_host.Client.CloseSession(new Empty()).Data);

            // Only the second session is in the file and has reached the script.
            Assert.True(PaymentServiceHost.Wait(() => CounterInFile("Test") == 2.5m));
            Assert.Equal(2.5m, Counter(ProtoEPaymentType.Test));
            Assert.True(PaymentServiceHost.Wait(() => File.ReadAllText(QueueFile).Length > 0));
            // 2.5 counted sends 2 whole units, since the line starts with 2 and not 2.5.
            Assert.StartsWith("2 17 ", File.ReadAllLines(QueueFile).Single());
        }

        [Fact]
        public async Task WithAnAmountBaseOfTwoTheScriptGetsAUnitOnceTwoSessionsMakeIt()
        {
            // AmountBase is set in the counter device config before the service starts.
            _host.EditConfig("counterDeviceConfig.json", j => j["AmountBase"] = 2);
            _host.Start();
            await PaySuspendedSession(1m);
            Assert.True(_host.Client.CloseSession(new Empty()).Data);
            await PaySuspendedSession(1m);
            Assert.True(_host.Client.CloseSession(new Empty()).Data);

            // Half a unit each: the second session's carry completes one unit.
            Assert.True(PaymentServiceHost.Wait(() => File.ReadAllText(QueueFile).Length > 0));
            // 1 + 1 = 2 paid over two sessions, divided by the base of 2, gives one unit. The
            // first session alone made half a unit and sent nothing, since the queue holds a
            // single line.
            Assert.StartsWith("1 17 ", File.ReadAllLines(QueueFile).Single());
        }

        [Fact]
        public async Task RefundLowersNoCounterWhenTheDeviceCannotRefund()
        {
            _host.EditConfig("payment-device-test.json", j => j["CanRefund"] = false);
            _host.Start();
            await PaySuspendedSession(5m);

            // The refund is refused, so the full 5 is still counted at the close.
            Assert.False(_host.Client.Refund(new PaymentDecimalMessage { Data = 2m }).Data);
            Assert.True(_host.Client.CloseSession(new Empty()).Data);

            Assert.True(PaymentServiceHost.Wait(() => CounterInFile("Test") == 5m));
            Assert.Equal(5m, Counter(ProtoEPaymentType.Test));
        }

        [Fact]
        public void CounterIsSetOverGrpc()
        {
            _host.Start();

            var set = new SetCounterMessage { PaymentType = ProtoEPaymentType.Coin, Amount = 12.5m };
            // Sets the Coin counter directly, with no session and no Coin device configured.
            Assert.True(_host.Client.SetCounterValue(set).Data);

            Assert.Equal(12.5m, Counter(ProtoEPaymentType.Coin));
            Assert.Equal(12.5m, (decimal)_host.Client.GetTotalCounterValue(new Empty()).Data);
            // The file is read without polling, so it is expected to be written by the time
            // SetCounterValue returns.
            Assert.Equal(12.5m, CounterInFile("Coin"));
        }
    }
}
