using System.Runtime.Serialization;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Serializable outcome of a command.
    /// </summary>
    [DataContract]
    public class ACMSCommandResult
    {
        public ACMSCommandResult() { }

        public ACMSCommandResult(bool executed, string errorMessage)
        {
            Executed = executed;
            ErrorMessage = errorMessage;
        }

        [DataMember]
        public bool Executed { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Serializable outcome of a property validation: OK, or the first failing key with a text.
    /// </summary>
    [DataContract]
    public class ACMSPropertyValidationResult
    {
        /// <summary>
        /// A successful validation.
        /// </summary>
        public ACMSPropertyValidationResult()
        {
            ValidatedOk = true;
        }

        /// <summary>
        /// A failed validation.
        /// </summary>
        public ACMSPropertyValidationResult(string firstErrorPropertyKey, string errorText)
        {
            ValidatedOk = false;
            FirstErrorPropertyKey = firstErrorPropertyKey;
            ErrorText = errorText;
        }

        [DataMember]
        public bool ValidatedOk { get; set; }

        [DataMember]
        public string FirstErrorPropertyKey { get; set; }

        [DataMember]
        public string ErrorText { get; set; }
    }
}
