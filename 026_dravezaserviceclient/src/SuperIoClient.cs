/*
 * Wraps the cash-counter calls of the SuperIo gRPC service. Connect sets up the generated stub on
 * a plain HTTP channel and must run before any call. The stub is protected so that the payment
 * client, which derives from this class, sends its calls through the same channel.
 */
using System.Threading.Tasks;
using Draveza.Services.SuperIo;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;

namespace draveza.services.client
{
    public interface ISuperIoClient
    {
        bool Connect(string host, int port);
        Task<bool> IsAvailable();
        Task<bool> IncrementCashCounterAsync(int units);
    }

    /// <summary>
    /// Client of the cash counter of the SuperIo service. IsAvailable answers false when the
    /// service cannot be reached.
    /// </summary>
    public class SuperIoClient : ISuperIoClient
    {
        protected ServiceSuperIo.ServiceSuperIoClient _client;

        public bool Connect(string host, int port)
        {
            _client = new ServiceSuperIo.ServiceSuperIoClient(GrpcChannel.ForAddress($"http://{host}:{port}"));
            return true;
        }

        public async Task<bool> IsAvailable()
        {
            try
            {
                return (await _client.IsAvailableAsync(new Empty())).Data;
            }
            catch (RpcException)
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike IsAvailable, this lets an RpcException reach the caller. A false result therefore
        /// means the service itself answered false.
        /// </summary>
        public async Task<bool> IncrementCashCounterAsync(int units)
        {
            return (await _client.IncrementCashCounterAsync(new SuperIoCounterMessage { Units = units })).Data;
        }
    }
}
