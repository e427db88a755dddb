/*
 * Holds a board's id and version, decoded from an answer payload.
 */
using System;
using Draveza.Board;

namespace VelbeTro.Command
{
    public class BoardInformation
    {
        public int BoardId { get; set; }
        public int Version { get; set; }
        public bool Build(byte[] data)
        {
            // Any input other than exactly four bytes is rejected, and BoardId and Version keep
            // their values. Bytes 0–1 give the id and bytes 2–3 give the version.
            if (data == null ||data.Length != 4)
                return false;
            BoardId = FrameHelpers.GetIntegerFromBase64ASCIIBytes(new byte[] { data[0], data[1] });
            Version= FrameHelpers.GetIntegerFromBase64ASCIIBytes(new byte[] { data[2], data[3] });
            return true;
        }
    }
}
