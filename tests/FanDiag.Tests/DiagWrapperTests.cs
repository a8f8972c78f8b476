/*
 * Exercises DiagWrapper against the simulated fan board. Each test makes a fresh temporary folder
 * the working directory, writes the board file and, when given, the fan configuration XML, then
 * checks what the wrapper returns. Configured pairs that setup with one GetConfiguration call, so
 * RunTest always runs on a wrapper that has already read the fan list, as Program does.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Torritix.Common.DiagWrapper.Helper;
using Xunit;

// The tests change the working directory, which the whole process shares.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FanDiag.Tests
{
    public class DiagWrapperTests
    {
        /// <summary>
        /// The board in every folder: the module loads once per AppDomain, so it reads only the first.
        /// </summary>
        internal const string Board = "FAN0=4800\nFAN1=0\n";

        /// <summary>
        /// FAN0 works and FAN1 is stalled on the board, while FAN9 is listed here but absent from
        /// the board, so FanController.Check throws for it.
        /// </summary>
        internal const string Configuration = "<Fans>"
            + "<Device><FanName>CPU Fan</FanName><DeviceMnemonic>FAN0</DeviceMnemonic><Commodity>Fan</Commodity></Device>"
            + "<Device><FanName>Stalled Fan</FanName><DeviceMnemonic>FAN1</DeviceMnemonic><Commodity>Fan</Commodity></Device>"
            + "<Device><FanName>Missing Fan</FanName><DeviceMnemonic>FAN9</DeviceMnemonic><Commodity>Fan</Commodity></Device>"
            + "</Fans>";

        /// <summary>
        /// Makes a new temporary folder the working directory, with the board every test uses and,
        /// when given, a fan_configuration.xml.
        /// </summary>
        internal static string EnterFolder(string controller, string configuration)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            if (controller != null)
                File.WriteAllText(Path.Combine(folder, "fan_controller.txt"), controller);
            if (configuration != null)
                File.WriteAllText(Path.Combine(folder, "fan_configuration.xml"), configuration);
            // FanController opens fan_controller.txt by a relative path, so the working directory
            // picks which board it reads.
            Directory.SetCurrentDirectory(folder);
            return folder;
        }

        static DiagWrapper Configured()
        {
            EnterFolder(Board, Configuration);
            DiagWrapper wrapper = new DiagWrapper();
            wrapper.GetConfiguration();
            return wrapper;
        }

        [Fact]
        public void GetConfigurationReturnsALinePerFan()
        {
            EnterFolder(Board, Configuration);
            // Each expected line is name, name and commodity, with no mnemonic; Missing Fan is
            // listed although the board lacks FAN9.
            using (DiagWrapper wrapper = new DiagWrapper())
                Assert.Equal("CPU Fan,CPU Fan,Fan\nStalled Fan,Stalled Fan,Fan\nMissing Fan,Missing Fan,Fan\n", wrapper.GetConfiguration());
        }

        [Fact]
        public void GetConfigurationWithoutConfigurationFileIsEmpty()
        {
            EnterFolder(Board, null);
            using (DiagWrapper wrapper = new DiagWrapper())
                Assert.Equal("", wrapper.GetConfiguration());
        }

        [Fact]
        public void RunTestPassesAWorkingFan()
        {
            List<int> percents = new List<int>();
            using (DiagWrapper wrapper = Configured())
            {
                // FAN0 reads 4800*50/100 = 2400 rpm at half duty and 4800 at full; 2400 > 0 and
                // 4800 > 2400, so it passes.
                Assert.True(wrapper.RunTest(0, "CPU Fan", data => percents.Add(data.PercentageComplete)));
                Assert.Equal("Fan Test Passed", wrapper.GetResults());
                var result = Assert.Single(wrapper.GetResultList());
                Assert.Equal("D0000", result.Item3);
                Assert.Equal(STATUSCODE.PASSED, result.Item5);
            }
            // Progress is expected only at the start and end of a test: 0, then 100.
            Assert.Equal(new[] { 0, 100 }, percents);
        }

        [Fact]
        public void GetResultsIsReadOnce()
        {
            using (DiagWrapper wrapper = Configured())
            {
                wrapper.RunTest(0, "Nope", data => { });
                Assert.Equal("Fan Test Failed", wrapper.GetResults());
                // The second read comes back empty, so a result text can be fetched only once.
                Assert.Equal("", wrapper.GetResults());
            }
        }

        /// <summary>
        /// Each row gives an input, the code expected in Item3 and the expected number of progress
        /// callbacks. An unknown name or test id gets no callbacks. The stalled fan (0 then 0 rpm)
        /// and the fan the board lacks (Check throws IOException) each get two.
        /// </summary>
        [Theory]
        [InlineData(0, "Nope", "D0007", 0)]
        [InlineData(1, "CPU Fan", "D0006", 0)]
        [InlineData(0, "Stalled Fan", "D0001", 2)]
        [InlineData(0, "Missing Fan", "D0502", 2)]
        public void RunTestReportsAFailure(int testId, string fan, string code, int callbacks)
        {
            int called = 0;
            using (DiagWrapper wrapper = Configured())
            {
                Assert.False(wrapper.RunTest(testId, fan, data => called++));
                var result = Assert.Single(wrapper.GetResultList());
                Assert.Equal(code, result.Item3);
                Assert.Equal(STATUSCODE.FAILED, result.Item5);
            }
            Assert.Equal(callbacks, called);
        }

        [Fact]
        public void SetCancelFlagStopsARunningTest()
        {
            using (DiagWrapper wrapper = Configured())
            {
                // 200 ms falls inside the first settle wait of about 10 × 50 = 500 ms, before any
                // speed is read.
                Thread cancel = new Thread(() => { Thread.Sleep(200); wrapper.SetCancelFlag(true); });
                cancel.Start();
                Assert.False(wrapper.RunTest(0, "CPU Fan", data => { }));
                cancel.Join();
                // A cancelled test is expected to report the same code as the stalled fan.
                Assert.Equal("D0001", Assert.Single(wrapper.GetResultList()).Item3);
            }
        }

        [Fact]
        public void SetCancelFlagAfterDisposeThrows()
        {
            DiagWrapper wrapper = new DiagWrapper();
            wrapper.Dispose();
            // The test expects SetCancelFlag on a disposed wrapper to throw
            // NullReferenceException.
            Assert.Throws<System.NullReferenceException>(() => wrapper.SetCancelFlag(true));
        }
    }
}
