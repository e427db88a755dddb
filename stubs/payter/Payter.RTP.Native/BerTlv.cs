// Stand-in for the Payter vendor SDK (namespace Payter.RTP.Native): a minimal BER-TLV list with the members
// 005's CBThread calls (Decode, AddBcdTag, Encode, CreateEMVPaymentTxnData).
using System;
using System.Collections.Generic;
using System.IO;

namespace Payter.RTP.Native
{
    public class BerTlv
    {
        /// <summary>EMV tag "Amount, Authorised" (n12, BCD on 6 bytes).</summary>
        private const uint AmountAuthorisedTag = 0x9F02;
        /// <summary>EMV tag "Transaction Type" (00 = purchase).</summary>
        private const uint TransactionTypeTag = 0x9C;

        private readonly List<KeyValuePair<uint, byte[]>> m_items = new List<KeyValuePair<uint, byte[]>>();

        /// <summary>Appends the items found in data[offset, offset + length). Throws on malformed data.</summary>
        public void Decode(byte[] data, int offset, int length)
        {
            int end = offset + length;
            int i = offset;
            while (i < end)
            {
                uint tag = data[i++];
                if ((tag & 0x1F) == 0x1F)
                {
                    do
                    {
                        tag = (tag << 8) | data[i];
                    }
                    while ((data[i++] & 0x80) != 0);
                }
                int len = data[i++];
                if ((len & 0x80) != 0)
                {
                    int count = len & 0x7F;
                    len = 0;
                    for (int k = 0; k < count; k++)
                        len = (len << 8) | data[i++];
                }
                if (i + len > end)
                    throw new InvalidDataException("BER-TLV value runs past the end of the data");
                byte[] value = new byte[len];
                Array.Copy(data, i, value, 0, len);
                i += len;
                Set(tag, value);
            }
        }

        /// <summary>Sets tag to value written as BCD on lengthBytes bytes (1234 on 6 bytes: 00 00 00 00 12 34).</summary>
        public void AddBcdTag(uint tag, uint value, int lengthBytes)
        {
            byte[] bcd = new byte[lengthBytes];
            ulong v = value;
            for (int k = lengthBytes - 1; k >= 0; k--)
            {
                bcd[k] = (byte)((v % 10) | ((v / 10 % 10) << 4));
                v /= 100;
            }
            if (v != 0)
                throw new ArgumentOutOfRangeException(nameof(value), "value does not fit in " + lengthBytes + " BCD bytes");
            Set(tag, bcd);
        }

        public byte[] Encode()
        {
            MemoryStream ms = new MemoryStream();
            foreach (var item in m_items)
            {
                uint tag = item.Key;
                if (tag > 0xFFFFFF) ms.WriteByte((byte)(tag >> 24));
                if (tag > 0xFFFF) ms.WriteByte((byte)(tag >> 16));
                if (tag > 0xFF) ms.WriteByte((byte)(tag >> 8));
                ms.WriteByte((byte)tag);
                int len = item.Value.Length;
                if (len < 0x80)
                {
                    ms.WriteByte((byte)len);
                }
                else if (len <= 0xFF)
                {
                    ms.WriteByte(0x81);
                    ms.WriteByte((byte)len);
                }
                else
                {
                    ms.WriteByte(0x82);
                    ms.WriteByte((byte)(len >> 8));
                    ms.WriteByte((byte)len);
                }
                ms.Write(item.Value, 0, len);
            }
            return ms.ToArray();
        }

        /// <summary>The data of a purchase of amountCents: transaction type and amount authorised, then extra (already TLV) if any.</summary>
        public static byte[] CreateEMVPaymentTxnData(uint amountCents, byte[] extra)
        {
            BerTlv txn = new BerTlv();
            txn.Set(TransactionTypeTag, new byte[] { 0x00 });
            txn.AddBcdTag(AmountAuthorisedTag, amountCents, 6);
            if (extra != null)
                txn.Decode(extra, 0, extra.Length);
            return txn.Encode();
        }

        private void Set(uint tag, byte[] value)
        {
            int index = m_items.FindIndex(item => item.Key == tag);
            if (index >= 0)
                m_items[index] = new KeyValuePair<uint, byte[]>(tag, value);
            else
                m_items.Add(new KeyValuePair<uint, byte[]>(tag, value));
        }
    }
}
