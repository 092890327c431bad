/*
 * Exposes one connected system's managers, its id and its server client. The managers shown take
 * it in their constructors and use its Client and Id for every server call.
 */
using Calbevia.ACMServer.Client;
using Calbevia.ACMServer.MipPlugin.Managers;
using System;

namespace Calbevia.ACMServer.MipPlugin
{
    internal interface ISystem
    {
        ACMSMipPluginCommandManager CommandManager { get; }

        ACMSMipPluginConfigurationManager ConfigurationManager { get; }

        ACMSMipPluginConnectionManager ConnectionManager { get; }

        ACMSMipPluginCredentialHolderManager CredentialHolderManager { get; }

        ACMSMipPluginEventManager EventManager { get; }

        ACMSMipPluginStateManager StateManager { get; }

        Guid Id { get; }

        ACMServerClient Client { get; }
    }
}
