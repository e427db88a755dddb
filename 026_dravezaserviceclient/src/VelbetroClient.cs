/*
 * Wraps the Velbetro gRPC service. Connect builds the stub on a plain HTTP channel and starts a
 * background loop that holds open the server stream of coin insertions, forwarding each message's
 * channel number to OnCoinInsertionEvent. The request methods are independent of that loop and
 * turn an RpcException into false. The loop and Dispose share one CancellationTokenSource;
 * cancelling it ends both the open stream and the retry pause. Handlers run on the listening
 * thread, so a slow handler delays later insertions. A throwing handler ends the current stream,
 * which reopens after the one-second pause.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using draveza.model.Velbetro;
using Draveza.Services.Velbetro;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Grpc.Net.Client;

namespace draveza.service.client
{
    public delegate void CoinInsertionHandler(int channel);

    public interface IVelbetroClient
    {
        event CoinInsertionHandler OnCoinInsertionEvent;
        bool Connect(string host, int port);
        Task<bool> IsAlive();
        Task<bool> IsAvailable();
        Task<bool> ActivateCoinAcceptor(VelbetroBoardType primaryBoard, bool on);
    }

    /// <summary>
    /// Client of the Velbetro service. Connect starts listening to the coin insertions of the
    /// service (again one second after the stream ends) and raises OnCoinInsertionEvent for each.
    /// A call that does not reach the service answers false.
    /// </summary>
    public class VelbetroClient : IVelbetroClient, IDisposable
    {
        private ServiceVelbetro.ServiceVelbetroClient _client;
        /// <summary>
        /// Shared by the listen loop and Dispose. Once cancelled it is never reset, so listening
        /// cannot be restarted on this instance.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();

        public event CoinInsertionHandler OnCoinInsertionEvent;

        public bool Connect(string host, int port)
        {
            _client = new ServiceVelbetro.ServiceVelbetroClient(GrpcChannel.ForAddress($"http://{host}:{port}"));
            // The task is neither awaited nor kept; only Dispose ends it.
            Task.Run(ListenCoinInsertionAsync);
            return true;
        }

        public async Task<bool> IsAlive()
        {
            try
            {
                return (await _client.IsAliveAsync(new Empty())).Data;
            }
            catch (RpcException)
            {
                return false;
            }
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

        public async Task<bool> ActivateCoinAcceptor(VelbetroBoardType primaryBoard, bool on)
        {
            try
            {
                return (await _client.ActivateCoinAcceptorAsync(new ActivateCoinAcceptorMessage { Board = (int)primaryBoard, On = on })).Data;
            }
            catch (RpcException)
            {
                return false;
            }
        }

        private async Task ListenCoinInsertionAsync()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    // The using disposes the call when the stream ends or fails, so each pass of
                    // the outer loop opens a fresh call.
                    using var call = _client.ListenCoinInsertion(new Empty(), cancellationToken: _stop.Token);
                    // MoveNext returns false when the service ends the stream normally; the loop
                    // then pauses and opens a new stream.
                    while (await call.ResponseStream.MoveNext(_stop.Token))
                    {
                        OnCoinInsertionEvent?.Invoke(call.ResponseStream.Current.Channel);
                    }
                }
                catch (Exception)
                {
                    // The service is not there (yet) or went away: listen again below.
                }

                try
                {
                    // The one-second pause also follows a normal end of stream. Cancelling _stop
                    // cuts it short, and the while condition then ends the loop.
                    await Task.Delay(1000, _stop.Token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }

        public void Dispose()
        {
            // Cancels the open stream call and any pending pause, which is the only way the listen
            // loop ends.
            _stop.Cancel();
        }
    }
}
