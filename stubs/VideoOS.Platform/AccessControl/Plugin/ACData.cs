// Stand-in for the VMS SDK (VideoOS.Platform.dll): a plain replacement written from the MIP plugin's calls only.

using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.AccessControl.Plugin
{
    #region Properties and their definitions

    /// <summary>
    /// A key/value setting of a plugin, system or element.
    /// </summary>
    public class ACProperty
    {
        public ACProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public string Value { get; }
    }

    /// <summary>
    /// How prominently a property is offered to the user.
    /// </summary>
    public enum ACPropertyImportance
    {
        Low,
        Normal,
        High
    }

    /// <summary>
    /// The kind of value a property holds; ValueTypeProperties give its details (choices, limits).
    /// </summary>
    public enum ACPropertyValueType
    {
        String,
        Password,
        Integer,
        Boolean,
        Enumeration
    }

    /// <summary>
    /// Describes a property that a system is configured with.
    /// </summary>
    public class ACPropertyDefinition
    {
        public ACPropertyDefinition(string key, string displayName, string defaultValue, ACPropertyImportance importance, bool requireReconnect,
            string toolTip, ACPropertyValueType valueType, IEnumerable<ACProperty> valueTypeProperties)
        {
            Key = key;
            DisplayName = displayName;
            DefaultValue = defaultValue;
            Importance = importance;
            RequireReconnect = requireReconnect;
            ToolTip = toolTip;
            ValueType = valueType;
            ValueTypeProperties = valueTypeProperties;
        }

        public string Key { get; }

        public string DisplayName { get; }

        public string DefaultValue { get; }

        public ACPropertyImportance Importance { get; }

        public bool RequireReconnect { get; }

        public string ToolTip { get; }

        public ACPropertyValueType ValueType { get; }

        public IEnumerable<ACProperty> ValueTypeProperties { get; }
    }

    /// <summary>
    /// The outcome of validating a system's properties: OK, or the first failing key with a text.
    /// </summary>
    public class ACPropertyValidationResult
    {
        public ACPropertyValidationResult()
        {
            ValidatedOk = true;
        }

        public ACPropertyValidationResult(string firstErrorPropertyKey, string errorText)
        {
            ValidatedOk = false;
            FirstErrorPropertyKey = firstErrorPropertyKey;
            ErrorText = errorText;
        }

        public bool ValidatedOk { get; }

        public string FirstErrorPropertyKey { get; }

        public string ErrorText { get; }
    }

    public class ACUserCredentialsValidationResult
    {
        public ACUserCredentialsValidationResult(bool isValid)
        {
            IsValid = isValid;
        }

        public bool IsValid { get; }
    }

    #endregion

    #region Icons, categories, commands

    public class ACIconInfo
    {
        public ACIconInfo(string key, Image icon)
        {
            Key = key;
            Icon = icon;
        }

        public string Key { get; }

        public Image Icon { get; }
    }

    /// <summary>
    /// A category that types refer to by id; ACType says which kind of type it groups.
    /// </summary>
    public class ACCategoryInfo
    {
        public enum ACTypes
        {
            CommandType = 0,
            EventType = 1,
            StateType = 2
        }

        public ACCategoryInfo(string id, string name, ACTypes acType)
        {
            Id = id;
            Name = name;
            ACType = acType;
        }

        public string Id { get; }

        public string Name { get; }

        public ACTypes ACType { get; }
    }

    public class ACCommandResult
    {
        public ACCommandResult(bool executed, string errorMessage)
        {
            Executed = executed;
            ErrorMessage = errorMessage;
        }

        public bool Executed { get; }

        public string ErrorMessage { get; }
    }

    /// <summary>
    /// How an external command is run.
    /// </summary>
    public enum ACExternalCommandType
    {
        Url,
        Application
    }

    /// <summary>
    /// A command the operator can start outside the VMS, listed by label in the given order.
    /// </summary>
    public class ACExternalCommand
    {
        public ACExternalCommand(string label, string command, ACExternalCommandType type, int order)
        {
            Label = label;
            Command = command;
            Type = type;
            Order = order;
        }

        public string Label { get; }

        public string Command { get; }

        public ACExternalCommandType Type { get; }

        public int Order { get; }
    }

    #endregion
}
