/*
 * Wraps the gRPC receipt service behind IReceiptClient. Connect builds the generated stub on an
 * unencrypted HTTP channel. Each call then sends one request and returns the Data flag of the
 * reply, turning an RpcException into false. Connect must come first: until then _client is null,
 * and a call throws NullReferenceException, which the catch blocks do not handle.
 */
using System.Threading.Tasks;
using Draveza.Services.Receipt;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;

namespace draveza.service.client.receipt
{
    public interface IReceiptClient
    {
        bool Connect(string host, int port);
        Task<bool> IsPrintingAvailableAsync();
        Task<bool> PrintTextAsync(string text);
        Task<bool> AddBankReceipt(string text);
    }

    /// <summary>
    /// Client of the receipt service. A call that does not reach the service answers false.
    /// </summary>
    public class ReceiptClient : IReceiptClient
    {
        private ServiceReceipt.ServiceReceiptClient _client;

        public bool Connect(string host, int port)
        {
            // GrpcChannel.ForAddress only builds the channel and makes no connection. Connect
            // therefore returns true even when nothing listens, and an unreachable host first
            // shows up as false from a later call.
            _client = new ServiceReceipt.ServiceReceiptClient(GrpcChannel.ForAddress($"http://{host}:{port}"));
            return true;
        }

        public async Task<bool> IsPrintingAvailableAsync()
        {
            try
            {
                return (await _client.IsPrintingAvailableAsync(new Empty())).Data;
            }
            catch (RpcException)
            {
                return false;
            }
        }

        public async Task<bool> PrintTextAsync(string text)
        {
            try
            {
                // A null text is sent as empty, because the generated protobuf setter for a string
                // field throws on null.
                return (await _client.PrintTextAsync(new ReceiptTextMessage { Text = text ?? string.Empty })).Data;
            }
            catch (RpcException)
            {
                return false;
            }
        }

        public async Task<bool> AddBankReceipt(string text)
        {
            try
            {
                return (await _client.AddBankReceiptAsync(new ReceiptTextMessage { Text = text ?? string.Empty })).Data;
            }
            catch (RpcException)
            {
                return false;
            }
        }
    }
}
