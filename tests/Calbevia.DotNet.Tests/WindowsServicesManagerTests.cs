/*
 * Rebuilds the manager's composition setup by hand on two of this assembly's types. It checks the
 * metadata each factory carries: values from WindowsServiceHostInfo where the attribute is
 * present, defaults where it is absent.
 */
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
        /// <summary>
        /// ExportedService inherits from PlainService, so both types derive from the skeleton and
        /// the convention exports each of them.
        /// </summary>
        [WindowsServiceHostInfo("Exported", ServiceDisplayName = "Exported service", ServiceStart = WindowsServiceHostServiceStartMode.Manual)]
        public class ExportedService : PlainService
        {
        }

        /// <summary>
        /// A service without metadata, exported only by the manager's convention.
        /// </summary>
        public class PlainService : WindowsServiceHostStartableSkeleton
        {
            public PlainService()
                : base(null, null)
            {
            }
        }

        [Fact]
        public void DiscoveredServices_CarryTheirAttributeMetadata()
        {
            // The same convention and import as DiscoverServiceFactories, on this assembly's types.
            var conventions = new ConventionBuilder();
            // Every type deriving from IWindowsServiceHostStartable is exported under that
            // interface, with or without an attribute.
            conventions.ForTypesDerivedFrom<IWindowsServiceHostStartable>().Export<IWindowsServiceHostStartable>();
            var manager = new WindowsServicesManager();
            // SatisfyImports fills the manager's imported factories from the container built on
            // just these two types.
            new ContainerConfiguration().WithParts(new[] { typeof(ExportedService), typeof(PlainService) }, conventions)
                .CreateContainer().SatisfyImports(manager);

            var factories = manager.ServiceFactories.ToList();
            Assert.Equal(2, factories.Count);
            var exported = factories.Single(f => f.Metadata.ServiceName == "Exported").Metadata;
            Assert.Equal("Exported service", exported.ServiceDisplayName);
            Assert.Equal(WindowsServiceHostServiceStartMode.Manual, exported.ServiceStart);
            // PlainService has no attribute, so its service name is null and its start mode falls
            // back to Automatic.
            Assert.Equal(WindowsServiceHostServiceStartMode.Automatic, factories.Single(f => f.Metadata.ServiceName == null).Metadata.ServiceStart);
        }
    }
}
