using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using draveza.testing;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace coin.tests
{
    /// <summary>
    /// The coin acceptors 002 (SuperIo service) and 013 (Velbetro service) through the payment service, with
    /// stubs/services standing in for both services; and the debug console 008 driving 002.
    /// </summary>
    public class CoinTests : IDisposable
    {
        private readonly StandInProcess _standIn = new StandInProcess();
        private readonly PaymentServiceHost _host = new PaymentServiceHost();

        public void Dispose()
        {
            _host.Dispose();
            _standIn.Dispose();
        }

        private void StartWith(string deviceId)
        {
            // The device list is edited in the temporary root before either process starts, so the
            // service starts with this single coin device.
            _host.SetDevices(("Coin", deviceId));
            _standIn.Start();
            _host.Start();
            // Availability can lag IsAlive, so this polls up to 10 s for Coin among the available
            // types; on failure the service's output becomes the assertion message.
            Assert.True(PaymentServiceHost.Wait(() => _host.Client.GetAvailablePaymentDevices(new Empty()).PaymentTypes.Contains(ProtoEPaymentType.Coin)), _host.Output);
        }

        private bool Open(decimal amount) => _host.Client.OpenSession(new PaymentOpenResumeMessage { Amount = amount, PaymentTypes = { ProtoEPaymentType.Coin } }).Data;

        private static decimal NextMoney(AsyncServerStreamingCall<PaymentMoneyInsertedMessage> stream)
        {
            // Each wait for a coin is cut at 10 s, so a missing coin fails the test instead of
            // hanging it, and a stream that ended (false) fails the assert.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            Assert.True(stream.ResponseStream.MoveNext(timeout.Token).Result);
            return stream.ResponseStream.Current.Amount;
        }

        private ProtoEPaymentStatus WaitStatus(ProtoEPaymentStatus wanted)
        {
            // The wait's own result is ignored; the status is read once more so that the caller's
            // assertion shows the actual value on a mismatch.
            PaymentServiceHost.Wait(() => _host.Client.GetStatus(new Empty()).Status == wanted);
            return _host.Client.GetStatus(new Empty()).Status;
        }

        [Fact]
        public void SuperIoCoinsArriveAndTheSessionSuspendsAtTheAmount()
        {
            StartWith("CoinAcceptorSuperIo");
            using var money = _host.Client.ListenMoneyInserted(new Empty());
            // Gives the stream time to be listening before the first coin is streamed.
            Thread.Sleep(300);

            Assert.True(Open(1.00m));
            // An amount of 50 on device MarsCoin comes back from the service as 0.50.
            Assert.True(_standIn.Control("money?id=MarsCoin&amount=50"));
            Assert.Equal(0.50m, NextMoney(money));
            // Only half of the 1.00 asked is in, so the session still runs.
            Assert.Equal(ProtoEPaymentStatus.InProgress, _host.Client.GetStatus(new Empty()).Status);
            Assert.True(_standIn.Control("money?id=MarsCoin&amount=50"));
            Assert.Equal(0.50m, NextMoney(money));

            // 0.50 + 0.50 = 1.00 reaches the amount, and the service suspends by itself,
            // asynchronously, hence the wait.
            Assert.Equal(ProtoEPaymentStatus.InSuspension, WaitStatus(ProtoEPaymentStatus.InSuspension));
            Assert.Equal(1.00m, (decimal)_host.Client.GetInsertedAmount(new Empty()).Data);
            Assert.True(_host.Client.CloseSession(new Empty()).Data);
            Assert.Contains("\"MarsCoin\":{\"open\":false", _standIn.State());
        }

        [Fact]
        public void SuperIoMinAndMaxAreBothTakenFromCents()
        {
            StartWith("CoinAcceptorSuperIo");

            var minMax = _host.Client.GetMinMaxAmount(new Draveza.Services.PaymentType { PaymentType_ = ProtoEPaymentType.Coin });

            // Both limits are expected as converted from cents: 0.50 and 50.
            Assert.Equal(0.50m, (decimal)minMax.Min);
            Assert.Equal(50m, (decimal)minMax.Max);
        }

        [Fact]
        public void VelbetroAcceptorIsOnWhileOpenAndCoinsCountByChannel()
        {
            StartWith("CoinAcceptorVelbetro");
            using var money = _host.Client.ListenMoneyInserted(new Empty());
            Thread.Sleep(300);
            Assert.DoesNotContain("\"boardsOn\":[65]", _standIn.State());

            Assert.True(Open(0.70m));
            // The open switches the board on asynchronously, so the state is polled.
            Assert.True(PaymentServiceHost.Wait(() => _standIn.State().Contains("\"boardsOn\":[65]")), _standIn.State());
            // Channels 3 and 2 are 50 and 20 cents in the sample configuration.
            Assert.True(_standIn.Control("coin?channel=3"));
            // 0.50 + 0.20 = 0.70, the amount asked, so suspension follows the second coin.
            Assert.Equal(0.50m, NextMoney(money));
            Assert.True(_standIn.Control("coin?channel=2"));
            Assert.Equal(0.20m, NextMoney(money));

            Assert.Equal(ProtoEPaymentStatus.InSuspension, WaitStatus(ProtoEPaymentStatus.InSuspension));
            // Once the session is suspended the list of boards that are on is empty again, so the
            // acceptor is on only while money is taken.
            Assert.True(PaymentServiceHost.Wait(() => _standIn.State().Contains("\"boardsOn\":[]")), _standIn.State());
            Assert.True(_host.Client.CloseSession(new Empty()).Data);
        }

        [Fact]
        public void TheDebugConsoleOpensReadsTheStatusAndCloses()
        {
            // No service host is started here; the console reads the same temporary root through
            // DRAVEZA_ROOT.
            _host.SetDevices(("Coin", "CoinAcceptorSuperIo"));
            _standIn.Start();
            // The console dll path comes from this test assembly's ConsoleDll metadata; First
            // throws if that key is absent.
            var console = new ServiceProcess(typeof(CoinTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ConsoleDll").Value);
            console.Environment["DRAVEZA_ROOT"] = _host.Root;
            console.Start();
            try
            {
                // Up to 30 s for the console's prompt, longer than the default wait, since the
                // console has just started.
                Assert.True(PaymentServiceHost.Wait(() => console.Output.Contains("ENTER COMMAND"), 30000), console.Output);
                console.WriteLine("coinSuperIo");
                Assert.True(PaymentServiceHost.Wait(() => console.Output.Contains("suspend")), console.Output);

                console.WriteLine("open -a 1");
                Assert.True(PaymentServiceHost.Wait(() => console.Output.Contains("Result True")), console.Output);
                // The jam is set after the open, so the status command that follows reports Error.
                Assert.True(_standIn.Control("status?id=MarsCoin&value=Jammed"));
                console.WriteLine("status");
                Assert.True(PaymentServiceHost.Wait(() => console.Output.Contains("Status Error")), console.Output);
                console.WriteLine("close");
                // Splitting on "Result True" gives 3 pieces once it has appeared twice: once for
                // the open and once for the close.
                Assert.True(PaymentServiceHost.Wait(() => console.Output.Split("Result True").Length == 3), console.Output);
                Assert.Contains("\"MarsCoin\":{\"open\":false", _standIn.State());

                console.WriteLine("exit");
                // The exit command should end the process within 15 s; the finally block stops it
                // anyway if an assertion failed earlier.
                Assert.True(PaymentServiceHost.Wait(() => console.HasExited, 15000), console.Output);
            }
            finally
            {
                console.Stop();
            }
        }
    }
}
