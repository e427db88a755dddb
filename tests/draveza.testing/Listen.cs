/*
 * Collects every message of one gRPC server stream on a background task into a locked list. Tests
 * can subscribe first and later read the messages in arrival order with Next, or take a snapshot
 * of all of them with Items. Dispose cancels the reader and the call, and the reader swallows the
 * RpcException or cancellation that follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;

namespace draveza.testing
{
    /// <summary>Reads a server stream of the service in the background.</summary>
    public sealed class Listen<T> : IDisposable
    {
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly AsyncServerStreamingCall<T> _call;
        private readonly List<T> _items = new List<T>();
        /// <summary>
        /// The count of messages Next has handed out; only Next reads and advances it.
        /// </summary>
        private int _taken;

        public Listen(AsyncServerStreamingCall<T> call)
        {
            _call = call;
            Task.Run(async () =>
            {
                try
                {
                    while (await _call.ResponseStream.MoveNext(_stop.Token))
                        lock (_items) _items.Add(_call.ResponseStream.Current);
                }
                catch (Exception e) when (e is RpcException || e is OperationCanceledException)
                {
                }
            });
        }

        public IReadOnlyList<T> Items
        {
            // Returns a copy made under the lock, so callers can enumerate it while the reader
            // keeps adding.
            get { lock (_items) return _items.ToList(); }
        }

        /// <summary>The next message not taken yet, waiting up to timeoutMs.</summary>
        public T Next(int timeoutMs = 10000)
        {
            // Polls every 100 ms. For example, with 3 items and _taken at 2, it returns item 2 and
            // sets _taken to 3.
            if (!PaymentServiceHost.Wait(() => Items.Count > _taken, timeoutMs))
                throw new TimeoutException($"no {typeof(T).Name} streamed");
            return Items[_taken++];
        }

        public void Dispose()
        {
            _stop.Cancel();
            _call.Dispose();
        }
    }

    public static class Listen
    {
        public static Listen<T> Start<T>(AsyncServerStreamingCall<T> call) => new Listen<T>(call);
    }
}
