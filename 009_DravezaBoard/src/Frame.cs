using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using static Draveza.Board.ProtocolTypes;

namespace Draveza.Board
{
    /// <summary>
    /// One frame of the PC/board link. Every byte after the SOF is printable ASCII, so the only 0x02 in a frame is
    /// its first byte (the receiver cuts frames at every 0x02).
    ///
    /// Layout (decided here; the code around it fixes SOF, the type letters, the address letters, 12-bit ids,
    /// two-letter command ids, a length and a checksum, but not their order, widths or the checksum algorithm):
    ///
    ///   header  : SOF(0x02) Type(1) Source(1) Destination(1) Id(2 base64)
    ///   A (ack) : header Result('1' positive, anything else negative: the PC sends '0') ErrorCode(1, see FrameError2ErrorCode) Checksum(2 base64)
    ///   C, R, N : header CommandId(2 ASCII) Length(2 base64, number of data bytes) Data(Length bytes) Checksum(2 base64)
    ///
    /// - "base64" is the RFC 4648 alphabet (A-Z a-z 0-9 + /), 6 bits a character, most significant character first,
    ///   so 2 characters hold 0..4095 (FrameHelpers.GetBase64ASCIIBytes). Id is 1..4095, 0 means "not assigned".
    /// - Checksum: sum of all bytes before it, SOF included, modulo 4096, as 2 base64 characters.
    /// - An answer (R) carries the Id and CommandId of the command it answers; a notification (N) carries its own
    ///   Id and its notification id in the CommandId place. An ack carries the Id of the frame it acknowledges.
    /// - BuildFromRaw reports: Length while the candidate is shorter than its header/length say (more bytes may
    ///   come), Parameter for an Id or length that does not decode (not base64, or Id 0) or for bytes beyond the
    ///   checksum, Crc for a wrong checksum, Address for a Source/Destination that is no BoardType.
    ///   The header fields are kept even on error, so that a negative ack can be sent to the Id and source.
    /// </summary>
    public class Frame
    {
        /// <summary>SOF, type, source, destination, 2 id characters.</summary>
        public const int HeaderSize = 6;

        public int Id { get; set; }
        public byte Source { get; set; }
        public byte Destination { get; set; }
        public FrameType FrameType { get; set; }
        public string CommandId { get; set; }
        public int DataSize { get; set; }
        public byte[] Data { get; set; }

        /// <summary>The whole frame, SOF and checksum included.</summary>
        public byte[] Get()
        {
            List<byte> raw = new List<byte> { SOF, (byte)FrameType, Source, Destination };
            raw.AddRange(FrameHelpers.GetBase64ASCIIBytes(Id, 2));
            raw.AddRange(GetBody());
            raw.AddRange(FrameHelpers.GetBase64ASCIIBytes(Checksum(raw, raw.Count), 2));
            return raw.ToArray();
        }

        /// <summary>True once the buffer holds the SOF and the type byte; sets FrameType from it.</summary>
        public bool CheckMinSize(List<byte> raw)
        {
            if (raw == null || raw.Count < 2) return false;

            FrameType = (FrameType)raw[1];
            return true;
        }

        /// <summary>Parses one candidate frame (from its SOF up to the next SOF or the end of the buffer).</summary>
        public FrameError BuildFromRaw(byte[] raw)
        {
            if (raw == null || raw.Length < HeaderSize) return FrameError.Length;

            FrameType = (FrameType)raw[1];
            Source = raw[2];
            Destination = raw[3];
            int id = FrameHelpers.GetIntegerFromBase64ASCIIBytes(new byte[] { raw[4], raw[5] });
            if (id > 0) Id = id;

            var error = ParseBody(raw, out int checksumIndex);
            if (error != FrameError.None) return error;
            if (raw.Length < checksumIndex + 2) return FrameError.Length;
            if (raw.Length > checksumIndex + 2) return FrameError.Parameter;

            if (FrameHelpers.GetIntegerFromBase64ASCIIBytes(new byte[] { raw[checksumIndex], raw[checksumIndex + 1] }) != Checksum(raw, checksumIndex))
                return FrameError.Crc;

            if (!Enum.IsDefined(typeof(BoardType), Source) || !Enum.IsDefined(typeof(BoardType), Destination))
                return FrameError.Address;

            if (id <= 0) return FrameError.Parameter;

            return FrameError.None;
        }

