// Stand-in for the VMS SDK (VideoOS.Platform.dll): a plain replacement written from the MIP plugin's calls only.

using System;
using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.AccessControl.Plugin
{
    /// <summary>
    /// What the host creates from a plugin dll: names the plugins it offers.
    /// </summary>
    public abstract class ACPluginDefinition
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract string Manufacturer { get; }

        public abstract string VersionString { get; }

        public abstract List<ACPlugin> ACPlugins { get; }

        public abstract void Init();

        public abstract void Close();
    }

    /// <summary>
    /// One kind of access control system: describes its properties and creates its systems.
    /// </summary>
    public abstract class ACPlugin
    {
        public abstract Guid Id { get; }

        public abstract string Name { get; }

        public abstract Version Version { get; }

        public abstract string VersionText { get; }

        public abstract Image Icon { get; }

        public abstract void Init();

        public abstract void Close();

        public abstract IEnumerable<ACIconInfo> GetIcons();

        public abstract IEnumerable<ACCategoryInfo> GetCategories();

        public abstract IEnumerable<ACPropertyDefinition> GetPropertyDefinitions();

        public abstract ACPropertyValidationResult ValidateProperties(IEnumerable<ACProperty> properties);

        public abstract ACSystem GenerateAccessControlSystem();
    }

    /// <summary>
    /// One configured access control system and its managers. The host calls Init, then
    /// SetProperties, and Close at the end.
    /// </summary>
    public abstract class ACSystem
    {
        public abstract ACConnectionManager ConnectionManager { get; }

        public abstract ACConfigurationManager ConfigurationManager { get; }

        public abstract ACCredentialHolderManager CredentialHolderManager { get; }

        public abstract ACCommandManager CommandManager { get; }

        public abstract ACStateManager StateManager { get; }

        public abstract ACEventManager EventManager { get; }

        public abstract IEnumerable<ACExternalCommand> ExternalCommands { get; }

        public abstract bool PersonalizedLoginSupported { get; }

        public abstract void Init(ACConfiguration configuration);

        public abstract void Close();

        public abstract void SetProperties(IEnumerable<ACProperty> properties);
    }
}
