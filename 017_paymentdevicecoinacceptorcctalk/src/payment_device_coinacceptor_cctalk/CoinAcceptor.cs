/*
 * Drives a CCTalk coin acceptor through a CCTalk instance, whose mutex serializes every command
 * sent here. StartupProcedure must run first: it resets the device, zeroes the event counter,
 * blocks coins with master inhibit, reads the identity strings, fills the 16-entry channel value
 * and inhibit tables, then sends the per-channel inhibit mask. ReadBufferEvents is then polled: it
 * compares the device's event counter with the last one seen and turns each new event pair into an
 * Error or Credit event. Until startup has built the tables, every credit is logged as an unknown
 * channel.
 */
using System;
using payment_device_nayaxmarshall;
using System.Text;
using System.Threading;
using Elvotor.Util;

namespace payment_device_coinacceptor_cctalk
{
    /// <summary>
    /// Driver specific for coin acceptor devices.
    /// </summary>
    class CoinAcceptor {

        /// <summary>
        /// Name used for log functions.
        /// </summary>
        private const string ModuleName = "CoinAcceptor";


        /// <summary>
        /// Delegated called to handle credit,
        /// error handling.
        /// </summary>
        /// <param name="value">Credit amount</param>
        public delegate void CreditHandler(uint value);
        /// <summary>
        /// Raised once per credit event, with the value stored for the event's channel.
        /// </summary>
        public event CreditHandler Credit;

        /// <summary>
        /// Error handling.
        /// </summary>
        /// <param name="errNumber">Error reported by the device</param>
        public delegate void ErrorHandler(byte errNumber);
        /// <summary>
        /// Raised for events whose channel byte is 0, with the device's error byte.
        /// </summary>
        public event ErrorHandler Error;

        private CCTalk m_cctalk;
        private Rs232Itf m_rs232;
        private ParamCoinAcceptor m_param;
        private string m_vendorId;
        private string m_categoryId;
        private string m_productCode;

        /// <summary>
        /// Last event counter taken from a poll response; zeroed by StartupProcedure and updated
        /// only when new events are found.
        /// </summary>
        private byte m_lastEventCounter;
        /// <summary>
        /// Indexed by channel number minus one (channel 1 is index 0); stays null until
        /// StartupProcedure reaches the channel step.
        /// </summary>
        private uint[] m_channelValue;
        /// <summary>
        /// True means the channel's bit stays clear in the mask built by SetInhibitStatus.
        /// </summary>
        private bool[] m_channelInhibited;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="rs232">Interface RS232</param>
        /// <param name="param">Parameters for coin acceptor</param>
        public CoinAcceptor(Rs232Itf rs232, ParamCoinAcceptor param)
        {
            m_rs232 = rs232;
            m_param = param;
            // All traffic goes through this instance, at the address taken from the parameters.
            m_cctalk = new CCTalk(m_rs232, param.DeviceAddress);
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~CoinAcceptor()
        {
        }

        /// <summary>
        /// Read device events and call handlers to report events.
        /// </summary>
        /// <returns>true if function could perform read</returns>
        public bool ReadBufferEvents()
        {
        
            byte[] optionalResponse;
            // The reply's first byte is the event counter, followed by pairs of channel byte and
            // error byte.
            CCTalk.eErrorCode err = m_cctalk.SendCommand(0xE5, null, out optionalResponse);
            if (err != CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadBufferEvents ERROR failed to read buffer with err " + err.ToString());
                return false;
            }

            // At least the counter and one full pair are needed before any event can be read.
            if (optionalResponse == null || optionalResponse.Length < 3)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadBufferEvents ERROR read data null or too short " + LogFile.BufferToString(optionalResponse));
                return false;
            }

            byte optionalEventCounter = optionalResponse[0];
            // A trailing odd byte is ignored; an 11-byte reply holds 5 pairs.
            byte maxEventCounter = (byte)((optionalResponse.Length - 1) / 2);
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "ReadBufferEvents event counter is " + optionalEventCounter.ToString());

            byte eventCounter;
            // The number of new events is the distance from the last seen counter to the current
            // one. Going from 3 to 5 gives 2 events, read from the first two pairs. The counter
            // wraps from 255 to 1 (0 only follows a reset), so going from 255 to 1 gives 1 event.
            if (m_lastEventCounter > optionalEventCounter)
            {
                eventCounter = (byte)(optionalEventCounter + 255 - m_lastEventCounter);
            } else {
                eventCounter = (byte)(optionalEventCounter - m_lastEventCounter);
            }

