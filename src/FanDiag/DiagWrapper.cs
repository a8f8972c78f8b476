/*
 * Runs a fan diagnostic through a native test object that lives in unmanaged memory, allocated in
 * the constructor and freed by Dispose. GetConfiguration has to run before RunTest: it calls the
 * native TestSetup, then reads fan_configuration.xml and fills FanIds, which RunTest uses to
 * accept a fan name and turn it into the device mnemonic passed to native code. RunTest reports
 * progress through the caller's callback and leaves its outcome in a summary string and a tuple
 * list, read back by GetResults and GetResultList. The mutex serializes RunTest and TestSetup
 * calls on the shared native object.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Torritix.Common.DiagWrapper.Helper;

namespace FanDiag
{
    public class DiagWrapper : IDisposable
    {
        /// <summary>
        /// Set to null by ReleaseResources, so no method that dereferences it may run after
        /// Dispose.
        /// </summary>
        private unsafe Diagnostic.TestEvent* FanTest; //To be deleted after use
        private Mutex mut = new Mutex();

        int _testId;
        string _devId;

        /// <summary>
        /// Maps fan name to device mnemonic. It stays empty until GetConfiguration succeeds, so
        /// RunTest rejects every id before that.
        /// </summary>
        Dictionary<string, string> FanIds = new Dictionary<string, string>();
        public CallbackData callbackState; //Calback data to be sent via events
        public string TestResults;
        /// <summary>
        /// Each tuple holds test id, the caller's device id, result code, message and status.
        /// RunTest replaces the list with a new one on every call.
        /// </summary>
        public List<Tuple<int, string, string, string, STATUSCODE>> TestResultList;

        //Class to test a specific fan based on the device Id passed into RunTest()
        public unsafe DiagWrapper()
        {
            // AllocHGlobal returns uninitialised memory, so the next line writes a freshly
            // constructed value into the block before any use.
            FanTest = (Diagnostic.TestEvent*)Marshal.AllocHGlobal(sizeof(Diagnostic.TestEvent)).ToPointer();
            *FanTest = new Diagnostic.TestEvent();
            TestResults = "";
            GC.KeepAlive(this);
        }

        private unsafe void ReleaseResources()
        {
            Marshal.FreeHGlobal((IntPtr)FanTest);
            FanTest = null;
            if (mut != null)
                mut.Dispose();
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe Boolean RunTest(int testId, string devId, RunTestCallback RunTestcb)
        {
            TestResults = "";
            Boolean RtrnValue = false;

            // Check if the DeviceID is valid
            if (devId == null || !FanIds.ContainsKey(devId))
            {
                Console.WriteLine("Invalid Fan Device ID");
                TestResults = "Fan Test Failed";
                TestResultList = new List<Tuple<int, string, string, string, STATUSCODE>>();
                Tuple<int, string, string, string, STATUSCODE> Result = new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0007", "Fan - Invalid Device ID", STATUSCODE.FAILED);
                TestResultList.Add(Result);
                return false;
            }

            _testId = testId;
            // _devId keeps the mnemonic, not the caller's fan name.
            _devId = FanIds[devId];

            TestResultList = new List<Tuple<int, string, string, string, STATUSCODE>>();

            // Check if the testId is valid
            if (testId != 0)
            {
                Tuple<int, string, string, string, STATUSCODE> Result = new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0006", "Fan - Invalid test Id.", STATUSCODE.FAILED);
                TestResultList.Add(Result);

            }
            // Check if the device Id is valid
            if (devId == null)
            {
                Tuple<int, string, string, string, STATUSCODE> Result = new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0007", "Fan - Invalid device Id.", STATUSCODE.FAILED);
                TestResultList.Add(Result);

            }
            if (devId == "")
            {
                Tuple<int, string, string, string, STATUSCODE> Result = new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0008", "Fan - Invalid device Id.", STATUSCODE.FAILED);
                TestResultList.Add(Result);
            }

            if (TestResultList.Count != 0)
            {
                return false;
            }

            // The native call takes an ANSI copy of the mnemonic; both the catch path and the
            // normal path free it after the call.
            IntPtr unsafePointer = Marshal.StringToHGlobalAnsi(FanIds[devId]);
            byte* unsafeString = (byte*)unsafePointer.ToPointer();

            callbackState = new CallbackData
            {   //initialize the callback data.
                PercentageComplete = 0,
                TestStartTime = DateTime.UtcNow,
                DevId = devId,
                TestId = testId,
                TestName = "Fans - Functional Tests",
                TestKey = "idiag.fan.test"
            };

            // The first callback reports 0% with the start time before the native test begins.
            RunTestcb(callbackState);

            mut.WaitOne();
            try
            {//Run the actual fan test
                RtrnValue = FanTest->RunTest(testId, unsafeString, 0);
            }
            catch (Exception ex)
            {
                mut.ReleaseMutex();
                Console.WriteLine(ex.Message);

                Marshal.FreeHGlobal(unsafePointer);

                TestResults = "Fan Test Failed";
                callbackState.PercentageComplete = 100; //Send a callback data over to the Diag UI to indicate testing is complete
                RunTestcb(callbackState);

                //add error code to list if it fails
                Tuple<int, string, string, string, STATUSCODE> Result = new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0502", "Fan - Unable to determine fan speeds", STATUSCODE.FAILED);
                TestResultList.Add(Result);
                return RtrnValue;
            }
            mut.ReleaseMutex();

            Marshal.FreeHGlobal(unsafePointer);

            // A native true gives D0000/PASSED and a false gives D0001/FAILED; the list then holds
            // exactly one entry.
            if (RtrnValue)
            {//Test passed
                TestResults = "Fan Test Passed";

                //add error code to list if it passes
                Tuple<int, string, string, string, STATUSCODE> Result = new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0000", "Fan - testing success", STATUSCODE.PASSED);
                TestResultList.Add(Result);

            }
            else
            {//Test Failed
                TestResults = "Fan Test Failed";

                //add error code to list if it fails
                Tuple<int, string, string, string, STATUSCODE> Result = new Tuple<int, string, string, string, STATUSCODE>(testId, devId, "D0001", "Fan - testing fail", STATUSCODE.FAILED);
                TestResultList.Add(Result);

            }

            // The same CallbackData object is mutated and sent again, so a receiver that kept the
            // first reference sees these updates too.
            callbackState.PercentageComplete = 100; //Send a callback data over to the Diag UI to indicate testing is complete
            callbackState.TestEndTime = DateTime.UtcNow;
            RunTestcb(callbackState);

            GC.KeepAlive(this);
            return RtrnValue;
        }

        /// <summary>
        /// Returns the summary and clears it, so a second call returns "".
        /// </summary>
        public string GetResults()
        {
            string currResult = TestResults;
            TestResults = "";
            return currResult;
        }

        /// <summary>
        /// Returns the live list, which is null before the first RunTest and replaced, not cleared,
        /// by the next one.
        /// </summary>
        public List<Tuple<int, string, string, string, STATUSCODE>> GetResultList()
        {
            return TestResultList;
        }

        /// <summary>
        /// Returns "" when TestSetup throws or returns false, or when the file cannot be opened.
        /// The file name is relative to the current working directory. Each Device element adds a
        /// line; for example, FanName CPU and Commodity X give "CPU,CPU,X\n". A Device missing one
        /// of the child elements makes SelectSingleNode return null and the exception propagates.
        /// </summary>
        public unsafe string GetConfiguration()
        {
            string results = "";
            bool PassFail = false;

            mut.WaitOne();
            try
            {
                PassFail = FanTest->TestSetup();
            }
            catch (Exception ex)
            {
                mut.ReleaseMutex();
                Console.WriteLine(ex.Message);
                return results;
            }
            mut.ReleaseMutex();

            if (PassFail)
            {
                StreamReader sr = null;
                try
                {
                    sr = File.OpenText("fan_configuration.xml");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    GC.KeepAlive(this);
                    return results;
                }
                string txt = sr.ReadToEnd();
                sr.Close();
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(txt);
                XmlNodeList nodeList = xmlDoc.GetElementsByTagName("Device");
                for (int i = 0; i < nodeList.Count; i++)
                {
                    string fanName = nodeList[i].SelectSingleNode("FanName").InnerText;
                    string devMnemonic = nodeList[i].SelectSingleNode("DeviceMnemonic").InnerText;
                    // The indexer overwrites, so a repeated FanName keeps the last mnemonic.
                    // Entries from earlier calls are never removed.
                    FanIds[fanName] = devMnemonic;
                    results += fanName + ",";                //Fan Name
                    results += fanName + ",";                //Fan Name
                    results += nodeList[i].SelectSingleNode("Commodity").InnerText + "\n";

                }
            }
            GC.KeepAlive(this);
            return results;
        }

        public unsafe void SetCancelFlag([MarshalAs(UnmanagedType.U1)] Boolean cancel)
        {
            // This call does not take the mutex, so it can reach the native object while RunTest
            // holds it.
            FanTest->SetCancelFlag(cancel);
            GC.KeepAlive(this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With false nothing is released; the unmanaged block and mutex are freed only through
            // Dispose().
            if (disposing)
                ReleaseResources();
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
