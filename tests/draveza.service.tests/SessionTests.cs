/*
 * Runs payment sessions through the live service with only the Test device, which inserts the
 * whole amount asked after a configurable delay. Each test opens listeners on the server streams
 * first and pauses 300 ms. It then drives OpenSession, ResumeSession, Refund and CloseSession, and
 * checks the status after each step along with what was streamed. Edits to
 * payment-device-test.json, such as a shorter delay, a refused result or a longer wait, are made
 * before Start. The last two tests check the refusals that leave no session opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using draveza.testing;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Xunit;

namespace draveza.service.tests
{
    /// <summary>
    /// Payment sessions through the running service with the test device 012 (type Test, id "Test",
    /// money inserted 1 s after open/resume, as root/'s payment-device-test.json says).
    /// </summary>
    public class SessionTests : IDisposable
    {
        private readonly PaymentServiceHost _host = new PaymentServiceHost();

        public void Dispose() => _host.Dispose();

        /// <summary>
        /// With no types given the list stays empty, and OpenSessionChecksTypesAndAmount relies on
        /// that for its first refusal.
        /// </summary>
        private static PaymentOpenResumeMessage Amount(decimal amount, params ProtoEPaymentType[] types)
        {
            var message = new PaymentOpenResumeMessage { Amount = amount };
            message.PaymentTypes.AddRange(types);
            return message;
        }

        private ProtoEPaymentStatus Status() => _host.Client.GetStatus(new Empty()).Status;

        [Fact]
        public async Task SessionRunsFromOpenToClose()
        {
            _host.Start();
            using var money = Listen.Start(_host.Client.ListenMoneyInserted(new Empty()));
            using var statuses = Listen.Start(_host.Client.ListenStatusChanged(new Empty()));
            // Gives both streams time to be listening before the open.
            await Task.Delay(300);

            Assert.True(_host.Client.OpenSession(Amount(2.5m, ProtoEPaymentType.Test)).Data);
            // The status is InProgress right after the open, since the money only comes after the
            // device's delay.
            Assert.Equal(ProtoEPaymentStatus.InProgress, Status());

            var inserted = money.Next();
            Assert.Equal(2.5m, (decimal)inserted.Amount);
            Assert.Equal("Test", inserted.DeviceId);
            Assert.Equal(ProtoEPaymentType.Test, inserted.PaymentType);
            // The whole amount is in: the service suspends the session by itself.
            Assert.Equal(ProtoEPaymentStatus.InSuspension, Status());
            Assert.Equal(2.5m, (decimal)_host.Client.GetInsertedAmount(new Empty()).Data);
            // A suspended session can be closed.
            Assert.True(_host.Client.CanSessionBeClosed(new Empty()).Data);

            Assert.True(_host.Client.CloseSession(new Empty()).Data);
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
            // The close resets the inserted amount to 0.
            Assert.Equal(0m, (decimal)_host.Client.GetInsertedAmount(new Empty()).Data);
            // Streamed in order (InProgress may come before the stream is listening): the
            // suspension, then Closed for the counters, then Ready.
            Assert.True(PaymentServiceHost.Wait(() => statuses.Items.Any(s => s.Status == ProtoEPaymentStatus.Ready)));
            // SkipWhile drops whatever came before the suspension, so the check holds whether or
            // not InProgress was streamed. After that, exactly these three statuses must follow,
            // in this order.
            Assert.Equal(new[] { ProtoEPaymentStatus.InSuspension, ProtoEPaymentStatus.Closed, ProtoEPaymentStatus.Ready },
                statuses.Items.Select(s => s.Status).SkipWhile(s => s != ProtoEPaymentStatus.InSuspension));
        }

        [Fact]
        public async Task EveryCloseIsStreamedAsClosedThenReadyBeforeTheNextOpen()
        {
            // A 50 ms insert delay keeps the 25 cycles short.
            _host.EditConfig("payment-device-test.json", j => j["TimeMsToInsert"] = 50);
            _host.Start();
            using var money = Listen.Start(_host.Client.ListenMoneyInserted(new Empty()));
            using var statuses = Listen.Start(_host.Client.ListenStatusChanged(new Empty()));
            await Task.Delay(300);

            // Over 25 cycles, a Ready streamed late or before Closed would break a later cycle's
            // checks.
            for (var cycle = 0; cycle < 25; cycle++)
            {
                Assert.True(_host.Client.OpenSession(Amount(1m, ProtoEPaymentType.Test)).Data);
                money.Next();
                Assert.True(_host.Client.CloseSession(new Empty()).Data);
                // Consumes this cycle's earlier statuses, such as InProgress and InSuspension, up
                // to its Closed.
                while (statuses.Next().Status != ProtoEPaymentStatus.Closed) { }
                // Ready must be the very next status, within 5 s.
                Assert.Equal(ProtoEPaymentStatus.Ready, statuses.Next(5000).Status);
            }
        }

        [Fact]
        public async Task RefusedPaymentIsStreamedAndPutsTheSessionInError()
        {
            // With Result false the test device refuses the payment.
            _host.EditConfig("payment-device-test.json", j => j["Result"] = false);
            _host.Start();
            using var refused = Listen.Start(_host.Client.ListenPaymentRefused(new Empty()));
            await Task.Delay(300);

            Assert.True(_host.Client.OpenSession(Amount(3m, ProtoEPaymentType.Test)).Data);

            var refusal = refused.Next();
            Assert.Equal("Test", refusal.DeviceId);
            Assert.Equal(ProtoEPaymentType.Test, refusal.PaymentType);
            Assert.Equal(11, refusal.Status);
            // The only session device is in error, so the service is too; a close ends it.
            Assert.True(PaymentServiceHost.Wait(() => Status() == ProtoEPaymentStatus.InError));
            Assert.True(_host.Client.CloseSession(new Empty()).Data);
            // The status is Ready as soon as the close returns, with no polling.
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());
        }

        [Fact]
        public async Task SuspendedSessionIsRefundedAndResumed()
        {
            // Time enough to see the resumed session in progress before the money comes.
            _host.EditConfig("payment-device-test.json", j => j["TimeMsToInsert"] = 3000);
            _host.Start();
            using var money = Listen.Start(_host.Client.ListenMoneyInserted(new Empty()));
            await Task.Delay(300);
            Assert.True(_host.Client.OpenSession(Amount(4m, ProtoEPaymentType.Test)).Data);
            money.Next();
            Assert.Equal(ProtoEPaymentStatus.InSuspension, Status());

            Assert.True(_host.Client.CanRefund(new Empty()).Data);
            // The refund of 1.5 comes while the session is suspended, right after CanRefund says
            // yes.
            Assert.True(_host.Client.Refund(new PaymentDecimalMessage { Data = 1.5m }).Data);

            // The resume asks for 6, which the device inserts 3 s later.
            Assert.True(_host.Client.ResumeSession(Amount(6m, ProtoEPaymentType.Test)).Data);
            Assert.Equal(ProtoEPaymentStatus.InProgress, Status());
            // A refund is not possible while the session is in progress.
            Assert.False(_host.Client.CanRefund(new Empty()).Data);
            // The money streamed is the full 6 asked at the resume, and then the session suspends
            // again.
            Assert.Equal(6m, (decimal)money.Next().Amount);
            Assert.Equal(ProtoEPaymentStatus.InSuspension, Status());
            Assert.True(_host.Client.CloseSession(new Empty()).Data);
        }

        [Fact]
        public void RefundIsRefusedOutsideASuspendedSession()
        {
            _host.Start();
            // With no session at all, both CanRefund and Refund answer false.
            Assert.False(_host.Client.CanRefund(new Empty()).Data);
            Assert.False(_host.Client.Refund(new PaymentDecimalMessage { Data = 1m }).Data);
        }

        [Fact]
        public void OpenSessionChecksTypesAndAmount()
        {
            _host.Start();

            // No payment type.
            Assert.False(_host.Client.OpenSession(Amount(2m)).Data);
            // Under the 0.1 floor.
            Assert.False(_host.Client.OpenSession(Amount(0.05m, ProtoEPaymentType.Test)).Data);
            // Over the device's maximum (int.MaxValue).
            Assert.False(_host.Client.OpenSession(Amount(3000000000m, ProtoEPaymentType.Test)).Data);
            // A type that no device serves.
            Assert.False(_host.Client.OpenSession(Amount(2m, ProtoEPaymentType.Coin)).Data);
            // None of the four refused opens moved the service out of Ready.
            Assert.Equal(ProtoEPaymentStatus.Ready, Status());

            // The test device is standalone: asked with two types, the service goes in error.
            Assert.False(_host.Client.OpenSession(Amount(2m, ProtoEPaymentType.Test, ProtoEPaymentType.Coin)).Data);
            // Unlike the earlier refusals, this one changes the status, to InError.
            Assert.Equal(ProtoEPaymentStatus.InError, Status());
        }
    }
}
