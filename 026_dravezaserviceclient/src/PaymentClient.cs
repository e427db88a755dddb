/*
 * Wraps the generated gRPC client of the payment service. Connect opens a channel and starts four
 * background readers, one per server stream, that share one cancellation token and turn each
 * message into one of the four events. The events are raised from those readers, not from a
 * caller's call. Every request goes through Call, which returns the method's fallback value before
 * any Connect and when gRPC reports a failure. Dispose, also run at the start of Connect, cancels
 * the readers and closes the channel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using draveza.model.Payment;
using Draveza.Services;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;

namespace draveza.service.client
{
    /// <summary>
    /// Each delegate carries the values of one stream message: a status, or a payment type and
    /// device id, plus an amount or message where the stream has one.
    /// </summary>
    public delegate void PaymentStatusChangedHandler(EPaymentStatus status);
    public delegate void PaymentMoneyInsertedHandler(EPaymentType paymentType, string deviceId, decimal amount);
    public delegate void PaymentMessageReceivedHandler(EPaymentType paymentType, string deviceId, string message);
    public delegate void PaymentClientRefusedHandler(EPaymentType paymentType, string deviceId);

    /// <summary>
    /// Client of the payment service (006). After Connect, the four Listen streams raise the events.
    /// </summary>
    public interface IPaymentClient
    {
        event PaymentStatusChangedHandler OnStatusChangedEvent;
        event PaymentMoneyInsertedHandler OnMoneyInsertedEvent;
        event PaymentMessageReceivedHandler OnMessageReceivedEvent;
        event PaymentClientRefusedHandler OnPaymentRefusedEvent;

        bool Connect(string host, int port);
        Task<bool> IsAlive();
        Task<bool> IsAvailable();
        Task<EPaymentStatus> GetStatus();
        Task<List<EPaymentType>> GetAvailablePaymentDevices();
        Task<(decimal, decimal)> GetMinMaxAmount(EPaymentType paymentType);
        Task<bool> IsInternetNeeded(EPaymentType paymentType);
        Task<bool> OpenSession(decimal amount, List<EPaymentType> paymentTypes);
        Task<bool> ResumeSession(decimal amount, List<EPaymentType> paymentTypes);
        Task<bool> SuspendSession();
        Task<bool> RefundSession(decimal amount);
        Task<bool> CloseSession();
        Task<bool> DisableCounterForOneSession();
        Task<decimal> GetTotalCounterValue();
        Task<decimal> GetCounterValue(EPaymentType paymentType);
    }

    /// <summary>
    /// A call the service does not answer gives false, 0, None or a null list, never an exception.
    /// Payment types have the same names and numbers on both sides; the service's status set is
    /// mapped onto EPaymentStatus (see ToStatus).
    /// </summary>
    public class PaymentClient : IPaymentClient, IDisposable
    {
        private GrpcChannel _channel;
        private ServicePayment.ServicePaymentClient _client;
        /// <summary>
        /// One source for all four streams; cancelling it stops them together.
        /// </summary>
        private CancellationTokenSource _listening;

        public event PaymentStatusChangedHandler OnStatusChangedEvent;
        public event PaymentMoneyInsertedHandler OnMoneyInsertedEvent;
        public event PaymentMessageReceivedHandler OnMessageReceivedEvent;
        public event PaymentClientRefusedHandler OnPaymentRefusedEvent;

        /// <summary>
        /// A second Connect drops the first channel and its streams.
        /// </summary>
        public bool Connect(string host, int port)
        {
            // Ends the previous connection's readers and channel before a new one is built; on the
            // first call there is nothing to end.
            Dispose();
            try
            {
                _channel = GrpcChannel.ForAddress($"http://{host}:{port}");
            }
            catch (UriFormatException)
            {
                return false;
            }
            _client = new ServicePayment.ServicePaymentClient(_channel);
            _listening = new CancellationTokenSource();
            var token = _listening.Token;
            // Connect does not wait for any stream to deliver. The payment type of each message is
            // cast by its number, and the device id is passed as it comes.
            Listen(() => _client.ListenStatusChanged(new Empty(), cancellationToken: token),
                m => OnStatusChangedEvent?.Invoke(ToStatus(m.Status)), token);
            Listen(() => _client.ListenMoneyInserted(new Empty(), cancellationToken: token),
                m => OnMoneyInsertedEvent?.Invoke((EPaymentType)m.PaymentType, m.DeviceId, m.Amount), token);
            Listen(() => _client.ListenMessageReceived(new Empty(), cancellationToken: token),
                m => OnMessageReceivedEvent?.Invoke((EPaymentType)m.PaymentType, m.DeviceId, m.Message), token);
            Listen(() => _client.ListenPaymentRefused(new Empty(), cancellationToken: token),
                m => OnPaymentRefusedEvent?.Invoke((EPaymentType)m.PaymentType, m.DeviceId), token);
            // True means only that the address parsed and the readers were started; the service is
            // first reached when a stream or a call runs.
            return true;
        }

        public Task<bool> IsAlive() => Call(async () => (await _client.IsAliveAsync(new Empty())).Data, false);

        public Task<bool> IsAvailable() => Call(async () => (await _client.IsAvailableAsync(new Empty())).Data, false);

        public Task<EPaymentStatus> GetStatus() => Call(async () => ToStatus((await _client.GetStatusAsync(new Empty())).Status), EPaymentStatus.None);

        /// <summary>
        /// Null means no answer; an empty list means the service answered with no device.
        /// </summary>
        public Task<List<EPaymentType>> GetAvailablePaymentDevices() =>
            Call(async () => (await _client.GetAvailablePaymentDevicesAsync(new Empty())).PaymentTypes.Select(t => (EPaymentType)t).ToList(), null);

        public Task<(decimal, decimal)> GetMinMaxAmount(EPaymentType paymentType) => Call(async () =>
        {
            var minMax = await _client.GetMinMaxAmountAsync(new PaymentType { PaymentType_ = (ProtoEPaymentType)paymentType });
            // Both bounds are cast to decimal; (0, 0) is the unanswered value.
            return ((decimal)minMax.Min, (decimal)minMax.Max);
        }, (0m, 0m));

        public Task<bool> IsInternetNeeded(EPaymentType paymentType) =>
            Call(async () => (await _client.IsInternetNeededAsync(new PaymentInternetNeededMessage { PaymentType = (ProtoEPaymentType)paymentType })).Data, false);

        public Task<bool> OpenSession(decimal amount, List<EPaymentType> paymentTypes) =>
            Call(async () => (await _client.OpenSessionAsync(OpenResume(amount, paymentTypes))).Data, false);

        public Task<bool> ResumeSession(decimal amount, List<EPaymentType> paymentTypes) =>
            Call(async () => (await _client.ResumeSessionAsync(OpenResume(amount, paymentTypes))).Data, false);

        public Task<bool> SuspendSession() => Call(async () => (await _client.SuspendSessionAsync(new Empty())).Data, false);

        public Task<bool> RefundSession(decimal amount) => Call(async () => (await _client.RefundAsync(new PaymentDecimalMessage { Data = amount })).Data, false);

        public Task<bool> CloseSession() => Call(async () => (await _client.CloseSessionAsync(new Empty())).Data, false);

        public Task<bool> DisableCounterForOneSession() => Call(async () => (await _client.DisableCounterForOneSessionAsync(new Empty())).Data, false);

        /// <summary>
        /// 0 is also what an unanswered call gives, so a zero counter and no answer look the same.
        /// </summary>
        public Task<decimal> GetTotalCounterValue() => Call(async () => (decimal)(await _client.GetTotalCounterValueAsync(new Empty())).Data, 0m);

        public Task<decimal> GetCounterValue(EPaymentType paymentType) =>
            Call(async () => (decimal)(await _client.GetCounterValueAsync(new PaymentTypeMessage { PaymentType = (ProtoEPaymentType)paymentType })).Data, 0m);

        /// <summary>
        /// Cancelling before disposing the source lets each reader leave through
        /// OperationCanceledException. A second Dispose finds both fields null and does nothing.
        /// </summary>
        public void Dispose()
        {
            _listening?.Cancel();
            _listening?.Dispose();
            _listening = null;
            _channel?.Dispose();
            _channel = null;
        }

        /// <summary>
        /// The service's set onto EPaymentStatus: Ready (no session) is Closed, InProgress is Opened,
        /// InSuspension is Suspended, InError is Error, NotReady is None.
        /// </summary>
        private static EPaymentStatus ToStatus(ProtoEPaymentStatus status) => status switch
        {
            ProtoEPaymentStatus.Ready => EPaymentStatus.Closed,
            ProtoEPaymentStatus.Closed => EPaymentStatus.Closed,
            ProtoEPaymentStatus.Initialized => EPaymentStatus.Initialized,
            ProtoEPaymentStatus.InProgress => EPaymentStatus.Opened,
            ProtoEPaymentStatus.InSuspension => EPaymentStatus.Suspended,
            ProtoEPaymentStatus.InError => EPaymentStatus.Error,
            _ => EPaymentStatus.None,
        };

        /// <summary>
        /// Open and resume send the same message: the amount and the allowed payment types, each
        /// cast by its number.
        /// </summary>
        private static PaymentOpenResumeMessage OpenResume(decimal amount, List<EPaymentType> paymentTypes)
        {
            var message = new PaymentOpenResumeMessage { Amount = amount };
            message.PaymentTypes.AddRange(paymentTypes.Select(t => (ProtoEPaymentType)t));
            return message;
        }

        /// <summary>
        /// Only RpcException, the gRPC failure type, is turned into the fallback. The fallback is
        /// also returned without any call while no client exists.
        /// </summary>
        private async Task<T> Call<T>(Func<Task<T>> call, T unanswered)
        {
            try
            {
                return _client is null ? unanswered : await call();
            }
            catch (RpcException)
            {
                return unanswered;
            }
        }

        /// <summary>
        /// Reads one stream until it ends, fails or the connection is dropped.
        /// </summary>
        private static async void Listen<T>(Func<AsyncServerStreamingCall<T>> open, Action<T> raise, CancellationToken token)
        {
            try
            {
                // The call is disposed when reading stops, whichever of the three endings occurs.
                using var call = open();
                // A stream that ends or fails is not reopened, so its event stays silent until the
                // next Connect.
                await foreach (var message in call.ResponseStream.ReadAllAsync(token))
                {
                    raise(message);
                }
            }
            catch (RpcException)
            {
            }
            catch (OperationCanceledException)
            {
            }
        }
    }
}
