/*
 * Drives a note reader over a serial CCTalk link. StartupProcedure resets the device, reopens the
 * port and identifies the device, then builds a 16-entry table of channel values and inhibit flags
 * and sends the channel enable mask. After that the owner polls ReadBufferEvents. It decodes new
 * event pairs from the device buffer, tracks whether a note is held waiting, and raises
 * NoteWaiting, Credit, CreditError or Error. A held note is then accepted or returned with
 * AcceptNote. The held-note flag, its value and the reader state are shared between the buffer
 * decoder and TreatErrorEvent, and GetState reports the last state set.
 */
using Elvotor.Util;
using payment_device_nayaxmarshall;
using System;
using System.IO.Ports;
using System.Threading;

namespace payment_device_notereader_cctalk
{
    class NoteReader
    {
        private const string ModuleName = "NoteReader";

        //Event
        public delegate void NoteWaitingHandler(uint value);
        /// <summary>
        /// Raised with the channel value when the device reports a note held and waiting for
        /// AcceptNote.
        /// </summary>
        public event NoteWaitingHandler? NoteWaiting;

        //Event
        public delegate void CreditHandler(uint value);
        /// <summary>
        /// Raised with the channel value when the device reports a note credited. TreatErrorEvent
        /// also raises it with the held value when an insertion or motor error hits while a note is
        /// waiting.
        /// </summary>
        public event CreditHandler? Credit;

        //Event
        public delegate void CreditErrorHandler(int errCode);
        /// <summary>
        /// Raised instead of Error when an error ends a note that was held waiting; the held note
        /// is cleared first.
        /// </summary>
        public event CreditErrorHandler? CreditError;

        //Event
        public delegate void ErrorHandler(byte errNumber);
        /// <summary>
        /// Raised with the device error code when no note is held.
        /// </summary>
        public event ErrorHandler? Error;

        private CCTalk m_cctalk;
        private Rs232Itf m_rs232;
        private ParamNoteReader m_param;
        private string? m_vendorId;
        private string? m_categoryId;
        private string? m_productCode;
        /// <summary>
        /// Event counter from the last command 159 reply. StartupProcedure zeroes it, and each poll
        /// compares it with the new counter to count new events.
        /// </summary>
        private byte m_lastEventCounter;
        /// <summary>
        /// Indexed by channel number minus one and filled only by StartupProcedure. That call must
        /// run before ReadBufferEvents sees a note event. A zero entry marks a channel with no
        /// known value, and such a channel is always inhibited.
        /// </summary>
        private uint[] m_channelValue;
        /// <summary>
        /// true means the channel is disabled; SetInhibitStatus turns the 16 flags into the mask
        /// sent to the device.
        /// </summary>
        private bool[] m_channelInhibited;
        private bool m_NoteWaitingForAcceptation; //true if a note is waiting for acceptation
        /// <summary>
        /// Set from the channel value when a note is held and zeroed when it is credited or
        /// dropped. TreatErrorEvent passes it to Credit when it simulates a credit.
        /// </summary>
        private int m_NoteWaitingCredit; //Note value waiting for credit in cents
        /// <summary>
        /// Starts at Ok and afterwards changes only through setState.
        /// </summary>
        private eReaderState mState;

        public enum eReaderState { Disconnected=-1, Ok=0, StackerFull, FatalError, FraudAttempt };

        public NoteReader(Rs232Itf rs232, ParamNoteReader param)
        {
            m_rs232 = rs232;
            m_param = param;
            // A new reader starts with no held note and state Ok. No device command is sent until
            // StartupProcedure runs.
            m_NoteWaitingCredit = 0;
            m_NoteWaitingForAcceptation = false;
            mState = eReaderState.Ok;


            // Each uint key entry is cast to a byte, keeping only its low 8 bits (0x1FF becomes
            // 0xFF). Without a key the link is built from the port and address alone.
            if (param.CryptKey != null)
            {
                byte[] key = new byte[param.CryptKey.Length];
                for (int i=0; i<key.Length; i++) {
                    key[i]=(byte)param.CryptKey[i];
                }
                m_cctalk = new CCTalk(m_rs232, param.DeviceAddress, key);
            }
            else
            {
                m_cctalk = new CCTalk(m_rs232, param.DeviceAddress);
            }
        }

