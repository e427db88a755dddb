using System.IO;
using System.Linq;
using Bunit;
using draveza.tool.payment.Components;
using Xunit;
using static tool.tests.ToolPage;

namespace tool.tests
{
    /// <summary>
    /// The tool's jobs against the running service with the test device (DeviceId "Test", type
    /// Test, the whole session amount inserted TimeMsToInsert ms after open/resume).
    /// </summary>
    public class ToolTests : System.IDisposable
    {
        /// <summary>
        /// xUnit makes one class instance per test, so each test gets its own temporary root copy
        /// and processes, and Dispose ends them. The ports are fixed, so tests must not overlap.
        /// </summary>
        private readonly ToolPage _page = new ToolPage();

        public void Dispose() => _page.Dispose();

        [Fact]
        public void ConnectionMonitorShowsTheRunningService()
        {
            _page.StartService();
            var cut = _page.Render();

            cut.WaitForAssertion(() =>
            {
                Assert.Equal("Connected", cut.Find("p.connection").TextContent);
                Assert.Equal("Alive", cut.Find("p.alive").TextContent);
                Assert.Equal("Available", cut.Find("p.available").TextContent);
                Assert.Contains("Payment session : Closed", cut.Markup);
            }, Wait);
            // HasButton skips disabled buttons, so this passes whether Connect is hidden or only
            // disabled.
            Assert.False(HasButton(cut, "Connect"));
        }

        [Fact]
        public void ConnectButtonReachesAServiceStartedLater()
        {
            // Rendered before the service runs, so the page's first connection attempt fails and
            // it shows Not Alive.
            var cut = _page.Render();
            cut.WaitForAssertion(() => Assert.Equal("Not Alive", cut.Find("p.alive").TextContent), Wait);
            Assert.Equal("Not Available", cut.Find("p.available").TextContent);
            Assert.Contains("Connect to payment service to see counters", cut.Markup);

            _page.StartService();
            Click(cut, "Connect");

            cut.WaitForAssertion(() =>
            {
                Assert.Equal("Alive", cut.Find("p.alive").TextContent);
                Assert.Equal("Available", cut.Find("p.available").TextContent);
            }, Wait);
        }

        [Fact]
        public void DevicesShowTheServiceDeviceAndSelectionFollowsTheClicks()
        {
            _page.StartService();
            var cut = _page.Render();
            cut.WaitForAssertion(() => Assert.Contains("Available - 0..2147483647", cut.Find(".device").TextContent), Wait);
            Assert.Contains("Test (Test)", cut.Find(".device").TextContent);

            // Button uses Single, so this throws unless exactly one button reads Select.
            Click(cut, "Select");
            cut.WaitForAssertion(() => Assert.Contains("Payment session : Test", cut.Markup), Wait);

            // A second device list (new device objects) deselects the device by its id.
            var second = _page.Render<Devices>();
            Click(second, "Deselect");
            Assert.Empty(_page.Data.SelectedDevices);
        }

        [Fact]
        public void SessionRunsFromThePanelAndASecondOneCanBeOpened()
        {
            // With 8000 ms, Suspend lands before any money arrives. Resume restarts the wait, so
            // the 5 comes in about 8 s later, inside the 15 s Wait.
            _page.Host.EditConfig("payment-device-test.json", j => j["TimeMsToInsert"] = 8000);
            _page.StartService();
            var cut = _page.Render();
            cut.WaitForAssertion(() => Assert.Contains("Available - ", cut.Find(".device").TextContent), Wait);
            Click(cut, "Select");
            Type(cut, "Session amount", "5");

            Click(cut, "Open");
            cut.WaitForAssertion(() =>
            {
                Assert.Contains("Payment session : Opened", cut.Markup);
                Assert.Contains("Counter status : Disabled", cut.Markup);
            }, Wait);

            Click(cut, "Suspend");
            cut.WaitForAssertion(() => Assert.Contains("Payment session : Suspended", cut.Markup), Wait);
            Assert.True(HasButton(cut, "Resume"));
            // While suspended with nothing inserted, Resume is offered and Close is not.
            Assert.False(HasButton(cut, "Close"));

            Click(cut, "Resume");
            // The money arrives; the whole amount in, the service suspends the session itself.
            cut.WaitForAssertion(() =>
            {
                Assert.Equal("5", Row(cut, "Inserted Amount"));
                Assert.Contains("Payment session : Suspended", cut.Markup);
                Assert.Contains("Inserted : 5", cut.Find(".device").TextContent);
            }, Wait);

            // Refund 2 of the 5 inserted; Close is offered only once the refund has finished.
            Type(cut, "Refund amount", "2");
            Click(cut, "Refund");
            cut.WaitForAssertion(() => Assert.True(HasButton(cut, "Close")), Wait);
            Assert.Equal("2", Row(cut, "Refunded Amount"));

            Click(cut, "Close");
            cut.WaitForAssertion(() =>
            {
                Assert.Contains("Payment session : Closed", cut.Markup);
                Assert.Contains("Counter status : Enabled", cut.Markup);
            }, Wait);
            // Right after closing, Open stays unavailable until a new session amount is typed.
            Assert.False(HasButton(cut, "Open"));

            Type(cut, "Session amount", "3");
            Click(cut, "Open");
            cut.WaitForAssertion(() => Assert.Contains("Payment session : Opened", cut.Markup), Wait);
        }

