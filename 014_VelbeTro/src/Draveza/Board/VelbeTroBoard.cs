/*
 * Drives the payment and relay board over a serial link through a protocol object that this class
 * creates and owns. Every board operation builds a command object and sends it through the shared
 * protocol, retrying up to retryTimes. If the fourth attempt fails, it closes the port, reopens it
 * with the settings stored by Initialize or CheckConnection, and resets the board before trying
 * again. Unsolicited board notifications arrive on OnBoardNotification and are turned into coin,
 * bill and input-change events. Messages from this class pass through a level filter, while
 * protocol and serial-port logs are passed on without it. Initialize should run before any
 * command, because the recovery step reopens the port with the stored settings.
 */
using VelbeTro.Command;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Draveza.Board
{
    /// <summary>
    /// IVelbeTroBoard implementation for VelbeTroBoard
    /// </summary>
    public class VelbeTroBoard : IVelbeTroBoard
    {
        /// <summary>
        /// Communication protocol controler component.
        /// </summary>
        private IDravezaBoardProtocol _protocol;

        /// <summary>
        /// The port object is shared with _protocol: the protocol sends over it, and this class
        /// opens and closes it.
        /// </summary>
        private IDravezaSerialPort _serial;

        /// <summary>
        /// _comPort and _comSpeed are saved so the recovery step inside the retry loops can reopen
        /// the same port without the caller.
        /// </summary>
        private string _comPort;

        private int _comSpeed;
        /// <summary>
        /// Triggered when a coin is inserted into the coin acceptor.
        /// </summary>
        public event OnCoinInsertionHandler OnCoinInsertionEvent;

        /// <summary>
        /// Triggered when a bill is inserted into the bill validator.
        /// </summary>
        public event OnBillInsertionHandler OnBillInsertionEvent;

        /// <summary>
        /// Triggered When an input change his state.(see paramaters of the method to get details)
        /// </summary>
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
        /// At this point LoggingLevel still has its default value, so the level given to the
        /// protocol here is replaced later by Initialize.
        /// </summary>
        public VelbeTroBoard()
        {
            _serial = new DravezaSerialPort();

            _protocol = new DravezaBoardProtocol(_serial);
            // Removing the handler before adding it keeps it subscribed only once, so one
            // notification never raises two events.
            _protocol.OnNotification -= OnBoardNotification;
            _protocol.OnNotification += OnBoardNotification;
            _protocol.LoggingLevel = (ProtocolTypes.LogLevel)LoggingLevel;
            // Protocol and serial logs go to OnProtocolLog, which skips the level filter in OnLog.
            _protocol.OnLog += OnProtocolLog;
            _serial.OnLogEvent += OnProtocolLog;
        }


        /// <summary>
        /// Stores the connection settings and logging level, then checks the connection.
        /// </summary>
        public async Task<bool> Initialize(string comPort, int speed, VelbeTroLogLevel level = VelbeTroLogLevel.Message)
        {
            _comPort = comPort;
            _comSpeed = speed;
            LoggingLevel = level;
            // The two level enums are converted by a plain cast, which relies on their numeric
            // values matching.
            _protocol.LoggingLevel = (ProtocolTypes.LogLevel)level;

            // Check connectivity
            if (await CheckConnection(comPort, speed))
            {
                // Initialization done
                OnLog(string.Format("[draveza-board-velbetro]- Initialize - CheckConnection = true"), VelbeTroLogLevel.Debug);
                return true;
            }

            // Initialization not done
            OnLog(string.Format("[draveza-board-velbetro]- Initialize - CheckConnection = false"), VelbeTroLogLevel.Debug);
            return false;
        }

        /// <summary>
        /// Checks the connection.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CheckConnection(string comPort, int speed)
        {
            _comPort = comPort;
            _comSpeed = speed;
            // An already open port counts as connected, and the port is not reopened, even when
            // comPort or speed differ from the ones it was opened with.
            if (!_serial.IsOpen())
            {
                bool opened = _serial.Open(comPort, speed);
                OnLog(string.Format("[draveza-board-velbetro]- CheckConnection - Serial port opened = {0}", opened), VelbeTroLogLevel.Debug);
                // Wrapping the value in Task.FromResult changes nothing; the open itself runs
                // synchronously.
                return await Task.FromResult(opened);
            }

            return true;
        }

        /// <summary>
        /// Opens the port without checking whether it is already open and without storing the
        /// settings for later recovery.
        /// </summary>
        public async Task<bool> ForceOpen(string comPort, int speed)
        {
            return await Task.FromResult(_serial.Open(comPort, speed));
        }

        public async Task<bool> Close(bool shortWaitBeforeClose = true)
        {
            // The wait before closing is 50 ms by default and 1000 ms when shortWaitBeforeClose is
            // false. It runs even if the port is already closed.
            var delay = 1000;

            if (shortWaitBeforeClose)
            {
                delay = 50;
            }


            await Task.Delay(delay);
            bool result = true;
            // A port that is already closed returns true without touching the protocol.
            if (_serial.IsOpen())
            {
                try
                {
                    // Closes the protocol.
                    bool result2 = await _protocol.Close();
                    OnLog(string.Format("[draveza-board-velbetro]- Close - Protocol closed: {0}", result2), VelbeTroLogLevel.Debug);
                    // Closes the serial port.
                    _serial.Close();
                    result = true;
                    OnLog(string.Format("[draveza-board-velbetro]- Close - Serial port final state: {0}", _serial.IsOpen()), VelbeTroLogLevel.Debug);
                }
                catch (Exception e)
                {
                    OnLog(string.Format("[draveza-board-velbetro]- Close - Exception: {0}", e), VelbeTroLogLevel.Error);
                    // Only an exception makes Close return false, so a port that stays open after
                    // _serial.Close() still reports true.
                    result = false;
                }
            }


            return await Task.FromResult(result);
        }

        public bool IsOpen()
        {
            return _serial.IsOpen();
        }


        /// <summary>
        /// Sends the reset up to retryTimes times and stops at the first success. With retryTimes 0
        /// or less, nothing is sent and the result is false.
        /// </summary>
        public async Task<bool> ResetBoard(ProtocolTypes.BoardType boardId, int retryTimes = 5)
        {
            OnLog("[draveza-board-velbetro]- ResetBoard", VelbeTroLogLevel.Debug);

            // Create command.
            ResetCommand command = new();

            // Retry command until success or retryTimes.
            for (int i = 0; i < retryTimes; i++)
            {
                // Executes the command with a response sample.
                bool result = await command.Start(_protocol, boardId);
                OnLog(string.Format("[draveza-board-velbetro]- {0}  ResetBoard - try = {1} - result = {2}", DateTime.Now,i,result), VelbeTroLogLevel.Debug);
                if (result)
                {
                    // A successful reset is logged with a reminder to wait at least a minute
                    // before the next one. Nothing in this method enforces that gap.
                    OnLog(string.Format("[draveza-board-velbetro]- {0}  ResetBoard - try = {1} succeded , wait at least 1 min before next reset", DateTime.Now, i), VelbeTroLogLevel.Debug);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gets board information (Id, version)
        /// </summary>
        /// <param name="boardId">Addressed velbetro board type</param>
        /// <param name="retryTimes">Number of attempts.</param>
        /// <returns></returns>
        public async Task<BoardInformation> GetBoardInformation(ProtocolTypes.BoardType boardId, int retryTimes = 5)

        {
            OnLog(string.Format("[draveza-board-velbetro]- GetBoardInformation - BoardId = {0}", boardId), VelbeTroLogLevel.Debug);
            // Create command.
            BoardInformationCommand command = new();

            // Retry command until success or retryTimes.
            for (int index = 0; index < retryTimes; index++)
            {
                // Executes the command with a response sample.
                BoardInformation result = await command.Read(_protocol, boardId);
                if (result != null)
                {
                    OnLog(string.Format("[draveza-board-velbetro]- GetBoardInformation - BoardId = {0}, Version = {1}", result.BoardId, result.Version), VelbeTroLogLevel.Debug);
                    return result;
                }else if (index == 3)
                {
                    OnLog("[draveza-board-velbetro]- Lavioboard didn't answer , trying to close and re open the port + reset the board...", VelbeTroLogLevel.Debug);
                    await Close(true);
                    // Reopens with the last settings stored. The result is not checked, so a
                    // failed reopen only shows up when the next attempt fails.
                    await CheckConnection(_comPort,_comSpeed);
                    var resetResult = await ResetBoard(boardId);
                    OnLog($"Velbetro reset result : {resetResult}", VelbeTroLogLevel.Debug);
                }
            }

            return null;
        }

        /// <summary>
        /// Start a continius pulse invot output.
        /// </summary>
        /// <returns></returns>
        public async Task<(bool,byte[])> IncrementCounter(ProtocolTypes.BoardType boardId, int relayId, int period10ms, int amount, int retryTimes = 5)
        {
            (bool result,byte[] res) returnvalue = new();
            try
            {
                OnLog(string.Format("[draveza-board-velbetro]- IncrementCounter - BoardId = {0}, RelayId = {1}, Period10ms = {2}, nbPulsesAmount={3}", boardId, relayId, period10ms,amount), VelbeTroLogLevel.Debug);

                // Create command.
                IncrementCounter command = new();

                // Retry command until success or retryTimes.
                for (int i = 0; i < retryTimes; i++)
                {
                    // Executes the command with a response sample.
                    returnvalue = await command.Start(_protocol, boardId, relayId, period10ms, amount);
                    OnLog(string.Format("[draveza-board-velbetro]- IncrementCounter - Result = {0}", returnvalue), VelbeTroLogLevel.Debug);
                    // When every attempt fails, the reply from the last attempt is returned, with
                    // result false and whatever bytes that attempt produced.
                    if (returnvalue.result)
                    {
                        return returnvalue;
                    }
                    else if (i == 3)
                    {
                        OnLog("[draveza-board-velbetro]- Lavioboard didn't answer , trying to close and re open the port + reset the board...", VelbeTroLogLevel.Debug);
                        await Close(true);
                        await CheckConnection(_comPort, _comSpeed);
                        var resetResult = await ResetBoard(boardId);
                        OnLog($"Velbetro reset result : {resetResult}", VelbeTroLogLevel.Debug);
                    }
                }

                return returnvalue;
            }
            catch(Exception e)
            {
                OnLog("[draveza-board-velbetro]- fail during Counter incrementation see details : "+e.Message, VelbeTroLogLevel.Debug);
                return returnvalue;
            }
            
        }

        /// <summary>
        /// Start a continius pulse invot output.
        /// </summary>
        /// <returns></returns>
        public async Task<(bool, byte[])> StartWasher(ProtocolTypes.BoardType boardId, int relayId, int period10ms, int nbPulses, int retryTimes= 5)
        {
            OnLog(string.Format("[draveza-board-velbetro]- StartWasher - BoardId = {0}, RelayId = {1}, Period10ms = {2}, nbPulses={3}", boardId, relayId, period10ms, nbPulses), VelbeTroLogLevel.Debug);

            // Create command.
            (bool result, byte[] res) returnvalue = new();
            StartWasherCommand command = new();

            // Retry command until success or retryTimes.
            for (int i = 0; i < retryTimes; i++)
            {
                // Executes the command with a response sample.
                returnvalue = await command.Start(_protocol, boardId, relayId, period10ms, nbPulses);
                OnLog(string.Format("[draveza-board-velbetro]- StartWasher - Result = {0}", returnvalue), VelbeTroLogLevel.Debug);
                if (returnvalue.result)
                {
                    return returnvalue;
                }
                else if (i == 3)
                {
                    OnLog("[draveza-board-velbetro]- Lavioboard didn't answer , trying to close and re open the port + reset the board...", VelbeTroLogLevel.Debug);
                    await Close(true);
                    await CheckConnection(_comPort, _comSpeed);
                    var resetResult = await ResetBoard(boardId);
                    OnLog($"Velbetro reset result : {resetResult}", VelbeTroLogLevel.Debug);
                }
            }

            return returnvalue;
        }

        /// <summary>
        /// Reads the state of the given washer relays.
        /// </summary>
        /// <returns></returns>
        public async Task<Dictionary<int, bool>> GetWasherStatus(ProtocolTypes.BoardType boardId, int[] relays, int retryTimes = 5)
        {
            OnLog(string.Format("[draveza-board-velbetro]- GetWasherStatus - BoardId = {0}", boardId), VelbeTroLogLevel.Debug);
            // Create command.
            WasherStatusCommand command = new();
            // Retry command until success or retryTimes.
            for (int i = 0; i < retryTimes; i++)
            {
                // Executes the command with a response sample.
                Dictionary<int, bool> res = await command.Read(_protocol, boardId, relays);

                // Debug
                if (res != null)
                {
                    // The loop over each relay state only logs; the returned dictionary is the
                    // same object the command built.
                    foreach(var r in res)
                    {
                        OnLog(string.Format("[draveza-board-velbetro]- GetWasherStatus - Relay Id = {0}, State = {1}", r.Key, r.Value), VelbeTroLogLevel.Debug);
                    }
                }

                if (res != null)
                {
                    return res;
                }
                else if (i == 3)
                {
                    OnLog("[draveza-board-velbetro]- Lavioboard didn't answer , trying to close and re open the port + reset the board...", VelbeTroLogLevel.Debug);
                    await Close(true);
                    await CheckConnection(_comPort, _comSpeed);
                    var resetResult = await ResetBoard(boardId);
                    OnLog($"Velbetro reset result : {resetResult}", VelbeTroLogLevel.Debug);
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the state of the given counter relays.
        /// </summary>
        /// <returns></returns>
        public async Task<Dictionary<int, bool>> GetCounterStatus(ProtocolTypes.BoardType boardId, int[] relays, int retryTimes = 5)
        {
            OnLog(string.Format("[draveza-board-velbetro]- GetCounterStatus - BoardId = {0}", boardId), VelbeTroLogLevel.Debug);
            // Create command.
            Board.Command.CounterStatusCommand command = new();
            // Retry command until success or retryTimes.
            for (int i = 0; i < retryTimes; i++)
            {
                // Executes the command with a response sample.
                Dictionary<int, bool> res = await command.Read(_protocol, boardId, relays);

                // Debug
                if (res != null)
                {
                    foreach (var r in res)
                    {
                        OnLog(string.Format("[draveza-board-velbetro]- GetCounterStatus - Relay Id = {0}, State = {1}", r.Key, r.Value), VelbeTroLogLevel.Debug);
                    }
                }

                if (res != null)
                {
                    return res;
                }
                else if (i == 3)
                {
                    OnLog("[draveza-board-velbetro]- Lavioboard didn't answer , trying to close and re open the port + reset the board...", VelbeTroLogLevel.Debug);
                    await Close(true);
                    await CheckConnection(_comPort, _comSpeed);
                    var resetResult = await ResetBoard(boardId);
                    OnLog($"Velbetro reset result : {resetResult}", VelbeTroLogLevel.Debug);
                }
            }

            return null;
        }

        /// <summary>
        /// Start a continius pulse invot output.
        /// </summary>
        /// <returns></returns>
        public async Task<(bool,byte[])> StartDryer(ProtocolTypes.BoardType boardId, int relayId, int pulseNumber, int period10ms, int retryTimes= 5)
        {
            // Note the order of the arguments: pulseNumber comes before period10ms, which is the
            // reverse of StartWasher's period10ms then nbPulses.
            OnLog(string.Format("[draveza-board-velbetro]- StartDryer - BoardId = {0}, RelayId = {1}, Pulses = {2}, Period10ms = {3}", boardId, relayId, pulseNumber, period10ms), VelbeTroLogLevel.Debug);

            // Create command.
            (bool result, byte[] res) returnvalue = new();
            StartDryerCommand command = new();

            // Retry command until success or retryTimes.
            for (int i = 0; i < retryTimes; i++)
            {
                // Executes the command with a response sample.
                returnvalue = await command.Start(_protocol, boardId, relayId, pulseNumber, period10ms);
                OnLog(string.Format("[draveza-board-velbetro]- StartDryer - Result = {0}", returnvalue), VelbeTroLogLevel.Debug);
                if (returnvalue.result)
                {
                    return returnvalue;
                }
                else if (i == 3)
                {
                    OnLog("[draveza-board-velbetro]- Lavioboard didn't answer , trying to close and re open the port + reset the board...", VelbeTroLogLevel.Debug);
                    await Close(true);
                    await CheckConnection(_comPort, _comSpeed);
                    var resetResult = await ResetBoard(boardId);
                    OnLog($"Velbetro reset result : {resetResult}", VelbeTroLogLevel.Debug);
                }
            }


            return returnvalue;
        }

        public async Task<(bool, byte[])> StartOption(ProtocolTypes.BoardType boardId, int relayId, int period10ms, bool state = true, int retryTimes= 5)
        {
            // The state flag is not logged, so switching on and switching off look the same in the
            // log apart from the result.
            OnLog(string.Format("[draveza-board-velbetro]- StartOption - BoardId = {0}, RelayId = {1}, Period10ms = {2}", boardId, relayId, period10ms), VelbeTroLogLevel.Debug);

            // Create command.
            (bool result, byte[] res) returnvalue = new();
            Board.Command.StartOptionCommand command = new();

            // Retry command until success or retryTimes.
            for (int i = 0; i < retryTimes; i++)
            {
                // Executes the command with a response sample.
                returnvalue = await command.Start(_protocol, boardId, relayId, state, period10ms);
                OnLog(string.Format("[draveza-board-velbetro]- StartOption for  RelayId = {0},- Result = {1}", relayId, returnvalue), VelbeTroLogLevel.Debug);
                if (returnvalue.result)
                {
                    return returnvalue;
                }
                else if (i == 3)
                {
                    OnLog("[draveza-board-velbetro]- Lavioboard didn't answer , trying to close and re open the port + reset the board...", VelbeTroLogLevel.Debug);
                    await Close(true);
                    await CheckConnection(_comPort, _comSpeed);
                    var resetResult = await ResetBoard(boardId);
                    OnLog($"Velbetro reset result : {resetResult}", VelbeTroLogLevel.Debug);
                }
            }

            return returnvalue;
        }


        /// <summary>
        /// Activate Coin used to enable or disable a Coin acceptor.
        /// </summary>
        public async Task<bool> ActivateCoinAcceptor(ProtocolTypes.BoardType boardId, bool on, int retryTimes=5)
        {
            OnLog(string.Format("[draveza-board-velbetro]- ActivateCoinAcceptor - BoardId = {0}, On = {1}", boardId, on), VelbeTroLogLevel.Debug);

            // Create command.
            ActivateCoinAcceptorCommand command = new();

            // Retry command until success or retryTimes.
            for (int i = 0; i < retryTimes; i++)
            {
                // Executes the command.
                bool result = await command.Start(_protocol, boardId, on);
                OnLog(string.Format("[draveza-board-velbetro]- ActivateCoinAcceptor - Result = {0}", result), VelbeTroLogLevel.Debug);
                if (result)
                {
                    return result;
                }
                else if (i == 3)
                {
                    OnLog("[draveza-board-velbetro]- Lavioboard didn't answer , trying to close and re open the port + reset the board...", VelbeTroLogLevel.Debug);
                    await Close(true);
                    await CheckConnection(_comPort, _comSpeed);
                    var resetResult = await ResetBoard(boardId);
                    OnLog($"Velbetro reset result : {resetResult}", VelbeTroLogLevel.Debug);
                }
            }

            return false;
        }


        /// <summary>
        /// Activate Bill used to enable or disable a Bill acceptor.
        /// </summary>
        public async Task<bool> ActivateBillValidator(ProtocolTypes.BoardType boardId, bool on, int retryTimes = 5)
        {
            OnLog(string.Format("[draveza-board-velbetro]- ActivateBillValidator - BoardId = {0}, On = {1}", boardId, on), VelbeTroLogLevel.Debug);
            // Create command.
            ActivateBillValidatorCommand command = new();

            // Retry command until success or retryTimes.
            for (int i = 0; i < retryTimes; i++)
            {
                // Executes the command.
                bool result = await command.Start(_protocol, boardId, on);
                OnLog(string.Format("[draveza-board-velbetro]- ActivateBillValidator - Result = {0}", result), VelbeTroLogLevel.Debug);
                if (result)
                {
                    return result;
                }
                else if (i == 3)
                {
                    OnLog("[draveza-board-velbetro]- Lavioboard didn't answer , trying to close and re open the port + reset the board...", VelbeTroLogLevel.Debug);
                    await Close(true);
                    await CheckConnection(_comPort, _comSpeed);
                    var resetResult = await ResetBoard(boardId);
                    OnLog($"Velbetro reset result : {resetResult}", VelbeTroLogLevel.Debug);
                }
            }

            return false;
        }


        /// <summary>
        /// Callback at board notification.
        /// </summary>
        private void OnBoardNotification(string notificationId, byte[] data)
        {
            OnLog("[draveza-board-velbetro]- OnBoardNotification - NotificationId = " + notificationId, VelbeTroLogLevel.Debug);

            // coin insertion
            if (notificationId == "CI")
            {
                // A coin notification carries its channel as one ASCII digit, so a payload
                // starting with '3' gives channel 3.
                int channelId = FrameHelpers.ASCIIBytesToInteger(new byte[] { data[0] });
                OnLog(string.Format("[draveza-board-velbetro]- OnBoardNotification - OnCoinInsertionEvent - Channel = {0}", channelId), VelbeTroLogLevel.Debug);
                OnCoinInsertionEvent?.Invoke(channelId);
            }

            // bill insertion.
            else if (notificationId == "BI")
            {
                // A bill notification carries the pulse count as four ASCII digits, so "0010"
                // gives 10 pulses.
                int pulses = FrameHelpers.ASCIIBytesToInteger(new byte[] { data[0], data[1], data[2], data[3] });
                OnLog(string.Format("[draveza-board-velbetro]- OnBoardNotification - OnBillInsertionEvent - Pulses = {0}", pulses), VelbeTroLogLevel.Debug);
                OnBillInsertionEvent?.Invoke(pulses);
            }
            // input changed                
            else if (notificationId == "IC")
            {
                // An input change sends the input number as four ASCII digits and then one more
                // digit for its state. Only the value 1 means on, so "00051" gives input 5
                // switched on.
                int inputId = FrameHelpers.ASCIIBytesToInteger(new byte[] { data[0], data[1], data[2], data[3] });
                bool state = FrameHelpers.ASCIIBytesToInteger(new byte[] { data[4] }) == 1;
                OnLog(string.Format("[draveza-board-velbetro]- OnBoardNotification - InputChanged - InputId = {0}, State = {1}", inputId, state), VelbeTroLogLevel.Debug);
                OnInputChangedEvent?.Invoke(inputId, state);
            }

            return;
        }

        /// <summary>
        /// Filters messages by LoggingLevel. Debug lets every message through. Error lets only
        /// Error messages through. Message lets Message and Error through. None blocks everything.
        /// For example, with LoggingLevel Message, a Debug entry from a retry loop is dropped,
        /// while the Error from Close is emitted.
        /// </summary>
        private void OnLog(string message, VelbeTroLogLevel level)
        {
            bool log = false;
            switch (LoggingLevel)
            {
                case VelbeTroLogLevel.Debug:
                    log = true;
                    break;
                case VelbeTroLogLevel.Error:
                    if (level == VelbeTroLogLevel.Error)
                    {
                        log = true;
                    }
                    break;
                case VelbeTroLogLevel.Message:
                    if (level == VelbeTroLogLevel.Message || level == VelbeTroLogLevel.Error)
                    {
                        log = true;
                    }
                    break;
                case VelbeTroLogLevel.None:
                break;
            }

            if (log)// soit le niveau de log du protocol en cours == au niveau de log de la demande. / ou sup à l'erreur quelqu'il soit
            {
                OnLogEvent?.Invoke(message);
            }
        }

        /// <summary>
        /// Protocol and serial-port messages are passed on here without the level filter. How much
        /// they log depends on the protocol's own LoggingLevel, set in Initialize.
        /// </summary>
        private void OnProtocolLog(string message)
        {
            OnLogEvent?.Invoke(message);
        }
    }
}
