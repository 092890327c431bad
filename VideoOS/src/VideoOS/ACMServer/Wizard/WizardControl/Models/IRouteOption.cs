namespace VideoOS.ACMServer.Wizard.WizardControl.Models
{
    /// <summary>
    /// Interface to indicate an object is branching and can be selected.
    /// Used in such case where the branching is mutually exclusive.
    /// </summary>
    public interface IRouteOption
    {
        /// <summary>
        /// Indicator to represent whether this object is selected or not.
        /// Now, where exactly you would hook this IsSelected property to, will depend on the architecture of your Wizard.
        /// </summary>
        bool IsSelected { get; set; }
    }
}
