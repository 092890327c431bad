/*
 * Checks two library helpers. The first is an attribute that puts a value read from the running
 * machine into a property's default. The test reads it back through TypeDescriptor as a
 * DefaultValueAttribute. The second is a set of reflection extensions that build objects and reach
 * private constructors, properties, fields and methods by name.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;

using Calbevia.DotNet.ComponentModel;
using Calbevia.DotNet.Extensions;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class ComponentModelTests
    {
        private class Settings
        {
            [DefaultRuntimeValue(RuntimeValue.MachineName)]
            public string Host { get; set; }

            [DefaultRuntimeValue(RuntimeValue.IPv4Address)]
            public IPAddress Address { get; set; }
        }

        private static object DefaultOf(string propName)
        {
            // The runtime-value attribute is found under DefaultValueAttribute here, so the cast
            // works only while it is one. An unknown property name makes the indexer yield null
            // and ends in a NullReferenceException.
            var attr = (DefaultValueAttribute)TypeDescriptor.GetProperties(typeof(Settings))[propName].Attributes[typeof(DefaultValueAttribute)];
            return attr.Value;
        }

        [Fact]
        public void DefaultRuntimeValue_GivesThisMachinesValues()
        {
            Assert.Equal(Environment.MachineName, DefaultOf(nameof(Settings.Host)));

            var address = (IPAddress)DefaultOf(nameof(Settings.Address));
            // A null default is accepted. Only a found address is checked to be IPv4, not
            // loopback, and one of the addresses NetworkHelpers reports for this host.
            if (address != null)
            {
                Assert.Equal(AddressFamily.InterNetwork, address.AddressFamily);
                Assert.False(IPAddress.IsLoopback(address));
                Assert.Contains(NetworkHelpers.GetLocalHostAddresses(), a => a.Address.Equals(address));
            }
        }

        /// <summary>
        /// Every member, the constructor included, is private, so only reflection can build it or
        /// reach its members. The field starts at 1, but the constructor overwrites it.
        /// </summary>
        private class Hidden
        {
            private int m_nValue = 1;

            private Hidden(int nValue)
            {
                m_nValue = nValue;
            }

            private int Value { get { return m_nValue; } }

            private int Add(int n) { return m_nValue + n; }

            private static string Echo(string s) { return s; }
        }

        [Fact]
        public void ReflectionExtensions2_ReachNonPublicMembers()
        {
            // createInstance passes 5 to the private constructor. Value then reads 5, Add(3) gives
            // 5 + 3 = 8, and writing 7 into the field is seen by the next read.
            var hidden = ReflectionExtensions2.createInstance<Hidden>(5);

            Assert.Equal(5, hidden.getPropValue("Value"));
            Assert.Equal(8, hidden.call("Add", 3));
            hidden.setFieldValue("m_nValue", 7);
            Assert.Equal(7, hidden.getFieldValue("m_nValue"));
            Assert.Equal("x", ReflectionExtensions2.call(typeof(Hidden), "Echo", "x"));

            // Asking for a member name that does not exist returns null rather than throwing.
            Assert.Null(hidden.call("Missing"));
            Assert.Null(hidden.getPropValue("Missing"));
            Assert.Null(hidden.getFieldValue("Missing"));
        }
    }
}
