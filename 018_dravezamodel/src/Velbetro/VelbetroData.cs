namespace draveza.model.Velbetro
{
    public enum VelbetroBoardType : byte
    {
        /// <summary>
        /// Byte-backed, so each value fits one byte; PC's 0x45 sits between Board4 and Board5.
        /// </summary>
        PC = 0x45, // 69

        // Coin Changer Boards
        Board1 = 0x41, // 65
        Board2 = 0x42, // 66
        Board3 = 0x43, // 67
        Board4 = 0x44, // 68

        // Democoins
        Board5 = 0x46, // F
        Board6 = 0x47, // G

        // Cashflow SMART Hopper
        Board7 = 0x48, // H
        Board8 = 0x49, // I
        Board9 = 0x4A, // J 
        Board10 = 0x4B, // K
    }

    public class VelbetroBoardInformation
    {
        public int BoardId { get; set; }
        public int Version { get; set; }
    }
}
