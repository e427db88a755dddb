/*
 * Backs the payment session screen. It turns the entered amount and the shared device selection
 * into open, resume, suspend, refund and close calls on the payment client, and it tracks the
 * money the client reports. Status and selection live in BindedData, so each successful action
 * refreshes the status through UpdateStatus. A status change to Opened resets the inserted total.
 * Subscriptions are made after the first render and removed in Dispose.
 */
using draveza.model.Payment;
using draveza.service.client;
using draveza.tool.payment.Model;
using draveza.tool.payment.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;

namespace draveza.tool.payment.Components
{
    public class PaymentSessionBase : ComponentBase, IDisposable
    {
        /// <summary>
        /// Both properties read through to BindedData, so they reflect changes made by other
        /// components.
        /// </summary>
        public IList<PaymentDevice> SelectedDevices => BindedData.SelectedDevices;
        public EPaymentStatus Status => BindedData.PaymentStatus;
        public bool NotRefunded { get; private set; } = true;
        public string CounterStatus { get; set; } = "Enabled";
        public decimal InsertedAmount { get; private set; }
        public decimal CurrentSessionAmount { get; set; }
        public decimal SessionAmount { get; set; }
        public decimal RefundAmount { get; set; }
        public decimal RefundedAmount { get; set; }

        /// <summary>
        /// Disabled outside Opened and Closed, and also in Closed while a Coin device is
        /// selected.
        /// </summary>
        public bool ChangeSessionAmountDisabled()
        {
            bool result = Status != EPaymentStatus.Opened && Status != EPaymentStatus.Closed;
            result |= SelectedDevices.Any(d => d.Type == EPaymentType.Coin) && Status == EPaymentStatus.Closed;
            return result;
        }

        private string _sessionAmountText;