        ~NoteReader() {
        }

        /// <summary>
        /// Get reader state
        /// </summary>
        /// <returns>reader state</returns>
        public eReaderState GetState()
        {
            return mState;
        }

        /// <summary>
        /// Accept and route the waiting note if true, return the note if false
        /// </summary>
        /// <param name="value"> true to accept the note / false to return the note</param>
        /// <returns>true on success</returns>
        public bool AcceptNote(bool value)
        {
            bool ret;

            // Returns false without sending anything when no note is held. On success the
            // held-note flags are not cleared here; a later ReadBufferEvents clears them when the
            // device reports the credit or an error for that note.
            if (m_NoteWaitingForAcceptation == false)
            {
                //No note waiting for acceptation
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "AcceptNote error: no note waiting for acceptation");
                ret = false;
            }
            else
            {
                byte route;
                if (value == true)
                {
                    route = 0x01;
                }
                else
                {
                    route = 0x00;
                }
                ret = RouteBill(route);
            }


            return ret;
        }

        /// <summary>
        /// Read dispenser buffer and generate events
        /// </summary>
        /// <returns>true on success</returns>
        public bool ReadBufferEvents()
        {
            CCTalk.eErrorCode errCode;
            byte[] readBufferResult;

            // Command 159 replies with the event counter in byte 0, followed by pairs of bytes
            // (channel, code); the code below treats the pair at bytes 1-2 as the newest.
            errCode = m_cctalk.SendCommand(159, null, out readBufferResult);
            if (errCode!=CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadBufferEvents ERROR failed to read buffer with err "+errCode.ToString());
                return false;
            }

            // At least the counter byte and one full pair are needed. With fewer bytes the read
            // fails and the stored counter is left unchanged.
            if(readBufferResult==null || readBufferResult.Length<3)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadBufferEvents ERROR read data null or too short "+LogFile.BufferToString(readBufferResult));
                return false;
            }

