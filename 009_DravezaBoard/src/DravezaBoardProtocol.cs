/*
 * Runs a framed request, acknowledgement and answer exchange with boards over a serial link. A
 * sender gives each outgoing frame an id and registers a FrameInfos under that id in _receivedAck,
 * and also in _receivedAnswer when an answer is expected. It then blocks on that entry's Event
 * until the read thread stores Data and sets it, or until the timeout runs out. Incoming chunks
 * are appended to _dataRaw under _lock and cut at SOF bytes into typed frames. Acks and answers
 * wake the waiting sender. Notifications are raised through OnNotification and acknowledged, and
 * their ids are kept in _traitedNotif so that repeats are skipped until an "EN" command is
 * acknowledged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static Draveza.Board.ProtocolTypes;

namespace Draveza.Board
{
    public delegate void ProtocolLogHandler(string message);

    public delegate void OnNotificationHandler(string notificationId, byte[] data);

    public class DravezaBoardProtocol : IDravezaBoardProtocol
    {
        IDravezaSerialPort _serial;

        // Filled and emptied by senders on pool threads while the read thread looks entries up.
        ConcurrentDictionary<int, FrameInfos> _receivedAck;
        /// <summary>
        /// Holds entries for requests that expect a CommandAnswer, keyed by frame id.
        /// InternalSendFrameWithAnswer adds and removes them, and ProcessFrames fills them when the
        /// answer arrives.
        /// </summary>
        ConcurrentDictionary<int, FrameInfos> _receivedAnswer;

        /// <summary>
        /// Set when the first SOF is seen and not cleared anywhere below. From then on every chunk
        /// is appended whole, and leading bytes are no longer searched for an SOF on arrival.
        /// </summary>
        bool _frameStarted;

        /// <summary>
        /// Used only by NewFrameId.
        /// </summary>
        Random _random = new Random();
        /// <summary>
        /// Receive buffer that parsing consumes from the front. StartFromNextSOF replaces the list
        /// object, so it must only be touched while _lock is held.
        /// </summary>
        List<byte> _dataRaw = new List<byte>();
        /// <summary>
        /// Serialises chunk parsing, which runs entirely inside OnSerialDataReceivedEvent, with the
        /// clearing of _traitedNotif in SendFrame.
        /// </summary>
        object _lock = new object();

        public event ProtocolLogHandler OnLog;

        public event OnNotificationHandler OnNotification;
        /// <summary>
        /// Filter applied by Log; see Log for which levels each setting lets through.
        /// </summary>
        public LogLevel LoggingLevel { get; set; }

        public DravezaBoardProtocol(IDravezaSerialPort serial)
        {
            _receivedAck = new ConcurrentDictionary<int, FrameInfos>();
            _receivedAnswer = new ConcurrentDictionary<int, FrameInfos>();
            _serial = serial;

            // Subscribing here lets frames that arrive before the first send still be parsed,
            // notifications included.
            RegisterDataEvents(true);
        }


        /// <summary>
        /// Only detaches the receive handler and leaves the serial port open. The result is always
        /// true, and a later SendFrame attaches the handler again.
        /// </summary>
        public async Task<bool> Close()
        {
            RegisterDataEvents(false);

            return await Task.FromResult(true);
        }

        /// <summary>
        /// Ids of notifications already raised and acknowledged. Written by ProcessFrames under
        /// _lock and cleared in SendFrame under the same lock.
        /// </summary>
        public List<int> _traitedNotif = new List<int>();
        
        /// <summary>
        /// Envoi d'une trame sans attente de réponse
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        public async Task<bool> SendFrame(Frame frame)
        {
            // RegisterDataEvents removes the handler before adding it, so calling it on every send
            // keeps exactly one subscription, including after Close.
            RegisterDataEvents(true);

            return await Task.Run(() =>
            {
                // An Id of 0 counts as unassigned. InternalSendFrameWithAnswer assigns its id
                // before calling, so that id is kept and the ack and the answer match the same
                // key.
                if (frame.Id == 0) frame.Id = NewFrameId();

                Log($"[DravezaBoardProtocol] - SendFrame [{frame.Id}] - {frame}", LogLevel.Debug);

                // Registered before the write, because an ack can arrive on the read thread before
                // Write returns. Without the entry, TryGetValue in ProcessFrames would miss and
                // the ack would be dropped.
                _receivedAck[frame.Id] = new FrameInfos(frame);

                if (_serial.Write(frame.Get()))
                {
                    Log($"[DravezaBoardProtocol] - SendFrame [{frame.Id}] - Frame sent OK", LogLevel.Debug);

                    // Blocks this pool thread for up to 5000 ms. ProcessFrames stores Data before
                    // it calls Set, so Data is filled when the wait succeeds.
                    if (_receivedAck[frame.Id].Event.WaitOne(5000))
                    {
                        // Byte 0 is the Result byte that ProcessFrames packs, 1 for a positive ack
                        // and 0 for a negative one. A negative ack therefore returns false even
                        // though it arrived.
                        bool result = _receivedAck[frame.Id]?.Data?[0] == 1;
                        Log($"[DravezaBoardProtocol] - SendFrame [{frame.Id}] - Ack received - Result = {result}", LogLevel.Debug);

                       // Once an "EN" command is acknowledged, the notification history is
                       // emptied, so any notification id seen before is raised and acknowledged
                       // again afterwards.
                       if (frame.FrameType == FrameType.Command
                            && frame.CommandId == "EN")
                        {
                            Log($"Cleaning history of recevied notifications who've been treated", LogLevel.Debug);
                            lock (_lock) _traitedNotif.Clear();
                        }

                        // Removing the entry frees the id for NewFrameId, which only avoids ids
                        // still present in _receivedAck.
                        _receivedAck.TryRemove(frame.Id, out _);

                        return result;
                    }
                    else Log($"[DravezaBoardProtocol] - SendFrame [{frame.Id}] - Ack NOT received", LogLevel.Debug);

                    _receivedAck.TryRemove(frame.Id, out _);
                    return false;
                }

                Log($"[DravezaBoardProtocol] - SendFrame [{frame.Id}] - Can't write frame", LogLevel.Error);

                _receivedAck.TryRemove(frame.Id, out _);
                return false;
            });
        }

        /// <summary>
        /// Envoi d'une trame en attente de réponse
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        public async Task<(bool, byte[])> SendFrameWithAnswer(Frame frame, int waitAnswerTimeOut)
        {
            return await InternalSendFrameWithAnswer(frame, waitAnswerTimeOut);
        }

        /// <summary>
        /// Envoi d'une trame en attente de réponse
        /// </summary>
        /// <param name="frame"></param>
        /// <returns></returns>
        private async Task<(bool, byte[])> InternalSendFrameWithAnswer(Frame frame, int waitAnswerTimeOut)
        {
            // Any Id set by the caller is replaced by a fresh one.
            int id = NewFrameId();

            frame.Id = id;

            Log($"[DravezaBoardProtocol] - InternalSendFrame [{frame.Id}] - {frame}", LogLevel.Debug);

            // Registered before SendFrame, because the board can send its answer right after the
            // ack, before SendFrame has returned here.
            _receivedAnswer[id] = new FrameInfos(frame);

            // SendFrame returns false on a write failure, on an ack timeout of 5000 ms, or on a
            // negative ack. In each of those cases no answer is awaited.
            if (!await SendFrame(frame))
            {
                Log($"[DravezaBoardProtocol] - InternalSendFrame [{frame.Id}] - Can't send frame", LogLevel.Error);

                _receivedAnswer.TryRemove(id, out _);
                return await Task.FromResult((false, new byte[0]));
            }

            Log($"[DravezaBoardProtocol] - InternalSendFrame [{frame.Id}] - Frame sent - {DateTime.Now}", LogLevel.Debug);
            // The answer timeout in milliseconds starts only after the ack has been received.
            // Following WaitOne, -1 waits without limit.
            if (_receivedAnswer[id].Event.WaitOne(waitAnswerTimeOut))
            {
                // Data was stored by ProcessFrames before it set the event. The entry is removed
                // before returning, so a late duplicate answer finds no entry and is logged as an
                // error.
                var dataReceived = _receivedAnswer[id].Data;
                _receivedAnswer.TryRemove(id, out _);
                Log($"[DravezaBoardProtocol] - InternalSendFrame [{frame.Id}] - answerReceived - Data = {DataToString(dataReceived)}", LogLevel.Debug);
                try
                {
                    return await Task.FromResult((true, dataReceived));
                }
                catch(Exception ex)
                {
                    Log($"[DravezaBoardProtocol] - InternalSendFrame - Exception [{ex}]", LogLevel.Error);

                    return await Task.FromResult((true, dataReceived));
                }
            }

            Log($"[DravezaBoardProtocol] - InternalSendFrame [{frame.Id}] - answerReceived Error", LogLevel.Error);
            _receivedAnswer.TryRemove(id, out _);

            // Failures return an empty array rather than null, so callers can read Length without
            // a null check.
            return await Task.FromResult((false, new byte[0]));
        }

        /// <summary>
        /// Formats each byte as two hex digits followed by ", ". For example, {0x02, 0x4E} gives
        /// "02, 4E, " with a trailing separator, and null gives an empty string.
        /// </summary>
        string DataToString(byte[] data)
        {
            if (data == null) return string.Empty;

            string s = "";
            foreach (var b in data)
            {
                s += $"{b:X2}, ";
            }
            return s;
        }

        /// <summary>
        /// Envoi d'une trame ACK
        /// </summary>
        /// <param name="frameId"></param>
        /// <param name="destination"></param>
        /// <param name="result"></param>
        /// <param name="errorCode"></param>
        /// <returns></returns>
        bool SendAckFrame(int frameId, byte destination, bool result, char errorCode)
        {
            // The ack reuses the id of the frame it acknowledges and goes back to that frame's
            // source, so the board can match it. The sender is always BoardType.PC.
            var frame = new AckFrame { Source = (byte)BoardType.PC, Destination = destination, Id = frameId, Result = result, ErrorCode = errorCode };

            Log($"[DravezaBoardProtocol] - SendAckFrame [{frame.Id}] - {frame}", LogLevel.Debug);

            var data = frame.Get();

            // A failed write is not retried, and the caller only logs the returned value.
            if (_serial.Write(data))
            {
                Log($"[DravezaBoardProtocol] - SendAckFrame [{frame.Id}] - Ok", LogLevel.Error);

                return true;
            }

            Log($"[DravezaBoardProtocol] - SendAckFrame [{frame.Id}] - Error", LogLevel.Error);

            return false;
        }


        /// <summary>
        /// Réception de data sur le port série
        /// </summary>
        /// <param name="data"></param>
        private void OnSerialDataReceivedEvent(List<byte> data)
        {
            // The whole chunk is parsed under _lock, so chunks cannot interleave with each other
            // or with the history clear in SendFrame.
            lock (_lock)
            {
                try
                {
                    Log($"========= [DravezaBoardProtocol] - OnSerialDataReceivedEvent - Data received", LogLevel.Debug);
                    foreach (var b in data)
                    {
                        Log($"[DravezaBoardProtocol] - OnSerialDataReceivedEvent - Byte received - {b:X2}", LogLevel.Debug);
                    }
                    Log($"========= [DravezaBoardProtocol] - OnSerialDataReceivedEvent - Data received end", LogLevel.Debug);

                    // Until the first SOF arrives, a chunk without one is discarded entirely, and
                    // bytes before the SOF are dropped.
                    if (!_frameStarted)
                    {
                        var index = data.IndexOf(ProtocolTypes.SOF);
                        if (index >= 0)
                        {
                            // Copies from the SOF to the end of the chunk. For example, the chunk
                            // {0x00, 0x02, 0x41} has the SOF at index 1, so {0x02, 0x41} is
                            // buffered. A one-byte chunk can only get here if that byte is the
                            // SOF.
                            if (data.Count > 1) _dataRaw.AddRange(data.GetRange(index, data.Count - index));
                            else _dataRaw.Add(data[0]);

                            Log($"[DravezaBoardProtocol] - OnSerialDataReceivedEvent - Raw = {DataToString(_dataRaw.ToArray())}", LogLevel.Debug);

                            _frameStarted = true;

                            ProcessFrames();
                        }
                    }
                    else
                    {
                        Log($"[DravezaBoardProtocol] - OnSerialDataReceivedEvent - Frame started", LogLevel.Debug);

                        // Once a frame has started, the chunk is appended as is, and ProcessFrames
                        // decides where frames begin and end.
                        _dataRaw.AddRange(data);

                        ProcessFrames();
                    }
                }
                catch (Exception ex)
                {
                    Log($"[DravezaBoardProtocol] - OnSerialDataReceivedEvent - Exception = {ex}", LogLevel.Error);
                }
            }
        }

        /// <summary>
        /// One chunk may complete several frames, so extraction repeats until only an incomplete
        /// remainder, or nothing, is left.
        /// </summary>
        private void ProcessFrames()
        {
            while (true)
            {
                var result = CheckAndExtractFrame();

                switch (result.Item1)
                {
                    case FrameState.FULL:
                        {
                            // An ack whose id has no pending sender is only logged. No reply is
                            // sent for an ack.
                            if (result.Item2.FrameType == FrameType.Ack)
                            {
                                Log($"[DravezaBoardProtocol] - ProcessFrames - Ack received - {result.Item2}", LogLevel.Message);

                                if (_receivedAck.TryGetValue(result.Item2.Id, out var ackInfos))
                                {
                                    AckFrame frame = (AckFrame)result.Item2;

                                    // Packs the ack as {result, error code}. For example, a
                                    // positive ack with 'N' gives {1, 0x4E}. SendFrame reads only
                                    // byte 0.
                                    List<byte> l = new List<byte>();
                                    byte r = (byte)(frame.Result ? 1 : 0);
                                    byte c = (byte)frame.ErrorCode;
                                    l.Add(r);
                                    l.Add(c);

                                    ackInfos.Data = l.ToArray();
                                    ackInfos.Event.Set();
                                }
                            }
                            else if (result.Item2.FrameType == FrameType.CommandAnswer)
                            {
                                Log($"[DravezaBoardProtocol] - ProcessFrames - CommandAnswer received - {DateTime.Now} - {result.Item2}", LogLevel.Message);

                                if (_receivedAnswer.TryGetValue(result.Item2.Id, out var answerInfos))
                                {
                                    Log($"[DravezaBoardProtocol] - ProcessFrames - CommandAnswer found frame Id={result.Item2.Id} - {result.Item2}", LogLevel.Debug);
                                    
                                    // Data is set before Set, so the woken sender reads it.
                                    // Setting the event before the ack goes out lets the sender
                                    // continue without waiting for the serial write.
                                    answerInfos.Data = result.Item2.Data;
                                    bool eventResult = answerInfos.Event.Set();
                                    Log($"[DravezaBoardProtocol] - ProcessFrames - EventAnswerHappen ={eventResult} for frame {result.Item2.Id}", LogLevel.Debug);

                                    // For a FULL frame the error is FrameError.None, so the ack
                                    // carries 'N'. An answer with an unknown id is not
                                    // acknowledged.
                                    SendAckFrame(result.Item2.Id, result.Item2.Source, true, FrameError2ErrorCode(result.Item3));
                                    Log($"[DravezaBoardProtocol] - ProcessFrames - SendAckFrame done - {result.Item2.Id}", LogLevel.Debug);
                                }
                                else
                                {
                                    Log($"[DravezaBoardProtocol] - ProcessFrames - CommandAnswer can't find frame Id={result.Item2.Id} - {result.Item2}", LogLevel.Error);
                                }
                            }
                            else
                            {
                                Log($"[DravezaBoardProtocol] - ProcessFrames - Notification received - {result.Item2}", LogLevel.Message);

                                // A notification whose id is already in the history is only
                                // logged. It is neither raised nor acknowledged again.
                                if (!_traitedNotif.Contains(result.Item2.Id))
                                {
                                    NotificationFrame notif = (NotificationFrame)result.Item2;
                                    // The handler runs on a pool thread and is not awaited, so a
                                    // slow subscriber neither holds _lock nor delays the ack. It
                                    // receives a cloned array, or an empty one when Data is null.
                                    new Func<NotificationFrame, Task>(async (NotificationFrame n) => await Task.Run(() => OnNotification?.Invoke(n.NotificationId, n?.Data != null ? (byte[])n.Data.Clone() : new byte[0])))?.Invoke(notif);
                                    //Acquitter la notif
                                    SendAckFrame(result.Item2.Id, result.Item2.Source, true, FrameError2ErrorCode(result.Item3));
                                    // Recorded after the ack is sent, so a later frame with this
                                    // id is skipped until the history is cleared.
                                    _traitedNotif.Add(result.Item2.Id);
                                }
                                else
                                    Log($"[DravezaBoardProtocol] - ProcessFrames - Notification received has been traited already processing skipped ,frame ={result.Item2} , frame id ={result.Item2.Id}", LogLevel.Message);
                            }
                        }
                        break;

                    case FrameState.WRONG:
                        {
                            Log($"[DravezaBoardProtocol] - ProcessFrames - Wrong frame - Error = {result.Item3}, frame={result.Item2}", LogLevel.Error);

                            // A negative ack is sent only when parsing produced a nonzero Id and
                            // Source. Otherwise there is no address to reply to, and the frame is
                            // dropped silently.
                            if (result.Item2.Id > 0 && (ushort)result.Item2.Source > 0)
                            {
                                SendAckFrame(result.Item2.Id, result.Item2.Source, false, FrameError2ErrorCode(result.Item3));
                            }
                        }
                        break;
                }

                // FULL and WRONG have consumed their bytes, so the frames behind them are handled
                // now. After PARTIAL the remaining bytes stay buffered until the next chunk arrives.
                if (result.Item1 == FrameState.PARTIAL) break;
            }
        }

        /// <summary>
        /// Returns the state, the parsed frame and the parse error. The candidate frame runs from
        /// the start of _dataRaw up to, but not including, the next SOF, or to the end of the
        /// buffer if no other SOF is present. FULL and WRONG remove the candidate from the buffer,
        /// and PARTIAL leaves the buffer untouched.
        /// </summary>
        private (FrameState, Frame, FrameError) CheckAndExtractFrame()
        {
            Log($"[DravezaBoardProtocol] - CheckAndExtractFrame", LogLevel.Debug);

            Frame frame = new Frame();

            if (frame.CheckMinSize(_dataRaw))
            {
                List<byte> frameDataRaw = new List<byte>();

                // The search starts at index 1 to skip the candidate's own SOF. For example, for
                // 02 41 05 02 4E the result is 3, and the candidate is 02 41 05. Any body byte
                // equal to SOF therefore ends the candidate early.
                var indexNextSOF = _dataRaw.IndexOf(ProtocolTypes.SOF, 1);

                if (indexNextSOF > 0)
                {
                    Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - NextSOF > 0 - {indexNextSOF}", LogLevel.Debug);

                    byte[] array = new byte[indexNextSOF];

                    Array.Copy(_dataRaw.ToArray(), 0, array, 0, indexNextSOF);

                    frameDataRaw = array.ToList();
                }
                else
                {
                    Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - NO NextSOF", LogLevel.Debug);

                    frameDataRaw = _dataRaw.ToList();
                }

                Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - FrameType = {frame.FrameType}", LogLevel.Debug);

                Frame frameToBuild = null;

                switch (frame.FrameType)
                {
                    case FrameType.Ack:
                        frameToBuild = new AckFrame();
                        break;

                    case FrameType.Command:
                        frameToBuild = new CommandFrame();
                        break;

                    case FrameType.CommandAnswer:
                        frameToBuild = new CommandAnswerFrame();
                        break;

                    case FrameType.Notification:
                        frameToBuild = new NotificationFrame();
                        break;
                }

                // An unrecognised type byte is dropped up to the next SOF and reported as BadType,
                // with an empty frame for the reply check.
                if (frameToBuild == null)
                {
                    Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - frameToBuild == null", LogLevel.Error);

                    StartFromNextSOF();

                    return (FrameState.WRONG, new Frame(), FrameError.BadType);
                }

                // Built only for the debug log line below.
                string s = ""; foreach (var b in frameDataRaw) s += $"{b:X2}, ";

                Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - frameDataRaw {string.Join(" ; ", frameDataRaw)}", LogLevel.Debug);
                Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - frameDataRaw == {s}", LogLevel.Debug);

                var error = frameToBuild.BuildFromRaw(frameDataRaw.ToArray());

                Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - BuildFromRaw - Result = {error}", LogLevel.Debug);

                if (error == FrameError.None)
                {
                    Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - BuildFromRaw Success", LogLevel.Debug);

                    StartFromNextSOF();

                    return (FrameState.FULL, frameToBuild, error);
                }
                // Incomplete only while no later SOF follows: a frame cut short by the next one
                // never completes and is dropped below as wrong.
                else if (error == FrameError.Length && indexNextSOF < 0)
                {
                    Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - BuildFromRaw PARTIAL", LogLevel.Debug);

                    return (FrameState.PARTIAL, new Frame(), FrameError.None);
                }

                Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - BuildFromRaw WRONG", LogLevel.Error);

                // The bad frame is dropped, and its parsed Id and source let ProcessFrames send the
                // negative ack.
                StartFromNextSOF();

                return (FrameState.WRONG, frameToBuild, error);
            }
            else
            {
                Log($"[DravezaBoardProtocol] - CheckAndExtractFrame - MinSize - Not minimum size", LogLevel.Debug);
            }

            // Fewer bytes than CheckMinSize requires, so PARTIAL makes ProcessFrames stop and wait
            // for the next chunk.
            return (FrameState.PARTIAL, frame, FrameError.None);
        }

        /// <summary>
        /// Discards the leading byte, then everything up to the next SOF, or the whole buffer if
        /// none is left. RemoveAt(0) throws on an empty list, and all callers reach this only
        /// after CheckMinSize accepted the buffer.
        /// </summary>
        private void StartFromNextSOF()
        {
            _dataRaw.RemoveAt(0);

            var index = _dataRaw.IndexOf(ProtocolTypes.SOF);

            if (index >= 0)
            {
                _dataRaw = _dataRaw.GetRange(index, _dataRaw.Count - index);
            }
            else _dataRaw.Clear();
        }


        private int NewFrameId()
        {
            int id;
            //Comparaison des Id Frame dont la valeur max <= 12 bits (4095)
            // do{} while, fonctionne ici pour éviter les doublons dans les Id frame !

            do
            {
                // Random.Next excludes its upper bound, so ids range from 1 to 4094. Id 0 is never
                // produced, since SendFrame treats 0 as unassigned.
                id = _random.Next(1, 4095);
            }
            while (_receivedAck.ContainsKey(id));

            return id;
        }

        /// <summary>
        /// Register event data
        /// </summary>
        /// <param name="yes"></param>
        private void RegisterDataEvents(bool yes)
        {
            // Removing first means the handler is never attached twice. Removing a handler that is
            // not attached has no effect.
            _serial.OnSerialDataReceivedEvent -= OnSerialDataReceivedEvent;

            if (yes) _serial.OnSerialDataReceivedEvent += OnSerialDataReceivedEvent;
        }


        /// <summary>
        /// With LoggingLevel Debug everything passes. Error passes Error and Message, Message
        /// passes only Message, and None passes nothing. For example, with Error selected, a Debug
        /// line is dropped.
        /// </summary>
        private void Log(string message, LogLevel level)
        {
            bool log = false;

            switch (LoggingLevel)
            {
                case LogLevel.Debug: log = true; break;

                case LogLevel.Error: if (level == LogLevel.Error || level == LogLevel.Message) log = true; break;

                case LogLevel.Message: if (level == LogLevel.Message) log = true; break;

                default: break;
            }

            if (log) OnLog?.Invoke(message);
        }
    }
}
