using Elvotor.Util;
using payment_device_nayaxmarshall;
using System;
using System.Text;
using System.Threading;

namespace payment_device_notereader_cctalk
{

    
    /// <summary>
    /// Emulation du protocole CCTalk pour gerer l'automate
    /// </summary>
    internal class CCTalk
    {
        /// <summary>
        /// Codes d'erreur
        /// </summary>
        public enum eErrorCode
        {
            /// <summary>
            /// Every command path returns one of these. Ok with no reply data leaves the response
            /// null.
            /// </summary>
            Ok = 0,              // OK
            OpenPort = 1,        // Impossible d'ouvrir le port de communication RS232
            BadParam = 2,        // Paramètre invalide
            Emit = 3,            // Erreur à l'emission
            LoopbackTimeout = 4, // Echec de l'echo
            LoopbackData = 5,    // Differences entre ce qui a été envoyé et ce qui est recu
            DataTimeout = 6,     // reponse a partir du rs232 n'est pas recu dans les temps
            TooMuchData = 7,     // Il y a trop de donnees envoyé ou recu
            BadCRC = 8,          // Le checksum calculé est incorrect
            BadAdress = 9,        // Mauvaise adresse du "slave"
        }

        /// <summary>
        /// Numeros de commandes cctalk "Core"
        /// </summary>
        private enum CoreCommands
        {
            /// <summary>
            /// Values sent as the command (header) byte, index 3 of the frame.
            /// </summary>
            Reset = 1,
            ProductCode = 244,
            CategoryId = 245,
            VendorId = 246,
            SimplePoll = 254,
        }

        #region Attributs
        private const string ModuleName = "CCTalk";

        /// <summary>
        /// timeout en millisecondes lors de l'emission a quand on a recu le loopback d'une trame
        /// </summary>
        private const UInt32 LoopbackTimeout = 200;

        /// <summary>
        /// timeout en millisecondes pour la reponse apres avoir emis une commande pour la partie constante
        /// </summary>
        private const UInt32 TimeoutDataOnce = 200;

        /// <summary>
        ///timeout en millisecondes pour la reponse apres avoir emis une commande pour la partie variable (par octet)
        /// </summary>
        private const UInt32 TimeoutDataEach = CCTalk.TimeoutDataOnce / 20;

        /// <summary>
        /// Objet RS232
        /// </summary>
        private Rs232Itf m_rs232;

        /// <summary>
        /// Adresse du "bill acceptor"
        /// </summary>
        private byte m_deviceAddr;

        /// <summary>
        ///  Adresse du "control device"
        /// </summary>
        private byte m_controllerAddr;

        /// <summary>
        /// timeout en millisecondes a quand on recoit la réponse d'une commande
        /// </summary>
        private UInt32 m_timeoutCmdMs;

        /// <summary>
        ///  Communication cryptée
        /// </summary>
        private Boolean m_crypted;

        /// <summary>
        /// Clef de cryptage
        /// </summary>
        private byte[] m_cryptKey;

        /// <summary>
        /// Objet Mutex pour gerer les conflits 
        /// </summary>
        private Mutex m_mutex;
        #endregion Attributs

        #region Constructeurs / Destructeur

        /// <summary>
        /// Constructeur non crypté
        /// </summary>
        /// <param name="rs232">Objet Rs232Itf</param>
        /// <param name="deviceAddr">Adresse du bill acceptor</param>
        //-------------------------------------------------------------------------------------------
        public CCTalk(Rs232Itf rs232, byte deviceAddr)
        {
            // The controller address is fixed at 1, and replies must carry it as destination. 250
            // ms bounds the wait for the first five reply bytes.
            m_mutex = new Mutex();
            m_rs232 = rs232;
            m_deviceAddr = deviceAddr;
            m_controllerAddr = 1;
            m_timeoutCmdMs = 250;
            m_crypted = false;
        }

