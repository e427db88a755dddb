/*
 * Computes a CCITT CRC-16, polynomial 0x1021, most significant bit first, through a 256-entry
 * table. The static constructor fills the table once, before the first call to update_crc_ccitt.
 * Callers start from 0 and fold in one byte per call.
 */
using System;

namespace payment_device_notereader_cctalk
{
    /// <summary>
    /// Application, bibliotheque, pour Calculer CRC16
    /// </summary>
    internal class CRC16
    {
        #region attributs

        /// <summary>
        /// XORed in after a left shift whenever the bit shifted out is set.
        /// </summary>
        const ushort P_CCITT = 0x1021;
        /* ccitt crc16 lookup table              */
        static ushort[] crc_tabccitt;
        #endregion attributs

        #region static Constructeur
        //-------------------------------------------------------------------------------------------
        // Constructeur static
        //-------------------------------------------------------------------------------------------
        static CRC16()
        {
            init_crcccitt_tab();
        }
        #endregion static Constructeur

        #region static
        /* ====================================================== */
        /* simple 8 bitwise generation of the CCITT 16 bit lookup table */
        /* ====================================================== */
        static private void init_crcccitt_tab()
        {
            int i, j;
            ushort crc, c;


            crc_tabccitt = new UInt16[256];
            for (i = 0; i < 256; i++)
            {
                crc = 0;
                // Puts the byte in the high 8 bits so it lines up with the top bit of crc; entry i
                // is the CRC of byte i alone, starting from zero.
                c = (ushort)(((uint)i) << 8);
                for (j = 0; j < 8; j++)
                {
                    if (((crc ^ c) & 0x8000) != 0)
                    {
                        crc = (ushort)((crc << 1) ^ P_CCITT);
                    }
                    else
                    {
                        crc = (ushort)(crc << 1);
                    }
                    c = (ushort)(c << 1);
                }
                crc_tabccitt[i] = crc;
            }

        }
        #endregion static

        #region public static

        /* ====================================================== */
        /* compute a CCITT crc on a buffer and return result in host order */
        /* ====================================================== */
        public static UInt16 update_crc_ccitt(UInt16 crc, byte c)
        {
            ushort short_c, tmp;

            short_c = c;

            // The table index is the high byte of crc XORed with the input byte. Example: crc=0
            // and c=0x01 give index 1, so the result is table[1], which is 0x1021.
            tmp = (ushort)((crc >> 8) ^ short_c);
            crc = (ushort)((crc << 8) ^ crc_tabccitt[tmp]);
            return crc;
        }
        #endregion public static

    }
}
