using System;
using System.Text.Json;
using draveza.testing;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace draveza.service.tests
{
    /// <summary>
    /// The device queries of the service, with the test device and the receipt stand-in (the test
    /// device needs a printer).
    /// </summary>
    public class DeviceQueryTests : IDisposable
    {
        private readonly StandInProcess _standIn = new StandInProcess();
        private readonly PaymentServiceHost _host = new PaymentServiceHost();

        public void Dispose()
        {
            _host.Dispose();
            _standIn.Dispose();
        }

        [Fact]
        public void DevicesAreQueried()
        {
            _standIn.Start();
            _host.Start();
            var client = _host.Client;

            Assert.Equal(new[] { ProtoEPaymentType.Test }, client.GetAvailablePaymentDevices(new Empty()).PaymentTypes);
            Assert.True(client.IsAvailable(new Empty()).Data);

            // Both JSON answers are arrays, and only their first element, the Test device, is
            // checked.
            var configured = JsonDocument.Parse(client.GetConfiguredPaymentDevices(new Empty()).Data).RootElement[0];
            Assert.Equal("Test", configured.GetProperty("Type").GetString());
            Assert.Equal("Test", configured.GetProperty("DeviceId").GetString());
            Assert.True(configured.GetProperty("Active").GetBoolean());

            var info = JsonDocument.Parse(client.GetDevices(new Empty()).Data).RootElement[0];
            Assert.Equal("Test", info.GetProperty("Name").GetString());
            Assert.True(info.GetProperty("DevicesInfo")[0].GetProperty("Used").GetBoolean());

            var minMax = client.GetMinMaxAmount(new PaymentType { PaymentType_ = ProtoEPaymentType.Test });
            Assert.Equal(0m, (decimal)minMax.Min);
            // The maximum comes back as int.MaxValue, converted to decimal for the comparison.
            Assert.Equal(int.MaxValue, (decimal)minMax.Max);

            Assert.False(client.IsInternetNeeded(new PaymentInternetNeededMessage { PaymentType = ProtoEPaymentType.Test }).Data);
            // No device of that type: it counts as needing the internet.
            Assert.True(client.IsInternetNeeded(new PaymentInternetNeededMessage { PaymentType = ProtoEPaymentType.Coin }).Data);

            // No session has been opened, so the service is Ready.
            Assert.Equal(ProtoEPaymentStatus.Ready, client.GetStatus(new Empty()).Status);
        }
    }
}
