/*
 * Builds and parses one Marshall frame: a little-endian length, options, ID, source, destination,
 * function code, optional data, then a 16-bit CRC. The length counts every byte after the length
 * field, CRC included. Outgoing packets are filled through the setters, and UpdateCrc must run
 * before ToByteArray, because ToByteArray writes the stored CRC rather than computing one.
 * Incoming frames go through FromByteArray. It zeroes the fields, checks the length against the
 * buffer size, reads each field and finally compares the stored CRC with one computed over all
 * bytes but the last two.
 */
using System;
using System.Collections.Generic;
using Elvotor.Util;

namespace payment_device_nayaxmarshall
{
    internal class MarshallPacket
    {
        /// <summary>
        /// Tag passed to every log line written by this class.
        /// </summary>
        string ModuleName = "MarshallPacket";

        // Length in Little Endian (U8[2], LSB first)
        ushort m_length;            //number of bytes

        // One Byte for Options
        byte m_options;

        // One byte ID packet
        byte m_ID;

        // Source address
        ushort m_source;            // Two bytes

        //Destination
        ushort m_destination;       // Two bytes

        //Function code, Uppresponse CODES > 0, CmdResponse CODE = 0
        //  UpCodes: 0x00=CmdResponse,0x01=Reset,0x05=FirmInfo,0X06=Config,0X07=Keepalive, 0X0a=TransferData,0X0b=Status, 0x80=MDBcommand
        byte m_functionCode;

        // Data field
        byte[] m_data;             // Variablelength //peut être null

        /// <summary>
        /// Goes right after the data in the frame. It is stale after any field changes, until
        /// UpdateCrc runs again.
        /// </summary>
        ushort m_crc;            // 16 bits CRC

        /// <summary>
        /// Result of FromByteArray. BAD_LENGTH means the length field disagrees with the buffer
        /// size, TOO_SHORT means the length is below the 9 fixed bytes, and BAD_CRC means the
        /// stored and computed CRC differ.
        /// </summary>
        public enum eErrorCode { OK, BAD_LENGTH, TOO_SHORT, BAD_CRC }

        /// <summary>
        ///  Constructeur
        /// </summary>
        public MarshallPacket()
        {
            // 9 is options, ID, source, destination and function code (7 bytes) plus the 2 CRC
            // bytes. With no data the frame is 11 bytes, with the CRC at offsets 9 and 10.
            m_length = 9;
            m_options = 0;
            m_ID = 0;
            m_source = 0;
            m_destination = 0;
            m_functionCode = 0;
            m_data = null;

            // m_crc is still 0 here, which does not matter because the CRC computation skips the
            // last two bytes.
            UpdateCrc();
        }

        /// <summary>
        ///  Accesseurs
        /// </summary>
        public ushort Length
        {
            get { return m_length; }
        }
        public byte Options
        {
            get { return m_options; }
            set { m_options = value; }
        }
        public byte ID
        {
            get { return m_ID; }
            set { m_ID = value; }
        }
        public ushort Source
        {
            get { return m_source; }
            set { m_source = value; }
        }
        public ushort Destination
        {
            get { return m_destination; }
            set { m_destination = value; }
        }
        public byte FunctionCode
        {
            get { return m_functionCode; }
            set { m_functionCode = value; }
        }
        public byte[] Data
        {
            get { return m_data; }
            set
            {
                m_data = value;
                // Keeps the length in step with the data: 3 data bytes give 12 and a 14-byte
                // frame. The value must not be null because its Length is read, and the CRC is not
                // refreshed here.
                m_length = (ushort)(9 + value.Length);
            }
        }



        public byte[] ToByteArray()
        {
            // The 2 length bytes plus the m_length bytes they count; with 3 data bytes that is 2 +
            // 12 = 14.
            byte[] Array = new byte[m_length + 2];

            ShortToByteArray(m_length, Array, 0);
            Array[2] = m_options;
            Array[3] = m_ID;
            ShortToByteArray(m_source, Array, 4);
            ShortToByteArray(m_destination, Array, 6);
            Array[8] = m_functionCode;
            if (m_data != null)
            {
                m_data.CopyTo(Array, 9);
            }
            // The CRC follows the data, or sits at offset 9 when m_data is null.
            ShortToByteArray(m_crc, Array, 9 + (m_data != null ? (int)m_data.Length : 0));

            return Array;
        }

