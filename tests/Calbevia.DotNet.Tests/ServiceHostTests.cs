/*
 * Exercises service discovery and hosting. The discovery test fills a temporary folder with the
 * library, NLog and System.Composition, then compiles into it one export signed with the
 * repository key, one unsigned export and a host program. It runs that program in its own process,
 * under mono when on Mono, and compares the output lines. The hosting test registers factories by
 * hand and checks the services the host builds, their start and stop forwarding, and group
 * filtering from the command line. Compile is also used by the console-menu tests.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

using Calbevia.DotNet.WindowsServiceHost;

using Microsoft.CSharp;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class ServiceHostTests
    {
        /// <summary>
        /// A service export; {0} is its service name.
        /// </summary>
        private const string EXPORT_SOURCE = @"
using Calbevia.DotNet.WindowsServiceHost;
[WindowsServiceHostInfo(""{0}"")]
public class {0}Service : WindowsServiceHostStartableSkeleton
{{
    public {0}Service() : base(null, null) {{ }}
}}";

        /// <summary>
        /// A host program like the example's: discovers the services in the folder given, then tries again.
        /// </summary>
        private const string DISCOVERY_SOURCE = @"
using System;
using System.Linq;
using Calbevia.DotNet.WindowsServiceHost;
public static class Program
{
    public static void Main(string[] args)
    {
        var folders = new[] { Tuple.Create(args[0], false) };
        var manager = new WindowsServicesManager().DiscoverServiceFactories(c => c, folders);
        Console.WriteLine(string.Join("","", manager.ServiceFactories.Select(f => f.Metadata.ServiceName)));
        try { manager.DiscoverServiceFactories(c => c, folders); }
        catch (ServiceFactoriesAlreadyDiscoveredException) { Console.WriteLine(""refused""); }
    }
}";

        /// <summary>
        /// Compiles the source into the file, against the library and System.Composition in <paramref name="libFolder"/>.
        /// </summary>
        internal static void Compile(string source, string file, string libFolder, string keyFile = null)
        {
            // References every DLL in the folder except the NLog ones, plus System and
            // System.Core. A file name ending in .exe makes an executable; anything else makes a
            // library.
            var references = Directory.GetFiles(libFolder, "*.dll").Where(f => !Path.GetFileName(f).StartsWith("NLog")).Concat(new[] { "System.dll", "System.Core.dll" }).ToArray();
            var parameters = new CompilerParameters(references, file) { GenerateExecutable = file.EndsWith(".exe") };
            if (keyFile != null)
            {
                // The key path is quoted so a path with spaces stays one option. The option signs
                // the compiled assembly with that key.
                parameters.CompilerOptions = "/keyfile:\"" + keyFile + "\"";
            }
            using (var provider = new CSharpCodeProvider())
            {
                var results = provider.CompileAssemblyFromSource(parameters, source);
                // On failure, the assert message lists every compiler error.
                Assert.False(results.Errors.HasErrors, string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>()));
            }
        }

        /// <summary>
        /// The library's key, kept in the repository.
        /// </summary>
        private static string KeyFile([CallerFilePath] string thisFile = null)
        {
            // CallerFilePath fills in this source file's path at compile time, so the key is found
            // two folders up only while the source tree is present.
            return Path.Combine(Path.GetDirectoryName(thisFile), "..", "..", "Calbevia.DotNet", "Calbevia.DotNet.snk");
        }

        /// <summary>
        /// Discovery runs in its own process, from a folder holding the library: the scanner's second
        /// app domain takes the base folder of the process's first one, where it loads NLog.
        /// </summary>
        [Fact]
        public void DiscoverServiceFactories_TakesOnlyExportsSignedWithTheLibraryKey_AndOnlyOnce()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ServiceHostTests-" + Guid.NewGuid().ToString("N"));
            string output;
            try
            {
                var exports = Path.Combine(folder, "exports");
                Directory.CreateDirectory(exports);
                // CodeBase is a URI, and LocalPath turns it into the folder path the DLLs are
                // copied from.
                var binFolder = Path.GetDirectoryName(new Uri(typeof(WindowsServicesManager).Assembly.CodeBase).LocalPath);
                foreach (var dll in new[] { "Calbevia.DotNet.dll", "NLog.dll" }.Concat(Directory.GetFiles(binFolder, "System.Composition.*.dll").Select(Path.GetFileName)))
                {
                    File.Copy(Path.Combine(binFolder, dll), Path.Combine(folder, dll));
                }
                Compile(string.Format(EXPORT_SOURCE, "SignedExport"), Path.Combine(exports, "SignedExport.dll"), folder, KeyFile());
                Compile(string.Format(EXPORT_SOURCE, "UnsignedExport"), Path.Combine(exports, "UnsignedExport.dll"), folder);
                var program = Path.Combine(folder, "Discovery.exe");
                Compile(DISCOVERY_SOURCE, program, folder);

                // The Mono.Runtime type exists only under Mono. There the launcher is started with
                // the program path as its first argument.
                var mono = Type.GetType("Mono.Runtime") != null;
                var start = new ProcessStartInfo(mono ? "mono" : program, (mono ? "\"" + program + "\" " : "") + "\"" + exports + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                };
                using (var process = Process.Start(start))
                {
                    // Standard output is read to the end, then standard error, and both are joined
                    // so errors show up in the compared text.
                    output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }

            // Only the signed export is listed, and the second discovery is refused. Line breaks
            // of either kind are dropped by the split.
            Assert.Equal(new[] { "SignedExport", "refused" }, output.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void Host_BuildsOneServicePerFactoryOfItsGroup_ForwardingToTheManualSkeleton()
        {
            var calls = new List<string>();
            // First is registered by name alone. Second gets attribute metadata placing it in the
            // group "Grouped".
            var manager = new WindowsServicesManager()
                .AddServiceFactory("First", a => calls.Add("start First"), () => calls.Add("stop First"))
                .AddServiceFactory(new WindowsServiceHostInfoAttribute("Second") { ServiceGroups = new[] { "Grouped" } },
                    a => calls.Add("start Second " + a.Length), () => calls.Add("stop Second"));
            // The export of a hand-added factory is the skeleton itself, and it is disposed after
            // the check.
            using (var export = manager.ServiceFactories.First().CreateExport())
            {
                Assert.IsType<WindowsServiceHostStartableSkeleton>(export.Value);
            }

            // With no arguments, the host builds one service per factory whatever its group.
            var host = new WindowsServicesHost(manager, null);
            var services = host.CreateServices();

            Assert.Equal(new[] { "First", "Second" }, services.Select(s => s.ServiceName));
            Assert.All(services, s => Assert.True(s.CanStop));
            var second = (IWindowsServiceHostStartable)services[1];
            Assert.Same(host, second.ServiceHost);
            // OnStart hands the start delegate an empty argument array, so it records "start
            // Second 0". OnStop reaches the stop delegate.
            second.OnStart();
            second.OnStop();
            Assert.Equal(new[] { "start Second 0", "stop Second" }, calls);

            // -sg:<group>, as the installer writes it into the command line of an installed service.
            var grouped = new WindowsServicesHost(manager, null, "/ServiceStartupMode=Manual", "-sg:grouped");
            // Only Second matches -sg:grouped, so the group name is matched without regard to
            // case.
            Assert.Equal("Second", grouped.CreateServices().Single().ServiceName);
        }
    }
}
