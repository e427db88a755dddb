/*
 * Extends the SuperIo client with payment calls, mapping each interface method onto one unary gRPC
 * call on the inherited stub, so Connect must be called first. Values are converted at the edge:
 * the device id and amount go into request messages, and replies become the tuple, enum or event
 * classes declared here. No method in this class catches RpcException, so an unreachable service
 * or a cancelled wait reaches the caller as an exception. A caller that wants every event calls a
 * Wait method again after each result.
 */
using System.Threading;
using System.Threading.Tasks;
using Draveza.Services.SuperIo;
using Google.Protobuf.WellKnownTypes;
using draveza.services.client;

namespace draveza.service.client.superIo
{
    /// <summary>
    /// Same names and numbers as ProtoSuperIoPaymentStatus.
    /// </summary>
    public enum SuperIoPaymentStatus
    {
        /// <summary>
        /// Disabled is 0 and each later member counts up by one. Reordering or inserting members
        /// changes the numbers that the plain cast in GetStatusAsync relies on.
        /// </summary>
        Disabled,
        Initialized,
        Enabled,
        Filled,
        Full,
        Jammed
    }

    /// <summary>
    /// Amount as the SuperIo board counts it (cents).
    /// </summary>
    public class MoneyInsertedEvent
    {
        public decimal Amount { get; set; }
    }

    public class PaymentRefusedEvent
    {
        /// <summary>
        /// Raw status number from the service, copied unchanged and not mapped to
        /// SuperIoPaymentStatus.
        /// </summary>
        public int status;
    }

    public interface ISuperIoPaymentClient
    {
        bool Connect(string host, int port);
        Task<bool> IsAvailable();
        Task OpenAsync(string id, decimal amount);
        Task CloseAsync(string id);
        Task<bool> SuspendAsync(string id);
        Task<bool> ResumeAsync(string id, decimal amount);
        Task<(decimal Min, decimal Max)> GetMinMaxAmountAsync(string id);
        Task<SuperIoPaymentStatus> GetStatusAsync(string id);
        Task<PaymentRefusedEvent> WaitPaymentRefusedAsync(CancellationToken token);
        Task<MoneyInsertedEvent> WaitMoneyInsertedAsync(CancellationToken token);
    }

    /// <summary>
    /// Client of the payment part of the SuperIo service; Connect and IsAvailable are the SuperIo
    /// client's. The Wait calls last until the service
    /// sends the next event or the token is cancelled.
    /// </summary>
    public class SuperIoPaymentClient : SuperIoClient, ISuperIoPaymentClient
    {
        public async Task OpenAsync(string id, decimal amount)
        {
            // The reply is awaited but discarded, so the caller learns only whether the call
            // itself failed.
            await _client.OpenAsync(new SuperIoAmountMessage { Id = id, Amount = amount });
        }

        public async Task CloseAsync(string id)
        {
            await _client.CloseAsync(new SuperIoDeviceMessage { Id = id });
        }

        public async Task<bool> SuspendAsync(string id)
        {
            return (await _client.SuspendAsync(new SuperIoDeviceMessage { Id = id })).Data;
        }

        public async Task<bool> ResumeAsync(string id, decimal amount)
        {
            return (await _client.ResumeAsync(new SuperIoAmountMessage { Id = id, Amount = amount })).Data;
        }

        public async Task<(decimal Min, decimal Max)> GetMinMaxAmountAsync(string id)
        {
            var minMax = await _client.GetMinMaxAmountAsync(new SuperIoDeviceMessage { Id = id });
            return (minMax.Min, minMax.Max);
        }

        public async Task<SuperIoPaymentStatus> GetStatusAsync(string id)
        {
            // The proto status is cast by its number. A value outside 0 to 5 gives an unnamed
            // SuperIoPaymentStatus instead of an exception, because C# enum casts do not check
            // range.
            return (SuperIoPaymentStatus)(await _client.GetStatusAsync(new SuperIoDeviceMessage { Id = id })).Status;
        }

        public async Task<PaymentRefusedEvent> WaitPaymentRefusedAsync(CancellationToken token)
        {
            // Cancelling the token cancels the call. With default channel options, Grpc.Net.Client
            // then throws an RpcException with status Cancelled rather than
            // OperationCanceledException.
            var refused = await _client.WaitPaymentRefusedAsync(new Empty(), cancellationToken: token);
            return new PaymentRefusedEvent { status = refused.Status };
        }

        public async Task<MoneyInsertedEvent> WaitMoneyInsertedAsync(CancellationToken token)
        {
            var inserted = await _client.WaitMoneyInsertedAsync(new Empty(), cancellationToken: token);
            // The amount is passed on exactly as the service sent it; nothing here scales it.
            return new MoneyInsertedEvent { Amount = inserted.Amount };
        }
    }
}
