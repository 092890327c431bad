/*
 * Drives the ACM Server MIP plugin through the same entry points the host uses: the plugin
 * definition and its metadata, connection-profile settings, and each manager of an access control
 * system. Every test shares one PluginHost through the "Plugin" collection. They therefore run one
 * after another against one StandInServer and one plugin instance. Tests that change shared state,
 * such as ACMSPluginSettings.Definition.Uri, its Plugins list or a door's lock, put it back before
 * they end. Asynchronous results are awaited through the HostedSystem recorders or WaitUntil, both
 * bounded at 10 seconds. Each test opens its system in a using block, so it is disconnected and
 * closed even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using Calbevia.ACMServer.MipPlugin;
using Calbevia.ACMServer.MipPlugin.Settings;
using Calbevia.ACMServer.Plugins;
using VideoOS.Helpers.Plugins;
using VideoOS.Platform.AccessControl.Alarms;
using VideoOS.Platform.AccessControl.Elements;
using VideoOS.Platform.AccessControl.Plugin;
using Xunit;

namespace VideoOS.ACMServer.MipPlugin.Tests
{
    /// <summary>
    /// The plugin's jobs, called through its own classes the way the Event Server calls them, against the stand-in ACM Server.
    /// </summary>
    [Collection("Plugin")]
    public class MipPluginTests
    {
        /// <summary>
        /// Shared by every test in the collection, so a test must leave its server, plugin and
        /// settings as it found them.
        /// </summary>
        private readonly PluginHost m_host;

        /// <summary>
        /// xUnit injects the collection fixture here, so each test class in the Plugin collection
        /// receives the same instance.
        /// </summary>
        public MipPluginTests(PluginHost host)
        {
            m_host = host;
        }

        #region Plugin definition and metadata

        /// <summary>
        /// Name and version must match what PluginHost.WriteProfile wrote. The icons, categories
        /// and property definitions checked after them are expected from the server's sample data.
        /// </summary>
        [Fact]
        public void Definition_ServesThePluginsMetadataFromTheServer()
        {
            Assert.Equal("Demo Door Access", m_host.Definition.Name);
            // AcmSvrId must be the plugin id listed in the profile's Plugins, not the definition's
            // own Id.
            Assert.Equal(PluginHost.PluginId, ((ACMSMipPlugin)m_host.Plugin).AcmSvrId);
            Assert.Equal("1.0.0.0", m_host.Plugin.VersionText);
            // Reading Width needs a decoded image, so this checks more than that bytes arrived.
            Assert.Equal(16, m_host.Plugin.Icon.Width);
            // app.ico is the plugin's own icon and stays out of the list.
            Assert.Equal(new[] { "door.ico", "server.ico" }, m_host.Plugin.GetIcons().Select(i => i.Key).OrderBy(k => k));
            Assert.Contains(m_host.Plugin.GetCategories(), c => c.Id == "cat-door" && c.ACType == ACCategoryInfo.ACTypes.StateType);
            Assert.Contains(m_host.Plugin.GetPropertyDefinitions(), p => p.Key == "ConnectionProfileName");
        }

        [Fact]
        public void Metadata_IsServedFromTheCache_WhenTheServerIsDown()
        {
            // Called while the server is still reachable, so the metadata is fetched and cached
            // before the Uri is swapped below.
            m_host.Plugin.GetIcons();
            string strUri = ACMSPluginSettings.Definition.Uri;
            // Every plugin created while this points at DeadUri fails to reach the server. The
            // finally block puts the real Uri back, so later tests in the collection still
            // connect.
            ACMSPluginSettings.Definition.Uri = m_host.DeadUri;
            try
            {
                // Built while the server is unreachable, so whatever it answers must come from the
                // cache.
                var offline = new ACMSMipPlugin(PluginHost.PluginId);

                Assert.Equal("Demo Door Access", offline.Name);
                // Two 16-pixel icons, door.ico and server.ico, as in the definition test, with
                // app.ico left out.
                Assert.Equal(2, offline.GetIcons().Count(i => i.Icon.Width == 16));
                Assert.Equal(m_host.Plugin.GetPropertyDefinitions().Select(p => p.Key), offline.GetPropertyDefinitions().Select(p => p.Key));
                // A plugin the cache has never seen can't be had at all.
                var ex = Assert.Throws<ApplicationException>(() => new ACMSMipPlugin(Guid.NewGuid()));
                Assert.Contains("Is ACMServer started?", ex.Message);
            }
            finally
            {
                ACMSPluginSettings.Definition.Uri = strUri;
            }
        }

        /// <summary>
        /// An id the server doesn't know, added to the shared Plugins list, makes reading ACPlugins
        /// throw. After it is removed, the next read must give the known plugin once, not once for
        /// the failed read and once more for this one.
        /// </summary>
        [Fact]
        public void Definition_ReadAgainAfterAPluginFailed_ListsEachPluginOnce()
        {
            var unknown = new ACMSPluginBase { Id = Guid.NewGuid() };
            ACMSPluginSettings.Definition.Plugins.Add(unknown);
            try
            {
                var definition = new ACMSMipPluginDefinition();

                Assert.Throws<ApplicationException>(() => definition.ACPlugins);
                ACMSPluginSettings.Definition.Plugins.Remove(unknown);
                Assert.Single(definition.ACPlugins);
            }
            finally
            {
                // Harmless when the body already removed it: List.Remove just returns false for an
                // item that is absent.
                ACMSPluginSettings.Definition.Plugins.Remove(unknown);
            }
        }

        [Fact]
        public void Settings_SkipAProfileWithABadVersion_AndLoadNoneWithoutAProfilesFolder()
        {
            string strMain = File.ReadAllText(Path.Combine(m_host.ProfilesDir, "Main", "ACMServerPluginSettings.json"));
            foreach (var profile in new[] { "A", "B" })
            {
                // GetDirectoryName(ProfilesDir) is the ACMServers folder, so BadVersion sits
                // beside this plugin type's own profiles, as another plugin type would.
                string dir = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(m_host.ProfilesDir), "BadVersion", profile)).FullName;
                File.WriteAllText(Path.Combine(dir, "ACMServerPluginSettings.json"), profile == "A" ? strMain.Replace("\"1.0.0.0\"", "\"one\"") : strMain);
            }

            // A can't be read because of its version, so B, the only valid profile, must be the
            // one loaded.
            Assert.Equal("B", LoadedProfileOf("BadVersion"));
            // A fresh install: no profiles folder for the plugin's type yet.
            Assert.Null(LoadedProfileOf("Fresh"));
        }

        /// <summary>
        /// Main was written by PluginHost. Nowhere has no folder, so validation must fail on
        /// ConnectionProfileName and list the profiles that exist.
        /// </summary>
        [Fact]
        public void ValidateProperties_PassesAKnownProfile_AndListsTheProfilesForAnUnknownOne()
        {
            Assert.True(m_host.Plugin.ValidateProperties(PluginHost.Properties("Main")).ValidatedOk);

            var result = m_host.Plugin.ValidateProperties(PluginHost.Properties("Nowhere"));

            Assert.False(result.ValidatedOk);
            Assert.Equal("ConnectionProfileName", result.FirstErrorPropertyKey);
            Assert.Contains("'Nowhere' doesn't exist", result.ErrorText);
            Assert.Contains("• Main", result.ErrorText);
            Assert.Contains("• Second", result.ErrorText);
        }

        /// <summary>
        /// The type is the display name in the form the wizard names the folder: "Demo Door Access"
        /// gives "DemoDoorAccess". Reading it back from a MIPPlugins folder path must give the same
        /// text.
        /// </summary>
        [Fact]
        public void PluginType_OfTheInstalledFolder_IsTheTypeTheWizardGivesTheName()
        {
            string strType = PluginUtils.GetPluginType("Demo Door Access");

            Assert.Equal("DemoDoorAccess", strType);
            // The path ends in a separator, so the type must come from the last folder name and
            // not from the empty text after it.
            Assert.Equal(strType, PluginUtils.GetPluginTypeForMipPlugin(Path.Combine("MIPPlugins", strType) + Path.DirectorySeparatorChar));
        }

        #endregion

        #region System

        /// <summary>
        /// Fetching runs asynchronously. Its progress and its result arrive as
        /// FetchConfigurationStatusChanged events, which HostedSystem records in Fetches.
        /// </summary>
        [Fact]
        public void System_FetchesAndAppliesTheConfiguration_AndReadsStates()
        {
            using (var hosted = m_host.OpenSystem())
            {
                hosted.System.ConfigurationManager.StartFetchConfiguration();
                // Waits for the status that carries a configuration; the statuses raised before it
                // report progress only, as the next assertions check.
                var fetched = hosted.Fetches.WaitFor(f => f.ACConfiguration != null);

                Assert.NotNull(fetched);
                Assert.Contains(hosted.Fetches.All, f => f.ACConfiguration == null && f.ProgressMessage != null);
                Assert.Equal("Main building controller", fetched.ACConfiguration.ACServer.Name);
                Assert.Contains(fetched.ACConfiguration.ACElements.OfType<ACUnit>(), u => u.Id == "door-1");
                // Applies the fetched configuration, as a host does, before asking for states.
                hosted.System.ConfigurationManager.ApplyConfiguration(fetched.ACConfiguration);

                var states = hosted.System.StateManager.GetStates(new[] { "srv-1", "door-2" }).ToList();
                // srv-1 must report exactly s-online; door-2 must appear once, whatever its state.
                Assert.Equal(new[] { "s-online" }, states.Single(s => s.OperationableInstanceId == "srv-1").StateTypeIds);
                Assert.Single(states, s => s.OperationableInstanceId == "door-2");
            }
        }

        [Fact]
        public void ExecuteCommand_ChangesTheState_AndTheEventReachesTheHostWithItsMetrics()
        {
            // metrics: true sends DiagnosticsPerformanceMetricsEnabled as "True", which should add
            // the sequence number and capture time read below to each event.
            using (var hosted = m_host.OpenSystem(metrics: true))
            {
                // The result comes back synchronously, while the state change and the event arrive
                // later through the recorders; the error message is shown if Executed is false.
                var result = hosted.System.CommandManager.ExecuteCommand("door-1", "cmd-unlock");

                Assert.True(result.Executed, result.ErrorMessage);
                Assert.NotNull(hosted.States.WaitFor(s => s.OperationableInstanceId == "door-1" && s.StateTypeIds.Contains("s-unlocked")));
                var evt = hosted.Events.WaitFor(e => e.EventTypeId == "e-unlocked");
                Assert.NotNull(evt);
                var props = evt.Properties.ToDictionary(p => p.Key, p => p.Value);
                // The system is new and this is the first event it processed, hence "1".
                Assert.Equal("1", props["MipPluginProcessedSequenceNumber"]);
                // The capture time comes from kernel32's GetSystemTimePreciseAsFileTime (the shim under Mono).
                Assert.InRange(DateTime.FromFileTimeUtc(long.Parse(props["MipPluginCaptureTime"])), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
                Assert.Contains("s-unlocked", hosted.System.StateManager.GetStates(new[] { "door-1" }).Single().StateTypeIds);

                // Locks door-1 again, so later tests on the shared server find it locked.
                Assert.True(hosted.System.CommandManager.ExecuteCommand("door-1", "cmd-lock").Executed);
            }
        }

        /// <summary>
        /// guard/guard1 is accepted by the sample data. A wrong password must come back as Executed
        /// false and not as an exception.
        /// </summary>
        [Fact]
        public void ExecuteCommand_AsAUser_IsRefusedForWrongCredentials()
        {
            using (var hosted = m_host.OpenSystem())
            {
                Assert.True(hosted.System.CommandManager.ExecuteCommand("door-1", "cmd-lock", "guard", "guard1").Executed);
                Assert.False(hosted.System.CommandManager.ExecuteCommand("door-1", "cmd-lock", "guard", "wrong").Executed);
            }
        }

        [Fact]
        public void CredentialHolders_AreFoundWithTheirPicture_AndSearched()
        {
            using (var hosted = m_host.OpenSystem())
            {
                var holder = hosted.System.CredentialHolderManager.GetCredentialHolder("ch-1");

                Assert.Equal("Alice Andersen", holder.Name);
                Assert.NotNull(holder.Image);
                Assert.Null(hosted.System.CredentialHolderManager.GetCredentialHolder("ch-404"));

                // The limit of 10 is above the two matches, so PartialResult must be false. The
                // ids are sorted so that their order in the result doesn't matter.
                var found = hosted.System.CredentialHolderManager.SearchCredentialHolders("Al", 10);
                Assert.Equal(new[] { "ch-1", "ch-3" }, found.SearchResults.Select(r => r.Id).OrderBy(i => i));
                Assert.False(found.PartialResult);
            }
        }

        [Fact]
        public void ValidateUserCredentials_AcceptsAUser_AndInvalidatesItsConfiguration()
        {
            using (var hosted = m_host.OpenSystem())
            {
                Assert.True(hosted.System.ConnectionManager.ValidateUserCredentials("guard", "guard1").IsValid);
                // A timeout of 0 checks once without waiting. The invalidation must therefore
                // already have been raised when ValidateUserCredentials returned.
                Assert.Equal("guard", hosted.Invalidations.WaitFor(u => true, 0));
                Assert.False(hosted.System.ConnectionManager.ValidateUserCredentials("guard", "wrong").IsValid);
                // Still one entry: the failed validation raised no invalidation of its own.
                Assert.Single(hosted.Invalidations.All);

                // True means the personalized fetch was started. Its result arrives later through
                // PersonalizedFetches.
                Assert.True(hosted.System.ConfigurationManager.StartFetchPersonalizedConfiguration("guard", "guard1", null));
                Assert.NotNull(hosted.PersonalizedFetches.WaitFor(f => f.ACConfiguration != null && f.UserName == "guard"));
            }
        }

        [Fact]
        public void Alarm_IsSynchronisedBothWays()
        {
            using (var hosted = m_host.OpenSystem())
            {
                // Has the server perform a swipe by ch-2 at door-1, which should reach the host as
                // an e-granted event.
                m_host.Server.Perform("swipe door-1 ch-2");
                var evt = hosted.Events.WaitFor(e => e.EventTypeId == "e-granted");
                Assert.NotNull(evt);

                // The VMS raises an alarm for the event; the plugin posts the change to the server...
                var alarm = new ACAlarm { ExternalEventId = evt.Id, ExternalEventTypeId = evt.EventTypeId };
                ACAlarmRepository.AddAlarm(alarm);
                ACAlarmRepository.UpdateAlarm(alarm.Id, new ACAlarmUpdateRequest { State = 1 });
                // The server's ack command reports how many alarms it acknowledged. Polling until
                // the count isn't 0 waits for the plugin to post the alarm change.
                Assert.Equal("1 alarm(s) acknowledged.", WaitUntil(() => m_host.Server.Perform("ack " + evt.Id), a => !a.StartsWith("0")));

                // ... and the server's acknowledgement comes back as the VMS alarm's state.
                Assert.Equal(4, WaitUntil(() => alarm.StateId, s => s == 4));
            }
        }

        [Fact]
        public void CredentialHolderChanges_ReachTheHost()
        {
            using (var hosted = m_host.OpenSystem())
            {
                m_host.Server.Perform("holder ch-2 Bobby Berg");
                m_host.Server.Perform("holder ch-9 Nina Nord");
                // ch-9 is added and removed at once, so the host should see it invalidated. ch-2
                // is updated and should arrive as a changed holder with its picture.
                m_host.Server.Perform("remove ch-9");

                var changed = hosted.Holders.WaitFor(h => h.Id == "ch-2");
                Assert.Equal("Bobby Berg", changed.Name);
                Assert.NotNull(changed.Image);
                Assert.NotNull(hosted.InvalidatedHolders.WaitFor(id => id == "ch-9"));
            }
        }

        [Fact]
        public void SetProperties_Again_WithTheSameOrAnotherProfile_LeavesAWorkingSystem()
        {
            using (var hosted = m_host.OpenSystem())
            {
                // Computed before switching, so Main's system can be looked up on the server
                // afterwards and shown to be closed.
                Guid mainId = ACMSMipPlugin.ComputeSystemKey("Demo Door Access", "Main");
                foreach (var profile in new[] { "Main", "Second" })
                {
                    hosted.System.SetProperties(PluginHost.Properties(profile));
                    // Main is the profile OpenSystem already connected. Only a change of profile
                    // is followed by Connect, as the host would do.
                    if (profile != "Main")
                    {
                        hosted.System.ConnectionManager.Connect();
                    }
                    // Counting first lets the wait ignore e-granted events from the earlier pass.
                    int nBefore = hosted.Events.All.Count;

                    m_host.Server.Perform("swipe door-1 ch-1");

                    Assert.NotNull(hosted.Events.WaitFor(e => e.EventTypeId == "e-granted" && hosted.Events.All.Count > nBefore));
                    Assert.Equal(ACMSMipPlugin.ComputeSystemKey("Demo Door Access", profile), ((ACMSMipSystem)hosted.System).Id);
                    // One event, not one per client the system has had.
                    System.Threading.Thread.Sleep(500);
                    // On the second pass nBefore already includes Main's swipe, so exactly nBefore
                    // + 1 means the Second system delivered the swipe once.
                    Assert.Equal(nBefore + 1, hosted.Events.All.Count);
                }
                // The system of the profile left behind is closed.
                Assert.Throws<System.Collections.Generic.KeyNotFoundException>(() => m_host.Server.System.GetSystem(mainId));

                // A profile whose server can't be reached leaves the system on the one it had.
                hosted.System.SetProperties(PluginHost.Properties("Down"));
                // Down points at DeadUri, so the switch fails and the Id keeps the Second key. The
                // lock command shows that the Second connection still works.
                Assert.Equal(ACMSMipPlugin.ComputeSystemKey("Demo Door Access", "Second"), ((ACMSMipSystem)hosted.System).Id);
                Assert.True(hosted.System.CommandManager.ExecuteCommand("door-1", "cmd-lock").Executed);
            }
        }

        [Fact]
        public void System_OnAServerThatIsDown_FailsEachCallQuietly()
        {
            using (var hosted = m_host.OpenSystem("Down"))
            {
                // Not awaited; the 500 ms wait below checks that this call raised no status at
                // all.
                hosted.System.ConfigurationManager.StartFetchConfiguration();

                Assert.False(hosted.System.ConfigurationManager.StartFetchPersonalizedConfiguration("guard", "guard1", null));
                Assert.False(hosted.System.CommandManager.ExecuteCommand("door-1", "cmd-lock").Executed);
                Assert.Empty(hosted.System.StateManager.GetStates(new[] { "door-1" }));
                Assert.Null(hosted.System.CredentialHolderManager.SearchCredentialHolders("Al", 10));
                Assert.False(hosted.System.ConnectionManager.ValidateUserCredentials("guard", "guard1").IsValid);
                // Any status would match, so null means nothing was raised in the half second
                // after the calls above.
                Assert.Null(hosted.Fetches.WaitFor(f => true, 500));
                // A configuration the server didn't take isn't kept as the current one.
                hosted.System.ConfigurationManager.ApplyConfiguration(ACConfiguration.CreateACConfiguration(DateTime.Now, new ACElement[0]));
                // Cast to the plugin's own manager type to read CurrentConfiguration.
                Assert.Null(((Calbevia.ACMServer.MipPlugin.Managers.ACMSMipPluginConfigurationManager)hosted.System.ConfigurationManager).CurrentConfiguration);
            }
        }

        #endregion

        /// <summary>
        /// The profile (HostName) whose definition ACMSPluginSettings loads on its first use in a fresh application domain,
        /// with the plugin's files in MIPPlugins\&lt;type&gt;\, as a starting Event Server would.
        /// </summary>
        private static string LoadedProfileOf(string type)
        {
            // Copies the test output, plugin dll included, into MIPPlugins\<type> under the
            // working folder PluginHost made current. This lets the settings take <type> as the
            // plugin type.
            string dir = Directory.CreateDirectory(Path.Combine(Environment.CurrentDirectory, "MIPPlugins", type)).FullName;
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
            }
            // A new domain based on that folder loads the plugin's assemblies again from there, so
            // ACMSPluginSettings performs its one-time load afresh instead of returning this
            // domain's definition.
            var domain = AppDomain.CreateDomain(type, null, new AppDomainSetup { ApplicationBase = dir });
            try
            {
                // DoCallBack runs a static method in the other domain, and the answer comes back
                // through that domain's data slot.
                domain.DoCallBack(LoadSettings);
                return (string)domain.GetData("profile");
            }
            finally
            {
                // Unloads the domain even when loading threw, so no domain is left behind.
                AppDomain.Unload(domain);
            }
        }

        private static void LoadSettings()
        {
            // ?. stores null when no profile could be loaded, as for the Fresh type, which has no
            // profiles folder.
            AppDomain.CurrentDomain.SetData("profile", ACMSPluginSettings.Definition?.HostName);
        }

        /// <summary>
        /// Reads the value every 100 ms for up to 10 s and returns the last one even if done never
        /// held, so the caller's assertion shows what was actually seen.
        /// </summary>
        private static T WaitUntil<T>(Func<T> read, Func<T, bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            T value = read();
            while (!done(value) && DateTime.UtcNow < deadline)
            {
                System.Threading.Thread.Sleep(100);
                value = read();
            }
            return value;
        }
    }
}
