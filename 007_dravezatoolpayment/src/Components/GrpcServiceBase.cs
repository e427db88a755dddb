/*
 * Manages the gRPC connection to the payment service through flags and change events on the shared
 * BindedData. After the first render it hooks the connection, alive and availability events and
 * calls Connect, which stores the connect result in IsGrpcConnected. OnConnect probes IsAlive and
 * stores the result in IsGrpcAlive. OnAliveChange reads the payment status, subscribes to status
 * changes and stores the IsAvailable probe in IsGrpcAvailable. Each handler also updates a display
 * string and re-renders, and Dispose unhooks the binding events.
 */
using draveza.service.client;
using draveza.tool.payment.configuration;
using draveza.tool.payment.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;

namespace draveza.tool.payment.Components
{
    public class GrpcServiceBase : ComponentBase, IDisposable
    {
        private bool disposedValue;

        protected bool IsAvailble => BindedData.IsGrpcAvailable;
        protected bool IsAlive => BindedData.IsGrpcAlive;
        protected string ConnectionState { get; set; } = "Disconnected";
        protected string AvailableState { get; set; } = "Not Available";
        protected string AliveState { get; set; } = "Not Alive";

        [Inject]
        private IPaymentClient PaymentClient { get; set; }
        [Inject]
        private IBindedData BindedData { get; set; }
        [Inject]
        private ILogger<GrpcServiceBase> Logger { get; set; }

        [Inject]
        protected IOptions<PaymentClientConfiguration> ClientConfig { get; set; }

        protected override void OnInitialized()
        {
            base.OnInitialized();
        }

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender)
            {
                BindedData.OnGrpcConnectionChange -= OnConnect;
                BindedData.OnGrpcConnectionChange += OnConnect;
                BindedData.OnGrpcAliveChange -= OnAliveChange;
                BindedData.OnGrpcAliveChange += OnAliveChange;
                BindedData.OnGrpcAvailabilityChange -= OnAvailableChange;
                BindedData.OnGrpcAvailabilityChange += OnAvailableChange;
                // ConnectionState is still "Disconnected" on the first render unless OnConnect has
                // already run, so this starts the connection at most once per component.
                if (ConnectionState.Equals("Disconnected"))
                {
                    Connect();
                }
            }
        }

        protected void Connect()
        {
            // Skipped when the link is already alive, so a component created later does not
            // reconnect. Host and Port come from the injected client options.
            if (!BindedData.IsGrpcAlive)
            {
                bool connect = PaymentClient.Connect(ClientConfig.Value.Host, ClientConfig.Value.Port);
                BindedData.IsGrpcConnected = connect;
            }
        }

        private async void OnConnect(bool connected)
        {
            ConnectionState = connected ? "Connected" : "Disconnected";
            Logger.LogInformation("Grpc : connected : {State}", ConnectionState);
            // Alive is set to false when disconnected, without calling the client.
            bool isAlive = false;
            if (connected)
            {
                isAlive = await PaymentClient.IsAlive();
            }
            BindedData.IsGrpcAlive = isAlive;
            await InvokeAsync(StateHasChanged);

        }

        private async void OnAvailableChange(bool available)
        {
            AvailableState = available ? "" : "Not ";
            AvailableState += "Available";
            Logger.LogInformation("Grpc : Available : {State}", AvailableState);
            await InvokeAsync(StateHasChanged);
        }
        private async void OnAliveChange(bool isAlive)
        {
            // Removed first so repeated alive signals never leave two status subscriptions. When
            // the link is not alive, availability is written as false without a client call.
            PaymentClient.OnStatusChangedEvent -= OnPaymentStatusChange;
            AliveState = isAlive ? "" : "Not ";
            AliveState += "Alive";
            Logger.LogInformation("Grpc : Alive : {State}", AliveState);
            bool available = false;
            if (isAlive)
            {
                // Status is read once before subscribing, so the stored status is current even if
                // no change event follows.
                BindedData.PaymentStatus = await PaymentClient.GetStatus();
                PaymentClient.OnStatusChangedEvent += OnPaymentStatusChange;
                available = await PaymentClient.IsAvailable();
            }
            BindedData.IsGrpcAvailable = available;
            await InvokeAsync(StateHasChanged);

        }

        private void OnPaymentStatusChange(draveza.model.Payment.EPaymentStatus status)
        {
            BindedData.PaymentStatus = status;
        }

        /// <summary>
        /// Uses the standard dispose pattern: disposedValue ensures the binding handlers are
        /// removed only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    BindedData.OnGrpcConnectionChange -= OnConnect;
                    BindedData.OnGrpcAliveChange -= OnAliveChange;
                    BindedData.OnGrpcAvailabilityChange -= OnAvailableChange;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
