using System.Runtime.InteropServices;

namespace MimeNix
{
    /// <summary>
    /// The part of the game's static page (Local\acpmf_static) that the logger reads. Text fields
    /// are NUL-padded UTF-16 byte arrays, decoded with Encoding.Unicode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct ACCStaticData
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] smVersion;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] acVersion;
        public int numberOfSessions;
        public int numCars;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 66)]
        public byte[] carModel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 66)]
        public byte[] track;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 66)]
        public byte[] playerName;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 66)]
        public byte[] playerSurname;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 66)]
        public byte[] playerNick;
        /// <summary>
        /// Alignment before sectorCount, not read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        private byte[] alignment;
        public int sectorCount;
    }
}