        /// <summary>
        /// Constructeur cryptée
        /// </summary>
        /// <param name="rs232">Objet Rs232Itf</param>
        /// <param name="deviceAddr">Adresse du bill acceptor</param>
        /// <param name="cryptKey">Clef de cryptage</param>
        //-------------------------------------------------------------------------------------------
        public CCTalk(Rs232Itf rs232, byte deviceAddr, byte[] cryptKey)
        {
            // Encryption reads key bytes 0 to 5, so the key must hold at least six bytes.
            m_mutex = new Mutex();
            m_rs232 = rs232;
            m_deviceAddr = deviceAddr;
            m_controllerAddr = 1;
            m_timeoutCmdMs = 250;
            m_crypted = true;
            m_cryptKey = cryptKey;
        }

        /// <summary>
        /// Destructeur
        /// </summary>
        //-------------------------------------------------------------------------------------------
        ~CCTalk()
        {
            if(m_mutex!=null)
            {
                m_mutex.Dispose();
                m_mutex=null;
            }
        }

        #endregion Constructeurs / Destructeur

        #region Fonctions Core Commands

        /// <summary>
        /// Reset de l'équipement
        /// </summary>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        public eErrorCode Reset()
        {
            // Success means the echo matched, the reply checksum was valid and the reply was
            // addressed to the controller.
            return SendCommand((byte)CoreCommands.Reset, null, out _);
        }

        /// <summary>
        /// Savoir si l'equipement est la ou non
        /// </summary>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        public eErrorCode SimplePoll()
        {
            return SendCommand((byte)CoreCommands.SimplePoll, null, out _);
        }

        /// <summary>
        /// Connaitre le code du produit
        /// </summary>
        /// <param name="productCode">Code du produit</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        public eErrorCode GetProductCode(out string productCode)
        {
            byte[] recvBuffer;
            eErrorCode rc;

            productCode = null;
            rc = SendCommand((byte)CoreCommands.ProductCode, null, out recvBuffer);
            if (rc == eErrorCode.Ok)
            {
                // Reply data bytes are read as ASCII text, e.g. 0x41 0x42 gives "AB".
                productCode = Encoding.ASCII.GetString(recvBuffer ?? new byte[0]);
            }
            return rc;
        }

        /// <summary>
        /// Connaitre l'identifiant de la categorie
        /// </summary>
        /// <param name="categoryId">Identifiant de la categorie</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        public eErrorCode GetCategoryId(out string categoryId)
        {
            byte[] recvBuffer;
            eErrorCode rc;

            categoryId = null;
            rc = SendCommand((byte)CoreCommands.CategoryId, null, out recvBuffer);
            if (rc == eErrorCode.Ok)
            {
                categoryId = Encoding.ASCII.GetString(recvBuffer ?? new byte[0]);
            }
            return rc;
        }

        /// <summary>
        /// Connaitre l'identifiant du constructeur
        /// </summary>
        /// <param name="vendorId">Identifiant du constructeur</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        public eErrorCode GetVendorId(out string vendorId)
        {
            byte[] recvBuffer;
            eErrorCode rc;

            vendorId = null;
            rc = SendCommand((byte)CoreCommands.VendorId, null, out recvBuffer);
            if (rc == eErrorCode.Ok)
            {
                vendorId = Encoding.ASCII.GetString(recvBuffer ?? new byte[0]);
            }
            return rc;
        }

        #endregion Fonctions Core Commands

        #region public SendComand

        /// <summary>
        /// Execute une commande cctalk
        /// </summary>
        /// <param name="cctalkCmd">Numero de commande cctalk</param>
        /// <param name="optionalData">Buffer de données optionnelle a envoyer</param>
        /// <param name="optionalResponse">Buffer optionnel de données retournees par l'appareil</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        public eErrorCode SendCommand(byte cctalkCmd, byte[] optionalData, out byte[] optionalResponse)
        {
            optionalResponse = null;
            // Serialises whole send/echo/reply exchanges so frames from two threads never
            // interleave on the line. Mutex requires release by the same thread, which holds here.
            m_mutex.WaitOne();
            eErrorCode rc;
            if (m_crypted==false)
            {
                rc = SendUncryptedCommand(m_rs232, m_deviceAddr, m_controllerAddr, cctalkCmd, optionalData, out optionalResponse, m_timeoutCmdMs);
            }
            else
            {
                rc = SendCryptedCommand(m_rs232, m_cryptKey, m_deviceAddr, m_controllerAddr, cctalkCmd, optionalData, out optionalResponse, m_timeoutCmdMs);
            }
            m_mutex.ReleaseMutex();
            return rc;
        }
        #endregion public SendComand

