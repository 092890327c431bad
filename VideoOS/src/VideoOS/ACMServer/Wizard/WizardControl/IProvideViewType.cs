using System;

namespace VideoOS.ACMServer.Wizard.WizardControl
{
    /// <summary>
    /// Provide view type information for an object
    /// </summary>
    public interface IProvideViewType 
    {
        /// <summary>
        /// Type of the view.
        /// </summary>
        Type ViewType { get; }
    }
}
