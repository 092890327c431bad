using System;
using System.Collections.Generic;
using VideoOS.ACMServer.Wizard.ACMServerView;
using VideoOS.ACMServer.Wizard.Properties;
using VideoOS.ACMServer.Wizard.WizardControl;
using VideoOS.ACMServer.Wizard.WizardControl.Models;

namespace VideoOS.ACMServer.Wizard.ACMServerViewModel
{
    /// <summary>
    /// First wizard step; has no input, so it is always valid and its only job is to shape the
    /// route that follows.
    /// </summary>
    public class WelcomeStepViewModel : WizardStepViewModelBase<ACMServerWizardState>
    {
        public WelcomeStepViewModel(ACMServerWizardState businessObject) : base(businessObject)
        {
        }

        public override string DisplayName
        {
            get { return Resources.WelcomeStepViewModel_Title; }
        }

        public override bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Modifies the Next path in the wizard depending on whether the wizard is already registered in the registry.
        /// </summary>
        /// <returns>RouteModifier - specifying whether the Add-On view should be included or excluded from the Next path in the wizard.</returns>
        public override RouteModifier OnNext()
        {
            // Registration happens on the first Next only; later passes see the flag set and drop
            // the add-server view, so going Back and Next again skips that step.
            if (!ACMServerWizardState.IsWizardInstalledInRegistry)
            {
                ACMServerWizardState.InstallWizardInRegistry();
                return new RouteModifier()
                {
                    IncludeViewTypes = new List<Type>() { typeof(AddACMServerView) }
                };
            }
            else return new RouteModifier()
            {
                ExcludeViewTypes = new List<Type>() { typeof(AddACMServerView) }
            };
        }
    }
}
