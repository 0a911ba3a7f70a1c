// Stand-in for the vendor's PLC library PLCAP and the WMX PLC device behind it, which can't be had here.
// It keeps the device's state in memory; the Raise methods play the device's side.
using System;

namespace PLCAP
{
    /// <summary>
    /// PLC设备（替身）
    /// </summary>
    public static class PLC
    {
        public enum EQPStatus : ushort
        {
            Initial = 0,
            Idle = 1,
            Run = 2,
            Down = 3,
            PM = 4
        }

        public static event Action<EQPStatus> EQPCurrentStatusChange;

        public static event Action<Module1._User, Module1.UserChageMode, string> UserChageIn;

        public static event Action<Module1._User, Module1.UserChageMode, string> UserChageOut;

        public static Alm Alm = new Alm();

        /// <summary>
        /// 两个Unit，各两个Cell
        /// </summary>
        public static UnitObject[] UnitObj = { new UnitObject(0, 2, "Loader"), new UnitObject(1, 2, "Stage") };

        public static bool 严重报警;

        public static bool 报警;

        public static bool[] Manual = { true };

        public static bool[] Auto = { false };

        public static void RaiseEQPCurrentStatusChange(EQPStatus Status) => EQPCurrentStatusChange?.Invoke(Status);

        public static void RaiseUserChageIn(Module1._User User, Module1.UserChageMode Mode, string LoginName) => UserChageIn?.Invoke(User, Mode, LoginName);

        public static void RaiseUserChageOut(Module1._User User, Module1.UserChageMode Mode, string LoginName) => UserChageOut?.Invoke(User, Mode, LoginName);
    }
}
