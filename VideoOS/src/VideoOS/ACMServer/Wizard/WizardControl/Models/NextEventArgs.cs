namespace VideoOS.ACMServer.Wizard.WizardControl.Models
{
    /// <summary>
    /// Event handler class for Next button event.  Use this to attach views, for example
    /// </summary>
    public delegate void NextEventHandler(object currentStep);
}