        #region static private Settings

        /// <summary>
        /// Execute une commande cctalk (non cryptée)
        /// </summary>
        /// <param name="rs232">Objet Rs232Itf pour accéder a l'equipement</param>
        /// <param name="deviceAddr">Adresse du "slave"</param>
        /// <param name="controllerAddr">Adresse du "control device"</param>
        /// <param name="cctalkCmd">Numero de commande cctalk</param>
        /// <param name="optionalData">Buffer de données optionnelle a envoyer</param>
        /// <param name="optionalResponse">Buffer optionnel de données retournees par l'appareil</param>
        /// <param name="timeoutMs">timeout en millisecondes a quand on recoit la réponse d'une commande</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        static private eErrorCode SendUncryptedCommand(Rs232Itf rs232, byte deviceAddr, byte controllerAddr, byte cctalkCmd, byte[] optionalData, out byte[] optionalResponse, UInt32 timeoutMs)
        {
            //construction de la trame à envoyer
            byte dataLength = 0;         //Longueur du champ "Data"  
            optionalResponse = null;

            //Verif param
            if (optionalData != null && optionalData.Length > 250)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "SendCommand ERROR too much data " + optionalData.Length.ToString());
                return eErrorCode.TooMuchData;
            }

            // The 250 limit keeps the cast to byte lossless and the frame plus checksum at most 4
            // + 250 + 1 = 255 bytes, the low-level limit.
            if (optionalData != null)
            {
                dataLength = (byte)optionalData.Length;
            }

            // Frame: destination, data length, source (controller), command, then data; the
            // checksum is appended by the low-level send.
            byte[] emitBuffer = new byte[4 + dataLength];

            emitBuffer[0] = deviceAddr;       //adresse du "slave" 
            emitBuffer[1] = dataLength;       //longueur des données a envoyer
            emitBuffer[2] = controllerAddr;   //adresse du "control device"
            emitBuffer[3] = cctalkCmd;        //commande cctalk

            if(optionalData!=null)
            {
                Array.Copy(optionalData, 0, emitBuffer, 4, dataLength);    //les données a envoyer a la fin de "message"
            }

            //On envoi la commande "encapsulée" dans le protocole "nor model" RS232
            eErrorCode ret = SendUncryptedCommand(rs232, emitBuffer, 0, emitBuffer.Length, out byte[] recvBuffer, timeoutMs);
            if (ret != eErrorCode.Ok)
            {
                return ret;
            }

