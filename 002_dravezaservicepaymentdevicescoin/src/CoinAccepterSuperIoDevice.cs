/*
 * Adapts a coin acceptor reached through a SuperIo payment client to the IPaymentDevice contract,
 * and exports it for MEF discovery. Every hardware call goes to the client with the same fixed
 * device id. InitializeAsync starts two background listener loops that raise money-inserted and
 * payment-refused notifications as events. The money loop keeps a running inserted total, which
 * OpenAsync and CloseAsync reset to zero. Synchronous members block on the client's async calls,
 * and Dispose cancels the listener loops.
 */
using draveza.service.client.superIo;
using draveza.service.payment.device;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace draveza.service.payment.devices.coinAcceptor.superIo
{
    [Export(typeof(IPaymentDevice))]
    public class CoinAccepterSuperIoDevice : IPaymentDevice, IDisposable
    {
        private readonly ISuperIoPaymentClient _superIoPaymentClient;
        private readonly ILogger<CoinAccepterSuperIoDevice> _logger;
        private bool disposedValue;
        /// <summary>
        /// Running total for the current session: only the money listener increases it, and
        /// OpenAsync and CloseAsync set it to zero.
        /// </summary>
        private decimal _insertedAmount;

        public bool CanRefund => false;
        public bool IsCounted => true;
        public bool CanSessionBeClosed => true;
        public event MoneyInsertedHandler MoneyInsertedEvent;
        public event MessageReceivedHandler MessageReceivedEvent;
        public event StatusChangedHandler StatusChangedEvent;
        public event PaymentRefusedHandler PaymentRefusedEvent;
        public event PrintReceiptHandler PrintReceiptEvent;
        /// <summary>
        /// Each source controls one listener loop, and InitializeAsync replaces both with fresh
        /// sources.
        /// </summary>
        private CancellationTokenSource _paymentRefusedToken = new CancellationTokenSource();
        private CancellationTokenSource _insertedToken = new CancellationTokenSource();
        /// <summary>
        /// Passed to every client call to select this acceptor.
        /// </summary>
        private readonly string _superIoDeviceId = "MarsCoin";

        [ImportingConstructor]
        public CoinAccepterSuperIoDevice([Import("ServiceProvider")] IServiceProvider provider)
        {
            // GetRequiredService throws if either service is missing, so the device cannot be
            // built without a registered client and logger.
            this._superIoPaymentClient = provider.GetRequiredService<ISuperIoPaymentClient>();
            this._logger = provider.GetRequiredService<ILogger<CoinAccepterSuperIoDevice>>();
        }

        public bool IsInternetNeeded() { return false; }
        public bool IsStandalone() { return false; }
        public string GetId() { return "CoinAcceptorSuperIo"; }
        public PaymentType GetPaymentType() { return PaymentType.Coin; }
        public ReceiptTicketMode GetReceiptTicketMode() { return ReceiptTicketMode.Optional; }

        public async Task<bool> CloseAsync()
        {
            // The total is zeroed before the close call, so it reads zero as soon as closing
            // begins, even if the client call then fails.
            this._insertedAmount = 0;
            await _superIoPaymentClient.CloseAsync(_superIoDeviceId);
            return true;
        }

        public decimal GetInsertedAmount()
        {
            return _insertedAmount;
        }

        public void GetMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            // Blocks the calling thread until the client answers, because this member must return
            // its results synchronously through out parameters.
            var minMax = _superIoPaymentClient.GetMinMaxAmountAsync(_superIoDeviceId).GetAwaiter().GetResult();
            // Both bounds are divided by 100, the same scaling applied to inserted coin amounts.
            minAmount = minMax.Min / 100;
            maxAmount = minMax.Max / 100;
        }

        public PaymentDeviceStatus GetStatus()
        {
            var status = _superIoPaymentClient.GetStatusAsync(_superIoDeviceId).GetAwaiter().GetResult();
            return ConvertLowLevelStatusToDeviceStatus(status);
        }

        public Task<bool> InitializeAsync()
        {
            // A null source counts as already cancelled. Only a live source is cancelled, which
            // ends the loop it drives, so repeated initialization does not leave two loops
            // listening.
            if (!(_paymentRefusedToken?.IsCancellationRequested ?? true))
            {
                _paymentRefusedToken?.Cancel();
                _paymentRefusedToken?.Dispose();
            }
            if (!(_insertedToken?.IsCancellationRequested ?? true))
            {
                _insertedToken?.Cancel();
                _insertedToken?.Dispose();
            }
            _insertedToken = new CancellationTokenSource();
            _paymentRefusedToken = new CancellationTokenSource();


            // Started without awaiting. Each loop runs in the background until its token is
            // cancelled or an exception ends it, and the method returns true at once.
            HandleMoneyInsertedAsync(_insertedToken.Token);
            HandlePaymentRefusedAsync(_paymentRefusedToken.Token);

            return Task.FromResult(true);
        }

        public Task<bool> IsAvailable()
        {
            return _superIoPaymentClient.IsAvailable();
        }

        public async Task<bool> OpenAsync(decimal amount)
        {
            // Clearing the total before opening makes GetInsertedAmount count only coins inserted
            // in the new session.
            this._insertedAmount = 0;
            await _superIoPaymentClient.OpenAsync(_superIoDeviceId, amount);
            return true;
        }

        public Task<bool> RefundAsync(decimal amount)
        {
            // CanRefund is false, so callers are expected to check it; this method always throws.
            throw new NotSupportedException($"Cannot refund device {GetId()} (request to refund amount {amount})");
        }

        public Task<bool> ResumeAsync(decimal newAmount)
        {
            return _superIoPaymentClient.ResumeAsync(_superIoDeviceId, newAmount);
        }

        public void SendInfo(string info)
        {
        }

        public void SetLanguage(string language)
        {
        }

        public Task<bool> SuspendAsync()
        {
            return _superIoPaymentClient.SuspendAsync(_superIoDeviceId);
        }

        /// <summary>
        /// Nothing is released here; the listeners stop only through Dispose or a later
        /// InitializeAsync.
        /// </summary>
        public Task<bool> TerminateAsync()
        {
            return Task.FromResult(true);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing. Only the token sources are
            // released; the device itself is not closed here.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (!(_paymentRefusedToken?.IsCancellationRequested ?? true))
                    {
                        _paymentRefusedToken?.Cancel();
                        _paymentRefusedToken?.Dispose();
                    }
                    if (!(_insertedToken?.IsCancellationRequested ?? true))
                    {
                        _insertedToken?.Cancel();
                        _insertedToken?.Dispose();
                    }
                }
                disposedValue = true;
            }
        }

        private async Task HandlePaymentRefusedAsync(CancellationToken token)
        {
            try
            {
                // The token is also passed to the wait call. Any exception, including one raised
                // on cancellation, leaves the loop through the catch below and is logged, and the
                // loop does not restart on its own.
                while (!token.IsCancellationRequested)
                {
                    draveza.service.client.superIo.PaymentRefusedEvent response = await _superIoPaymentClient.WaitPaymentRefusedAsync(token);
                    // Null responses are skipped, and the refusal status is passed to subscribers
                    // unchanged.
                    if (response != null)
                    {
                        PaymentRefusedEvent?.Invoke(this, response.status);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in HandlePaymentRefusedAsync ");
            }
        }

        private async Task HandleMoneyInsertedAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    draveza.service.client.superIo.MoneyInsertedEvent moneyInserted = await _superIoPaymentClient.WaitMoneyInsertedAsync(token);
                    if (moneyInserted != null)
                    {
                        // The client's amount is divided by 100 before use. For example, an Amount
                        // of 200 adds 2 to the total and raises the event with 2.
                        var amount = moneyInserted.Amount / 100;
                        // The total is updated before subscribers are notified, so a handler that
                        // reads GetInsertedAmount already sees the new coin.
                        this._insertedAmount += amount;
                        MoneyInsertedEvent?.Invoke(this, amount);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error in HandleMoneyInsertedAsync ");
            }
        }

        private static PaymentDeviceStatus ConvertLowLevelStatusToDeviceStatus(SuperIoPaymentStatus status)
        {
            // Any status not listed, including new ones, is reported as Closed.
            return status switch
            {
                SuperIoPaymentStatus.Disabled => PaymentDeviceStatus.Closed,
                SuperIoPaymentStatus.Initialized => PaymentDeviceStatus.Closed,
                SuperIoPaymentStatus.Enabled => PaymentDeviceStatus.Opened,
                SuperIoPaymentStatus.Filled => PaymentDeviceStatus.Suspended,
                SuperIoPaymentStatus.Full => PaymentDeviceStatus.Error,
                SuperIoPaymentStatus.Jammed => PaymentDeviceStatus.Error,
                _ => PaymentDeviceStatus.Closed,
            };
        }
    }
}
