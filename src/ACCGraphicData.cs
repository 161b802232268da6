using System.Runtime.InteropServices;

namespace MimeNix
{
    /// <summary>
    /// The first part of the game's graphics page (Local\acpmf_graphics) up to playerCarID. The
    /// private arrays hold the spans the logger does not read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct ACCGraphicData
    {
        public int packetId;
        public AC_STATUS status;
        public int session;
        /// <summary>
        /// Lap time as text; holds '-' while there is none.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 30)]
        public byte[] currentTime;
        /// <summary>
        /// lastTime, bestTime and split, not read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 90)]
        private byte[] lapTimeTexts;
        public int completedLaps;
        public int position;
        public int iCurrentTime;
        public int iLastTime;
        public int iBestTime;
        public float sessionTimeLeft;
        public float distanceTraveled;
        public int isInPit;
        public int currentSectorIndex;
        public int lastSectorTime;
        public int numberOfLaps;
        /// <summary>
        /// tyreCompound and its alignment, not read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 68)]
        private byte[] tyreCompound;
        public float replayTimeMultiplier;
        public float normalizedCarPosition;
        /// <summary>
        /// activeCars, not read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        private byte[] activeCars;
        /// <summary>
        /// x, y, z for each of 60 cars, indexed playerCarID * 3.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 180)]
        public float[] carCoordinates;
        /// <summary>
        /// carID of 60 cars, not read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 240)]
        private byte[] carID;
        public int playerCarID;
    }
}
