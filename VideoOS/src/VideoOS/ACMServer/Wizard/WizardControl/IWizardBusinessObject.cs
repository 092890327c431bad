namespace VideoOS.ACMServer.Wizard.WizardControl
{
    /// <summary>
    /// Provides Wizard related actions operation which are not UI specific
    /// </summary>
    public interface IWizardBusinessObject
    {

        /// <summary>
        /// Cancel logic for a step or the entire wizard
        /// </summary>
        void Cancel();

        /// <summary>
        /// Clean up operation for a step or the entire wizard
        /// </summary>
        void Dispose();
    }
}
