// Stand-in for the fan controller device: a simulated board read from fan_controller.txt in the
// working directory, one fan a line MNEMONIC=RPM (the speed at full duty; 0 is a stalled fan).
using System.Collections.Generic;
using System.IO;

namespace Diagnostic
{
    public static class FanController
    {
        static Dictionary<string, int> fullRpm;
        static Dictionary<string, int> duty;

        /// <summary>
        /// Reads the board; returns false when fan_controller.txt is missing.
        /// </summary>
        public static bool Open()
        {
            if (!File.Exists("fan_controller.txt"))
                return false;
            fullRpm = new Dictionary<string, int>();
            duty = new Dictionary<string, int>();
            foreach (string line in File.ReadAllLines("fan_controller.txt"))
            {
                string[] parts = line.Split('=');
                if (parts.Length == 2)
                    fullRpm[parts[0].Trim()] = int.Parse(parts[1].Trim());
            }
            return true;
        }

        /// <summary>
        /// Forgets the board; harmless when repeated or before Open.
        /// </summary>
        public static void Close()
        {
            fullRpm = null;
            duty = null;
        }

        public static void SetDuty(string mnemonic, int percent)
        {
            Check(mnemonic);
            duty[mnemonic] = percent;
        }

        public static int ReadRpm(string mnemonic)
        {
            Check(mnemonic);
            int percent;
            duty.TryGetValue(mnemonic, out percent);
            return fullRpm[mnemonic] * percent / 100;
        }

        static void Check(string mnemonic)
        {
            if (fullRpm == null || !fullRpm.ContainsKey(mnemonic))
                throw new IOException("Fan controller has no fan " + mnemonic);
        }
    }
}