            //Verifier que l'adresse du controller est acheminée jusqu'à la fin (preuve que la carte electronique a les interrupteurs sur 1)
            if (recvBuffer[0] != controllerAddr)
            {
                // A reply whose destination byte is not the controller address is rejected before
                // its data is used.
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "SendCommand ERROR bad address byte. Read 0x" + recvBuffer[0].ToString("X") + ", expected " + controllerAddr.ToString("X"));
                return eErrorCode.BadAdress;
            }

            //Collecter les eventuelles réponses
            dataLength = recvBuffer[1];
            // Reply data starts at index 4, after destination, length, source and header.
            if (dataLength > 0)
            {
                optionalResponse = new byte[dataLength];
                Array.Copy(recvBuffer, 4, optionalResponse, 0, dataLength);
            }
            return eErrorCode.Ok;
        }

        /// <summary>
        /// Execute une commande cctalk (cryptée)
        /// </summary>
        /// <param name="rs232">Objet Rs232Itf pour accéder a l'equipement</param>
        /// <param name="cryptKey">Clef de cryptage</param>
        /// <param name="deviceAddr">Adresse du "slave"</param>
        /// <param name="controllerAddr">Adresse du "control device"</param>
        /// <param name="cctalkCmd">Numero de commande cctalk</param>
        /// <param name="optionalData">Buffer de données optionnelle a envoyer</param>
        /// <param name="optionalResponse">Buffer optionnel de données retournees par l'appareil</param>
        /// <param name="timeoutMs">timeout en millisecondes a quand on recoit la réponse d'une commande</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        static private eErrorCode SendCryptedCommand(Rs232Itf rs232, byte[] cryptKey, byte deviceAddr, byte controllerAddr, byte cctalkCmd, byte[] optionalData, out byte[] optionalResponse, UInt32 timeoutMs)
        {
            //construction de la trame à envoyer
            byte dataLength = 0;         //Longueur du champ "Data"  
            // Unlike the plain path, a missing port is caught here before any frame is built.
            optionalResponse=null;

            //Verif param
            if (rs232 == null)
                return eErrorCode.OpenPort;

            //Verif param
            if (optionalData != null && optionalData.Length > 250)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "SendCryptedCommand ERROR too much data " + optionalData.Length.ToString());
                return eErrorCode.TooMuchData;
            }

            if (optionalData != null)
                dataLength = (byte)optionalData.Length;

            //Construction de la trame cctalk
            byte[] emitBuffer = new byte[3 + dataLength + 2];

            // Encrypted frame is 3 + data + 2 bytes: destination, length, CRC low byte, command,
            // data, CRC high byte; e.g. 5 bytes with no data.
            emitBuffer[0] = deviceAddr;       //adresse du "slave" 
            emitBuffer[1] = dataLength;       //longueur des données a envoyer
            // Placeholder only. Index 2 and the last byte are excluded from the CRC and
            // overwritten with its result.
            emitBuffer[2] = 0;                //Emplacement pour le CRC16
            emitBuffer[3] = cctalkCmd;        //commande cctalk

            // The data must be in place before the CRC pass. The CRC must be written before
            // encryption because it is computed over plain bytes. Encryption then covers index 2
            // onward, dataLength + 3 bytes, leaving destination and length in clear.
            if(optionalData != null)
                Array.Copy(optionalData, 0, emitBuffer, 4, dataLength);    //les données a envoyer a la fin de "message"

            //calcul de la "signature" de la trame et ajout dans emitBuffer
            ComputeCRC16ToBuffer(emitBuffer);

            //cryptage de la trame cctalk
            CCTalkCrypt.encryptBNV(cryptKey, emitBuffer, 2, dataLength + 3);

            //emission de la trame crypté sur le port rs232
            eErrorCode result = SendCryptedCommand(rs232, emitBuffer, 0, emitBuffer.Length, out byte[] recvBuffer, timeoutMs);
            // The reply is handled in mirror order: bytes 0 and 1 stay as received, everything
            // from index 2 is decrypted, and only then is the CRC checked.
            if (result != eErrorCode.Ok)
                return result;


            //Decryptage de la donnée
            CCTalkCrypt.decryptBNV(cryptKey, recvBuffer, 2, recvBuffer.Length-2);

            //Verification du checksum
            result = CheckCRC16FromBuffer(recvBuffer);
            if (result != eErrorCode.Ok)
                return result;

            //Collecter les eventuelles réponses
            dataLength = recvBuffer[1];
            // Data is read from index 4 after decryption; a zero length leaves the response null.
            if (dataLength > 0)
            {
                optionalResponse = new byte[dataLength];
                Array.Copy(recvBuffer, 4, optionalResponse, 0, dataLength);
            }
            return eErrorCode.Ok;
        }
        #endregion
        
        #region Rs232 Emit/Recv Low level

        /// <summary>
        /// Emit a command to an rs232 port and wait the response (non crypted mode)
        /// </summary>
        /// <param name="emitBuffer">trame a emettre</param>
        /// <param name="offset">Offset dans la trame a émettre pour la commencer</param>
        /// <param name="length">nombre de bytes a emettre</param>
        /// <param name="recvBuffer">Le buffer contenant la réponse</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        static private eErrorCode SendUncryptedCommand(Rs232Itf rs232, byte[] emitBuffer, int offset, int length, out byte[] recvBuffer, UInt32 timeoutMs)
        {
            recvBuffer = null;

            //Verif param
            if (rs232 == null)
                return eErrorCode.OpenPort;

            if (emitBuffer == null)
                return eErrorCode.BadParam;

            if (offset > emitBuffer.Length)
                return eErrorCode.BadParam;

            // These checks guard the copy and write below; callers already keep frames within 255
            // bytes.
            if (offset + length > emitBuffer.Length)
                return eErrorCode.BadParam;

            //verif pas trop de donnees
            if (length > 255)
                return eErrorCode.BadParam;

            //ajout du checksum en derniere position du buffer emitBuffer
            byte[] followBuffer = new byte[length + 1];
            // The frame is copied into a buffer one byte longer, so the caller's array is left
            // unchanged and the checksum takes the extra byte.
            Array.Copy(emitBuffer, offset, followBuffer, 0, length);

            // Checksum over the whole frame; e.g. 4 frame bytes become a 5-byte transmission.
            followBuffer[length] = ComputeCRC(followBuffer, 0, length);
            length++;

            //emission sur le port rs232
            eErrorCode result = writeData(rs232, followBuffer, 0, length);
            if (result != eErrorCode.Ok)
                return result;

            //Buffer pour recevoir la trame
            byte[] recvBuf = new byte[256];
            // recvLen starts at the capacity, and readData replaces it with the actual frame
            // length.
            int recvLen = recvBuf.Length;

            //reception de la reponse dans 'recvBuf'
            result = readData(rs232, recvBuf, 0, ref recvLen, timeoutMs);
            if (result != eErrorCode.Ok)
                return result;

            //calcul du CRC de ce qu'on a recu
            byte length2 = recvBuf[1];      //lecture du champ "Data length"
            // The checksum follows the data at index 4 + length; e.g. 2 data bytes put it at index
            // 6 of a 7-byte frame.
            byte readCRC = recvBuf[4 + length2];  //lecture du CRC dans la trame
            byte calcCRC = ComputeCRC(recvBuf, 0, length2 + 4); //calcul du CRC
            if (calcCRC != readCRC)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "SendCommand ERROR received CRC mismatch, read 0x" + readCRC.ToString("X") + ", expected 0x" + calcCRC.ToString("X"));
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "SendCommand ERROR raw data " + LogFile.BufferToString(recvBuf, 0, recvLen));
                return eErrorCode.BadCRC;
            }

            //Ok tout est cool on retourne la reponse
            recvBuffer = new Byte[recvLen];
            Array.Copy(recvBuf, recvBuffer, recvLen);

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, CCTalk.ModuleName, "SendCommand DEBUG received " + LogFile.BufferToString(recvBuf, 0, recvLen));
            return eErrorCode.Ok;
        }

        /// <summary>
        /// Emit a command to an rs232 port and wait the response (crypted mode)
        /// </summary>
        /// <param name="emitBuffer">trame a emettre</param>
        /// <param name="offset">Offset dans la trame a émettre pour la commencer</param>
        /// <param name="length">nombre de bytes a emettre</param>
        /// <param name="recvBuffer">Le buffer contenant la réponse</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        static private eErrorCode SendCryptedCommand(Rs232Itf rs232, byte[] emitBuffer, int offset, int length, out byte[] recvBuffer, UInt32 timeoutMs)
        {
            // No checksum is added or checked here. The CRC-16 travels inside the encrypted frame
            // and is checked by the caller after decryption.
            recvBuffer = null;

            //Verif param
            if (rs232 == null)
                return eErrorCode.OpenPort;

            if (emitBuffer == null)
                return eErrorCode.BadParam;

            if (offset > emitBuffer.Length)
                return eErrorCode.BadParam;

            if (offset + length > emitBuffer.Length)
                return eErrorCode.BadParam;

            //verif pas trop de donnees
            if (length > 255)
                return eErrorCode.BadParam;

            //emission sur le port rs232
            eErrorCode result = writeData(rs232, emitBuffer, offset, length);
            if (result != eErrorCode.Ok)
                return result;

            //Buffer pour recevoir la trame
            byte[] recvBuf = new byte[256];
            int recvLen = recvBuf.Length;

            //reception de la reponse dans 'recvBuf'
            result = readData(rs232, recvBuf, 0, ref recvLen, timeoutMs);
            if (result != eErrorCode.Ok)
                return result;

            //Ok tout est cool on retourne la reponse
            recvBuffer = new Byte[recvLen];
            Array.Copy(recvBuf, recvBuffer, recvLen);

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, CCTalk.ModuleName, "SendCommand DEBUG received " + LogFile.BufferToString(recvBuf, 0, recvLen));
            return eErrorCode.Ok;
        }

        /// <summary>
        /// Emission d'une trame sur le port serie
        /// </summary>
        /// <param name="emitBuf">Buffer a emettre sur le port serie</param>
        /// <param name="offset">offset a utiliser dans emitBuffer pour commence l'emission</param>
        /// <param name="length">Longueur a emettre</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        static private eErrorCode writeData(Rs232Itf rs232, byte[] emitBuf, int offset, int length)
        {
            // Every byte sent is read back from the line: exactly length echo bytes within 200 ms,
            // compared before any reply is awaited. The input is flushed first so stale bytes are
            // not taken as echo or reply.
            int ret;

            //Buffer pour l'echo
            byte[] loopbackBuf = new byte[256];

            //log
            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, CCTalk.ModuleName, "writeData() DEBUG Send command:" + LogFile.BufferToString(emitBuf, offset, length));

            //vider le buffer de lecture
            rs232.Flush();

            //Emission de la commande
            ret = rs232.WriteData(emitBuf, offset, length);
            // A short write is treated as a failed emission; no echo is awaited.
            if (ret != length)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "writeData() ERROR failed to write " + length.ToString() + " bytes, written " + ret.ToString() + " - port disconnected ? ");
                return eErrorCode.Emit;
            }

            //Recevoir le data loopback, verifier qu'on recoit la meme chose qu'on a envoyé
            if (rs232.ReadData(loopbackBuf, 0, length, CCTalk.LoopbackTimeout) == false)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "writeData ERROR timeout waiting loopback");
                return eErrorCode.LoopbackTimeout;
            }

            // A mismatch means the line did not carry the frame as sent, so no reply is read.
            if (CompareArrays(emitBuf, offset, length, loopbackBuf, 0, length) == false)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "writeData ERROR sent " + LogFile.BufferToString(emitBuf, offset, length) + ", received " + LogFile.BufferToString(loopbackBuf, 0, length));
                return eErrorCode.LoopbackData;
            }

            return eErrorCode.Ok;
        }

        /// <summary>
        /// Attend une réponse cctalk sur le port rs232
        /// </summary>
        /// <param name="recvBuf">Buffer ou la reponse sera placée</param>
        /// <param name="offset">Offset dans 'recvBuf'</param>
        /// <param name="length">Longeur dans 'recvBuf'</param>
        /// <returns>Code d'erreur (eErrorCode.Ok ou autre)</returns>
        //-------------------------------------------------------------------------------------------
        static private eErrorCode readData(Rs232Itf rs232, byte[] recvBuf, int offset, ref int length, UInt32 timeoutMs)
        {
            //Première étape, recevoir
            //les 5 premiers octets CCTalk
            if (rs232.ReadData(recvBuf, offset, 5, timeoutMs) == false)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "readData ERROR timeout waiting reply");
                return eErrorCode.DataTimeout;
            }

            //Deuxième étape, si CCTalk 'Data Length' est non nul, recevoir 'Data length' + CRC
            byte DataLength = recvBuf[offset + 1];
            // Every frame has at least 5 bytes, so those are read first and byte 1 tells how many
            // data bytes follow. Lengths of 250 or more are refused, keeping 5 + length inside the
            // 256-byte buffer.
            if (DataLength >= 250)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "readData() Too much data: " + DataLength.ToString() + " bytes");
                return eErrorCode.TooMuchData;
            }

            //temporisations co
            if (DataLength > 0 && rs232.ReadData(recvBuf, offset + 5, DataLength, CCTalk.TimeoutDataOnce + DataLength * CCTalk.TimeoutDataEach) == false)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "readData ERROR timeout waiting data");
                return eErrorCode.DataTimeout;
            }

            // Reported frame length, e.g. 3 data bytes give 8. Those 3 bytes were allowed 200 + 3
            // × 10 = 230 ms.
            length = 5 + DataLength;
            return eErrorCode.Ok;
        }

        #endregion Rs232 Emit/Recv Low level

        #region private static crc fuctions

        /// <summary>
        /// Calcul du checksum de la 'trame' cctalk
        /// </summary>
        /// <param name="buffer">Buffer sur lequel on doit calculer le checksum</param>
        /// <param name="offset">offset a utiliser dans 'buffer'</param>
        /// <param name="length">longueur dans 'buffer'</param>
        /// <returns>Le checksum</returns>
        //-------------------------------------------------------------------------------------------
        static private byte ComputeCRC(byte[] buffer, int offset, int length)
        {
            // Simple checksum: the byte that brings the sum of all frame bytes to 0 modulo 256.
            // Byte additions wrap, e.g. 2, 0, 1, 254 sum to 1, so 255 is returned.
            byte crc = 0;    //valeur calculée
            for (int i = 0; i < length; i++)
            {
                crc += buffer[offset + i];
            }
            // A zero sum needs checksum 0; (byte)(256 - 0) would wrap to 0 as well.
            if (crc == 0)
                return 0;

            return (byte)(256 - crc);
        }
        #endregion private static crc fuctions

        //
        //  CRC-16 citt

        private static ushort ComputeCRC16(byte[] buffer, int offset, int length)
        {
            ushort crc = 0;    //valeur calculée
            for (int i = offset; i < length+offset; i++)
            {
                crc = CRC16.update_crc_ccitt(crc, buffer[i]);
            }
            return crc;
        }

        static private void ComputeCRC16ToBuffer(byte[] buffer)
        {
            // CRC-16 over every byte except index 2 and the last, which receive the result: low
            // byte at index 2, high byte last.
            ushort crc = 0;    //valeur calculée
            crc = CRC16.update_crc_ccitt(crc, buffer[0]);
            crc = CRC16.update_crc_ccitt(crc, buffer[1]);
            for (int i = 3; i < buffer.Length-1; i++)
            {
                crc = CRC16.update_crc_ccitt(crc, buffer[i]);
            }
            buffer[2] = (byte)(crc);
            buffer[buffer.Length-1] = (byte)(crc >> 8);
        }

        static private eErrorCode CheckCRC16FromBuffer(byte[] buffer)
        {
            ushort crc = 0;    //valeur calculée
            crc = CRC16.update_crc_ccitt(crc, buffer[0]);
            crc = CRC16.update_crc_ccitt(crc, buffer[1]);
            for (int i = 3; i < buffer.Length-1; i++)
            {
                crc = CRC16.update_crc_ccitt(crc, buffer[i]);
            }
            // The received CRC is rebuilt from the same two positions: high byte last, low byte at
            // index 2.
            ushort responseCRC = (ushort)(buffer[buffer.Length - 1] << 8);
            responseCRC |= (ushort)buffer[2];

            if (responseCRC != crc)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "CheckCRC16FromBuffer ERROR crc do not match, read "+ responseCRC.ToString() + ", calc "+ crc.ToString());
                LogFile.WriteLine(LogFile.eLogLevel.NOTICE, CCTalk.ModuleName, "CheckCRC16FromBuffer raw buffer is " + LogFile.BufferToString(buffer));
                return eErrorCode.BadCRC;
            }
            return eErrorCode.Ok;
        }

        #region private static utility
        //-------------------------------------------------------------------------------------------
        /// <summary>
        /// CompareArrays
        /// </summary>
        /// <param name="buffer1"></param>
        /// <param name="offset1"></param>
        /// <param name="length1"></param>
        /// <param name="buffer2"></param>
        /// <param name="offset2"></param>
        /// <param name="length2"></param>
        /// <returns></returns>
        //-------------------------------------------------------------------------------------------
        static private bool CompareArrays(byte[] buffer1, int offset1, int length1, byte[] buffer2, int offset2, int length2)
        {
            // If both are null
            if (buffer1 == null && buffer2 == null)
                return true;

            // Check the length
            if (length1 != length2)
                return false;

            // If the same object
            if (length1 == length2 && length1 == 0)
                return true;

            // An index past either array, or only one array null, throws here and is reported as a
            // mismatch rather than propagated.
            try
            {
                for (int i = 0; i < length1; i++)
                {
                    if (buffer1[offset1 + i] != buffer2[offset2 + i])
                        return false;
                }
                return true;
            }
            catch (Exception e)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, CCTalk.ModuleName, "CompareArrays ERROR failed with exception " + e.Message);
                return false;
            }
        }
        #endregion private static utility

    }
}
