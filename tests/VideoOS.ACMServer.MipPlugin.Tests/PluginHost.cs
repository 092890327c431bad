/*
 * Sets up the shared fixture for the Plugin collection. PluginHost starts the StandInServer,
 * writes the connection profiles and builds the plugin definition once for all tests. HostedSystem
 * wraps each system a test opens and records what its managers raise. The constructor's order
 * matters: the server's port must exist before the profiles name it, and the profiles must be on
 * disk before ACMSMipPluginDefinition is created, because the settings are read once on first use.
 * The stub extern alias brings in the StandInServer's namespace.
 */
extern alias stub;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calbevia.ACMServer.MipPlugin;
using Calbevia.ACMServer.MipPlugin.Settings;
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Json;
using Calbevia.DotNet.Json.Linq;
using stub::Calbevia.ACMServer.Stub;
using VideoOS.Helpers.Plugins;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;

namespace VideoOS.ACMServer.MipPlugin.Tests
{
    /// <summary>
    /// Binds the "Plugin" collection name used on MipPluginTests to one PluginHost shared by all of
    /// its tests.
    /// </summary>
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginHost>
    {
    }

    /// <summary>
    /// Does the Event Server's part once for all tests: the stand-in ACM Server with the sample data on 127.0.0.1 at a free
    /// port, connection profiles for it in a working folder (Main, Second, and Down on a closed port), and the plugin
    /// definition created from them (ACMSPluginSettings reads them once, on first use). The plugin's type is the name of the folder its dll sits in, as in MIPPlugins\&lt;Type&gt;\.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        /// <summary>
        /// Listed as the only plugin in every profile; tests compare AcmSvrId against it.
        /// </summary>
        public static readonly Guid PluginId = new Guid("9d4e2a61-5c7b-4f1e-8a3d-6b2c1e0f9a77");