        /// <summary>Command id, length and data (C, R and N frames).</summary>
        protected virtual IEnumerable<byte> GetBody()
        {
            List<byte> body = new List<byte>(Encoding.ASCII.GetBytes((CommandId ?? "").PadRight(2).Substring(0, 2)));
            body.AddRange(FrameHelpers.GetBase64ASCIIBytes(Data?.Length ?? 0, 2));
            if (Data != null) body.AddRange(Data);
            return body;
        }

        /// <summary>Reads the body; checksumIndex is where the checksum starts (or would start).</summary>
        protected virtual FrameError ParseBody(byte[] raw, out int checksumIndex)
        {
            checksumIndex = HeaderSize + 4;
            if (raw.Length < checksumIndex) return FrameError.Length;

            CommandId = Encoding.ASCII.GetString(raw, HeaderSize, 2);
            int size = FrameHelpers.GetIntegerFromBase64ASCIIBytes(new byte[] { raw[HeaderSize + 2], raw[HeaderSize + 3] });
            if (size < 0) return FrameError.Parameter;

            DataSize = size;
            checksumIndex += size;
            if (raw.Length < checksumIndex) return FrameError.Length;

            Data = new byte[size];
            Array.Copy(raw, HeaderSize + 4, Data, 0, size);
            return FrameError.None;
        }

        static int Checksum(IEnumerable<byte> raw, int count)
        {
            return raw.Take(count).Sum(b => (int)b) % 4096;
        }

        public override string ToString()
        {
            return $"{(char)FrameType} {(char)Source}->{(char)Destination} #{Id} {CommandId} [{Encoding.ASCII.GetString(Data ?? new byte[0])}]";
        }
    }

    public class AckFrame : Frame
    {
        public bool Result { get; set; }
        public char ErrorCode { get; set; }

        public AckFrame()
        {
            FrameType = FrameType.Ack;
        }

        protected override IEnumerable<byte> GetBody()
        {
            return new byte[] { (byte)(Result ? '1' : '0'), (byte)ErrorCode };
        }

        protected override FrameError ParseBody(byte[] raw, out int checksumIndex)
        {
            checksumIndex = HeaderSize + 2;
            if (raw.Length < checksumIndex) return FrameError.Length;

            Result = raw[HeaderSize] == '1';
            ErrorCode = (char)raw[HeaderSize + 1];
            return FrameError.None;
        }

        public override string ToString()
        {
            return $"A {(char)Source}->{(char)Destination} #{Id} {(Result ? "OK" : "NOK")} {ErrorCode}";
        }
    }

    public class CommandFrame : Frame
    {
        public CommandFrame()
        {
            FrameType = FrameType.Command;
        }
    }

    public class CommandAnswerFrame : Frame
    {
        public CommandAnswerFrame()
        {
            FrameType = FrameType.CommandAnswer;
        }
    }

    public class NotificationFrame : Frame
    {
        public NotificationFrame()
        {
            FrameType = FrameType.Notification;
        }

        /// <summary>The notification id travels in the command id place.</summary>
        public string NotificationId => CommandId;
    }

    /// <summary>
    /// A frame waiting for its ack or answer: the receive side fills Data and sets Event.
    /// </summary>
    public class FrameInfos
    {
        public Frame Frame { get; }
        public byte[] Data { get; set; }
        public AutoResetEvent Event { get; } = new AutoResetEvent(false);

        public FrameInfos(Frame frame)
        {
            Frame = frame;
        }
    }
}
