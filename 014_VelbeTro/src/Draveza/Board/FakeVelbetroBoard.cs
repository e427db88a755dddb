/*
 * Stands in for the real board so the payment flow can run without hardware. Enabling the coin
 * acceptor or the bill validator starts a background loop that raises the matching insertion event
 * once a second with the fixed value 10, fifty times, and then stops. Initialization always
 * succeeds and opens no port. The input-change and log events are declared but never raised here,
 * and the relay and board-query members do no work.
 */
using VelbeTro.Command;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Draveza.Board
{
    /// <summary>
    /// Fake IVelbeTroBoard implementation that simulates coin and bill insertions
    /// </summary>
    public class FakeVelbetroBoard : IVelbeTroBoard
    {
        public event OnCoinInsertionHandler OnCoinInsertionEvent;

        public event OnBillInsertionHandler OnBillInsertionEvent;

        public event OnInputChangedHandler OnInputChangedEvent;

        /// <summary>
        /// Write log event
        /// </summary>
        public event ProtocolLogHandler OnLogEvent;

        /// <summary>
        /// Logging level.
        /// </summary>
        public VelbeTroLogLevel LoggingLevel { get; set; }

        /// <summary>
        /// The boardId, on and retryTimes arguments are ignored. Passing false still starts the
        /// insertion loop.
        /// </summary>
        public Task<bool> ActivateBillValidator(ProtocolTypes.BoardType boardId, bool on, int retryTimes = 5)
        {
            // The loop task is neither awaited nor kept, so the call returns true at once. Each
            // further call starts another loop, and two overlapping loops raise two events each
            // second.
            Task.Run(async () =>
            {
                for (int i = 0; i < 50; i++)
                {
                    await Task.Delay(1000);
                    // The handler runs on a thread-pool thread, not on the caller's thread, and
                    // the loop runs even when no handler is attached.
                    OnBillInsertionEvent?.Invoke(10);
                }
                
            });
            return Task.FromResult(true);
        }

        public Task<bool> ActivateCoinAcceptor(ProtocolTypes.BoardType boardId, bool o, int retryTimes = 5)
        {
            
            // Works like ActivateBillValidator but raises the coin event. The flag o has no
            // effect, and the loop runs for about 50 seconds.
            Task.Run(async () =>
            {
                for (int i = 0; i < 50; i++)
                {
                    await Task.Delay(1000);
                    OnCoinInsertionEvent?.Invoke(10);
                }

            });
            return Task.FromResult(true);
        }

        public Task<bool> Close(bool shortWaitBeforeClose = true)
        {
            throw new System.NotImplementedException();
        }

        public Task<BoardInformation> GetBoardInformation(ProtocolTypes.BoardType boardId, int retryTimes = 5)
        {
            throw new System.NotImplementedException();
        }

        public Task<Dictionary<int, bool>> GetWasherStatus(ProtocolTypes.BoardType boardId, int[] relays, int retryTimes = 5)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// CheckConnection here always returns true, so Initialize always reports success whatever
        /// port and speed are given.
        /// </summary>
        public async Task<bool> Initialize(string comPort, int speed,VelbeTroLogLevel level=VelbeTroLogLevel.Message)
        {
            // Check connectivity
            if (await CheckConnection(comPort, speed))
            {
                // Initialization done
                return true;
            }

            // Initialization not done
            return false;
        }

        /// <summary>
        /// Checks the connection.
        /// </summary>
        /// <returns></returns>
        private Task<bool> CheckConnection(string comPort, int speed)
        {
            return Task.FromResult(true);
        }
     

        public bool IsOpen()
        {
            throw new System.NotImplementedException();
        }

        public Task<(bool,byte[])> StartDryer(ProtocolTypes.BoardType boardId, int relayId, int pulseNumber, int period10ms, int retryTimes = 5)
        {
            throw new System.NotImplementedException();
        }

        public Task<(bool, byte[])> StartOption(ProtocolTypes.BoardType boardId, int relayId, int period10ms, bool state = true, int retryTimes = 5)
        {
            throw new System.NotImplementedException();
        }

        public Task<(bool, byte[])> StartWasher(ProtocolTypes.BoardType boardId, int relayId, int period10ms, int nbPulses, int retryTimes = 5)
        {
            throw new System.NotImplementedException();
        }

        public Task<(bool, byte[])> IncrementCounter(ProtocolTypes.BoardType boardId, int relayId, int period10ms, int amount, int retryTimes = 5)
        {
            throw new System.NotImplementedException();
        }

        public Task<bool> ResetBoard(ProtocolTypes.BoardType boardId, int retryTimes = 5)
        {
            throw new System.NotImplementedException();
        }
    }
}
