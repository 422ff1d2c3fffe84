using System;

namespace SWModules
{
    /// <summary>
    /// The float's state variables, shared by every module.
    /// </summary>
    public static class SV
    {
        public static CPFStates CurrentState;

        /// <summary>
        /// The last pressure the CTD gave, in dbar; NaN until a CTD reply sets it.
        /// </summary>
        public static double Pressure = double.NaN;

        /// <summary>
        /// True while continuous profiling runs; nothing here starts it.
        /// </summary>
        public static bool InCPMode = false;

        public static bool ForceRecoveryMode = false;
    }

    public enum CPFStates
    {
        AscendingAnchor, AscendingPark, Ascending, AscendingInitial, Descending
    }

    /// <summary>
    /// The states of MSC.WaitForResponse.
    /// </summary>
    public enum WfrState
    {
        Undetermined, Busy, Done, Failed
    }

    /// <summary>
    /// One received message or queued file name, with when and in which state it came.
    /// </summary>
    public struct QRecord
    {
        public byte[] byteArray;
        public DateTime timeStamp;
        public CPFStates state;

        public void Update()
        {
            timeStamp = DateTime.Now;
            state = SV.CurrentState;
        }
    }
}
