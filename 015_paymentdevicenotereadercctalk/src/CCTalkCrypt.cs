/*
 * Scrambles or unscrambles, in place, a span of a ccTalk frame with a key of at least six bytes,
 * of which indices 0 to 5 are read. encryptBNV runs four stages: an XOR mask, bit reversal of
 * chosen bytes, a number of feedback shift passes over the whole span, and a second XOR mask.
 * decryptBNV runs the matching stages in the reverse order. Both methods share the three static
 * fields, so changing one changes both directions.
 */
namespace payment_device_notereader_cctalk
{
    /// <summary>
    /// Application / Bibliotheque pour crypter/decrypter les trames cctalk
    /// </summary>
    internal class CCTalkCrypt
    {
        /// <summary>
        /// Number of shift passes. Encrypt counts i up from 0 and decrypt counts down from this
        /// value minus one.
        /// </summary>
        static readonly byte rotatePlaces = 12;
        /// <summary>
        /// Indexed by (key[1] + k) % 10 to pick which bit of byte k joins the parity carried into
        /// the span.
        /// </summary>
        static readonly byte[] tapArray = new byte[] {7, 4, 5, 3, 1, 2, 3, 2, 6, 1};
        /// <summary>
        /// XORed with key[5]; bit (i + k) % 8 of the result decides whether the bit passed to the
        /// next byte is flipped.
        /// </summary>
        static readonly byte feedMasher = 0x63;

        /// <summary>
        /// Expects length of at least one and offset + length within the buffer, since each pass
        /// reads the last byte of the span.
        /// </summary>
        public static void encryptBNV(byte[] encryptKey, byte[] buffer, int offset, int length)
        {
            int i, k, bit, shiftval, FeedThru;

            // Example: key[0]=1 and key[4]=2 give 16+2=18, whose complement as a byte is 0xED.
            byte mask = (byte) (~(16 * encryptKey[0] + encryptKey[4]));
            for (i = offset; i < offset + length; i++)
            {
                buffer[i] ^= mask;
            }

            for (i = 0; i < length; i++)
            {
                // A byte whose position modulo 4 selects a set bit of key[3] is bit-reversed, so
                // 0x01 becomes 0x80.
                if ((encryptKey[3] & (1 << (i % 4))) != 0)
                {
                    bit = 0;
                    for (k = 0; k < 8; k++)
                    {
                        if ((buffer[offset + i] & (1 << k)) != 0)
                        {
                            bit += 128 >> k;
                        }
                    }

                    buffer[offset + i] = (byte)bit;
                }
            }
            //rotatePlaces...
            for (i = 0; i < rotatePlaces; i++)
            {
                // Seeds the carry with the last byte's low bit, then XORs in one tap bit from
                // every byte, giving a parity bit.
                FeedThru = (buffer[offset + length - 1] & 1) != 0 ? 128 : 0;

                for (k = 0; k < length; k++)
                {
                    if ((buffer[offset + k] & (1 << (tapArray[(encryptKey[1] + k) % 10]))) != 0)
                    {
                        FeedThru ^= 128;
                    }
                }

                // Shifts the span right as one long register: each byte takes the carry into bit 7
                // and hands on its own low bit, possibly flipped.
                for (k = 0; k < length; k++)
                {
                    shiftval = (buffer[offset + k] & 1) != 0 ? 128 : 0;
                    if (((encryptKey[5] ^ feedMasher) & (1 << ((i + k) % 8))) != 0)
                    {
                        shiftval ^= 128;
                    }

                    buffer[offset + k] = (byte)((buffer[offset + k] >> 1) + FeedThru);
                    FeedThru = (byte)shiftval;
                }
            }

            // Repeats key[2] in both nibbles; key[2]=3 gives 0x33.
            mask = (byte)(16 * encryptKey[2] + encryptKey[2]);//Note this is doing the masking in the wrong order
            for (i = offset; i < offset + length; i++)
            {
                buffer[i] ^= mask;
            }
        }

        /// <summary>
        /// Undoes encryptBNV stage by stage: the key[2] mask first, then the passes shifting left,
        /// the bit reversal, and the key[0]/key[4] mask last.
        /// </summary>
        public static void decryptBNV(byte[] decryptKey, byte[] buffer, int offset, int length)
        {
            int i, k, bit, shiftval, FeedThru;

            byte mask = (byte) (16 * decryptKey[2] + decryptKey[2]); //Note this is doing the masking in the wrong order
            for (i = offset; i < offset + length; i++)
            {
                buffer[i] ^= mask;
            }

            for (i = rotatePlaces - 1; i >= 0; i--)
            {
                FeedThru = (buffer[offset] & 0x80) != 0 ? 1 : 0;

                for (k = 0; k < length; k++)
                {
                    if ((buffer[offset + k] & (uint) (1 << ((tapArray[(decryptKey[1] + k) % 10]) - 1))) != 0)
                    {
                        FeedThru ^= 1;
                    }
                }

                // Walks from the last byte to the first so each byte's top bit moves down into the
                // low bit of the byte before it.
                for (k = length - 1; k >= 0; k--)
                {
                    shiftval = (buffer[offset + k] & 0x80) != 0 ? 1 : 0;
                    if (((decryptKey[5] ^ feedMasher) & (uint) (1 << ((i + k - 1) % 8))) != 0)
                    {
                        shiftval ^= 1;
                    }

                    buffer[offset + k] = ((byte) ((buffer[offset + k] << 1) + FeedThru));
                    FeedThru = (byte)shiftval;
                }
            }

            for (i = 0; i < length; i++)
            {
                if ((decryptKey[3] & (1 << (i % 4))) != 0)
                {
                    bit = 0;
                    for (k = 0; k < 9; k++)
                    {
                        if ((buffer[offset + i] & (1 << k)) != 0 )
                        {
                            bit += 128 >> k;
                        }
                    }

                    buffer[offset + i] = (byte)bit;
                }
            }

            mask = (byte)(~(16 * decryptKey[0] + decryptKey[4]));
            for (i = offset; i < offset + length; i++)
            {
                buffer[i] ^= mask;
            }
        }
    }
}
