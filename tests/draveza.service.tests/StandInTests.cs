using System;
using draveza.testing;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace draveza.service.tests
{
    /// <summary>
    /// Availability of the test device as the receipt service and the connectivity check (both
    /// served by stubs/services) answer. The test device needs a printer (receipt mode Mandatory).
    /// </summary>
    public class StandInTests : IDisposable
    {
        private readonly StandInProcess _standIn = new StandInProcess();
        private readonly PaymentServiceHost _host = new PaymentServiceHost();

        public void Dispose()
        {
            _host.Dispose();
            _standIn.Dispose();
        }

        private bool TestDeviceAvailable() => _host.Client.GetAvailablePaymentDevices(new Empty()).PaymentTypes.Contains(ProtoEPaymentType.Test);

        [Fact]
        public void DeviceNeedingAPrinterIsAvailableOnlyWhilePrintingIs()
        {
            _standIn.Start();
            _host.Start();
            var ticket = new PaymentTicketMissingMessage();
            ticket.PaymentTypes.Add(ProtoEPaymentType.Test);

            Assert.True(_standIn.Control("printing?available=false"));
            Assert.False(TestDeviceAvailable());
            Assert.False(_host.Client.IsAvailable(new Empty()).Data);
            // Only a device with an optional receipt asks the customer about a missing ticket.
            Assert.False(_host.Client.AskIfTicketMissing(ticket).Data);

            Assert.True(_standIn.Control("printing?available=true"));
            Assert.True(TestDeviceAvailable());
        }

        [Fact]
        public void DeviceNeedingTheInternetIsAvailableOnlyWhileTheCheckAnswers()
        {
            _host.EditConfig("payment-device-test.json", j => j["InternetNeeded"] = true);
            _standIn.Start();
            _host.Start();
            Assert.True(_host.Client.IsInternetNeeded(new PaymentInternetNeededMessage { PaymentType = ProtoEPaymentType.Test }).Data);

            Assert.True(TestDeviceAvailable());

            Assert.True(_standIn.Control("internet?available=false"));
            Assert.False(TestDeviceAvailable());
        }
    }
}
