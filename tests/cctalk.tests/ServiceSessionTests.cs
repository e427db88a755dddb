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

namespace cctalk.tests
{
    /// <summary>
    /// Note and coin payments through the running payment service (gRPC on loopback), with the
    /// ccTalk plug-ins talking to their stand-ins.
    /// </summary>
    public class ServiceSessionTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("cctalk-").FullName;
        private readonly PaymentServiceHost _host = new PaymentServiceHost();

        public void Dispose()
        {
            _host.Dispose();
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The message allows only the one payment type under test.
        /// </summary>
        private static PaymentOpenResumeMessage Amount(decimal amount, ProtoEPaymentType type)
        {
            var message = new PaymentOpenResumeMessage { Amount = amount };
            message.PaymentTypes.Add(type);
            return message;
        }

        private ProtoEPaymentStatus Status() => _host.Client.GetStatus(new Empty()).Status;

        /// <summary>Starts the service with the one ccTalk device on the stand-in's port, and waits until it is available.</summary>
        private void StartService(string type, string id, string file, string section, CcTalkDevice stand, int[] cryptKey = null)
        {
            _host.SetDevices((type, id));
            _host.EditConfig(file, j =>
            {
                j[section]["PortName"] = stand.Port;
                if (cryptKey != null)
                    j[section]["CryptKey"] = new System.Text.Json.Nodes.JsonArray(cryptKey.Select(k => (System.Text.Json.Nodes.JsonNode)k).ToArray());
            });
            _host.Start();
        }

        private bool Available(ProtoEPaymentType type, int timeoutMs) =>
            PaymentServiceHost.Wait(() => _host.Client.GetAvailablePaymentDevices(new Empty()).PaymentTypes.Contains(type), timeoutMs);

        /// <summary>Opens a session, inserts money at the stand-in, and checks the service's stream, suspension and close.</summary>
        private void RunSession(CcTalkDevice stand, ProtoEPaymentType type, string id, decimal amount, (string Command, decimal Value)[] inserts)
        {
            // Device start-up is given up to 40 seconds, and on failure the service's output goes
            // into the assertion message.
            Assert.True(Available(type, 40000), "device never became available:\n" + _host.Output);
            // The subscription is made before the session opens, with a short pause so that it is
            // in place before the first insertion.
            using var money = Listen.Start(_host.Client.ListenMoneyInserted(new Empty()));
            Thread.Sleep(300);

            Assert.True(_host.Client.OpenSession(Amount(amount, type)).Data);
            Assert.Equal(ProtoEPaymentStatus.InProgress, Status());
            // Each command must produce exactly one event with the paired value, device id and
            // type, in order; the note test sends "insert 2" then "insert 1" and expects 10 then
            // 5.
            foreach (var (command, value) in inserts)
            {
                stand.Send(command);
                var inserted = money.Next(15000);
                Assert.Equal(value, (decimal)inserted.Amount);
                Assert.Equal(id, inserted.DeviceId);
                Assert.Equal(type, inserted.PaymentType);
            }
            // The amount is in: the device inhibits itself and the service suspends the session.
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension));
            stand.WaitFor("EVENT MASTER_INHIBIT on", 5000, 2);
            // The inserts add up exactly to the amount here (10 + 5 = 15, 2 + 1 = 3, 20), so the
            // total equals the requested amount.
            Assert.Equal(amount, (decimal)_host.Client.GetInsertedAmount(new Empty()).Data);

            Assert.True(_host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
        }

        [Fact]
        public void NotePaymentRunsThroughTheService()
        {
            using var stand = new CcTalkDevice(_folder, "note");
            StartService("Bill", "NoteReaderCCTalk", "payment-device-notereader-cctalk.json", "noteReader", stand);
            RunSession(stand, ProtoEPaymentType.Bill, "NoteReaderCCTalk", 15m, new[] { ("insert 2", 10m), ("insert 1", 5m) });
        }

        [Fact]
        public void CoinPaymentRunsThroughTheService()
        {
            using var stand = new CcTalkDevice(_folder, "coin");
            StartService("Coin", "CoinAcceptorCCTalk", "payment-device-coinacceptor-cctalk.json", "coinAcceptor", stand);
            RunSession(stand, ProtoEPaymentType.Coin, "CoinAcceptorCCTalk", 3m, new[] { ("insert 5", 2m), ("insert 4", 1m) });
        }

        [Fact]
        public void ACoinAlreadyInWhenTheAmountIsReachedIsStillCredited()
        {
            using var stand = new CcTalkDevice(_folder, "coin");
            StartService("Coin", "CoinAcceptorCCTalk", "payment-device-coinacceptor-cctalk.json", "coinAcceptor", stand);
            Assert.True(Available(ProtoEPaymentType.Coin, 40000), "device never became available:\n" + _host.Output);
            using var money = Listen.Start(_host.Client.ListenMoneyInserted(new Empty()));
            Thread.Sleep(300);

            Assert.True(_host.Client.OpenSession(Amount(2m, ProtoEPaymentType.Coin)).Data);
            // Two 2.00 coins in one poll: the first makes the amount, the second is already in.
            stand.Send("insert 5 2");
            Assert.Equal(2m, (decimal)money.Next(15000).Amount);
            Assert.Equal(2m, (decimal)money.Next(15000).Amount);
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InSuspension));
            Assert.Equal(4m, (decimal)_host.Client.GetInsertedAmount(new Empty()).Data);
        }

        [Fact]
        public void EncryptedNotePaymentRunsThroughTheService()
        {
            using var stand = new CcTalkDevice(_folder, "note", "--key", "1,2,3,4,5,6");
            StartService("Bill", "NoteReaderCCTalk", "payment-device-notereader-cctalk.json", "noteReader", stand, new[] { 1, 2, 3, 4, 5, 6 });
            RunSession(stand, ProtoEPaymentType.Bill, "NoteReaderCCTalk", 20m, new[] { ("insert 3", 20m) });
        }

        [Fact]
        public void DeviceThatDoesNotAnswerIsNotAvailable()
        {
            using var stand = new CcTalkDevice(_folder, "coin", "--mute");
            StartService("Coin", "CoinAcceptorCCTalk", "payment-device-coinacceptor-cctalk.json", "coinAcceptor", stand);
            Assert.False(Available(ProtoEPaymentType.Coin, 12000));
            Assert.False(_host.Client.OpenSession(Amount(2m, ProtoEPaymentType.Coin)).Data);
            Assert.Equal(ProtoEPaymentStatus.InError, Status());
        }
    }
}
