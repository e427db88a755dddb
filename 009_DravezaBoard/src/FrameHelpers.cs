using System.Collections.Generic;
using System.Text;

namespace Draveza.Board
{
    /// <summary>
    /// ASCII encodings of the frame fields. None of them produces 0x02 (the SOF).
    /// </summary>
    public static class FrameHelpers
    {
        /// <summary>RFC 4648 base64 alphabet; each character carries 6 bits.</summary>
        const string Base64Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";

        /// <summary>Zero-padded decimal digits, e.g. (7, 2) gives "07".</summary>
        public static IEnumerable<byte> IntegerToASCIIBytes(int value, int digits)
        {
            return Encoding.ASCII.GetBytes(value.ToString("D" + digits));
        }

        /// <summary>
        /// Decimal value of ASCII digits, each byte counting as (byte - '0'). A single byte ':' (0x3A) thus gives
        /// 10, which is how one byte carries coin channels 10 to 16 (':' to '@').
        /// </summary>
        public static int ASCIIBytesToInteger(byte[] digits)
        {
            int value = 0;
            foreach (var b in digits) value = value * 10 + (b - '0');
            return value;
        }

        /// <summary>The value on chars base64 characters, most significant first: (4095, 2) gives "//".</summary>
        public static IEnumerable<byte> GetBase64ASCIIBytes(int value, int chars)
        {
            byte[] result = new byte[chars];
            for (int i = chars - 1; i >= 0; i--)
            {
                result[i] = (byte)Base64Chars[value & 63];
                value >>= 6;
            }
            return result;
        }

        /// <summary>The value of base64 characters, most significant first; -1 if one is not base64.</summary>
        public static int GetIntegerFromBase64ASCIIBytes(byte[] chars)
        {
            int value = 0;
            foreach (var b in chars)
            {
                int digit = Base64Chars.IndexOf((char)b);
                if (digit < 0) return -1;
                value = value * 64 + digit;
            }
            return value;
        }
    }
}
