/*
 * Runs the peripheral side of a Marshall link over a serial port. The constructor opens the port
 * and starts a reader thread that loops on ReceivePacket. ReceivePacket decodes a frame, checks
 * addresses and IDs once the link has left RESET, answers requested ACKs and passes accepted
 * packets to TreatMessage. A Reset message restarts the counters and sends firmware info; a Config
 * message learns the addresses, sets IDLE, reports the connection and starts a keep-alive thread.
 * Outgoing packets go through SendPacket, which lets one transmission run at a time, and the
 * reader thread delivers its ACK through repPacket and repReceived. Exhausted retries or a packet
 * failing address or ID checks drop the link back to RESET and report the disconnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.ComponentModel;
using Elvotor.Util;

namespace payment_device_nayaxmarshall
{
    public class MarshallProtocol
    {
        #region Fields

        string ModuleName = "MarshallProtocol";

        public delegate void OnMdbAnswerHandler(byte[] mdbAnswer);
        /// <summary>
        /// Raised with the data bytes of each MDB command packet received, each time on a new
        /// thread, so handlers for two packets can run at once.
        /// </summary>
        public event OnMdbAnswerHandler OnMdbAnswerReceived;


        public delegate void OnNayaxConnectedHandler(bool status);

        /// <summary>
        /// Posted through m_asyncPost: true after a Config packet is handled, false whenever
        /// Reset() runs.
        /// </summary>
        public event OnNayaxConnectedHandler OnNayaxConnected;

        // Liaison serie
        Rs232Itf mPortComm;

        // Thread de lecture de messages
        bool m_ExitThreadFlag;         // Flag de fin de thread
        Thread m_ThreadHandle;         // Thread de lecture des messages

        // Gestion des emissions/reception
        enum eCommState { Idle, Transmit }

        /// <summary>
        /// Read and written only under m_Mutex. It gates SendPacket so that only one packet and its
        /// ACK wait are in progress at a time.
        /// </summary>
        eCommState m_CommState;
        /// <summary>
        /// m_EmitMutex serializes port writes between SendPacket and SendResponse. m_Mutex guards
        /// m_CommState, repPacket with repReceived, and the state, ID and addresses set from a
        /// Config packet.
        /// </summary>
        Mutex m_EmitMutex;
        Mutex m_Mutex;

        // Gestion du keep alive
        bool m_ExitThreadKeepAliveFlag;         // Flag de fin de thread
        Thread m_ThreadKeepAliveHandle;         // Thread d'emission du keep Alive

        // Infos synchronisation paquets
        ushort SourceAddress = 0xFFFF;
        /// <summary>
        /// SourceAddress is our own address, starting at 0xFFFF, and DestinationAddress is the
        /// peer's. Both are taken from the Config packet with source and destination swapped.
        /// </summary>
        ushort DestinationAddress;
        /// <summary>
        /// EmitPaquetID is stamped on outgoing packets and must be echoed by responses.
        /// RecvPaquetID is the ID the next non-response packet must carry. Both are bytes and wrap
        /// from 255 to 0.
        /// </summary>
        byte EmitPaquetID;
        byte RecvPaquetID;

        // States
        public enum eCurrentState { RESET, IDLE, STOPPED}
        /// <summary>
        /// Starts as RESET, the enum's first value. It becomes IDLE only through a Config packet
        /// and STOPPED once Dispose begins.
        /// </summary>
        eCurrentState mCurrentState;

        // Codes d'erreur de réception
        public enum eErrorCode { OK, ERR_TIMEOUT, ERR_DECODE, ERR_BAD_ID, ERR_BAD_SRC, ERR_BAD_DEST }

        // ACK waiting
        ManualResetEvent repReceived;
        /// <summary>
        /// Last Response packet seen by the reader thread; WaitForAck reads it after repReceived is
        /// signalled.
        /// </summary>
        MarshallPacket repPacket;

        // Firmware info
        static ushort ProtocolVersion = 0x02;

        static byte PeripheralType = 0x00;

        static byte PeripheralSubType = 0x00;

        static ushort PeripheralCapabilities = 0x0000;

        static string PeripheralModel = "ELVOTOR Marshall";

        static string PeripheralSN = "abcd1234";
        static string PeripheralVersion = "00.00.01";

        // ConfigData
        struct sConfigData
        {
            /// <summary>
            /// Filled by TreatMessageConfig. After that, only KeepAliveIntervalMs is used, as the
            /// keep-alive sleep.
            /// </summary>
            public ushort ProtocolVersion;
            public byte PeripheralID;
            public uint KeepAliveIntervalMs;
            public byte Language;
            public uint CountryCode;
            public uint CurrencyCode;
            public byte DecimalPlace;
            public byte[] AmitSerialNumber;
            public ushort MaxMsgLength;
        };

        sConfigData ConfigData;

        /// <summary>
        /// Values of the function-code byte. Response (0) carries a one-byte status, which
        /// WaitForAck accepts as an ACK only when it is 0.
        /// </summary>
        enum eFunctionCode
        {
            Response = 0,
            Reset = 1,
            FirmwareInfo = 5,
            Config = 6,
            KeepAlive = 7,
            TransferData = 10,
            Status = 11,
            MDBCommand = 128
        }

        /// <summary>
        /// Created in the constructor, so it captures the SynchronizationContext of the
        /// constructing thread. Post runs callbacks on that context, or on a thread-pool thread
        /// when there is none.
        /// </summary>
        AsyncOperation m_asyncPost;

        #endregion

        #region Constructeur / Destructeur
        /// <summary>
        /// Constructeur Classe Base de Données
        /// </summary>
        public MarshallProtocol(string CommPort, int CommSpeed)
        {
            m_CommState = eCommState.Idle;

            m_asyncPost = AsyncOperationManager.CreateOperation(Guid.NewGuid());

            // Ouverture de la liaison RS232
            mPortComm = new Rs232Itf();
            // The port is opened before the reader thread starts, since ThreadLecture reads from
            // it at once.
            mPortComm.Open(CommPort, CommSpeed, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One);

            // Creation des mutex
            m_EmitMutex = new Mutex();
            m_Mutex = new Mutex();

            // Stays unsignalled until the reader thread hands over a Response packet.
            repReceived = new ManualResetEvent(false);

            // Creation du thread de lecture
            // Background threads: the host's process may end without calling Dispose.
            m_ThreadHandle = new Thread(() => ThreadLecture()) { IsBackground = true };
            m_ThreadHandle.Start();
        }

        ~MarshallProtocol()
        {
            Dispose();
        }


        public void Dispose()
        {
            // Set first, so the reader stops acting on packets and the keep-alive loop, which runs
            // only while IDLE, ends at its next check.
            mCurrentState = eCurrentState.STOPPED;

            if(m_ThreadKeepAliveHandle != null)
            {
                m_ExitThreadKeepAliveFlag = true;
                // Blocks until the keep-alive thread finishes its current send and its sleep of
                // KeepAliveIntervalMs.
                m_ThreadKeepAliveHandle.Join();
                m_ThreadKeepAliveHandle = null;
            }

            if (m_ThreadHandle != null)
            {
                m_ExitThreadFlag = true;
                // The reader sees the flag once its current ReceivePacket returns: up to 1000 ms
                // for a length, plus 250 ms for a body.
                m_ThreadHandle.Join();
                m_ThreadHandle = null;
            }

            if (m_EmitMutex != null)
            {
                // The mutexes are disposed only after both threads have been joined.
                m_EmitMutex.Dispose();
                m_EmitMutex = null;
            }

            if (m_Mutex != null)
            {
                m_Mutex.Dispose();
                m_Mutex = null;
            }

            if (mPortComm != null)
            {
                mPortComm.Close();
                mPortComm = null;
            }

            if (m_asyncPost != null)
            {
                m_asyncPost = null;
            }
        }

        #endregion

        #region Properties
        public eCurrentState CurrentState { get { return mCurrentState; } }


        #endregion

        #region Fonctions privées

        /// <summary>
        /// Passage en mode Reset
        /// </summary>
        private void Reset()
        {
            // Called on link failures. Only the state changes and the false notification is
            // posted; IDs and addresses keep their values until the peer sends a Reset message.
            mCurrentState = eCurrentState.RESET;
            AsyncNotifyNayaxConnected(false);
        }

        /// <summary>
        /// Renvoi le paquet de configuration des infos firmware
        /// </summary>
        /// <returns></returns>
        private int SendFirmwareInfo()
        {
            MarshallPacket packet = new MarshallPacket();

            // Construction des données FirmInfo
            byte[] data = new byte[6 + 19 + 1 + 19 + 1 + 19 + 1];


            packet.FunctionCode = (byte)eFunctionCode.FirmwareInfo;

            // Layout: protocol version (2 bytes, little endian), type, subtype, capabilities (2
            // bytes), then three ASCII strings, each cut to 19 bytes and followed by a zero byte.
            // The strings are packed back to back, not in fixed 20-byte slots, so a 16-byte model
            // string has its zero at offset 22. The buffer holds 6 + 3 × 20 = 66 bytes, and
            // shorter strings leave a zero tail.
            int index = 0;
            ShortToByteArray(ProtocolVersion, data, index);
            index += 2;
            data[index++] = PeripheralType;
            data[index++] = PeripheralSubType;
            ShortToByteArray(PeripheralCapabilities, data, index);
            index += 2;
            byte[] str = System.Text.Encoding.ASCII.GetBytes(PeripheralModel);
            if(str.Length > 19)
            {
                //On coupe
                Array.Resize(ref str, 19);
            }
            str.CopyTo(data, index);
            index += str.Length;
            data[index++] = 0;  //Terminaison
            str = System.Text.Encoding.ASCII.GetBytes(PeripheralSN);
            if (str.Length > 19)
            {
                //On coupe
                Array.Resize(ref str, 19);
            }
            str.CopyTo(data, index);
            index += str.Length;
            data[index++] = 0;  //Terminaison
            str = System.Text.Encoding.ASCII.GetBytes(PeripheralVersion);
            if (str.Length > 19)
            {
                //On coupe
                Array.Resize(ref str, 19);
            }
            str.CopyTo(data, index);
            index += str.Length;
            data[index++] = 0;  //Terminaison

            // The Data setter makes the length 9 + 66 = 75.
            packet.Data = data;
            // Options stay 0, so no ACK is awaited. This runs on the reader thread, which is the
            // thread that delivers ACKs, so waiting here could only time out.
            if (SendPacket(packet) == true)
            {
                return 0;
            }
            return -1;
        }

        /// <summary>
        /// Envoi la requete de keepalive
        /// </summary>
        /// <returns></returns>
        private bool SendKeepAlive()
        {
            MarshallPacket packet = new MarshallPacket();

            packet.FunctionCode = (byte)eFunctionCode.KeepAlive;
            // Bit 0 of Options asks the peer to acknowledge, and SendPacket then waits for the
            // response.
            packet.Options = 0x01;   //ACK Requested
            if(SendPacket(packet) == false)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "SendKeepAlive() ERROR transmission failed: RESET");
                Reset();    //Tranmission error
                return false;
            }

            return true;
        }

        /// <summary>
        /// Envoi d'une commande
        /// </summary>
        /// <param name="mdbCommand"></param>
        /// <returns></returns>
        public bool SendMDBCommand(byte[] mdbCommand)
        {
            // mdbCommand must not be null, since the Data setter reads its length. A false result
            // means three tries went unacknowledged, and SendPacket has already dropped the link
            // to RESET.
            MarshallPacket packet = new MarshallPacket();

            packet.FunctionCode = (byte)eFunctionCode.MDBCommand;
            packet.Data = mdbCommand;
            packet.Options = 0x01;   //ACK Requested
            return SendPacket(packet);
        }

        /// <summary>
        /// Attente d'un paquet de type acquitement
        /// </summary>
        /// <param name="TimeoutMs"></param>
        /// <returns></returns>
        private bool WaitForAck(uint TimeoutMs)
        {
            // retry doubles as "a signal arrived". repReceived is a manual-reset event, so it
            // stays signalled until SendPacket resets it before the next write. Only a Response
            // whose data is the single byte 0 returns true. A nonzero status, missing data or a
            // timeout all end the wait with false.
            bool retry = true;

            while(retry == true)
            {
                // A timeout makes WaitOne return false, which also ends the loop.
                retry = repReceived.WaitOne((int)TimeoutMs);   //On attend
                if(retry == true)
                {
                    //Controle le contenu
                    m_Mutex.WaitOne();
                    if(repPacket.FunctionCode == (byte)eFunctionCode.Response)
                    {
                        if(repPacket.Data != null)
                        {
                            if((repPacket.Data.Length == 1) && (repPacket.Data[0] == 0))
                            {
                                //OK!
                                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "WaitForAck() DEBUG received ACK");
                                m_Mutex.ReleaseMutex();
                                return true;
                            }
                            else
                            {
                                //ERROR
                                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "WaitForAck() ERROR received:" + repPacket.Data[0].ToString("X"));
                                retry = false;
                                m_Mutex.ReleaseMutex();
                            }
                        }
                        else
                        {
                            //ERROR
                            LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "WaitForAck() ERROR received response packet with no data");
                            retry = false;
                            m_Mutex.ReleaseMutex();
                        }
                    }
                    else
                    {
                        //ERROR
                        LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "WaitForAck() WARNING received packet != response. Type=" + repPacket.FunctionCode);
                        m_Mutex.ReleaseMutex();
                    }
                }
                else
                {
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "WaitForAck() WARNING timeout waiting data. Timeout(ms)=" + TimeoutMs);
                }
            }

            return false;
        }

        private void TreatMessage(MarshallPacket packet)
        {
            // Runs on the reader thread, only for packets that ReceivePacket accepted.
            switch ((eFunctionCode)packet.FunctionCode)
            {
                case eFunctionCode.Response:
                    // Hands the response to a waiting SendPacket; the mutex keeps WaitForAck from
                    // reading repPacket while it is replaced.
                    m_Mutex.WaitOne();
                    repPacket = packet;
                    repReceived.Set();
                    m_Mutex.ReleaseMutex();
                    break;
                case eFunctionCode.Reset:
                    //Initialisation du protocole
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatMessage: message reset");
                    // Everything returns to its initial values. Because EmitPaquetID is not
                    // incremented while in RESET, the firmware info goes out with ID 0.
                    mCurrentState = eCurrentState.RESET;
                    SourceAddress = 0xFFFF;
                    DestinationAddress = 0x0000;
                    EmitPaquetID = 0x00;
                    RecvPaquetID = (byte)0;
                    SendFirmwareInfo();
                    break;
                case eFunctionCode.Config:
                    //Config du module
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatMessage: message config");
                    // If the Config data is too short, it is ignored and the state stays as it
                    // was. The keep-alive thread started below then exits at once unless the state
                    // is already IDLE, though the connected notification is still posted.
                    TreatMessageConfig(packet);

                    //Lancement du thread keepAlive
                    if (m_ThreadKeepAliveHandle != null)
                    {
                        // Keeps a single keep-alive thread: the previous one is told to stop and
                        // is joined here, on the reader thread.
                        m_ExitThreadKeepAliveFlag = true;
                        m_ThreadKeepAliveHandle.Join();
                        m_ThreadKeepAliveHandle = null;
                    }
                    //On indique que Nayax est connecté
                    AsyncNotifyNayaxConnected(true);
                    //On démarre le thread keep alive
                    m_ExitThreadKeepAliveFlag = false;
                    m_ThreadKeepAliveHandle = new Thread(() => ThreadKeepAlive()) { IsBackground = true };
                    m_ThreadKeepAliveHandle.Start();
                    break;

                case eFunctionCode.MDBCommand:
                    //Réponse MDB reçue
                    LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "TreatMessage() DEBUG received MDB command: " + LogFile.BufferToString(packet.Data));
                    // A separate thread per packet keeps event handlers from holding up the reader
                    // loop.
                    ThreadNotifyMdbAnswer(packet.Data);
                    break;

                // TransferData and Status packets are only logged.
                case eFunctionCode.TransferData:
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatMessage() NOTICE message transfer data");
                    break;

                case eFunctionCode.Status:
                    LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "TreatMessage() NOTICE message status");
                    break;

                default:
                    LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "TreatMessage() WARNING message inconnu recu:" + packet.FunctionCode.ToString("X"));
                    break;
            }
        }

        /// <summary>
        /// Renvoi le paquet de configuration
        /// </summary>
        private void TreatMessageConfig(MarshallPacket packet)
        {
            if (packet == null)
                return;

            if (packet.FunctionCode != (byte)eFunctionCode.Config)
                return;

            if (packet.Data == null)
                return;

            // The minimum is 33 bytes: version 2, peripheral ID 1, keep-alive interval 4, language
            // 1, country 3, currency 3, decimal places 1, serial 16, max message length 2. Shorter
            // or missing data leaves ConfigData, the state and the addresses untouched.
            if (packet.Data.Length < (2 + 1 + 4 + 1 + 3 + 3 + 1 + 16 + 2))
                return;

            int index = 0;
            ConfigData.ProtocolVersion = ByteArrayToShort(packet.Data, index);
            index += 2;
            ConfigData.PeripheralID = packet.Data[index++];
            // Multi-byte fields are little endian, so the bytes E8 03 00 00 give 1000 ms.
            ConfigData.KeepAliveIntervalMs = ByteArrayToInt(packet.Data, index, 4);
            index += 4;
            ConfigData.Language = packet.Data[index++];
            ConfigData.CountryCode = ByteArrayToInt(packet.Data, index, 3);
            index += 3;
            ConfigData.CurrencyCode = ByteArrayToInt(packet.Data, index, 3);
            index += 3;
            ConfigData.DecimalPlace = packet.Data[index++];
            ConfigData.AmitSerialNumber = new byte[16];
            Array.Copy(packet.Data, index, ConfigData.AmitSerialNumber, 0, 16);
            // The serial is stored with its 16 bytes in the reverse of their received order.
            Array.Reverse(ConfigData.AmitSerialNumber);
            index += 16;
            ConfigData.MaxMsgLength = (ushort)ByteArrayToInt(packet.Data, index, 2);
            index += 2;

            //Considéré par nayax comme un pass en mode idle
            m_Mutex.WaitOne();
            mCurrentState = eCurrentState.IDLE;
            // The next packet from the peer must carry this packet's ID plus one: a Config with ID
            // 5 expects 6 next.
            RecvPaquetID = (byte)(packet.ID + 1);

            //On memozie les adresses
            SourceAddress = packet.Destination;
            DestinationAddress = packet.Source;
            m_Mutex.ReleaseMutex();

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "Paquet config recu:");
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "ProtocolVersion = " + ConfigData.ProtocolVersion);
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "PeripheralID = " + ConfigData.PeripheralID);
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "KeepAlive interval = " + ConfigData.KeepAliveIntervalMs);
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "Language = " + ConfigData.Language);
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "CountryCode = " + ConfigData.CountryCode);
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "CurrencyCode = " + ConfigData.CurrencyCode);
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "DecimalPlace = " + ConfigData.DecimalPlace);
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "AmitSerialNumber = " + System.Text.Encoding.ASCII.GetString(ConfigData.AmitSerialNumber));
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "MaxMsgLength = " + ConfigData.MaxMsgLength);
        }

        /// <summary>
        /// Envoi d'un paquet Marshall
        /// </summary>
        /// <param name="packet">Paquet à transmettre</param>
        /// <returns>True = Paquet envoyé, false = echec</returns>
        private bool SendPacket(MarshallPacket packet)
        {
            byte retries = 0;
            byte[] buf;
            byte options;
            bool success = true;

            m_Mutex.WaitOne();
            // Polls once a second until no other send is in progress. The mutex is released during
            // the sleep so the other sender can finish and set Idle.
            while (m_CommState != eCommState.Idle)
            {
                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "SendPacket() WARNING transmission already in progress, retry in 1sec...");
                m_Mutex.ReleaseMutex();
                Thread.Sleep(1000);
                m_Mutex.WaitOne();
            }
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "SendPacket() DEBUG set state to transmit");
            m_CommState = eCommState.Transmit;
            m_Mutex.ReleaseMutex();

            //Incrémentation ou non de l'ID du paquet
            if (mCurrentState != eCurrentState.RESET)
            {
                // While in RESET the ID keeps its current value; otherwise each packet gets the
                // next ID, wrapping after 255.
                EmitPaquetID++; //Incrementation à chaque packet
            }

            packet.Source = SourceAddress;
            packet.Destination = DestinationAddress;
            // Addresses and ID are stamped here, so callers leave them unset.
            packet.ID = EmitPaquetID;

            if (packet.FunctionCode != (byte)eFunctionCode.KeepAlive)
            {
                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "SendPacket() packet=");
                packet.Debug(LogFile.eLogLevel.DEBUG);
            }

            // Emission
            for (retries = 0; retries < 3; retries++)
            {
                // Bits 2 and 3 of Options carry the retry number: 0xF3 clears them and retries <<
                // 2 fills them. With Options 0x01 on the third try (retries = 2), the byte becomes
                // 0x09.
                options = packet.Options;
                options &= 0xF3;
                options |= (byte)(retries << 2);
                packet.Options = options;

                // Needed after changing Options, since ToByteArray writes the stored CRC as it is.
                packet.UpdateCrc();

                buf = packet.ToByteArray();

                m_EmitMutex.WaitOne();

                //Attente d'une réponse?
                if ((packet.Options & 0x01) != 0)
                {
                    // The event is reset before the write, not after, so a response arriving just
                    // after the frame is sent is not wiped out. Resetting also drops a signal left
                    // over from an earlier exchange.
                    m_Mutex.WaitOne();
                    repReceived.Reset();
                    m_Mutex.ReleaseMutex();
                }

                mPortComm.WriteData(buf, 0, buf.Length);
                m_EmitMutex.ReleaseMutex();

                //Attente d'un ACK
                if ((packet.Options & 0x01) != 0)
                {
                    // 1500 ms per try, so three unanswered tries take at least 4.5 s before
                    // failing.
                    success = WaitForAck(1500);
                }

                // With no ACK requested, success keeps its initial true, so the packet is written
                // only once.
                if (success == true)
                {
                    break;
                }
            }

            if(success == false)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Echec SendPacket: reset le module");
                // Reset() sets RESET and reports the disconnection; the keep-alive loop then ends
                // at its next check.
                Reset();
            }
            else
            {
                if (packet.FunctionCode != (byte)eFunctionCode.KeepAlive)
                {
                    LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "SendPacket() DEBUG succeeded");
                }
            }

            m_Mutex.WaitOne();
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "SendPacket() DEBUG set state to IDLE");
            // Restored whether the send succeeded or not, so the next sender's wait can end.
            m_CommState = eCommState.Idle;
            m_Mutex.ReleaseMutex();

            return success;
        }

        /// <summary>
        /// Envoi d'un acquitement (code erreur en datas)
        /// </summary>
        /// <param name="errorCode">0x00=success, 0x01=timeout (n'est jamais ligne dans le cas des codes '0'), 0x02=decode, 0X03=badpacketid, 0x04=badsource, 0X05=baddestination</param>
        /// <param name="PaquetID"></param>
        /// <returns></returns>
        private bool SendResponse(byte errorCode, byte PaquetID)
        {
            //Construction de la reponse
            MarshallPacket packet = new MarshallPacket();

            //Initialisation des differents champs
            packet.Source = SourceAddress;
            // The function code stays 0 (Response) from the constructor. The ID echoes the
            // received packet's ID, and the single data byte is the check result, 0 for OK.
            packet.Destination = DestinationAddress;
            packet.ID = PaquetID;
            packet.Data = new byte[1];
            // Data returns the same array, so this byte lands in the packet; the setter has
            // already set the length to 10.
            packet.Data[0] = errorCode;

            // Recomputed because setting Data changed the length.
            packet.UpdateCrc();

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "SendReponse() DEBUG packet=");
            packet.Debug(LogFile.eLogLevel.DEBUG);

            //Emission de la reponse
            byte[] buf = packet.ToByteArray();

            // This bypasses the m_CommState gate and the retries: it is written once from the
            // reader thread and may go out while a SendPacket waits for its own ACK. m_EmitMutex
            // only keeps the two writes from overlapping.
            m_EmitMutex.WaitOne();
            mPortComm.WriteData(buf, 0, buf.Length);
            m_EmitMutex.ReleaseMutex();

            return true;
        }


        /// <summary>
        /// Réception d'un paquet de Host
        /// </summary>
        /// <param name="outPacket"></param>
        /// <returns></returns>
        private bool ReceivePacket(uint TimeoutMs, out MarshallPacket outPacket)
        {
            byte[] buf;
            byte[] buf1 = new byte[2];

            ushort length;
            MarshallPacket.eErrorCode res;
            eErrorCode error = eErrorCode.ERR_TIMEOUT;

            // outPacket is always assigned, even when false is returned.
            outPacket = new MarshallPacket();     //Paquet decodé

            //Réception du paquet
            if(mPortComm.ReadData(buf1, 0, 2, TimeoutMs) == true)
            {
                // The length field counts every byte that follows it, CRC included, so the body to
                // read is exactly length bytes.
                length = ByteArrayToShort(buf1, 0); ;
                buf = new byte[length + 2];
                // Once the length has arrived, the body gets 250 ms. If it falls short, the frame
                // is dropped without an ACK or a state change.
                if(mPortComm.ReadData(buf, 2, length, 250) == true)
                {
                    ShortToByteArray(length, buf, 0);
                    buf1.CopyTo(buf, 0);

                    //Decodage du paquet
                    res = outPacket.FromByteArray(buf);
                    if(res != MarshallPacket.eErrorCode.OK)
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "ReceivePacket() ERROR décodage paquet Marshall errCode=" + res);
                        // A frame that fails to decode is not acknowledged and does not change the
                        // state.
                        mPortComm.Flush();
                        error = eErrorCode.ERR_DECODE;
                    }
                    else
                    {
                        LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "ReceivePacket() DEBUG decode packet succeeded");
                        // Address and ID checks apply only outside RESET. In RESET, every decoded
                        // packet is accepted and no ACK is sent, which lets Reset and Config
                        // packets through before the addresses are known.
                        error = eErrorCode.OK;

                        //Claculs adresse et ID pour le prochain paquet
                        if (mCurrentState != eCurrentState.RESET)
                        {
                            //Les adresses/ID compte si protocole non reset

                            //Controle des adresses
                            if (outPacket.Source != DestinationAddress)
                            {
                                // The source must be the peer address learned from Config.
                                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Bad source. received " + outPacket.Source + " destination was " + DestinationAddress);
                                error = eErrorCode.ERR_BAD_SRC;
                            }
                            else if ((outPacket.Destination != SourceAddress) && (outPacket.Destination != 0xFFFF))
                            {
                                //On refuse les paquets à destination d'autres adresses
                                error = eErrorCode.ERR_BAD_DEST;
                            }
                            //Controles ID
                            else if (outPacket.FunctionCode == (byte)eFunctionCode.Response)
                            {
                                //Controle sur l'ID de la réponse
                                if (outPacket.ID != EmitPaquetID)
                                {
                                    // A response must echo the ID of the last packet we sent.
                                    error = eErrorCode.ERR_BAD_ID;
                                }
                            }
                            else
                            {
                                //Controle sur l'ID des autres paquets DATA
                                if (outPacket.ID != RecvPaquetID)
                                {
                                    // Any other packet must carry the expected receive ID.
                                    error = eErrorCode.ERR_BAD_ID;
                                }
                            }

                            //On controle le statut de la réception
                            if (error != eErrorCode.OK)
                            {
                                LogFile.WriteLine(LogFile.eLogLevel.WARNING, ModuleName, "Erreur paquet Marshall: " + error + " retour à l'état RESET");
                                // A failed check drops the link to RESET. The packet is not passed
                                // on, since false is returned.
                                Reset();
                            }

                            //Emission
                            if ((outPacket.Options & 0x01) != 0)
                            {
                                LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "ReceivePacket() Send ACK");
                                // The status byte is the check result's enum value, e.g. 3 for
                                // ERR_BAD_ID, and it is sent even after Reset().
                                SendResponse((byte)error, outPacket.ID);
                            }

                            if (outPacket.FunctionCode != (byte)eFunctionCode.Response)
                            {
                                // Advanced for every non-response packet checked here, even one
                                // that failed a check.
                                RecvPaquetID++;
                            }
                        }

                        if (error == eErrorCode.OK)
                        {
                            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "ReceivePacket() OK");
                        }
                    }
                }
            }
            if(error == eErrorCode.OK)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Thread de lecture des messages portant sur le périphérique
        /// </summary>
        void ThreadLecture()
        {
            MarshallPacket packet;

            while (m_ExitThreadFlag == false)
            {
                // Each call waits up to 1000 ms for a length, so the exit flag is checked at most
                // about 1.25 s apart.
                if (ReceivePacket(1000, out packet) == true)
                {
                    // Packets arriving during Dispose are read but not acted on.
                    if (mCurrentState != eCurrentState.STOPPED)
                    {
                        TreatMessage(packet);
                    }
                }
            }
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Fin thread lecture");
        }

        /// <summary>
        /// Thread d'émission du keepAlive
        /// </summary>
        void ThreadKeepAlive()
        {
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Début du thread keepAlive");
            System.Threading.Thread.Sleep(100);
            // Stops on the flag or once the state leaves IDLE, e.g. after a failed keep-alive
            // calls Reset(). A later Config packet starts a fresh thread.
            while ((m_ExitThreadKeepAliveFlag == false) && (mCurrentState == eCurrentState.IDLE))
            {
                SendKeepAlive();
                // The interval comes from the last Config packet.
                System.Threading.Thread.Sleep((int)ConfigData.KeepAliveIntervalMs);
            }
            LogFile.WriteLine(LogFile.eLogLevel.NOTICE, ModuleName, "Fin du thread keepAlive");
        }

        void AsyncNotifyMdbAnswer(byte[] mdbAnswer)
        {
            m_asyncPost.Post(delegate (object state)
            {
                PrivNotifyMdbAnswer(mdbAnswer);
            }, null);
        }

        /// <summary>
        /// Notify l'indication d'un message MDB recu
        /// </summary>
        /// <param name="mdbAnswer"></param>
        void PrivNotifyMdbAnswer(byte[] mdbAnswer)
        {
            if (OnMdbAnswerReceived != null)
            {
                OnMdbAnswerReceived(mdbAnswer);
            }
        }

        void ThreadNotifyMdbAnswer(byte[] mdbAnswer)
        {
            // This thread is not marked as background, unlike the reader and keep-alive threads,
            // so a running handler keeps the process alive.
            Thread th = new Thread(() => PrivNotifyMdbAnswer(mdbAnswer));
            th.Start();
        }

        //Calback de notification de connexion
        void AsyncNotifyNayaxConnected(bool connected)
        {
            // Connection changes are posted to the context captured in the constructor rather than
            // raised on the calling thread.
            m_asyncPost.Post(delegate (object state)
            {
                PrivNotifyNayaxConnected(connected);
            }, null);
        }

        void PrivNotifyNayaxConnected(bool connected)
        {
            if (OnNayaxConnected != null)
            {
                OnNayaxConnected(connected);
            }
        }

        /// <summary>
        /// Conversion de l'écriture d'un ushort 16Bits dans un ushort tenant sur plusieurs octets
        /// </summary>
        /// <param name="value"></param>
        /// <param name="array"></param>
        /// <param name="index"></param>
        void ShortToByteArray(ushort value, byte[] array, int index)
        {
            // Two-byte case of IntToByteArray, low byte first.
            IntToByteArray(value, array, index, 2);
        }

        /// <summary>
        /// Conversion de de l'écriture d'un ushort codé sur plusieurs octets en un ushort 16 Bits
        /// </summary>
        /// <param name="array"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        ushort ByteArrayToShort(byte[] array, int index)
        {
            return (ushort)ByteArrayToInt(array, index, 2);
        }

        /// <summary>
        /// Reads length bytes, low byte first; at most 4 fit a uint. It returns 0 for a null array
        /// or one shorter than index + length, which cannot be told apart from a stored 0. The
        /// bytes 10 27 00 give 0x2710 = 10000.
        /// </summary>
        uint ByteArrayToInt(byte[] array, int index, int length)
        {
            uint value = 0;
            uint mul = 1;

            if (array == null)
                return 0;

            if (array.Length < (index + length))
                return 0;

            for (int i = 0; i < length; i++)
            {
                value += (uint)((array[index + i]) * mul);
                mul *= 256;
            }

            return value;
        }

        /// <summary>
        /// Writes low byte first; the byte cast keeps the low 8 bits of value / mul, so 0x1234 over
        /// 2 bytes gives 34 then 12. Nothing is written when the array is null or too short.
        /// </summary>
        void IntToByteArray(uint value, byte[] array, int index, int length)
        {
            uint mul = 1;

            if (array == null)
                return;

            if (array.Length < (index + length))
                return;

            for (int i = 0; i < length; i++)
            {
                array[index + i] = (byte)(value / mul);
                mul *= 256;
            }
        }

        #endregion
    }
}
