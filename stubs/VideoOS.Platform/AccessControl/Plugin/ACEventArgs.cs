// Stand-in for the VMS SDK (VideoOS.Platform.dll): a plain replacement written from the MIP plugin's calls only.

using System;
using System.Collections.Generic;

namespace VideoOS.Platform.AccessControl.Plugin
{
    #region Configuration fetch

    /// <summary>
    /// One step of a configuration fetch: an error, a progress report, or the finished configuration.
    /// </summary>
    public class ACFetchConfigurationStatusChangedEventArgs : EventArgs
    {
        public ACFetchConfigurationStatusChangedEventArgs(string errorMessage)
        {
            ErrorMessage = errorMessage;
        }

        public ACFetchConfigurationStatusChangedEventArgs(int progress, string progressMessage)
        {
            Progress = progress;
            ProgressMessage = progressMessage;
        }

        public ACFetchConfigurationStatusChangedEventArgs(ACConfiguration configuration)
        {
            ACConfiguration = configuration;
        }

        public string ErrorMessage { get; }

        public int Progress { get; }

        public string ProgressMessage { get; }

        public ACConfiguration ACConfiguration { get; }
    }

    /// <summary>
    /// The same steps for one user's configuration; the finished one carries its version.
    /// </summary>
    public class ACFetchPersonalizedConfigurationStatusChangedEventArgs : ACFetchConfigurationStatusChangedEventArgs
    {
        public ACFetchPersonalizedConfigurationStatusChangedEventArgs(string errorMessage, string userName)
            : base(errorMessage)
        {
            UserName = userName;
        }

        public ACFetchPersonalizedConfigurationStatusChangedEventArgs(int progress, string progressMessage, string userName)
            : base(progress, progressMessage)
        {
            UserName = userName;
        }

        public ACFetchPersonalizedConfigurationStatusChangedEventArgs(ACConfiguration configuration, string userName, string configVersion)
            : base(configuration)
        {
            UserName = userName;
            ConfigVersion = configVersion;
        }

        public string UserName { get; }

        public string ConfigVersion { get; }
    }

    /// <summary>
    /// A user's configuration is out of date; an empty user name means the common configuration.
    /// </summary>
    public class ACPersonalizedConfigurationChangedEventArgs : EventArgs
    {
        public ACPersonalizedConfigurationChangedEventArgs(string userName)
        {
            UserName = userName;
        }

        public string UserName { get; }
    }

    #endregion

    #region Connection, states, events, credential holders

    public class ACSystemConnectionStateChangedEventArgs : EventArgs
    {
        public ACSystemConnectionStateChangedEventArgs(bool connected)
        {
            Connected = connected;
        }

        public bool Connected { get; }
    }

    public class ACStatesChangedEventArgs : EventArgs
    {
        public ACStatesChangedEventArgs(IEnumerable<ACState> states)
        {
            ACStates = states;
        }

        public IEnumerable<ACState> ACStates { get; }
    }

    public class ACEventsOccurredEventArgs : EventArgs
    {
        public ACEventsOccurredEventArgs(IEnumerable<ACEvent> events)
        {
            ACEvents = events;
        }

        public IEnumerable<ACEvent> ACEvents { get; }
    }

    public class ACCredentialHoldersChangedEventArgs : EventArgs
    {
        public ACCredentialHoldersChangedEventArgs(IEnumerable<ACCredentialHolder> credentialHolders)
        {
            CredentialHolders = credentialHolders;
        }

        public IEnumerable<ACCredentialHolder> CredentialHolders { get; }
    }

    public class ACCredentialHoldersInvalidatedEventArgs : EventArgs
    {
        public ACCredentialHoldersInvalidatedEventArgs(IEnumerable<string> credentialHolderIds)
        {
            CredentialHolderIds = credentialHolderIds;
        }

        public IEnumerable<string> CredentialHolderIds { get; }
    }

    #endregion
}