            // When more events happened than the reply holds, only the buffered pairs are
            // reported. A distance of 7 with 5 pairs reports 5, and the last counter still jumps
            // to the current one.
            if (eventCounter > maxEventCounter)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "ReadBufferEvents WARNING lost events");
                eventCounter = maxEventCounter;
            }

            // The counter is unchanged, so there is nothing to store or report.
            if (eventCounter == 0)
            {
                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "ReadBufferEvents() DEBUG no new events");
                return true;
            }

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ReadBufferEvents NOTICE read " + eventCounter.ToString() + " events");
            m_lastEventCounter = optionalEventCounter;

            // Event i uses bytes 1+2i and 2+2i, so the pairs are read from the start of the reply.
            for (byte iiEvent = 0; iiEvent < eventCounter; iiEvent++)
            {
                byte channelNumber = optionalResponse[1 + 2 * iiEvent];
                byte errNumber = optionalResponse[2 + 2 * iiEvent];
                // Channel 0 marks an error event rather than a credit.
                if (channelNumber == 0)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadBufferEvents() ERROR event " + iiEvent.ToString() + " error code=" + errNumber.ToString());
                    // The check skips the call when no handler is subscribed.
                    if (Error != null)
                    {
                        Error(errNumber);
                    }
                } else if (m_channelValue == null || channelNumber > m_channelValue.Length) {
                    LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadBufferEvents() ERROR event " + iiEvent.ToString() + " unknown channel " + channelNumber.ToString());
                } else {
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ReadBufferEvents() NOTICE credit on channel " + channelNumber.ToString() + " value=" + m_channelValue[channelNumber - 1].ToString());
                    if (Credit != null)
                    {
                        Credit(m_channelValue[channelNumber - 1]);
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// Startup procedure.
        /// </summary>
        /// <remarks>
        /// Must be called before operation.
        /// </remarks>
        /// <returns>true if device is correctly initialized</returns>
        public bool StartupProcedure()
        {

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "StartupProcedure() NOTICE");
            // Zeroed so that the first poll after the reset counts events from counter 0.
            m_lastEventCounter = 0;

            // Reset device    
            CCTalk.eErrorCode err = m_cctalk.Reset();
            if (err != CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() ERROR failed to reset with err " + err.ToString());
                return false;
            }
            // The next command goes out only one second after the reset was acknowledged.
            Thread.Sleep(1000);

            // Initialize device
            bool ok = SetMasterInhibit(true);
            // The identity queries run in order and stop at the first failure, leaving that
            // failure in err.
            if (ok)
            {
                err = m_cctalk.GetCategoryId(out m_categoryId);
            }
            if (ok && err == CCTalk.eErrorCode.Ok)
            {
                err = m_cctalk.GetProductCode(out m_productCode);
            }
            if (ok && err == CCTalk.eErrorCode.Ok)
            {
                err = m_cctalk.GetVendorId(out m_vendorId);
            }
            // If SetMasterInhibit failed, err still holds the reset's Ok result, so this log is
            // skipped and ok is already false.
            if (ok && err != CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "StartupProcedure() ERROR failed to identify device with err " + err.ToString());
                ok = false;
            }
            // Read channel values
            if (ok)
            {
                // Both tables are always 16 entries. Reading m_param.ChannelValue and
                // InhibitChannel assumes ParamCoinAcceptor.CheckParams has already padded them to
                // 16.
                m_channelValue = new uint[16];
                m_channelInhibited = new bool[16];
                for (int ii = 0; ii < 16; ii++)
                {
                    uint channelValue;
                    // A configured value other than 0 takes precedence; only channels configured
                    // as 0 are queried on the device.
                    if (m_param.ChannelValue[ii] != 0)
                    {
                        channelValue = m_param.ChannelValue[ii];
                    } else {
                        ReadChannelValue((byte)ii, out channelValue);
                    }
                    // A channel whose value is still 0, because the device query failed or
                    // returned 0, is forced to inhibited whatever the configuration says.
                    if (channelValue > 0)
                    {
                        m_channelValue[ii] = channelValue;
                        m_channelInhibited[ii] = m_param.InhibitChannel[ii];
                    } else {
                        m_channelInhibited[ii] = true;
                        m_channelValue[ii] = 0;
                    }
                }
            }
            // Set inhibit status.
            if (ok)
            {
                // Master inhibit stays on after startup; coins are accepted only after a later
                // SetMasterInhibit(false).
                ok = SetInhibitStatus();
            }
            return ok;

        }

        /// <summary>
        /// Set master inhibit on device.
        /// </summary>
        /// <remarks>Inhibit all coins</remarks>
        /// <param name="value">true: inhibit - false: enable</param>
        /// <returns>true if function succeeded</returns>
        public bool SetMasterInhibit(bool value)
        {

            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetMasterInhibit NOTICE value=" + value.ToString());
            byte[] optionalResponse;
            // The byte is inverted: true (inhibit) sends 0x00 and false (enable) sends 0x01.
            byte optionalData = value ? (byte)0x00 : (byte)0x01;
            
            CCTalk.eErrorCode err = m_cctalk.SendCommand(0xE4, new byte[] {optionalData}, out optionalResponse);
            if (err != CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SetMasterInhibit ERROR failed with errCode=" + err.ToString());
                return false;
            }
            return true;

        }

        /// <summary>
        /// Set inhibit status on each channel.
        /// </summary>
        /// <remarks>Device must be configured before.</remarks>
        /// <returns>true if function succeeded</returns>
        public bool SetInhibitStatus()
        {

            // Bit n of value enables channel n+1. With only channels 1 and 3 enabled, value is
            // 0x0005.
            ushort value = 0;
            byte channel;
            ushort mask = 0x01;
            for (channel = 0; channel < 16; channel++)
            {
                // Reads m_channelInhibited, so StartupProcedure must have built it before this is
                // called.
                if (!m_channelInhibited[channel])
                {
                    value = (ushort)(value | mask);
                }
                mask = (ushort)(mask << 1);
            }
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "SetInhibitStatus NOTICE value=" + value.ToString());
            byte[] optionalResponse;
            byte[] optionalData = new byte[2];
            // Low byte first: 0x0005 is sent as 0x05, 0x00.
            optionalData[0] = (byte)(value & 0xFF);
            optionalData[1] = (byte)(value >> 8);
            CCTalk.eErrorCode err = m_cctalk.SendCommand(0xE7, optionalData, out optionalResponse);
            if (err != CCTalk.eErrorCode.Ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SetInhibitStatus ERROR failed with errCode=" + err.ToString());
                return false;
            }
            return true;

        }

        /// <summary>
        /// Read coin money value from device and reflect as integer.
        /// </summary>
        /// <param name="numChannel">Channel number (0-15)</param>
        /// <param name="channelValue">Read value</param>
        /// <returns>true if function could read</returns>
        private bool ReadChannelValue(byte numChannel, out uint channelValue)
        {

            byte[] optionalResponse;
            bool ok = false;
            channelValue = 0;

            // 0xB8 is Get coin id (only for CCTalk v1.x / v2.x) - 
            // implementation may differs for previous or later versions
            CCTalk.eErrorCode err = m_cctalk.SendCommand(0xB8, new byte[] {(byte)(numChannel+1)}, out optionalResponse);
            // The 0-based numChannel goes out as the 1-based channel number, so index 0 asks for
            // channel 1.
            if (err == CCTalk.eErrorCode.Ok)
            {
                // Bytes 2 to 4 of at least six are read as ASCII digits: a reply "AB100C" gives
                // "100", which is 100.
                if (optionalResponse != null && optionalResponse.Length >= 6)
                {
                    // If these three characters are not a number, Convert throws, ok stays false
                    // and channelValue stays 0.
                    try
                    {
                        byte[] channelRaw = new byte[3];
                        Array.Copy(optionalResponse, 2, channelRaw, 0, 3);
                        string strCoinId = Encoding.ASCII.GetString(channelRaw);
                        channelValue = Convert.ToUInt32(strCoinId);
                        ok = true;
                    }
                    catch
                    {
                        // Silently discard
                    }
                }
            }
            if (ok)
            {
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "ReadChannelValue() NOTICE returned channel "+(numChannel+1).ToString()+" value=" + channelValue.ToString());
            } else {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "ReadChannelValue ERROR failed to read channel " + (numChannel + 1).ToString());
            }
            return ok;

        }

    }
}
