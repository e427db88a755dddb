using System;

namespace payment_device_nayaxmarshall
{

public static class CRC16
    {
        private static UInt16[] crc16_table = new UInt16[256]; /* CRC lookup table */
        private static bool crc16_table_computed = false; /* is the table "digested" ? */

        /*
	    Ref. CCITT CRC-16

	    poly 	(hex) = 0x1021 		x16+x12+x5+1
	    init 	(hex) = 0x0000
	    refIn 	        = false
	    refOut          = false
	    xorOut 	(hex) = 0x0000
        */
        public static UInt16 CRC16_CCITT(Byte[] Buffer, Int32 index, Int32 length)
        {
            UInt16 crc = 0;

            // Calcul CRC sur la longueur
            for (UInt16 Cpt = 0; Cpt < length; Cpt++)
            {
                // Calcul CRC retenu
                crc = Update_CRC16(crc, Buffer[index + Cpt]);
            }

            // Renvoi CRC16
            return crc;
        }


        /// <summary>
        /// Update CRC with byte c
        /// </summary>
        /// <param name="crc"></param>
        /// <param name="c"></param>
        /// <returns></returns>
        private static UInt16 Update_CRC16(UInt16 crc, Byte c)
        {
            UInt16 tmp;

            UInt16 shortC = (UInt16)(((UInt16)c) & 0xFF);
            
            // The table is filled on first use. After that, every byte costs one lookup.
            if (!crc16_table_computed)
                init_crc16_table();

            // crc >> 8 is at most 0xFF, so the index always fits the 256-entry table.
            tmp = (UInt16)((crc >> 8) ^ shortC);
            crc = (UInt16)((crc << 8) ^ crc16_table[tmp]);

            return crc;
        }

        private static void init_crc16_table()
        {


            for (Int16 i = 0; i < 256; i++)
            {
                Int32 j;
                UInt16 crc = 0;
                UInt16 c = (UInt16)(i << 8);

                for (j = 0; j < 8; j++)
                {
                    if (((crc ^ c) & 0x8000) != 0)
                        crc = (UInt16)((crc << 1) ^ 0x1021);
                    else
                        crc = (UInt16)(crc << 1);
                    c = (UInt16)(c << 1);
                }

                // Each entry is i taken as the high byte and pushed through 8 shifts. Entry 0 is 0
                // and entry 1 is 0x1021.
                crc16_table[i] = crc;
            }

            crc16_table_computed = true;
        }


    }

}
