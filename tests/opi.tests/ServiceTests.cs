using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using draveza.testing;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;

namespace opi.tests
{
    /// <summary>
    /// Card payments through the payment service (006) with the ccvinsync plug-in (023, device
    /// "MIDARIAInSync") and the terminal stand-in; the service prints to the stubs/services stand-in.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        private readonly PaymentServiceHost m_Host = new PaymentServiceHost();
        private readonly StandInProcess m_Services = new StandInProcess();

        public void Dispose()
        {
            m_Host.Dispose();
            m_Services.Dispose();
        }

        /// <summary>
        /// The device choice and the receipt folder are set up before Start, so the service comes
        /// up with them; the closing wait polls IsAvailable for up to 20 s.
        /// </summary>
        private void StartService()
        {
            m_Services.Start();
            m_Host.SetDevices(("CreditCard", "MIDARIAInSync"));
            // The installation's payment receipt folder, where the plug-in files its receipts.
            Directory.CreateDirectory(Path.Combine(m_Host.Root, "data", "receipts", "payment"));
            m_Host.Start();
            // The plug-in's terminal thread comes up about 5 s after its initialisation.
            Assert.True(PaymentServiceHost.Wait(() => m_Host.Client.IsAvailable(new Empty()).Data, 20000));
        }

        private bool Open(decimal amount)
        {
            var open = new PaymentOpenResumeMessage { Amount = amount };
            open.PaymentTypes.Add(ProtoEPaymentType.CreditCard);
            return m_Host.Client.OpenSession(open).Data;
        }

        private ProtoEPaymentStatus Status() => m_Host.Client.GetStatus(new Empty()).Status;

        [Fact]
        public void A_card_payment_is_captured_in_part_and_closed_with_its_receipts()
        {
            using var terminal = new OpiTerminal();
            StartService();
            // The money stream is opened before the session, so the amount reported on opening is
            // collected.
            using var money = new Stream<PaymentMoneyInsertedMessage>(m_Host.Client.ListenMoneyInserted(new Empty()));

            Assert.True(Open(12.50m));
            Assert.Equal(12.50m, (decimal)money.Next().Amount);
            // The configured currency is the one sent.
            terminal.WaitFor("CARD CardPayment 12.50 CHF", 1);
            // No suspend call is made: the status reaches InSuspension after the approval alone.
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension));

            // 2.50 given back: 10.00 is captured.
            Assert.True(m_Host.Client.Refund(new PaymentDecimalMessage { Data = 2.50m }).Data);
            terminal.WaitFor("CAPTURED CHF 10.00", 1);
            Assert.True(m_Host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());

            // The check for the folder comes first because it may not exist before a receipt is
            // written. The next assertion parses the text after the first '_' of a merchant
            // receipt name as yyyyMMddHHmmss and needs it within 5 minutes of local time, so a
            // 12-hour stamp in the afternoon fails.
            Assert.True(PaymentServiceHost.Wait(() => Directory.Exists(m_Services.Folder)
                && Directory.GetFiles(m_Services.Folder, "bank-*").Any(f => File.ReadAllText(f).Contains("AMOUNT CHF 10.00"))));
            // Named with the 24-hour time at which it was written.
            Assert.Contains(Directory.GetFiles(Path.Combine(m_Host.Root, "data", "receipts", "payment"), "MerchantReceipt_*"),
                            f => File.ReadAllText(f).Contains("CHF 10.00") && Math.Abs((DateTime.Now - DateTime.ParseExact(
                                Path.GetFileNameWithoutExtension(f).Split('_')[1], "yyyyMMddHHmmss", null)).TotalMinutes) < 5);
        }

        [Fact]
        public void A_refused_card_puts_the_session_in_error_until_it_is_closed()
        {
            using var terminal = new OpiTerminal();
            terminal.Send("refuse");
            StartService();
            using var refused = new Stream<PaymentRefusedMessage>(m_Host.Client.ListenPaymentRefused(new Empty()));

            Assert.True(Open(5m));

            Assert.Equal(5, refused.Next().Status);   // MIDARIAItfErrorCode.Failure
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InError));
            Assert.True(m_Host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            // Seen holds every reported line, including the ones WaitFor and Send already
            // consumed, so this covers the whole run.
            Assert.DoesNotContain(terminal.Seen, l => l.StartsWith("DEVICE DeliveryBox"));
        }

        [Fact]
        public void A_terminal_that_is_not_there_refuses_the_payment()
        {
            // No OpiTerminal is started here, yet StartService still needs IsAvailable to turn
            // true.
            StartService();
            using var refused = new Stream<PaymentRefusedMessage>(m_Host.Client.ListenPaymentRefused(new Empty()));

            Assert.True(Open(5m));

            Assert.Equal(1, refused.Next().Status);   // MIDARIAItfErrorCode.CommunicationError
            Assert.True(m_Host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
        }

        /// <summary>Reads a server stream in the background.</summary>
        private sealed class Stream<T> : IDisposable
        {
            private readonly CancellationTokenSource m_Stop = new CancellationTokenSource();
            private readonly BlockingCollection<T> m_Items = new BlockingCollection<T>();

            /// <summary>
            /// Starts a task that moves through the response stream until it ends or m_Stop is
            /// cancelled; an RpcException or a cancellation just ends the loop. The 300 ms sleep
            /// gives the call time to start before the test acts.
            /// </summary>
            public Stream(AsyncServerStreamingCall<T> call)
            {
                Task.Run(async () =>
                {
                    try
                    {
                        while (await call.ResponseStream.MoveNext(m_Stop.Token)) m_Items.Add(call.ResponseStream.Current);
                    }
                    catch (RpcException) { }
                    catch (OperationCanceledException) { }
                });
                Thread.Sleep(300);
            }

            public T Next()
            {
                // Waits up to 40 s for the next message and otherwise fails the test with 'nothing
                // streamed'.
                Assert.True(m_Items.TryTake(out var item, TimeSpan.FromSeconds(40)), "nothing streamed");
                return item;
            }

            /// <summary>
            /// Cancelling the token ends the pending MoveNext, and the loop treats that as the end.
            /// </summary>
            public void Dispose() => m_Stop.Cancel();
        }
    }
}
