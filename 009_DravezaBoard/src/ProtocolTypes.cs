namespace Draveza.Board
{
    public class ProtocolTypes
    {
        /// <summary>
        /// Start-of-frame marker. Received data is split into frames at every byte with this value.
        /// </summary>
        public const byte SOF = 2;

        public enum BoardType : byte
        {
            /// <summary>
            /// Source of every ack this side sends.
            /// </summary>
            PC = 0x45,
            Board1 = 0x41,
            Board2 = 0x42,
            Board3 = 0x43,
            Board4 = 0x44,
            Board5 = 0x46,
            Board6 = 0x47,
            Board7 = 0x48,
            Board8 = 0x49,
            Board9 = 0x4A,
            Board10 = 0x4B,
        }

        /// <summary>
        /// The device selected by the single data byte of SN (enable) and EN (disable). The values are ASCII
        /// letters (decided here; the board's own values are not in the code) so that they can never be the SOF.
        /// </summary>
        public enum Device : byte
        {
            CoinAcceptor = (byte)'C',
            BillValidator = (byte)'B',
        }

        public enum FrameType : byte
        {
            Ack = 0x41,
            Command = 0x43,
            CommandAnswer = 0x52,
            Notification = 0x4E,
        }

        public enum FrameState
        {
            FULL,
            PARTIAL,
            WRONG,
        }

        /// <summary>
        /// Not a severity scale; Log decides which levels pass.
        /// </summary>
        public enum LogLevel
        {
            None = 0,
            Debug,
            Message,
            Error,
        }

        public enum FrameError
        {
            None = 0,
            Crc = 1,
            /// <summary>
            /// Treated by the receiver as an incomplete frame while no later SOF follows.
            /// </summary>
            Length = 2,
            Address = 3,
            Parameter = 4,
            InUse = 5,
            BadType = 6,
        }

        public static char FrameError2ErrorCode(FrameError error)
        {
            switch (error)
            {
                case FrameError.None: return 'N';
                case FrameError.Crc: return 'C';
                case FrameError.Length: return 'L';
                case FrameError.Address: return 'A';
                case FrameError.Parameter: return 'P';
                case FrameError.InUse: return 'U';
                case FrameError.BadType: return 'T';

                // Unknown values map to 'N', the same as None.
                default: return 'N';
            }
        }
    }
}
