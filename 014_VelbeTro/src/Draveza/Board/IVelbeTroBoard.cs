using System.Collections.Generic;
using System.Threading.Tasks;
using static Draveza.Board.ProtocolTypes;
using VelbeTro.Command;

namespace Draveza.Board
{
    /// <summary>
    /// The VelbeTro board definition.
    /// </summary>
    public interface IVelbeTroBoard
    {
        /// <summary>
        ///     Occurs when coin is inserted.
        /// </summary>
        event OnCoinInsertionHandler OnCoinInsertionEvent;

        /// <summary>
        ///     Occurs when bill is inserted.
        /// </summary>
        event OnBillInsertionHandler OnBillInsertionEvent;

        /// <summary>
        ///     Occurs when input is changed.
        /// </summary>
        event OnInputChangedHandler OnInputChangedEvent;
        

        /// <summary>
        ///     Occurs when a log is generated.
        /// </summary>
        event ProtocolLogHandler OnLogEvent;

        /// <summary>
        /// Level of detail for messages raised through OnLogEvent. Initialize also takes a level,
        /// which defaults to Message.
        /// </summary>
        VelbeTroLogLevel LoggingLevel { get; set; }

        /// <summary>
        /// Opens the communication port for DravezaBoard communication.
        /// </summary>
        /// <param name="comPort">The COM port name.</param>
        /// <param name="speed">The port speed.</param>
        /// <param name="level">The communication log level.</param>
        Task<bool> Initialize(string comPort, int speed, VelbeTroLogLevel level = VelbeTroLogLevel.Message);

        /// <summary>
        /// Closes the communication port.
        /// </summary>
        /// <param name="shortWaitBeforeClose">Indicates whether wait few milliseconds before closing.</param>
        Task<bool> Close(bool shortWaitBeforeClose = true);

        /// <summary>
        /// Checks if the communication is active.
        /// </summary>
        /// <returns>True if open.</returns>
        bool IsOpen();

        /// <summary>
        /// Retrieves the configuration of the board.
        /// </summary>
        /// <param name="boardId">The board ID.</param>
        /// <param name="retryTimes">Number of retry</param>
        /// <returns>The configuration object.</returns>
        public Task<BoardInformation> GetBoardInformation(BoardType boardId, int retryTimes = 5);

        /// <summary>
        /// Resets the board.
        /// </summary>
        /// <param name="boardId">The board ID.</param>
        /// <param name="retryTimes">Number of retry</param>
        /// <returns>True if command is successful.</returns>
        public Task<bool> ResetBoard(BoardType boardId, int retryTimes = 5);

        /// <summary>
        /// Sends a command to activate a washer / dryer / extra for a selected time or number of credits .
        /// </summary>
        /// <param name="boardId">The board ID.</param>
        /// <param name="relayId">The relay to be activated.</param>
        /// <param name="period10ms">The period (in 10 ms) during which the relay should be activated.</param>
        /// <param name="amount">Amount (in credits).</param>
        /// <param name="retryTimes">Number of retry</param>
        /// <returns>The command status and the washer status.</returns>
        public Task<(bool status, byte[] washerStatus)> IncrementCounter(BoardType boardId, int relayId, int period10ms,
            int amount, int retryTimes = 5);
        /// <summary>
        /// Sends a command to activate a washer / dryer / extra for a selected time or number of credits .
        /// </summary>
        /// <param name="boardId">The board ID.</param>
        /// <param name="relayId">The relay to be activated.</param>
        /// <param name="period10ms">The period (in 10 ms) during which the relay should be activated.</param>
        /// <param name="nbPulses">Amount (in credits).</param>
        /// <param name="retryTimes">Number of retry</param>
        /// <returns>The command status and the washer status.</returns>
        public Task<(bool status, byte[] washerStatus)> StartWasher(BoardType boardId, int relayId, int period10ms,
            int nbPulses, int retryTimes = 5);

        /// <summary>
        /// Retrieve the status of the machine
        /// </summary>
        /// <param name="boardId">The board ID.</param>
        /// <param name="relays">The array of relay to get the status of (can be washer or input), 0 for ALL.</param>
        /// <param name="retryTimes">Number of retry</param>
        /// <returns>The status.</returns>
        public Task<Dictionary<int, bool>> GetWasherStatus(BoardType boardId, int[] relays, int retryTimes = 5);


        /// <summary>
        /// Sends a command to activate a dryer for a selected number of pulses.
        /// </summary>
        /// <param name="boardId">The board ID.</param>
        /// <param name="relayId">The relay to be activated.</param>
        /// <param name="pulseNumber">The number of 125ms period. (1-16)</param>
        /// <param name="period10ms">The period (in 10 ms) during which the relay should be activated.</param>
        /// <param name="retryTimes">Number of retry</param>
        /// <returns>The command status and the washer status.</returns>
        public Task<(bool status, byte[] washerStatus)> StartDryer(BoardType boardId, int relayId, int pulseNumber,
            int period10ms, int retryTimes = 5);

        /// <summary>
        /// Sends a command to activate a pump .
        /// </summary>
        /// <param name="boardId">The board ID.</param>
        /// <param name="relayId">The relay to be activated.</param>
        /// <param name="period10ms">The period (in 10 ms) during which the relay should be activated.</param>
        /// <param name="state">The state of the pump.</param>
        /// <param name="retryTimes">Number of retry</param>
        /// <returns>The command status and the washer status.</returns>
        public Task<(bool status, byte[] washerStatus)> StartOption(BoardType boardId, int relayId, int period10ms,
            bool state = true, int retryTimes = 5);

        /// <summary>
        /// Overrides the default value of the inputs which triggers coin acceptance.
        /// Once started, the board will check those inputs, when an edge is detected on at least of the
        /// selected input, a COIN event will be sent (input number will be sent separately).
        /// </summary>
        /// <param name="boardId">The board ID.</param>
        /// <param name="o">The state.</param>
        /// <param name="retryTimes">Number of retry</param>
        /// <returns>True if command is successful.</returns>
        public Task<bool> ActivateCoinAcceptor(BoardType boardId, bool o, int retryTimes = 5);

        /// <summary>
        /// Overrides the default value of the inputs which trigger bill acceptance. Once started, the board will check those inputs,
        /// when an edge is detected on at least of the selected input, a BILL event will be sent (input number
        /// will be sent separately).
        /// </summary>
        /// <param name="boardId">The board ID.</param>
        /// <param name="on">The state.</param>
        /// <param name="retryTimes">Number of retry</param>
        /// <returns>True if command is successful.</returns>
        public Task<bool> ActivateBillValidator(BoardType boardId, bool on, int retryTimes = 5);
    }
}
