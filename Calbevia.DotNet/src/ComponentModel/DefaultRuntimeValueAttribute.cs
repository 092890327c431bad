using Calbevia.DotNet.Extensions;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Calbevia.DotNet.ComponentModel
{
    /// <summary>
    /// This attribute can be placed on properties or fields to initialize the an object at
    /// runtime with Calbevia.DotNet.ComponentModel.RuntimeValue enumeration.  This attribute inherits from the
    /// .NET Framework's System.ComponentModel.DefaultValueAttribute class.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public class DefaultRuntimeValueAttribute : DefaultValueAttribute
    {
        /// <summary>
        /// Initializes a new instance of DefaultRuntimeValueAttribute.
        /// </summary>
        /// <param name="eRuntimeValue">Value to return</param>
        public DefaultRuntimeValueAttribute(RuntimeValue eRuntimeValue) : base(GetRuntimeObject(eRuntimeValue))
        {
            // The enum is stored so Value can recompute, because the base constructor captured
            // only a value taken once at attribute creation.
            RuntimeValue = eRuntimeValue;
        }

        /// <summary>
        /// Runtime value to return at runtime
        /// </summary>
        public virtual RuntimeValue RuntimeValue { get; private set; }

        private static object GetRuntimeObject(RuntimeValue eValue)
        {
            object result = null;
            switch (eValue)
            {
                case RuntimeValue.MachineName: result = Environment.MachineName; break;
                // Takes the first IPv4 address that is neither loopback nor the any address; with
                // none found the result is null.
                case RuntimeValue.IPv4Address: result = NetworkHelpers.GetLocalHostAddresses().Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && !a.Address.Equals(IPAddress.Any)).FirstOrDefault()?.Address; break;
                // Same rule for IPv6, excluding loopback and the IPv6 any address.
                case RuntimeValue.IPv6Address: result = NetworkHelpers.GetLocalHostAddresses().Where(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6 && !IPAddress.IsLoopback(a.Address) && !a.Address.Equals(IPAddress.IPv6Any)).FirstOrDefault()?.Address; break;
            }
            return result;
        }

        /// <summary>
        /// The runtime value to store
        /// </summary>
        public override object Value
        {
            get
            {
                // Reevaluated on each read, so a machine name or address change shows up without
                // rebuilding the attribute.
                return GetRuntimeObject(RuntimeValue);
            }
        }
    }
}