        //Converti un tableau émis par QPOS en paquet Marshall
        public eErrorCode FromByteArray(byte[] buf)
        {
            // Every field is zeroed first, so after an early error return only the fields read so
            // far hold frame values.
            RAZ();

            // Lecture de la longueur
            int index = 0;
            m_length = ByteArrayToShort(buf, index);
            index += (int)2;

            // Verification longueur
            if (m_length != buf.Length - 2)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "FromByteArray() ERROR longueur incohérente. Lu: " + m_length + " octets, recus " + buf.Length + " octets");
                return eErrorCode.BAD_LENGTH;
            }

            // Checked after the size match, because a length under 9 cannot hold the fixed fields
            // and the CRC.
            if (m_length < 9)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "FromByteArray() ERROR buffer trop court. Lu: " + m_length + " octets");
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "Raw packet (" + buf.Length + " bytes) = " + LogFile.BufferToString(buf));
                return eErrorCode.TOO_SHORT;
            }

            // Data size. When it is 0, m_data stays null rather than becoming an empty array.
            int L = m_length - 9;

            m_options = buf[index++];
            m_ID = buf[index++];
            m_source = ByteArrayToShort(buf, index);
            index += 2;
            m_destination = ByteArrayToShort(buf, index);
            index += 2;
            m_functionCode = buf[index++];
            if (L > 0)
            {
                m_data = new byte[L];
                System.Array.Copy(buf, index, m_data, 0, L);
                index += L;
            }
            m_crc = ByteArrayToShort(buf, index);
            index += 2;

            //Controle CRC
            ushort crc = CRC16.CRC16_CCITT(buf, 0, buf.Length - 2);
            // Uses the same span as UpdateCrc, everything but the last two bytes. On a mismatch,
            // the fields parsed above are left in place.
            if (crc != m_crc)
            {
                LogFile.WriteLine(LogFile.eLogLevel.ERROR, ModuleName, "FromByteArray Erreur: CRC incorrect. Lu: " + m_crc.ToString("X") + " , recu " + crc.ToString("X"));
                return eErrorCode.BAD_CRC;
            }

            LogFile.WriteLine(LogFile.eLogLevel.DEBUG, ModuleName, "FromByteArray() NOTICE decoded successfully");
            Debug(LogFile.eLogLevel.DEBUG);

            return eErrorCode.OK;
        }

        #region Debug

        /// <summary>
        /// Logs the header fields in hex on one line, then the data bytes on a second line, or a
        /// no-data line when m_data is null.
        /// </summary>
        public void Debug(LogFile.eLogLevel logLevel)
        {
            LogFile.WriteLine(logLevel, ModuleName, "Contenu du paquet Marshall: length=" + m_length.ToString() + " options=0x" + m_options.ToString("X2") + " ID=0x" + m_ID.ToString("X2") + " Source=0x" + m_source.ToString("X4") + " Destination=0x" + m_destination.ToString("X4") + " functionCode=0x" + m_functionCode.ToString("X2"));

            if (m_data == null)
            {
                LogFile.WriteLine(logLevel, ModuleName, "Contenu du paquet Marshall: (pas de données)");
                return;
            }
            string str = "Contenu du paquet Marshall: data (" + m_data.Length + " octets) ";
            for (int i = 0; i < m_data.Length; i++)
            {
                str += "0x" + m_data[i].ToString("X2") + " ";
            }
            LogFile.WriteLine(logLevel, ModuleName, str);
        }
        #endregion


        #region Fonctions privées

        /// <summary>
        ///  RAZ des donnees du paquet
        /// </summary>
        void RAZ()
        {
            m_length = (ushort)0;
            m_options = (byte)0;
            m_ID = (byte)0;
            m_source = (ushort)0;
            m_destination = (ushort)0;
            m_functionCode = (byte)0;
            m_data = null;
            m_crc = (ushort)0;
        }

        /// <summary>
        ///  Calcul du CRC dans le paquet Marshall
        /// </summary>
        public void UpdateCrc()
        {
            // Serializes the packet with its old CRC, then computes the new one over all bytes
            // except those last two, so the old value never affects the result.
            byte[] buffer = ToByteArray();

            //Controle CRC
            m_crc = CRC16.CRC16_CCITT(buffer, 0, buffer.Length - 2);
        }

        void ShortToByteArray(ushort value, byte[] array, int index)
        {
            // Low byte first: 0x1234 is written as 0x34 then 0x12.
            array[index] = (byte)(value % 256);
            array[index + 1] = (byte)(value / 256);
        }

        ushort ByteArrayToShort(byte[] array, int index)
        {
            // Inverse of ShortToByteArray: the bytes 0x34, 0x12 read back as 0x1234.
            return (ushort)(array[index + 1] * 256 + array[index]);
        }
        #endregion
    }
}