            byte newEventCounter = readBufferResult[0];
            // Number of pairs the reply can hold; an 11-byte reply holds (11 - 1) / 2 = 5.
            byte MaxNbEvents = (byte)((readBufferResult.Length - 1) / 2);

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "ReadBufferEvents event counter is "+newEventCounter);

            byte nbEvents;

            // New events are the distance between the two counters. For example, last 3 and new 5
            // give 2 events. The counter wraps from 255 to 1 (0 only follows a reset), so last 255
            // and new 1 give 1 event.
            if (m_lastEventCounter > newEventCounter)
            {
                // Another wrap case: last 254 and new 2 give 2 + 255 - 254 = 3 events (255, 1, 2).
                nbEvents = (byte)(newEventCounter + 255 - m_lastEventCounter);
            }
            else
            {
                nbEvents = (byte)(newEventCounter - m_lastEventCounter);
            }

            // More new events than pairs means older events were overwritten in the device buffer;
            // only the pairs present are handled.
            if (nbEvents > MaxNbEvents)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "ReadBufferEvents WARNING lost events");
                nbEvents = MaxNbEvents;
            }

            // Same counter as last poll, so there is nothing to handle and the stored counter
            // already matches.
            if (nbEvents == 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "ReadBufferEvents() DEBUG no new events");

                //No event
                return true;
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ReadBufferEvents NOTICE read " + nbEvents + " events");
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "ReadBufferEvents DEBUG read raw buffer "+LogFile.BufferToString(readBufferResult));

            // The counter is stored before the events are handled, so a handler that throws does
            // not make the same events replay on the next poll.
            m_lastEventCounter = newEventCounter;

            for (byte i = 0; i < nbEvents; i++)
            {
                // Events are handled oldest first. With nbEvents = 2, i = 0 reads bytes 3-4 and i
                // = 1 reads bytes 1-2.
                byte channelNumber = readBufferResult[1 + 2 * (nbEvents - 1 - i)];
                byte errorCode = readBufferResult[2 + 2 * (nbEvents - 1 - i)];

                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ReaderBufferEvents() NOTICE read event "+i + " A="+channelNumber + "B=" + errorCode);

                // Channel 0 means the second byte is a status or error code rather than a note.
                if (channelNumber == 0)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadBufferEvents() ERROR event "+i+" error code="+errorCode);
                    //Error message 
                    TreatErrorEvent(errorCode);
                }
                else
                {
                    // On a note channel, code 0 means the note was credited and any other code
                    // means the note is held waiting for AcceptNote. The channel number minus one
                    // selects the value in m_channelValue.
                    if (errorCode == 0)
                    {
                        //Note credited
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ReadBufferEvents() NOTICE Note credited on channel "+channelNumber+" value="+m_channelValue[channelNumber-1]);
                        // The held note is cleared before Credit is raised, so a handler that
                        // calls AcceptNote finds no note waiting.
                        m_NoteWaitingCredit = 0;
                        m_NoteWaitingForAcceptation = false;
                        Credit?.Invoke(m_channelValue[channelNumber - 1]);
                    }
                    else
                    {
                        //Note accepted and waiting
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ReadBufferEvents NOTICE Note waiting on channel "+channelNumber+" value="+m_channelValue[channelNumber-1]);
                        m_NoteWaitingForAcceptation = true;
                        m_NoteWaitingCredit = (int)(m_channelValue[channelNumber - 1]);
                        NoteWaiting?.Invoke(m_channelValue[channelNumber - 1]);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reset, inhibit master, set channel inhibit register and go idle mode
        /// </summary>
        /// <returns>true on success</returns>
        public bool StartupProcedure()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StartupProcedure() NOTICE");

            // Reset restarts the device event counter, so the stored counter restarts at 0 to
            // match.
            m_lastEventCounter = 0;

            CCTalk.eErrorCode errCode = m_cctalk.Reset();
            if (errCode != CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() ERROR failed to reset with err "+errCode);
                return false;
            }

            // Waits 4 s after the reset, then reopens the port with the configured name and baud
            // rate, 8 data bits, no parity and one stop bit before any further command.
            Thread.Sleep(4000);

            m_rs232.Close();
            m_rs232.Open(m_param.PortName, (int)m_param.BaudRate, Parity.None, 8, StopBits.One);

            // Master inhibit is set before the channels are configured. Identification and channel
            // setup run only if this succeeds. Nothing in this method clears it again, so
            // accepting notes needs a later SetMasterInhibit(false).
            bool ret = SetMasterInhibit(true);

            if (ret)
            {
                //Identify device
                errCode = m_cctalk.GetCategoryId(out m_categoryId);
                // Each identification query runs only if the previous one succeeded, and the first
                // failing error code is the one logged.
                if (errCode == CCTalk.eErrorCode.Ok) {
                    errCode = m_cctalk.GetProductCode(out m_productCode);
                }
                if (errCode == CCTalk.eErrorCode.Ok) {
                    errCode = m_cctalk.GetVendorId(out m_vendorId);
                }
                if (errCode != CCTalk.eErrorCode.Ok)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() ERROR failed to identify device with err "+errCode);
                    ret = false;
                }
            }

            if (ret)
            {
                m_channelValue = new uint[16]; //value of each channel (read or from .ini as read failed)
                m_channelInhibited = new bool[16];

                for (int i = 0; i < 16; i++)
                {
                    uint value;
                    // A nonzero configured value wins, and only zero entries are read from the
                    // device. ReadChannelValue leaves 0 on failure, so its return value is not
                    // needed here.
                    if (m_param.ChannelValue[i]!=0)
                    {
                        value = m_param.ChannelValue[i];
                    }
                    else
                    {
                        //ask for value
                        ReadChannelValue((byte)i, out value);
                    }
                    // A channel whose value stays 0 is forced inhibited whatever the configuration
                    // says. That happens when it is not configured and the read failed.
                    if (value > 0)
                    {
                        m_channelValue[i] = value;
                        m_channelInhibited[i] = m_param.InhibitChannel[i];
                    }
                    else
                    {
                        //Params not set and read failed, cant keep channel as it
                        m_channelInhibited[i] = true;
                        m_channelValue[i] = 0;
                    }
                }
            }

            if (ret)
            {
                ret = SetInhibitStatus();
            }

            // The state becomes Ok only when every step succeeded. On failure the previous state
            // is kept.
            if(ret)
            {
                //All OK
                setState(eReaderState.Ok);
            }

            return ret;
        }

        /// <summary>
        /// SetMasterInhibit
        /// </summary>
        /// <param name="value">true to inhibit all channels false to use inhibit register per channel</param>
        /// <returns>true on success</returns>
        public bool SetMasterInhibit(bool value)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetMasterInhibit NOTICE value=" + value);
            byte[] result;
            byte byteValue;
            bool ret;

            // The byte sent with command 228 is inverted: true (inhibit all) sends 0, and false
            // (follow the per-channel register) sends 1.
            if (value)
            {
                byteValue = 0;
            }
            else
            {
                byteValue = 1;
            }
            CCTalk.eErrorCode errCode = m_cctalk.SendCommand(228, new byte[] { byteValue }, out result);
            // Only the link error code decides the result; the reply data is not checked.
            if (errCode != CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SetMasterInhibit ERROR failed with errCode=" + errCode);
                ret = false;
            }
            else
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// SetInhibitStatus
        /// </summary>
        /// <returns>True on success</returns>
        public bool SetInhibitStatus()
        {
            // Builds a 16-bit mask with bit i set for each enabled channel i; if only channels 0
            // and 2 are enabled the mask is 1 + 4 = 5. It needs m_channelInhibited from
            // StartupProcedure.
            ushort value = 0;
            ushort attendu = 1;
            for (byte i = 0; i < 16; i++)
            {
                if (!m_channelInhibited[i])
                {
                    //Enable channel i
                    value += attendu;
                }

                attendu *= 2;
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetInhibitStatus NOTICE value=" + value);

            byte[] result;
            bool ret;

            byte[] dataBuffer = new byte[2];
            // Sent low byte first, so 5 becomes {0x05, 0x00}; channels 8 to 15 go in the second
            // byte.
            dataBuffer[0] = (byte)(value & 0xFF);
            dataBuffer[1] = (byte)(value >> 8);
            CCTalk.eErrorCode errCode = m_cctalk.SendCommand(231, dataBuffer, out result);
            if (errCode != CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SetInhibitStatus ERROR failed with errCode=" + errCode);
                ret = false;
            }
            else
            {
                ret = true;
            }

            return ret;
        }
   




        /// <summary>
        /// RouteBill
        /// </summary>
        /// <param name="route">0x00 return the note / 0x01 accept</param>
        /// <returns>true on success</returns>
        private bool RouteBill(byte route)
        {
            byte[] result;
            bool ret;

            byte[] data = new byte[1];
            data[0] = route;
            // Command 154 carries the route byte. Only the link error code is checked, not the
            // reply data.
            CCTalk.eErrorCode errCode = m_cctalk.SendCommand(154, data, out result);
            if (errCode != CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "RouteBill ERROR failed with errCode=" + errCode);
                ret = false;
            }
            else
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// Read the value of the specified channel on the BN20 and fill it into channelValue
        /// </summary>
        /// <param name="numChannel">channel 0 to 15</param>
        /// <param name="channelValue">value of the specified channel in cents amount</param>
        /// <returns>true on success</returns>
        private bool ReadChannelValue(byte numChannel, out uint channelValue)
        {
            byte[] result;
            bool ret = false;

            channelValue = 0;
            // The device numbers channels from 1, so index 0 is sent as 1 and logged as channel 1.
            CCTalk.eErrorCode errCode = m_cctalk.SendCommand(157, new byte[] { (byte)(numChannel + 1) }, out result);
            if (errCode == CCTalk.eErrorCode.Ok)
            {
                //check length of buffer
                if (result != null && result.Length >= 6)
                {
                    try
                    {
                        byte[] valBuffer = new byte[4];
                        Array.Copy(result, 2, valBuffer, 0, 4);
                        string valAscii = System.Text.Encoding.ASCII.GetString(valBuffer);
                        channelValue = Convert.ToUInt32(valAscii) * 100;
                        ret = true;
                    }
                    catch
                    {
                        //no action
                    }
                }
            }

            if (ret)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ReadChannelValue() NOTICE returned channel " + (numChannel + 1) + " value=" + channelValue);
            }
            else
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadChannelValue ERROR failed to read channel " + (numChannel + 1));
            }
            return ret;
        }

        /// <summary>
        /// Treat BV error
        /// </summary>
        /// <param name="errCode">BV error code</param>
        private void TreatErrorEvent(int errCode)
        {
            LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TreatErrorEvent() errCode=" + errCode);

            // Status codes are only logged, and code 14 also sets StackerFull. None of them raises
            // an event or changes the held note.
            switch (errCode)
            {
                case 0: //Inhibited
                case 4: //Closed Right door
                case 5: //Busy: processing bezel or bootloader operation
                case 10: //Chuting a note
                case 11: //bill jam
                case 12: //bill jam on transport path.
                case 14: //Stacker full
                case 20: //Unknown bill type stacked
                case 21: //Possible bill in stacker
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatErrorEvent() NOTICE Status information code="+errCode);

                    if (errCode == 0)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatErrorEvent() NOTICE - Inhibited");
                    }

                    if (errCode == 14)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatErrorEvent() NOTICE - Cashbox is full");
                        setState(eReaderState.StackerFull);
                    }
                    break;

                default:
                    // This test runs before the fatal list below. So codes 7, 15 and 16 with a
                    // held note credit its value instead of raising CreditError, then move to
                    // FatalError. Without a held note they reach the fatal branch and raise Error.
                    if ((errCode == 7 || errCode == 15 || errCode == 16) && m_NoteWaitingForAcceptation)
                    {
                        //7 Insertion Error
                        //15 Stack Motor failure
                        //16 Transport Motor failure

                        //Blocked - No acceptation -> to continue processing ticket we continue guard error occured after a credit
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "TreatErrorEvent() ERROR Note in safe mode - simulate credit and go to fatal error mode");

                        // The value is copied and the flags are cleared before Credit is raised,
                        // so the handler finds no note waiting.
                        int NoteWaitingCredit = m_NoteWaitingCredit;
                        m_NoteWaitingCredit = 0;
                        m_NoteWaitingForAcceptation = false;
                        Credit?.Invoke((uint)NoteWaitingCredit);

                        //Go to Fatal error mode
                        setState(eReaderState.FatalError);
                    }
                    else if (errCode == 9)
                    {
                        //Bill fraud detection
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "TreatErrorEvent() ERROR Fraud attempt detected");
                        // Fraud sets FraudAttempt. A held note is dropped and reported through
                        // CreditError; otherwise the code goes out through Error.
                        setState(eReaderState.FraudAttempt);

                        if (m_NoteWaitingForAcceptation)
                        {
                            m_NoteWaitingCredit = 0;
                            m_NoteWaitingForAcceptation = false;

                            CreditError?.Invoke(errCode);
                        }
                        else
                        {
                            //Transmit error
                            Error?.Invoke((byte)errCode);
                        }
                    }
                    else if(errCode==6     // Door open
                        || errCode == 7    // Inclimation Error
                        || errCode == 13   // Bill fish/Fraud from tip-up tray
                        || errCode == 15   // Chute motor failure
                        || errCode == 16   // Transport motor failure
                        || errCode == 19   // Feed Pocket Empty
                        )
                    {
                        //Fatal error go to fatal error mode
                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Fatal error detected "+errCode+" - go to fatal error mode");

                        // These codes always end in FatalError. Codes 7, 15 and 16 get here only
                        // when no note is held.
                        setState(eReaderState.FatalError);

                        if (m_NoteWaitingForAcceptation)
                        {
                            m_NoteWaitingCredit = 0;
                            m_NoteWaitingForAcceptation = false;

                            CreditError?.Invoke(errCode);
                        }
                        else
                        {
                            //Transmit error
                            Error?.Invoke((byte)errCode);
                        }
                    }
                    else if (m_NoteWaitingForAcceptation)
                    {
                        // Any other code drops a held note and reports it through CreditError.
                        // With no note held, the next branch passes the code on through Error.
                        m_NoteWaitingForAcceptation = false;
                        m_NoteWaitingCredit = 0;

                        LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Note waiting for acceptation refused error code="+errCode);

                        CreditError?.Invoke(errCode);
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TreatErrorEvent() WARNING - IDLE state - transmit error code "+errCode);

                        //Transmit error
                        Error?.Invoke((byte)errCode);
                    }
                    break;
            }
        }

        /// <summary>
        /// The only way the state changes after construction; each change is logged.
        /// </summary>
        private void setState(eReaderState newState)
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetState() NOTICE New state:" + newState);
            mState = newState;
        }
    }
}
