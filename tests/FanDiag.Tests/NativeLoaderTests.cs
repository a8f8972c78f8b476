/*
 * Checks ModuleLoader and ModuleUninitializer from inside a fresh child AppDomain for each test,
 * where the static loaded flag starts false. Unloading that domain runs its registered cleanup
 * handlers. Probe is created in the child and called through a proxy. Recorder stays in the test's
 * domain, so calls from the child's handlers land in a list the test can read after unload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using NativeLoader;
using Xunit;

namespace FanDiag.Tests
{
    /// <summary>
    /// Lives in a child AppDomain, where the module has not been loaded yet.
    /// </summary>
    public class Probe : MarshalByRefObject
    {
        public string GetConfiguration()
        {
            // A new wrapper is made for each call, yet the loader's static state lives on in the
            // child domain between calls.
            using (DiagWrapper wrapper = new DiagWrapper())
                return wrapper.GetConfiguration();
        }

        /// <summary>
        /// Returns what the loader threw; a failed load leaves the module unloaded.
        /// </summary>
        public System.Exception Load(Func<bool> initialize, EventHandler cleanup)
        {
            try
            {
                ModuleLoader.Load(initialize, cleanup);
                return null;
            }
            catch (System.Exception exception)
            {
                // The exception is returned instead of thrown, so the test can inspect it as a
                // value carried back from the child domain.
                return exception;
            }
        }

        public void AddHandlers(Recorder recorder)
        {
            ModuleUninitializer._ModuleUninitializer.AddHandler((source, arguments) => recorder.Record("first"));
            ModuleUninitializer._ModuleUninitializer.AddHandler((source, arguments) => recorder.Record("second"));
        }
    }

    /// <summary>
    /// Lives in the test's domain and records what the child domain's handlers did.
    /// </summary>
    public class Recorder : MarshalByRefObject
    {
        public List<string> Calls = new List<string>();

        public void Record(string call)
        {
            Calls.Add(call);
        }
    }

    public class NativeLoaderTests
    {
        static void InChildDomain(Action<Probe> call)
        {
            // Copying the current setup gives the child the same base directory, so it can load
            // this test assembly.
            AppDomain domain = AppDomain.CreateDomain("child", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                call((Probe)domain.CreateInstanceAndUnwrap(typeof(Probe).Assembly.FullName, typeof(Probe).FullName));
            }
            finally
            {
                // Unloading in finally runs the child's cleanup handlers even when the call fails
                // an assertion.
                AppDomain.Unload(domain);
            }
        }

        [Fact]
        public void ModuleLoadsOnceAfterAFailedLoad()
        {
            string folder = DiagWrapperTests.EnterFolder(null, DiagWrapperTests.Configuration);
            string controller = Path.Combine(folder, "fan_controller.txt");
            InChildDomain(probe =>
            {
                // There is no board file yet, so the load fails and an empty configuration is
                // expected.
                Assert.Equal("", probe.GetConfiguration());
                File.WriteAllText(controller, DiagWrapperTests.Board);
                // With the board present, the earlier failed load is tried again and succeeds.
                Assert.StartsWith("CPU Fan,CPU Fan,Fan\n", probe.GetConfiguration());
                File.Delete(controller);
                // The board is gone, but loaded is already true, so initialize is not run again
                // and the fans still come back.
                Assert.StartsWith("CPU Fan,CPU Fan,Fan\n", probe.GetConfiguration());
            });
        }

        [Fact]
        public void HandlersRunAtUnloadNewestFirst()
        {
            Recorder recorder = new Recorder();
            InChildDomain(probe => probe.AddHandlers(recorder));
            // The handlers ran during Unload in the child; the list in this domain shows that the
            // one added last ran first.
            Assert.Equal(new[] { "second", "first" }, recorder.Calls);
        }

        [Fact]
        public void FailedCleanupKeepsBothExceptions()
        {
            InChildDomain(probe =>
            {
                ModuleLoadExceptionHandlerException exception = Assert.IsType<ModuleLoadExceptionHandlerException>(
                    probe.Load(() => false, (source, arguments) => { throw new IOException("cleanup failed"); }));
                Assert.IsType<NativeLoader.Exception>(exception.InnerException);
                string text = exception.ToString();
                // ToString is expected to wrap each exception's full text in start and end
                // markers.
                Assert.Contains("--- Start of primary exception ---\n" + exception.InnerException + "\n--- End of primary exception ---", text);
                Assert.Contains("--- Start of nested exception ---\n" + exception.NestedException + "\n--- End of nested exception ---", text);

                BinaryFormatter formatter = new BinaryFormatter();
                using (MemoryStream stream = new MemoryStream())
                {
                    // A serialization round trip must keep the nested exception as well as the
                    // primary one.
                    formatter.Serialize(stream, exception);
                    stream.Position = 0;
                    ModuleLoadExceptionHandlerException copy = (ModuleLoadExceptionHandlerException)formatter.Deserialize(stream);
                    Assert.Equal("cleanup failed", copy.NestedException.Message);
                }
            });
        }
    }
}
