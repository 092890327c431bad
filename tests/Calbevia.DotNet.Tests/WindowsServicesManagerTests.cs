using System;
using System.Composition;
using System.Composition.Convention;
using System.Composition.Hosting;
using System.Linq;

using Calbevia.DotNet.WindowsServiceHost;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class WindowsServicesManagerTests
    {
        [WindowsServiceHostInfo("Exported", ServiceDisplayName = "Exported service", ServiceStart = WindowsServiceHostServiceStartMode.Manual)]
        public class ExportedService : PlainService
        {
        }

        /// <summary>
        /// A service without metadata, exported only by the manager's convention.
        /// </summary>
        public class PlainService : IWindowsServiceHostStartable
        {
            public IWindowsServiceHost ServiceHost { get; set; }
            public bool AutoLog => false;
            public bool CanHandlePowerEvent => false;
            public bool CanHandleSessionChangeEvent => false;
            public bool CanPauseAndContinue => false;
            public bool CanShutdown => false;
            public bool CanStop => true;
            public void OnStart(params string[] baseAddresses) { }
            public void OnStop() { }
            public void OnContinue() { }
            public void OnCustomCommand(int command) { }
            public void OnPause() { }
            public bool OnPowerEvent(WindowsServiceHostPowerBroadcastStatus powerStatus) => true;
            public void OnSessionChange(WindowsServiceHostSessionChangeDescription changeDescription) { }
            public void OnShutdown() { }
        }

        [Fact]
        public void AddServiceFactory_CreatesServicesRunningTheGivenActions()
        {
            string[] started = null;
            var nStopped = 0;
            var manager = new WindowsServicesManager().AddServiceFactory("Manual", a => started = a, () => nStopped++);

            var factory = manager.ServiceFactories.Single();
            Assert.Equal("Manual", factory.Metadata.ServiceName);
            using (var export = factory.CreateExport())
            {
                Assert.True(export.Value.CanStop);
                export.Value.OnStart("http://localhost:8000/");
                export.Value.OnStop();
            }
            Assert.Equal(new[] { "http://localhost:8000/" }, started);
            Assert.Equal(1, nStopped);
        }

        [Fact]
        public void DiscoveredServices_CarryTheirAttributeMetadata()
        {
            // The same convention and import as DiscoverServiceFactories, on this assembly's types.
            var conventions = new ConventionBuilder();
            conventions.ForTypesDerivedFrom<IWindowsServiceHostStartable>().Export<IWindowsServiceHostStartable>();
            var manager = new WindowsServicesManager();
            new ContainerConfiguration().WithParts(new[] { typeof(ExportedService), typeof(PlainService) }, conventions)
                .CreateContainer().SatisfyImports(manager);

            var factories = manager.ServiceFactories.ToList();
            Assert.Equal(2, factories.Count);
            var exported = factories.Single(f => f.Metadata.ServiceName == "Exported").Metadata;
            Assert.Equal("Exported service", exported.ServiceDisplayName);
            Assert.Equal(WindowsServiceHostServiceStartMode.Manual, exported.ServiceStart);
            Assert.Equal(WindowsServiceHostServiceStartMode.Automatic, factories.Single(f => f.Metadata.ServiceName == null).Metadata.ServiceStart);
        }
    }
}
