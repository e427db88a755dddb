using System;
using System.Text;

namespace RALSALIA.OPI
{
    /// <summary>
    /// The bytes of one OPI message and their text. Messages declare encoding="UTF-8", so UTF-8
    /// is the one conversion both ways. A null array (no data received) gives an empty value.
    /// </summary>
    internal class ByteArray
    {
        private byte[] m_Value;

        public ByteArray(byte[] Value)
        {
            m_Value = Value ?? new byte[0];
        }

        public ByteArray(string Text)
        {
            m_Value = Encoding.UTF8.GetBytes(Text ?? "");
        }

        public byte[] Value
        {
            get { return m_Value; }
        }

        public string Text
        {
            get { return Encoding.UTF8.GetString(m_Value); }
        }

        public int Length
        {
            get { return m_Value.Length; }
        }
    }
}
