/*
 * Writes a temporary NLog configuration with an in-memory target whose layout joins logger name,
 * level, message and exception message with bars. The library's NLog provider is pointed at it,
 * messages are logged through the library's LogManager, and the captured lines are read back. The
 * finally block sets NLog's global configuration back to null and deletes the file.
 */
using System;
using System.IO;
using System.Linq;

using Calbevia.DotNet.Logging;
using Calbevia.DotNet.Logging.LogProviders;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class LoggingTests
    {
        [Fact]
        public void Loggers_WriteThroughTheNLogConfigurationFile()
        {
            var strConfig = Path.Combine(Path.GetTempPath(), "calbevia-nlog-" + Guid.NewGuid() + ".config");
            File.WriteAllText(strConfig,
                @"<nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
                    <targets><target name=""mem"" xsi:type=""Memory"" layout=""${logger}|${level}|${message}|${exception:format=Message}"" /></targets>
                    <rules><logger name=""*"" minlevel=""Debug"" writeTo=""mem"" /></rules>
                  </nlog>");
            try
            {
                NLogLogManager.SetConfiguration(strConfig);
                var log = LogManager.GetCurrentClassLogger();

                log.Info("Hello {0}", 42);
                // An exception given as the only argument is taken as the exception, not as a
                // format argument. The message keeps its literal {0}, and "boom" lands in the last
                // field.
                log.Error("Failed {0}", new InvalidOperationException("boom"));
                // Trace is below the Debug minimum of the rule, so nothing is captured and
                // IsTraceEnabled is false.
                log.Trace("not written");

                var lines = NLog.LogManager.Configuration.FindTargetByName<NLog.Targets.MemoryTarget>("mem").Logs.ToList();
                Assert.False(log.IsTraceEnabled);
                Assert.Equal(new[]
                {
                    typeof(LoggingTests).FullName + "|Info|Hello 42|",
                    typeof(LoggingTests).FullName + "|Error|Failed {0}|boom",
                }, lines);
            }
            finally
            {
                NLog.LogManager.Configuration = null;
                File.Delete(strConfig);
            }
        }
    }
}
