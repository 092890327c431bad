using System.Windows;
using System.Windows.Input;

namespace VideoOS.ACMServer.Wizard.WizardControl
{
    /// <summary>
    /// Interface to pass information on what View Model need to be provided to the View
    /// </summary>
    public interface IWizardViewModel
    {
        /// <summary>
        /// Command fired when stepping to the next page
        /// </summary>
        ICommand MoveNextCommand { get; }

        /// <summary>
        /// Command fired when stepping to the previous page
        /// </summary>
        ICommand MovePreviousCommand { get; } 
        
        /// <summary>
        /// Is this the last step of the Wizard
        /// </summary>
        bool IsOnLastStep { get; }

        /// <summary>
        /// Is this executing the final action of the Wizard
        /// </summary>
        bool ExecutingFinalAction { get; set; }

        /// <summary>
        /// Cancel function to clean up the references and objects
        /// </summary>
        void Cancel();
    }
}
