namespace VideoOS.ACMServer.Wizard.WizardControl.Models
{
    /// <summary>
    /// Generic Interface to indicate an object is selectable
    /// </summary>
    public interface IWizardOption
    {
        /// <summary>
        /// Returns whether this object is selected or not, the implementation for this property is yours.
        /// </summary>
        bool IsSelected { get; }

        /// <summary>
        /// Returns the display name of this wizard option.
        /// </summary>
        string DisplayName { get; }
    }
}
