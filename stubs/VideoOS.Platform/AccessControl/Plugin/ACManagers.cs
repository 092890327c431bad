// Stand-in for the VMS SDK (VideoOS.Platform.dll): a plain replacement written from the MIP plugin's calls only.
// Each protected Fire* method raises the public event beside it, so a host can listen.

using System;
using System.Collections.Generic;

namespace VideoOS.Platform.AccessControl.Plugin
{
    #region Connection

    public abstract class ACConnectionManager
    {
        public event EventHandler<ACSystemConnectionStateChangedEventArgs> ACSystemConnectionStateChanged;

        public abstract void Connect();

        public abstract void Disconnect();

        public abstract ACUserCredentialsValidationResult ValidateUserCredentials(string username, string password);

        protected void FireACSystemConnectionStateChanged(bool connected)
        {
            ACSystemConnectionStateChanged?.Invoke(this, new ACSystemConnectionStateChangedEventArgs(connected));
        }
    }

    #endregion

    #region Configuration

    public abstract class ACConfigurationManager
    {
        public event EventHandler<ACFetchConfigurationStatusChangedEventArgs> FetchConfigurationStatusChanged;

        public event EventHandler<ACFetchPersonalizedConfigurationStatusChangedEventArgs> FetchPersonalizedConfigurationStatusChanged;

        public event EventHandler<ACPersonalizedConfigurationChangedEventArgs> PersonalizedConfigurationChanged;

        public abstract void ApplyConfiguration(ACConfiguration configuration);

        public abstract void StartFetchConfiguration();

        public abstract void CancelFetchConfiguration();

        public abstract bool StartFetchPersonalizedConfiguration(string userName, string password, string configVersion);

        public abstract void CancelFetchPersonalizedConfiguration(string userName);

        public abstract void OperationableInstanceEnabledStateChanged(IEnumerable<Tuple<string, bool>> acOperationableInstances);

        public abstract void EventTypeEnabledStateChanged(IEnumerable<Tuple<string, bool>> acEventTypes);

        protected void FireFetchConfigurationStatusChanged(ACFetchConfigurationStatusChangedEventArgs args)
        {
            FetchConfigurationStatusChanged?.Invoke(this, args);
        }

        protected void FireFetchPersonalizedConfigurationStatusChanged(ACFetchPersonalizedConfigurationStatusChangedEventArgs args)
        {
            FetchPersonalizedConfigurationStatusChanged?.Invoke(this, args);
        }

        protected void FirePersonalizedConfigurationChanged(string userName)
        {
            PersonalizedConfigurationChanged?.Invoke(this, new ACPersonalizedConfigurationChangedEventArgs(userName));
        }
    }

    #endregion

    #region Credential holders

    public abstract class ACCredentialHolderManager
    {
        public event EventHandler<ACCredentialHoldersChangedEventArgs> CredentialHoldersChanged;

        public event EventHandler<ACCredentialHoldersInvalidatedEventArgs> CredentialHoldersInvalidated;

        public abstract bool CredentialHolderImageOverrideEnabled { get; }

        public abstract bool CredentialHolderSearchSupported { get; }

        public abstract ACCredentialHolder GetCredentialHolder(string credentialHolderId);

        public abstract ACCredentialHolderSearchResults SearchCredentialHolders(string searchString, int searchLimit);

        protected void FireCredentialHoldersChanged(IEnumerable<ACCredentialHolder> credentialHolders)
        {
            CredentialHoldersChanged?.Invoke(this, new ACCredentialHoldersChangedEventArgs(credentialHolders));
        }

        protected void FireCredentialHoldersInvalidated(IEnumerable<string> credentialHolderIds)
        {
            CredentialHoldersInvalidated?.Invoke(this, new ACCredentialHoldersInvalidatedEventArgs(credentialHolderIds));
        }
    }

    #endregion

    #region Commands, states, events

    public abstract class ACCommandManager
    {
        public abstract ACCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId);

        public abstract ACCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId, string userName, string password);
    }

    public abstract class ACStateManager
    {
        public event EventHandler<ACStatesChangedEventArgs> StatesChanged;

        public abstract IEnumerable<ACState> GetStates(IEnumerable<string> operationableInstanceIds);

        protected void FireStatesChanged(IEnumerable<ACState> states)
        {
            StatesChanged?.Invoke(this, new ACStatesChangedEventArgs(states));
        }
    }

    public abstract class ACEventManager
    {
        public event EventHandler<ACEventsOccurredEventArgs> EventsOccurred;

        protected void FireEventsOccurred(IEnumerable<ACEvent> events)
        {
            EventsOccurred?.Invoke(this, new ACEventsOccurredEventArgs(events));
        }
    }

    #endregion
}
