using System;
using System.IO;
using System.Threading.Tasks;
using draveza.service.payment.device;
using payment_device_coinacceptor_cctalk;
using payment_device_notereader_cctalk;
using Xunit;

namespace cctalk.tests
{
    /// <summary>
    /// The rules the sessions rest on, with each plug-in driven directly against its stand-in.
    /// </summary>
    public class DeviceRuleTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("cctalk-").FullName;

        public void Dispose() => Directory.Delete(_folder, true);

        private static async Task<IPaymentDevice> Start(IPaymentDevice device)
        {
            Assert.True(await device.InitializeAsync());
            // IsAvailable is polled every 200 ms for up to 40 seconds.
            Assert.True(await TestRoot.Until(device.IsAvailable, 40000), "device never became available");
            return device;
        }

        [Fact]
        public async Task NoteOnAnInhibitedChannelIsRefused()
        {
            using var stand = new CcTalkDevice(_folder, "note");
            TestRoot.WriteDeviceConfig("notereader-cctalk", "noteReader", stand.Port, c => c["InhibitChannel"][1] = true);
            var device = await Start(new PaymentDeviceNoteReaderCCTalk());
            try
            {
                Assert.Equal("EVENT INHIBIT_STATUS 001d", stand.WaitFor("EVENT INHIBIT_STATUS"));
                Assert.True(await device.OpenAsync(20));
                stand.Send("insert 2");
                stand.WaitFor("EVENT REJECTED 2");
                stand.Send("insert 1");
                stand.WaitFor("EVENT STACKED 1");
                // The credit must reach exactly 5 from note 1 alone, and the refused note must
                // leave the device Opened.
                Assert.True(await TestRoot.Until(() => Task.FromResult(device.GetInsertedAmount() == 5m), 5000));
                Assert.Equal(PaymentDeviceStatus.Opened, device.GetStatus());
            }
            finally
            {
                await device.TerminateAsync();
            }
        }

        [Fact]
        public async Task NoteReturnedFromEscrowIsNotCredited()
        {
            using var stand = new CcTalkDevice(_folder, "note");
            TestRoot.WriteDeviceConfig("notereader-cctalk", "noteReader", stand.Port);
            var device = await Start(new PaymentDeviceNoteReaderCCTalk());
            try
            {
                Assert.True(await device.OpenAsync(20));
                stand.Send("return 2");
                stand.WaitFor("EVENT RETURNED 2");
                stand.Send("insert 1");
                stand.WaitFor("EVENT STACKED 1");
                Assert.True(await TestRoot.Until(() => Task.FromResult(device.GetInsertedAmount() == 5m), 5000));
                // The pause gives any late credit from the returned note time to appear before the
                // amount is checked again.
                await Task.Delay(1500);
                Assert.Equal(5m, device.GetInsertedAmount());
            }
            finally
            {
                await device.TerminateAsync();
            }
        }

        [Fact]
        public async Task CoinsAcrossTheEventCounterWrapAreCreditedOnce()
        {
            using var stand = new CcTalkDevice(_folder, "coin");
            TestRoot.WriteDeviceConfig("coinacceptor-cctalk", "coinAcceptor", stand.Port);
            var device = await Start(new PaymentDeviceCoinAcceptorCCTalk());
            try
            {
                Assert.True(await device.OpenAsync(1000));
                // 256 coins of 1.00: five a poll up to counter 255, then one more, which wraps it to 1.
                stand.Send("insert 4 256");
                stand.WaitFor("EVENT ACCEPTED 4", 60000, 256);
                // The pause lets the device finish polling after the last accepted coin, so a coin
                // credited twice around the wrap would show in the total.
                await Task.Delay(1500);
                Assert.Equal(256m, device.GetInsertedAmount());
            }
            finally
            {
                await device.TerminateAsync();
            }
        }
    }
}
