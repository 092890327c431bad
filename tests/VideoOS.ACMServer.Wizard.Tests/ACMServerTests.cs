/*
 * Checks the wizard's ACM Server model end to end: fetching plugin definitions over HTTP, saving
 * servers to the registry and reading them back, and installing definitions into a MIP plugins
 * folder. The servers are real HTTP listeners on a loopback port picked by FreePort. One is
 * StandInServer, fed from a JSON file; the other is RefusingServer, which refuses every request.
 * Each test sets m_strType from its definition before it writes to the registry, so Dispose can
 * remove that type's registry key and settings folder even when an assertion fails partway. Each
 * instance works under its own temporary root and random name, so runs do not share folders or
 * plugin names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

using Microsoft.Win32;

using ACMSPluginSettings = Calbevia.ACMServer.MipPlugin.Settings.ACMSPluginSettings;
using Calbevia.ACMServer.Stub;
using VideoOS.ACMServer.Wizard.ACMServerModel;

using Xunit;

using Server = VideoOS.ACMServer.Wizard.ACMServerModel.ACMServer;

namespace VideoOS.ACMServer.Wizard.Tests
{
    /// <summary>
    /// The wizard's jobs on the (emulated) registry, temporary folders and the stand-in ACM Server.
    /// </summary>
    public class ACMServerTests : IDisposable
    {
        /// <summary>
        /// Parent key of the per-type entries. Dispose deletes REG_KEY_ACMSERVERS\&lt;type&gt;, and
        /// one test deletes that key to install with no entry for the host.
        /// </summary>
        private const string REG_KEY_ACMSERVERS = @"SOFTWARE\VideoOS\VideoOSACMServerMipPlugin\ACMServers";

        /// <summary>
        /// The build folder has no trailing separator, so Path.GetFileName on it yields the
        /// folder's own name rather than an empty string. Data\AccessControl.json is read from
        /// under it.
        /// </summary>
        private static readonly string s_strBinDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>
        /// A fresh temporary root per test instance holds saved definition files and the MIPPlugins
        /// install target, and Dispose removes it.
        /// </summary>
        private readonly string m_strRoot = Path.Combine(Path.GetTempPath(), "wizard-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The random suffix keeps each test's plugin name apart from names left in the registry by
        /// other runs.
        /// </summary>
        private readonly string m_strName = "Wizard Test " + Guid.NewGuid().ToString("N").Substring(0, 8);
        // The wizard ships the plugin files; run from its build folder it takes them from beside it.
        private readonly string m_strShippedDir = InstallUtils.getMipPluginFilesDir();
        /// <summary>
        /// Type of the definition a test registers. While it is null, Dispose leaves the registry
        /// and the settings folders alone.
        /// </summary>
        private string m_strType;

        public void Dispose()
        {
            if (m_strType != null)
            {
                // Passing false means a missing key raises no exception, since a test may fail
                // before it writes the key.
                Registry.LocalMachine.DeleteSubKeyTree(REG_KEY_ACMSERVERS + "\\" + m_strType, false);
                // The type's settings folder under the common application data folder is removed
                // as well, so an install interrupted by a failed assertion leaves nothing behind.
                string strSettings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VideoOS\\ACMServers", m_strType);
                if (Directory.Exists(strSettings))
                {
                    Directory.Delete(strSettings, true);
                }
            }
            // The install tests create the shipped-files folder, so Dispose deletes it along with
            // the root whenever it exists.
            foreach (string strDir in new[] { m_strRoot, m_strShippedDir })
            {
                if (Directory.Exists(strDir))
                {
                    Directory.Delete(strDir, true);
                }
            }
        }

        /// <summary>
        /// Binding port 0 makes the OS choose a free loopback port. The number is read back and the
        /// listener stopped, so the server started next can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int nPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return nPort;
        }

        /// <summary>
        /// A server that answers every request 401 with an error body, noting each request.
        /// </summary>
        private sealed class RefusingServer : IDisposable
        {
            /// <summary>
            /// Dispose closes this listener. Closing it makes the blocked GetContext throw, which
            /// ends the serving loop.
            /// </summary>
            private readonly HttpListener m_listener = new HttpListener();

            public RefusingServer(int nPort)
            {
                m_listener.Prefixes.Add($"http://127.0.0.1:{nPort}/");
                m_listener.Start();
                // Requests are served on a background thread, so the constructor returns at once
                // and the thread cannot keep the test process alive.
                new Thread(() =>
                {
                    try
                    {
                        while (true)
                        {
                            HttpListenerContext context = m_listener.GetContext();
                            // The lock guards additions to the list, because this thread writes it
                            // while the test thread reads it.
                            lock (Requests)
                            {
                                // Each entry is the method, path and raw body joined by spaces, so
                                // a token request reads "POST /ACMServer/token grant_type=...".
                                Requests.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd());
                            }
                            byte[] abBody = Encoding.UTF8.GetBytes("{\"Message\":\"A valid bearer token is required.\"}");
                            // Every request gets 401, token requests included, so a client that
                            // fetches a token and retries is refused again.
                            context.Response.StatusCode = 401;
                            context.Response.ContentType = "application/json";
                            context.Response.OutputStream.Write(abBody, 0, abBody.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // The listener was closed.
                    }
                }) { IsBackground = true }.Start();
            }

            public List<string> Requests { get; } = new List<string>();

            public void Dispose()
            {
                m_listener.Close();
            }
        }

        [Fact]
        public void AServersDefinitionsAreFetchedAndRememberedInTheRegistry()
        {
            int nPort = FreePort();
            // The JSON file served here yields one definition named Demo Door Access with one
            // plugin, which the assertions below rely on.
            using (var server = new StandInServer(nPort, Path.Combine(s_strBinDir, "Data", "AccessControl.json")))
            {
                server.Start();

                // The third argument turns SSL off. That is why the definition's Uri starts with
                // http and the registry copy reads UseSSL as false.
                var acmServer = Server.FromNetwork("127.0.0.1", nPort, false);
                Assert.False(acmServer.IsInError, acmServer.ErrorMessage);
                PluginDefinition definition = Assert.Single(acmServer.Plugins);
                Assert.Equal("Demo Door Access", definition.Name);
                Assert.Equal("127.0.0.1", definition.HostName);
                Assert.Equal($"http://127.0.0.1:{nPort}/", definition.Uri);
                Assert.Single(definition.Plugins);
                // Fetching definitions installs nothing on disk.
                Assert.False(acmServer.IsInstalledOnDisk);

                // Set before the registry write, so Dispose cleans up the type's key.
                m_strType = definition.Type;
                acmServer.ToRegistry(add: false);
                var fromRegistry = Server.FromRegistry().Single(s => s.NameOrIP == "127.0.0.1");
                Assert.Equal(nPort, fromRegistry.Port);
                Assert.False(fromRegistry.UseSSL);
                // Writing the server records host, port and SSL, but it does not mark the
                // definition itself as installed.
                Assert.False(definition.IsInstalledInRegistry);

                // A server read back from the registry gets its definitions from the network again.
                Assert.True(Server.FromNetwork(ref fromRegistry));
                Assert.Equal(definition.Id, fromRegistry.Plugins.Single().Id);
            }

            // The listener was disposed at the end of the using block, so the same port now
            // refuses the connection. The fetch ends in the contact error with an empty plugin
            // list.
            var unreachable = Server.FromNetwork("127.0.0.1", nPort, false);
            Assert.True(unreachable.IsInError);
            Assert.Equal(Properties.Resources.ACMServer_ErrorMessage_CouldNotContactACMServer, unreachable.ErrorMessage);
            Assert.Empty(unreachable.Plugins);
        }

        [Fact]
        public void AServerThatRefusesTheSavedCredentialsIsInError()
        {
            // Mono's emulated registry answers key names in lower case, so the name is lower case
            // for the type read back from it to name the saved file's folder.
            int nPort = FreePort();
            // The credentials given here are the ones the token request below must carry.
            var definition = new PluginDefinition { Name = m_strName.ToLowerInvariant(), HostName = "127.0.0.1", Username = "wizard", Password = "s3cret" };
            m_strType = definition.Type;
            // Registers a server at the refusing listener's port with this single definition. The
            // definition, credentials included, is then written under the root before any request
            // is made.
            new Server { NameOrIP = "127.0.0.1", Port = nPort, Plugins = { definition } }.ToRegistry(add: false);
            Assert.True(definition.ToFile(m_strRoot));

            using (var server = new RefusingServer(nPort))
            {
                // The token is asked for with the saved credentials and the call retried once;
                // the second refusal is an error, not an empty configuration.
                var fromRegistry = Server.FromRegistry().Single(s => s.NameOrIP == "127.0.0.1");
                Assert.False(Server.FromNetwork(ref fromRegistry));
                Assert.Equal(Properties.Resources.ACMServer_ErrorMessage_CouldNotContactACMServer, fromRegistry.ErrorMessage);
                // Index 1 means the first request was the refused configuration GET. It was
                // followed by this token POST with the form-encoded credentials, and then by the
                // retried GET counted below.
                Assert.Equal("POST /ACMServer/token grant_type=password&username=wizard&password=s3cret", server.Requests[1]);
                Assert.Equal(2, server.Requests.Count(r => r.StartsWith("GET /ACMServer/Configuration")));
            }
        }

        [Fact]
        public void APluginDefinitionIsInstalledAndUninstalled()
        {
            var definition = new PluginDefinition { Id = Guid.NewGuid(), Name = m_strName, HostName = "acm1", Version = "1.0.0.0", Uri = "http://127.0.0.1:1/", Username = "wizard", Password = "s3cret" };
            m_strType = definition.Type;
            // Registering the host first gives the install an existing registry entry to mark. The
            // end of the test covers a host that has no entry.
            var acmServer = new Server { NameOrIP = "acm1", Port = 8443, UseSSL = true, Plugins = { definition } };
            acmServer.ToRegistry(add: false);

            Directory.CreateDirectory(m_strShippedDir);
            // The test assembly, which holds the MIP plugin's settings reader, is copied into the
            // shipped folder under the plugin dll name, so the install has a dll to copy.
            File.Copy(typeof(ACMSPluginSettings).Assembly.Location, Path.Combine(m_strShippedDir, "VideoOS.ACMServer.MipPlugin.dll"), true);

            string strMipPlugins = Path.Combine(m_strRoot, "MIPPlugins");
            // Files land in MIPPlugins\<type>, in a folder named after the definition's Type.
            Assert.True(definition.InstallToDisk(strMipPlugins), definition.OperationErrorMessage);
            Assert.True(definition.IsSuccessfulOperation);
            Assert.True(File.Exists(Path.Combine(strMipPlugins, m_strType, "VideoOS.ACMServer.MipPlugin.dll")));
            Assert.True(definition.IsInstalledInRegistry);

            // The MIP plugin's own settings reader gets the definition back, password included.
            string strSettingsDir = Path.GetDirectoryName(definition.SettingsFilePath);
            // The password does not appear in the file's text, yet the reader below returns it, so
            // the file stores it in a form the plugin's reader turns back into the original.
            Assert.DoesNotContain("s3cret", File.ReadAllText(definition.SettingsFilePath));
            Directory.CreateDirectory(Path.Combine(@"C:\ProgramData\VideoOS\ACMServers", Path.GetFileName(s_strBinDir)));
            // The reader is static and non-public, so it is reached by reflection. It is given the
            // settings folder, not the file path.
            var read = (Calbevia.ACMServer.MipPlugin.Settings.PluginDefinition)typeof(ACMSPluginSettings)
                .GetMethod("ReadJsonConfigSettings", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { strSettingsDir });
            Assert.NotNull(read);
            Assert.Equal(definition.Id, read.Id);
            Assert.Equal("wizard", read.Username);
            Assert.Equal("s3cret", read.Password);
            Assert.Equal(m_strType, read.Type);
            Assert.Equal("acm1", read.HostName);

            // Installing it again is refused and leaves the installation alone.
            Assert.False(definition.InstallToDisk(strMipPlugins));
            Assert.True(File.Exists(Path.Combine(strMipPlugins, m_strType, "VideoOS.ACMServer.MipPlugin.dll")));
            Assert.True(definition.IsInstalledInRegistry);

            // Uninstall removes the plugin folder, the settings folder and the registry mark. A
            // second uninstall has nothing left to remove and returns false.
            Assert.True(definition.UninstallFromDisk(strMipPlugins), definition.OperationErrorMessage);
            Assert.False(Directory.Exists(Path.Combine(strMipPlugins, m_strType)));
            Assert.False(Directory.Exists(strSettingsDir));
            Assert.False(definition.IsInstalledInRegistry);
            Assert.False(definition.UninstallFromDisk(strMipPlugins));

            // A first install with no registry entry for the host yet is recorded too.
            Registry.LocalMachine.DeleteSubKeyTree(REG_KEY_ACMSERVERS + "\\" + m_strType);
            Assert.True(definition.InstallToDisk(strMipPlugins), definition.OperationErrorMessage);
            Assert.True(definition.IsInstalledInRegistry);
        }

        [Fact]
        public void AnInstallWhosePluginDllCannotBeRenamedFails()
        {
            var definition = new PluginDefinition { Name = m_strName, HostName = "acm1" };
            m_strType = definition.Type;
            // The definition registers itself here rather than through a server entry.
            definition.ToRegistry();

            // Another type's dll takes the plugin's name, and the shipped files hold no dll to rename.
            string strMipPlugins = Path.Combine(m_strRoot, "MIPPlugins");
            Directory.CreateDirectory(Path.Combine(strMipPlugins, "OtherType"));
            // An empty file is enough to claim the default dll name. The install must therefore
            // rename its copy to a free name.
            File.WriteAllText(Path.Combine(strMipPlugins, "OtherType", "VideoOS.ACMServer.MipPlugin.dll"), "");
            // The shipped folder is created empty, so the copied files contain no plugin dll to
            // rename.
            Directory.CreateDirectory(m_strShippedDir);

            Assert.False(definition.InstallToDisk(strMipPlugins));
            Assert.False(definition.IsSuccessfulOperation);
            Assert.False(definition.IsInstalledInRegistry);
            // The copied files are rolled back, and the message tells of the copy.
            Assert.False(Directory.Exists(Path.Combine(strMipPlugins, m_strType)));
            // The expected message comes from the same resource format, filled in with the target
            // type folder, so it keeps matching if the resource wording changes.
            Assert.Equal(string.Format(Properties.Resources.PluginDefinition_OperationalError_ErrorCopyingFiles, Path.Combine(strMipPlugins, m_strType)), definition.OperationErrorMessage);
        }
    }
}
