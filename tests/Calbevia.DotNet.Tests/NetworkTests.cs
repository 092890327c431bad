/*
 * Checks the URL helpers that expand localhost-style hosts into one URL per local address. Also
 * checks the local-address list, its APIPA test, and the helpers that rebuild service addresses
 * from base addresses.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.WindowsServiceHost;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void GetLocalhostUris_ExpandsLocalHostsOnly()
        {
            // With the flag set, a * host comes out as + and is not expanded into addresses.
            Assert.Equal(new[] { "http://+:8080/svc/" }, "http://*:8080/svc/".GetLocalhostUris(true));

            var expected = NetworkHelpers.GetLocalHostAddresses()
                .Select(a => a.Address.AddressFamily == AddressFamily.InterNetwork ? "https://" + a.Address + ":8443/a" : "https://[" + a.Address + "]:8443/a");
            Assert.Equal(expected, "https://localhost:8443/a".GetLocalhostUris());

            // A concrete address passes through unchanged, and the array overload gives the same
            // as the string one.
            Assert.Equal(new[] { "http://10.1.2.3:81/x" }, new[] { "http://10.1.2.3:81/x" }.GetLocalhostUris());
        }

        [Fact]
        public void LocalHostAddresses_AreDistinctAndNeitherLoopbackNorApipa()
        {
            var addresses = NetworkHelpers.GetLocalHostAddresses().Select(a => a.Address).ToList();

            Assert.Equal(addresses.Count, addresses.Distinct().Count());
            Assert.DoesNotContain(addresses, a => IPAddress.IsLoopback(a) || a.IsIPv6LinkLocal || NetworkHelpers.IsIPv4AddressApipa(a));

            // Only 169.254.x.x counts as APIPA. An IPv4 address with those numbers further along
            // does not, and neither does an IPv6 address.
            Assert.True(NetworkHelpers.IsIPv4AddressApipa(IPAddress.Parse("169.254.10.1")));
            Assert.False(NetworkHelpers.IsIPv4AddressApipa(IPAddress.Parse("10.169.254.1")));
            Assert.False(NetworkHelpers.IsIPv4AddressApipa(IPAddress.Parse("fe80::1")));
        }

        [Fact]
        public void ComposeServiceAddresses_ReplacePathsAndBracketIPv6()
        {
            // The bases cover three cases: a path to be replaced, an IPv6 host with a root path,
            // and no path at all. Each ends up with /Svc as its only path.
            var bases = new[] { "http://host:8080/old/path", "https://[::1]:8443/", "net.tcp://10.0.0.5:808" };

            Assert.Equal(new[] { "http://host:8080/Svc", "https://[::1]:8443/Svc", "net.tcp://10.0.0.5:808/Svc" },
                WindowsServiceHostServiceHelpers.ComposeServiceAddressesFromCommonBaseAddresses(bases, "Svc"));
            Assert.Equal(new Uri("https://[::1]:8443/Svc"),
                WindowsServiceHostServiceHelpers.ComposeServiceUriAddressesFromCommonBaseAddresses(bases, "Svc")[1]);
            Assert.Equal(new[] { "http://h/odata/Svc", "http://h/Svc" },
                WindowsServiceHostServiceHelpers.ComposeODataServiceAddressesFromCommonBaseAddresses(new[] { "http://h/odata", "http://h/" }, "Svc"));
        }
    }
}
