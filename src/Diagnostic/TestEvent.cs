using System;
using System.Runtime.InteropServices;
using System.Threading;
using NativeLoader;

namespace Diagnostic
{
    /// <summary>
    /// The native fan test object; it holds only value-type fields, since DiagWrapper keeps it in
    /// unmanaged memory and calls it through a pointer.
    /// </summary>
    public struct TestEvent
    {
        private bool cancelFlag;

        /// <summary>
        /// Loads the fan controller once per AppDomain, closing it at unload; a failed load throws.
        /// </summary>
        public bool TestSetup()
        {
            ModuleLoader.Load(FanController.Open, (source, arguments) => FanController.Close());
            return true;
        }

        /// <summary>
        /// Drives the fan at 50% and then 100% duty; passes when the first speed is above zero and
        /// the second above the first. Returns false as soon as the cancel flag is seen.
        /// </summary>
        public unsafe bool RunTest(int testId, byte* devMnemonic, int flags)
        {
            string mnemonic = Marshal.PtrToStringAnsi((IntPtr)devMnemonic);

            FanController.SetDuty(mnemonic, 50);
            if (!Wait())
                return false;
            int halfSpeed = FanController.ReadRpm(mnemonic);

            FanController.SetDuty(mnemonic, 100);
            if (!Wait())
                return false;
            int fullSpeed = FanController.ReadRpm(mnemonic);

            return halfSpeed > 0 && fullSpeed > halfSpeed;
        }

        public void SetCancelFlag(bool cancel)
        {
            Volatile.Write(ref cancelFlag, cancel);
        }

        /// <summary>
        /// Waits about half a second for the fan to settle, checking the cancel flag every 50 ms;
        /// returns false when it is set.
        /// </summary>
        private bool Wait()
        {
            for (int i = 0; i < 10; i++)
            {
                if (Volatile.Read(ref cancelFlag))
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
