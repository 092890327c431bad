using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Extensions;
using NLog;
using System;
using VideoOS.Platform;
using VideoOS.Platform.AccessControl.Plugin;
using VideoOS.Platform.ConfigurationItems;

namespace Calbevia.ACMServer.MipPlugin.Managers
{
    /// <summary>
    /// Reports a connection change for the server at the given address. True means it is connected.
    /// </summary>
    public delegate void AccessControllerConnectedStateChange(Uri uri, bool connected);
}
