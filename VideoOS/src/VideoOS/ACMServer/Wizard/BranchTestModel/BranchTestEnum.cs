namespace VideoOS.ACMServer.Wizard.BranchTestModel
{
    /// <summary>
    /// Selects which test step the branching wizard moves to next.
    /// </summary>
    public enum BranchTestEnum
    {
        /// <summary>
        /// Indicates true; the step will go to TestStep2ViewModel
        /// </summary>
        Step2,
        
        /// <summary>
        /// Indicates false; step will go to TestStep3ViewModel
        /// </summary>
        Step3

    }
}
