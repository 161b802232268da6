using System.Runtime.InteropServices;

namespace MimeNix
{
    /// <summary>
    /// The first part of the game's physics page (Local\acpmf_physics) up to clutch. Wheel arrays
    /// run fl, fr, rl, rr. The private arrays hold the spans the logger does not read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    struct ACCPhysicsData
    {
        public int packetId;
        public float gas;
        public float brake;
        public float fuel;
        public int gear;
        public int rpms;
        public float steerAngle;
        public float speedKmh;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] velocity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] accG;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] wheelSlip;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] wheelLoad;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] wheelsPressure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] wheelAngularSpeed;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] tyreWear;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] tyreDirtyLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] tyreCoreTemperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] camberRAD;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] suspensionTravel;
        public float drs;
        public float tc;
        public float heading;
        public float pitch;
        public float roll;
        public float cgHeight;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public float[] carDamage;
        public int numberOfTyresOut;
        /// <summary>
        /// pitLimiterOn through rideHeight, not read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 28)]
        private byte[] pitLimiterToRideHeight;
        public float turboBoost;
        /// <summary>
        /// ballast through brakeTemp, not read.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 84)]
        private byte[] ballastToBrakeTemp;
        public float clutch;
    }
}
