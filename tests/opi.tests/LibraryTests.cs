/*
 * Tests the OPI flow manager against a terminal on 127.0.0.1. Each test starts an OpiTerminal with
 * options, steers it with sent command lines and waits for the lines it prints. Every test builds
 * its own flow manager with fixed ports and a log file in a temporary folder, and may pass a
 * different merchant password. The cases cover status, activation and day close, the menu walk
 * with a password challenge, aborting a payment that waits for a card, a throwing display handler,
 * having no terminal, and parsing a compact service response.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RALSALIA.OPI;
using RALSALIA.OPI.Message;
using Xunit;

namespace opi.tests
{
    /// <summary>The OPI library (011) against the terminal stand-in on 127.0.0.1.</summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// Holds the flow manager's log file; Dispose swallows any delete failure.
        /// </summary>
        private readonly string m_Temp = Directory.CreateTempSubdirectory("opi-lib-").FullName;

        private FlowManager NewFlowManager(string merchantPassword = "99999")
        {
            // The default password 99999 is the one the menu-walk test passes with; 12345 in
            // another test makes the challenge fail.
            return new FlowManager("127.0.0.1", 4100, 4102, 4101, 4103, 60, 1,
                                   Path.Combine(m_Temp, "opi.log"), 1, 10, merchantPassword);
        }

        public void Dispose()
        {
            try { Directory.Delete(m_Temp, true); } catch { }
        }

        [Fact]
        public void Activation_and_day_close_change_the_terminal_status()
        {
            using var terminal = new OpiTerminal("--state", "Deactivated");
            var opi = NewFlowManager();

            var status = opi.StartGetStatusFlow("POS", LanguageCode.en, PrinterStatus.Available);
            // A deactivated terminal reports Loggedout with the sub status Deactivated, while the
            // request itself succeeds.
            Assert.Equal(("Success", "Loggedout", "Deactivated"), (status.OverallResult, status.TerminalStatus, status.TerminalSubStatus));

            Assert.Equal("Success", opi.StartActivationFlow("POS", LanguageCode.en, PrinterStatus.Available).OverallResult);
            status = opi.StartGetStatusFlow("POS", LanguageCode.en, PrinterStatus.Available);
            Assert.Equal(("Idle", "Ok"), (status.TerminalStatus, status.TerminalSubStatus));
            // A second activation is answered AlreadyActivated rather than Success.
            Assert.Equal("AlreadyActivated", opi.StartActivationFlow("POS", LanguageCode.en, PrinterStatus.Available).OverallResult);

            Assert.Equal("Success", opi.StartFinalBalanceFlow("POS", LanguageCode.en, PrinterStatus.Available).OverallResult);
            // The terminal prints its DAYCLOSE line before the status read below shows Inoperable
            // with DayClosed.
            terminal.WaitFor("DAYCLOSE 0", 5);
            status = opi.StartGetStatusFlow("POS", LanguageCode.en, PrinterStatus.Available);
            Assert.Equal(("Inoperable", "DayClosed"), (status.TerminalStatus, status.TerminalSubStatus));
        }

        [Fact]
        public void Activation_falls_back_to_the_menu_walk_and_answers_the_password_challenge()
        {
            using var terminal = new OpiTerminal("--state", "Deactivated");
            // With validation on, activation goes through the menu walk instead of succeeding
            // directly.
            terminal.Send("validation on");
            var opi = NewFlowManager();
            // Confirming every cashier display lets the walk continue.
            opi.CashierDisplay += (s, e) => e.Success = true;

            var result = opi.StartActivationFlow("POS", LanguageCode.en, PrinterStatus.Available);

            // After the walk the flow reads the status again and returns that response.
            Assert.Equal(("Success", "Idle", "Ok"), (result.OverallResult, result.TerminalStatus, result.TerminalSubStatus));
            terminal.WaitFor("PASSWORD OK ActivateTerminal", 5);
        }

        [Fact]
        public void A_wrong_merchant_password_fails_the_menu_walk()
        {
            using var terminal = new OpiTerminal("--state", "Deactivated");
            terminal.Send("validation on");
            // 12345 differs from the default 99999, so the answer to the challenge is wrong.
            var opi = NewFlowManager("12345");
            opi.CashierDisplay += (s, e) => e.Success = true;

            var result = opi.StartActivationFlow("POS", LanguageCode.en, PrinterStatus.Available);

            Assert.Equal("Failure", result.OverallResult);
            terminal.WaitFor("PASSWORD WRONG", 5);
            var status = opi.StartGetStatusFlow("POS", LanguageCode.en, PrinterStatus.Available);
            // The failed walk leaves the terminal deactivated.
            Assert.Equal("Deactivated", status.TerminalSubStatus);
        }

        [Fact]
        public void An_abort_ends_a_card_payment_that_waits_for_a_card()
        {
            using var terminal = new OpiTerminal();
            // With nocard the payment keeps waiting for a card, so only the abort can end it.
            terminal.Send("nocard");
            var opi = NewFlowManager();
            CardServiceResponse abortAnswer = null;
            opi.AbortResponse += (s, e) => abortAnswer = e.CardServiceResponse;

            // The flow blocks until it ends, so it runs on another thread and the abort is sent
            // from this one.
            var payment = Task.Run(() => opi.StartCardServiceFlow("POS", CardServiceRequestType.CardPayment, LanguageCode.en, 0, 0,
                PrinterStatus.Available, JournalPrinterStatus.Available, EJournalStatus.Available, Currency.CHF, 7.5m));
            // Waiting for the CARD line confirms the request reached the terminal before aborting;
            // 7.5m prints as 7.50.
            terminal.WaitFor("CARD CardPayment 7.50 CHF", 10);
            opi.RequestAbort();

            Assert.True(payment.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal("Aborted", payment.Result.OverallResult);
            // AbortResponse carries the terminal's answer to the abort itself, separate from the
            // payment's Aborted result.
            Assert.Equal("Success", abortAnswer?.OverallResult);
            terminal.WaitFor("ABORT", 1);
        }

        [Fact]
        public void A_customer_display_handler_that_throws_does_not_leave_the_flow_busy()
        {
            using var terminal = new OpiTerminal();
            // nocard: the abandoned payment sends nothing more on channel 1 after its display.
            terminal.Send("nocard");
            var opi = NewFlowManager();
            int displays = 0;
            // Throws only on the first display, so later displays succeed and the second payment
            // can go on.
            opi.CustomerDisplay += (s, e) => { if (displays++ == 0) throw new InvalidOperationException("display down"); e.Success = true; };
            opi.DeliveryBox += (s, e) => { e.Success = true; e.DeliveredAmount = 7.5m; };

            // The handler's exception reaches the caller of StartCardServiceFlow.
            Assert.Throws<InvalidOperationException>(() => opi.StartCardServiceFlow("POS", CardServiceRequestType.CardPayment, LanguageCode.en, 0, 0,
                PrinterStatus.Available, JournalPrinterStatus.Available, EJournalStatus.Available, Currency.CHF, 7.5m));
            // With approve the second payment completes; its Success shows the failed first flow
            // left the manager free.
            terminal.Send("approve");

            var payment = opi.StartCardServiceFlow("POS", CardServiceRequestType.CardPayment, LanguageCode.en, 0, 0,
                PrinterStatus.Available, JournalPrinterStatus.Available, EJournalStatus.Available, Currency.CHF, 7.5m);
            Assert.Equal("Success", payment.OverallResult);
            terminal.WaitFor("CAPTURED CHF 7.50", 5);
        }

        [Fact]
        public void Admin_flows_without_a_terminal_give_ConnectionError()
        {
            var opi = NewFlowManager();

            // No terminal runs here, so each flow reports ConnectionError instead of throwing.
            Assert.Equal("ConnectionError", opi.StartActivationFlow("POS", LanguageCode.en, PrinterStatus.Available).OverallResult);
            Assert.Equal("ConnectionError", opi.StartGetStatusFlow("POS", LanguageCode.en, PrinterStatus.Available).OverallResult);
        }

        [Fact]
        public void A_compact_service_response_gives_every_status_element()
        {
            // Parsed straight from an XML string without a terminal; the status elements sit in
            // the default namespace declared on the root.
            var status = new ServiceResponse("<ServiceResponse WorkstationID=\"POS\" RequestID=\"1\" RequestType=\"GetStatus\" OverallResult=\"Success\" " +
                "xmlns=\"http://www.nrf-arts.org/IXRetail/namespace\"><TerminalStatus>Idle</TerminalStatus><TerminalSubStatus>Ok</TerminalSubStatus></ServiceResponse>");

            Assert.Equal(("Success", "Idle", "Ok"), (status.OverallResult, status.TerminalStatus, status.TerminalSubStatus));
        }
    }
}