        [Fact]
        public void RefusedPaymentShowsTheErrorAndTheSessionCanBeClosed()
        {
            // The refusal comes 3 s after open, so the status the tool reads after its open is
            // in before the streamed Error, also on a slow machine.
            _page.Host.EditConfig("payment-device-test.json", j => { j["Result"] = false; j["TimeMsToInsert"] = 3000; });
            _page.StartService();
            var cut = _page.Render();
            cut.WaitForAssertion(() => Assert.Contains("Available - ", cut.Find(".device").TextContent), Wait);
            Click(cut, "Select");
            Type(cut, "Session amount", "4");
            Click(cut, "Open");

            cut.WaitForAssertion(() =>
            {
                // Result false makes the test device refuse the payment, which the panel shows as
                // an Error session.
                Assert.Contains("Payment session : Error", cut.Markup);
                Assert.Contains("refused", cut.Find(".device").TextContent);
            }, Wait);
            Click(cut, "Close");
            cut.WaitForAssertion(() => Assert.Contains("Payment session : Closed", cut.Markup), Wait);
        }

        [Fact]
        public void CountersShowWhatTheServiceCountedAndASessionOfTheToolIsNotCounted()
        {
            _page.StartService();
            var set = new Draveza.Services.SetCounterMessage { PaymentType = Draveza.Services.ProtoEPaymentType.Test, Amount = 7m };
            // The counter is set to 7 straight over gRPC before the page renders, so the panel's
            // first read already shows it.
            Assert.True(_page.Host.Client.SetCounterValue(set).Data);
            var cut = _page.Render();
            cut.WaitForAssertion(() => Assert.Contains("Available - ", cut.Find(".device").TextContent), Wait);
            Click(cut, "Select");
            Type(cut, "Session amount", "5");
            Click(cut, "Open");
            // No Suspend click here: the session reaches Suspended once the whole amount has been
            // inserted.
            cut.WaitForAssertion(() => Assert.Contains("Payment session : Suspended", cut.Markup), Wait);
            Type(cut, "Refund amount", "2");
            Click(cut, "Refund");
            cut.WaitForAssertion(() => Assert.True(HasButton(cut, "Close")), Wait);
            Click(cut, "Close");
            cut.WaitForAssertion(() => Assert.Contains("Payment session : Closed", cut.Markup), Wait);

            // The tool disables the counters for its session: the service and the panel keep 7.
            var test = new Draveza.Services.PaymentTypeMessage { PaymentType = Draveza.Services.ProtoEPaymentType.Test };
            cut.WaitForAssertion(() =>
            {
                // The tool's session of 5 with a refund of 2 must leave the counter at 7, both in
                // the service and on the panel.
                Assert.Equal(7m, (decimal)_page.Host.Client.GetCounterValue(test).Data);
                Assert.Contains("Current Amount : 7", cut.Markup);
                Assert.Contains(cut.FindAll("p.counterText"), p => p.TextContent == "Test : 7");
            }, Wait);
        }
    }

    /// <summary>The device list against payment.json alone, without the service.</summary>
    public class DeviceListTests : System.IDisposable
    {
        /// <summary>
        /// Set only by Render, so Dispose checks for null in case a test failed before rendering.
        /// </summary>
        private string _root;
        private ToolPage _page;

        public void Dispose()
        {
            _page?.Dispose();
            // Only the tool root is deleted here; the page's own service root goes in its Dispose.
            if (_root != null) Directory.Delete(_root, true);
        }

        private IRenderedComponent<Devices> Render(string paymentJson)
        {
            _root = RootWithPaymentJson(paymentJson);
            _page = new ToolPage(_root);
            return _page.Render<Devices>();
        }

        private string[] Selected() => _page.Data.SelectedDevices.Select(d => d.Id).ToArray();

        /// <summary>
        /// Finds the row whose text holds the id followed by " (", e.g. "T (", and clicks its first
        /// button, which switches the device between selected and not. Single throws if no row or
        /// more than one matches.
        /// </summary>
        private static void Select(IRenderedComponent<Devices> cut, string id) =>
            cut.InvokeAsync(() => cut.FindAll(".device").Single(d => d.TextContent.Contains(id + " (")).QuerySelector("button").Click()).Wait();

        [Fact]
        public void CardGoesAloneAndCoinJoinsNothing()
        {
            var cut = Render("{\"Devices\":[{\"Type\":\"Coin\",\"DeviceId\":\"C\"},{\"Type\":\"CreditCard\",\"DeviceId\":\"K\"},{\"Type\":\"Test\",\"DeviceId\":\"T\"},{\"Type\":\"QrCode\",\"DeviceId\":\"Q\"}]}");

            // Test and QrCode go together. Coin does not join them and the card is refused beside
            // them, leaving T then Q.
            Select(cut, "T");
            Select(cut, "Q");
            Select(cut, "C");
            Select(cut, "K");
            Assert.Equal(new[] { "T", "Q" }, Selected());

            // Deselect both, then select the card alone; Test is then refused beside it, leaving
            // only K.
            Select(cut, "T");
            Select(cut, "Q");
            Select(cut, "K");
            Select(cut, "T");
            Assert.Equal(new[] { "K" }, Selected());

            // With the card dropped, Coin is selected and Test is refused beside it, leaving only
            // C.
            Select(cut, "K");
            Select(cut, "C");
            Select(cut, "T");
            Assert.Equal(new[] { "C" }, Selected());
        }

        [Fact]
        public void UnreadablePaymentConfigurationListsNoDevice()
        {
            // A payment.json that does not parse renders an empty list instead of throwing.
            var cut = Render("not json");

            Assert.Empty(cut.FindAll(".device"));
        }
    }
}
