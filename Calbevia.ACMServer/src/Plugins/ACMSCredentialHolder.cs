using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Serializable credential holder (card holder). The picture is fetched separately by
    /// PictureKey.
    /// </summary>
    [DataContract]
    public class ACMSCredentialHolder : ACMSItem
    {
        public ACMSCredentialHolder() { }

        public ACMSCredentialHolder(string id, string name, IEnumerable<string> credentialHolderRoles, string pictureKey, IEnumerable<ACMSProperty> properties)
            : base(id, name, properties)
        {
            CredentialHolderRoles = credentialHolderRoles;
            PictureKey = pictureKey;
        }

        [DataMember]
        public IEnumerable<string> CredentialHolderRoles { get; set; }

        [DataMember]
        public string PictureKey { get; set; }
    }

    /// <summary>
    /// Serializable short entry of a credential holder search.
    /// </summary>
    [DataContract]
    public class ACMSCredentialHolderSearchResult
    {
        public ACMSCredentialHolderSearchResult() { }

        public ACMSCredentialHolderSearchResult(string id, string name, string pictureKey, IEnumerable<string> credentialHolderRoles)
        {
            Id = id;
            Name = name;
            PictureKey = pictureKey;
            CredentialHolderRoles = credentialHolderRoles;
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string PictureKey { get; set; }

        [DataMember]
        public IEnumerable<string> CredentialHolderRoles { get; set; }
    }

    /// <summary>
    /// Serializable search results; PartialResult says the search limit cut the list short.
    /// </summary>
    [DataContract]
    public class ACMSCredentialHolderSearchResults
    {
        public ACMSCredentialHolderSearchResults() { }

        public ACMSCredentialHolderSearchResults(IEnumerable<ACMSCredentialHolderSearchResult> searchResults, bool partialResult)
        {
            SearchResults = searchResults;
            PartialResult = partialResult;
        }

        [DataMember]
        public IEnumerable<ACMSCredentialHolderSearchResult> SearchResults { get; set; }

        [DataMember]
        public bool PartialResult { get; set; }
    }

    /// <summary>
    /// Serializable credential holder search: the text to look for and the most results wanted.
    /// </summary>
    [DataContract]
    public class ACMSSearchCredentialHoldersFilter
    {
        [DataMember]
        public string SearchString { get; set; }

        [DataMember]
        public int SearchLimit { get; set; }
    }
}
