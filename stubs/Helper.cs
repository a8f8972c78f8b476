// Stand-in for the callback contract of the diagnostics UI's common helper library
// (Torritix.Common.DiagWrapper.Helper), which is outside code: only what DiagWrapper uses.
using System;

namespace Torritix.Common.DiagWrapper.Helper
{
    /// <summary>
    /// Progress of one test, sent to the UI through RunTestCallback.
    /// </summary>
    public class CallbackData
    {
        public int PercentageComplete { get; set; }
        public DateTime TestStartTime { get; set; }
        public DateTime TestEndTime { get; set; }
        public string DevId { get; set; }
        public int TestId { get; set; }
        public string TestName { get; set; }
        public string TestKey { get; set; }
    }

    public delegate void RunTestCallback(CallbackData callbackData);

    public enum STATUSCODE
    {
        PASSED,
        FAILED
    }
}