        public PluginHost()
        {
            int port = FreePort();
            Server = new StandInServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "AccessControl.json"));
            Server.Start();
            // A second free port on which nothing listens gives DeadUri, used for the Down profile
            // and for the offline tests.
            DeadUri = $"http://127.0.0.1:{FreePort()}/";

            // Makes a unique temp folder the process's current directory. LoadedProfileOf builds
            // its MIPPlugins copies under it, and Dispose deletes it.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "MipPluginTests-" + Guid.NewGuid().ToString("N"))).FullName;
            // CodeBase gives the plugin dll's location as a file URI; LocalPath turns it into a
            // path, and its folder name becomes the plugin type.
            string strType = PluginUtils.GetPluginTypeForMipPlugin(Path.GetDirectoryName(new Uri(typeof(ACMSMipPluginDefinition).Assembly.CodeBase).LocalPath));
            ProfilesDir = Path.Combine(@"C:\ProgramData\VideoOS\ACMServers", strType);
            WriteProfile("Main", $"http://127.0.0.1:{port}/");
            WriteProfile("Second", $"http://127.0.0.1:{port}/");
            WriteProfile("Down", DeadUri);

            // Created after the profiles exist, so its first use of ACMSPluginSettings finds them.
            // After Init, ACPlugins must hold exactly the one plugin the profiles list.
            Definition = new ACMSMipPluginDefinition();
            Definition.Init();
            Plugin = Definition.ACPlugins.Single();
        }

        public StandInServer Server { get; }

        public string DeadUri { get; }

        public string ProfilesDir { get; }

        public ACMSMipPluginDefinition Definition { get; }

        public ACPlugin Plugin { get; }

        /// <summary>
        /// metrics.ToString() gives "True" or "False", the text the property is sent as.
        /// </summary>
        public static List<ACProperty> Properties(string profile, bool metrics = false)
        {
            return new List<ACProperty> { new ACProperty("ConnectionProfileName", profile), new ACProperty("DiagnosticsPerformanceMetricsEnabled", metrics.ToString()) };
        }

        /// <summary>
        /// Generates a system, initialises it, listens to it, sets its properties and connects it, as the host does.
        /// </summary>
        public HostedSystem OpenSystem(string profile = "Main", bool metrics = false)
        {
            // HostedSystem subscribes to every event before SetProperties and Connect, so nothing
            // raised while connecting is missed.
            var system = Plugin.GenerateAccessControlSystem();
            system.Init(null);
            var hosted = new HostedSystem(system);
            system.SetProperties(Properties(profile, metrics));
            system.ConnectionManager.Connect();
            return hosted;
        }

        public void Dispose()
        {
            // Closes the definition before stopping the server. The current directory is then
            // moved out of the working folder, because Windows won't delete a folder that is some
            // process's current directory.
            Definition.Close();
            Server.Dispose();
            string dir = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Writes a profile as { Version: "1.0", PluginDefinition } with the serializer's
        /// UseEncryptionAttribute setting on. One folder per profile name sits under ProfilesDir.
        /// </summary>
        private void WriteProfile(string name, string uri)
        {
            var def = new PluginDefinition
            {
                Id = new Guid("2b0c6f7e-1d34-4a8e-9a51-3f6d0c9e8a10"), Name = "Demo Door Access", Manufacturer = "Calbevia", Version = "1.0.0.0",
                Plugins = new List<ACMSPluginBase> { new ACMSPluginBase { Id = PluginId } }, Uri = uri, Username = "admin", Password = "admin"
            };
            string dir = Directory.CreateDirectory(Path.Combine(ProfilesDir, name)).FullName;
            var json = JObject.FromObject(new { Version = "1.0", PluginDefinition = def }, JsonSerializer.Create(new JsonSerializerSettings { UseEncryptionAttribute = true }));
            File.WriteAllText(Path.Combine(dir, "ACMServerPluginSettings.json"), json.ToString(Formatting.Indented));
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port. The listener is stopped at once and
            // only the number is kept.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary>
    /// One system as the host holds it, recording what each of its managers raises; disposing disconnects and closes it.
    /// </summary>
    public sealed class HostedSystem : IDisposable
    {
        /// <summary>
        /// Each handler only appends to a Recorder, which takes a lock, so the events may be raised
        /// on any thread.
        /// </summary>
        public HostedSystem(ACSystem system)
        {
            System = system;
            system.ConfigurationManager.FetchConfigurationStatusChanged += (s, e) => Fetches.Add(e);
            system.ConfigurationManager.FetchPersonalizedConfigurationStatusChanged += (s, e) => PersonalizedFetches.Add(e);
            // Only the user name is kept from each invalidation.
            system.ConfigurationManager.PersonalizedConfigurationChanged += (s, e) => Invalidations.Add(e.UserName);
            system.StateManager.StatesChanged += (s, e) => States.AddRange(e.ACStates);
            system.EventManager.EventsOccurred += (s, e) => Events.AddRange(e.ACEvents);
            system.CredentialHolderManager.CredentialHoldersChanged += (s, e) => Holders.AddRange(e.CredentialHolders);
            system.CredentialHolderManager.CredentialHoldersInvalidated += (s, e) => InvalidatedHolders.AddRange(e.CredentialHolderIds);
        }

        public ACSystem System { get; }

        public Recorder<ACFetchConfigurationStatusChangedEventArgs> Fetches { get; } = new Recorder<ACFetchConfigurationStatusChangedEventArgs>();
        public Recorder<ACFetchPersonalizedConfigurationStatusChangedEventArgs> PersonalizedFetches { get; } = new Recorder<ACFetchPersonalizedConfigurationStatusChangedEventArgs>();
        public Recorder<string> Invalidations { get; } = new Recorder<string>();
        public Recorder<ACState> States { get; } = new Recorder<ACState>();
        public Recorder<ACEvent> Events { get; } = new Recorder<ACEvent>();
        public Recorder<ACCredentialHolder> Holders { get; } = new Recorder<ACCredentialHolder>();
        public Recorder<string> InvalidatedHolders { get; } = new Recorder<string>();

        /// <summary>
        /// Disconnects before closing, undoing OpenSystem's Connect.
        /// </summary>
        public void Dispose()
        {
            System.ConnectionManager.Disconnect();
            System.Close();
        }
    }
}