        public string SessionAmountText
        {
            get { return _sessionAmountText; }
            set
            {
                _sessionAmountText = value;
                // Text that fails to parse, and empty text, leave SessionAmount at its previous
                // value. Decimal.Parse uses the current culture.
                if (!String.IsNullOrEmpty(_sessionAmountText))
                {
                    try
                    {
                        SessionAmount = Decimal.Parse(_sessionAmountText);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// When everything requested has been inserted, resuming needs a strictly larger amount;
        /// otherwise an equal amount is enough. For example, with session 10, inserted 10 and
        /// current 10, resume is disabled; with session 10, inserted 4 and current 10, it is
        /// enabled.
        /// </summary>
        public bool ResumeDisabled => InsertedAmount == SessionAmount ? SessionAmount <= CurrentSessionAmount : SessionAmount < CurrentSessionAmount;

        public bool CannotOpen => SessionAmount <= 0;

        public bool IsNotAlive => !BindedData.IsGrpcAlive;

        [Inject]
        private IPaymentClient PaymentClient { get; set; }
        [Inject]
        private IBindedData BindedData { get; set; }
        [Inject]
        private ILogger<PaymentSessionBase> Logger { get; set; }

        /// <summary>
        /// Only the money event depends on the alive flag. When alive goes false the handler is
        /// just removed, with no re-render.
        /// </summary>
        public async void OnAliveChange(bool alive)
        {
            PaymentClient.OnMoneyInsertedEvent -= OnMoneyInserted;
            if (alive)
            {
                PaymentClient.OnMoneyInsertedEvent += OnMoneyInserted;
                await InvokeAsync(StateHasChanged);
            }
        }

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                BindedData.OnGrpcAliveChange -= OnAliveChange;
                BindedData.OnGrpcAliveChange += OnAliveChange;
                BindedData.SelectedDevices.CollectionChanged -= OnSelectedPaymentDeviceChange;
                BindedData.SelectedDevices.CollectionChanged += OnSelectedPaymentDeviceChange;
                BindedData.OnPaymentStatusChange -= OnStatusChange;
                BindedData.OnPaymentStatusChange += OnStatusChange;
                // If the link was already alive before this component rendered, the money handler
                // is attached here as well. It is removed first so it cannot be attached twice.
                if (BindedData.IsGrpcAlive)
                {
                    PaymentClient.OnMoneyInsertedEvent -= OnMoneyInserted;
                    PaymentClient.OnMoneyInsertedEvent += OnMoneyInserted;
                }
            }
        }

        public void Dispose()
        {
            BindedData.OnGrpcAliveChange -= OnAliveChange;
            BindedData.SelectedDevices.CollectionChanged -= OnSelectedPaymentDeviceChange;
            BindedData.OnPaymentStatusChange -= OnStatusChange;
            PaymentClient.OnMoneyInsertedEvent -= OnMoneyInserted;
        }

        protected async Task OpenSession()
        {
            // The types of the selected devices are sent in selection order.
            List<EPaymentType> types = new List<EPaymentType>(SelectedDevices.Select(d => d.Type));
            bool res = await PaymentClient.OpenSession(SessionAmount, types);
            if (res)
            {
                RefundedAmount = 0;
                CurrentSessionAmount = SessionAmount;
                // The counter is disabled only after a successful open, and CounterStatus changes
                // only if that call also succeeds. Once the open succeeds, the status is refreshed
                // either way.
                res = await PaymentClient.DisableCounterForOneSession();
                if (res)
                {
                    CounterStatus = "Disabled";
                }
                UpdateStatus();
            }
        }

        protected async Task ResumeSession()
        {
            // Set before the call, so CurrentSessionAmount holds the requested amount whatever the
            // result.
            CurrentSessionAmount = SessionAmount;
            List<EPaymentType> types = new List<EPaymentType>(SelectedDevices.Select(d => d.Type));
            bool res = await PaymentClient.ResumeSession(SessionAmount, types);
            if (res)
            {
                RefundedAmount = 0;
                UpdateStatus();
            }
        }

        protected async Task SuspendSession()
        {
            bool res = await PaymentClient.SuspendSession();
            if (res)
            {
                UpdateStatus();
            }
        }

        /// <summary>
        /// RefundedAmount adds up across refunds: 2 then 3 gives 5. It resets on open or resume.
        /// NotRefunded goes false after any attempt and returns to true only when the status next
        /// becomes Opened.
        /// </summary>
        protected async Task Refund()
        {
            bool res = await PaymentClient.RefundSession(RefundAmount);
            if (res)
            {
                RefundedAmount += RefundAmount;
            }
            NotRefunded = false;
        }

        protected async Task CloseSession()
        {
            bool res = await PaymentClient.CloseSession();
            if (res)
            {
                // A successful close clears the amount and refund fields and marks the counter
                // enabled again. It then re-renders before fetching the new status.
                SessionAmount = 0;
                RefundAmount = 0;
                CounterStatus = "Enabled";
                await InvokeAsync(StateHasChanged);
                UpdateStatus();
            }
        }

        /// <summary>
        /// Because this is async void, callers cannot await it, so the status write lands later and
        /// any failure is not seen by them.
        /// </summary>
        protected async void UpdateStatus()
        {
            BindedData.PaymentStatus = await PaymentClient.GetStatus();
        }

        private async void OnSelectedPaymentDeviceChange(object sender, NotifyCollectionChangedEventArgs e)
        {
            await InvokeAsync(StateHasChanged);
        }


        private void OnMoneyInserted(EPaymentType paymentType, string deviceId, decimal amount)
        {
            // Sums every device's amounts, so 2 then 5 gives 7. It resets to zero when the status
            // becomes Opened.
            InsertedAmount += amount;
            InvokeAsync(StateHasChanged);
        }

        private void OnStatusChange(EPaymentStatus status)
        {
            // Opened starts a new session, so it resets the inserted total and allows another
            // refund. Every status change triggers a re-render.
            if (status == EPaymentStatus.Opened)
            {
                InsertedAmount = 0;
                NotRefunded = true;
            }
            InvokeAsync(StateHasChanged);
        }
    }
}
