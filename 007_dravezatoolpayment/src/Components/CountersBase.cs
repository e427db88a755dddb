/*
 * Keeps one counter value per payment type, and their total, for display. The values are fetched
 * again from the payment client when the shared BindedData reports that the service is alive or
 * that the payment status has changed. Both handlers run outside the renderer, so each refresh
 * ends with a render request made through InvokeAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using draveza.model.Payment;
using draveza.service.client;
using draveza.tool.payment.Model;
using draveza.tool.payment.Services;
using Microsoft.AspNetCore.Components;

namespace draveza.tool.payment.Components
{
    /// <summary>
    /// The service's counters, one per payment type, and their total. Read again when the service
    /// becomes alive and at each payment status change.
    /// </summary>
    public class CountersBase : ComponentBase
    {
        public decimal TotalAmount { get; private set; }
        public IEnumerable<Counter> Counters { get; private set; } = new List<Counter>();

        [Inject]
        private IPaymentClient PaymentClient { get; set; }
        [Inject]
        protected IBindedData BindedData { get; set; }

        protected override void OnInitialized()
        {
            // Removing the handler before adding it keeps a single subscription per component,
            // even if OnInitialized runs again.
            BindedData.OnGrpcAliveChange -= OnAliveChange;
            BindedData.OnGrpcAliveChange += OnAliveChange;
            BindedData.OnPaymentStatusChange -= OnStatusChange;
            BindedData.OnPaymentStatusChange += OnStatusChange;
        }

        private async void OnAliveChange(bool isAlive)
        {
            if (isAlive)
            {
                await UpdateCounters();
            }
            // The component re-renders even when the service goes down, so the page shows the new
            // state while keeping the last values.
            await InvokeAsync(StateHasChanged);
        }

        private async void OnStatusChange(EPaymentStatus status)
        {
            // Nothing is fetched while the service is not alive.
            if (BindedData.IsGrpcAlive)
            {
                await UpdateCounters();
                await InvokeAsync(StateHasChanged);
            }
        }

        private async Task UpdateCounters()
        {
            List<Counter> counters = new List<Counter>();
            foreach (EPaymentType type in Enum.GetValues<EPaymentType>())
            {
                // Makes one call per EPaymentType value, and awaits each call in turn.
                counters.Add(new Counter { Type = type, Amount = await PaymentClient.GetCounterValue(type) });
            }
            TotalAmount = await PaymentClient.GetTotalCounterValue();
            // The list is assigned only after every call has returned, so a render never sees it
            // partly filled; the total comes from its own call, not from a sum.
            Counters = counters;
        }
    }
}
