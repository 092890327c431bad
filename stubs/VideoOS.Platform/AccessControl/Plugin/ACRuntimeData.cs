// Stand-in for the VMS SDK (VideoOS.Platform.dll): a plain replacement written from the MIP plugin's calls only.

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VideoOS.Platform.AccessControl.Elements;

namespace VideoOS.Platform.AccessControl.Plugin
{
    #region Configuration

    /// <summary>
    /// A snapshot of a system's elements; the server and the server type are found among them.
    /// </summary>
    public class ACConfiguration
    {
        private ACConfiguration(DateTime timestamp, ACElement[] elements)
        {
            Timestamp = timestamp;
            ACElements = elements;
            ACServer = elements.OfType<ACServer>().FirstOrDefault();
            ACServerType = elements.OfType<ACServerType>().FirstOrDefault();
        }

        public static ACConfiguration CreateACConfiguration(DateTime timestamp, IEnumerable<ACElement> elements)
        {
            return new ACConfiguration(timestamp, (elements ?? Enumerable.Empty<ACElement>()).ToArray());
        }

        public DateTime Timestamp { get; }

        public ACElement[] ACElements { get; }

        public ACServer ACServer { get; }

        public ACServerType ACServerType { get; }
    }

    #endregion

    #region Credential holders

    public class ACCredentialHolder
    {
        public ACCredentialHolder(string id, string name, IEnumerable<string> credentialHolderRoles, Image image, IEnumerable<ACProperty> properties)
        {
            Id = id;
            Name = name;
            CredentialHolderRoles = credentialHolderRoles;
            Image = image;
            Properties = properties;
        }

        public string Id { get; }

        public string Name { get; }

        public IEnumerable<string> CredentialHolderRoles { get; }

        public Image Image { get; }

        public IEnumerable<ACProperty> Properties { get; }
    }

    public class ACCredentialHolderSearchResult
    {
        public ACCredentialHolderSearchResult(string id, string name, IEnumerable<string> credentialHolderRoles)
        {
            Id = id;
            Name = name;
            CredentialHolderRoles = credentialHolderRoles;
        }

        public string Id { get; }

        public string Name { get; }

        public IEnumerable<string> CredentialHolderRoles { get; }
    }

    /// <summary>
    /// Search results; PartialResult says the search limit cut the list short.
    /// </summary>
    public class ACCredentialHolderSearchResults
    {
        public ACCredentialHolderSearchResults(IEnumerable<ACCredentialHolderSearchResult> searchResults, bool partialResult)
        {
            SearchResults = searchResults;
            PartialResult = partialResult;
        }

        public IEnumerable<ACCredentialHolderSearchResult> SearchResults { get; }

        public bool PartialResult { get; }
    }

    #endregion

    #region States and events

    /// <summary>
    /// The current states of one operationable instance.
    /// </summary>
    public class ACState
    {
        public ACState(string operationableInstanceId, IEnumerable<string> stateTypeIds, string iconKey, IEnumerable<ACProperty> properties)
        {
            OperationableInstanceId = operationableInstanceId;
            StateTypeIds = stateTypeIds;
            IconKey = iconKey;
            Properties = properties;
        }

        public string OperationableInstanceId { get; }

        public IEnumerable<string> StateTypeIds { get; }

        public string IconKey { get; }

        public IEnumerable<ACProperty> Properties { get; }
    }

    /// <summary>
    /// Something that happened on an operationable instance.
    /// </summary>
    public class ACEvent
    {
        public ACEvent(string id, string eventTypeId, string sourceOperationableInstanceId, DateTime timeStamp, string message, string reason,
            IEnumerable<string> relatedCredentialHolderIds, IEnumerable<string> relatedElementIds, IEnumerable<ACProperty> properties)
        {
            Id = id;
            EventTypeId = eventTypeId;
            SourceOperationableInstanceId = sourceOperationableInstanceId;
            TimeStamp = timeStamp;
            Message = message;
            Reason = reason;
            RelatedCredentialHolderIds = relatedCredentialHolderIds;
            RelatedElementIds = relatedElementIds;
            Properties = properties;
        }

        public string Id { get; }

        public string EventTypeId { get; }

        public string SourceOperationableInstanceId { get; }

        public DateTime TimeStamp { get; }

        public string Message { get; }

        public string Reason { get; }

        public IEnumerable<string> RelatedCredentialHolderIds { get; }

        public IEnumerable<string> RelatedElementIds { get; }

        public IEnumerable<ACProperty> Properties { get; }
    }

    #endregion
}
