/*
 * A wizard-step version of AddACMServerDlg, with the same four fields, defaults and validation,
 * built on WizardStepViewModelBase for change notification and navigation. OnNext runs IsValid,
 * then asks ACMServer.FromNetwork to reach the server. On success it saves the server with
 * ToRegistry and lets the base class move on. If the input is invalid or the server reports an
 * error, it returns StayOnThisStep, and any server error is shown through ACMServerErrorMessage.
 */
using System;

using VideoOS.ACMServer.Wizard.ACMServerModel;

using VideoOS.ACMServer.Wizard.WizardControl;
using VideoOS.ACMServer.Wizard.WizardControl.Models;

using VideoOS.ACMServer.Wizard.Properties;

namespace VideoOS.ACMServer.Wizard.ACMServerViewModel
{
    public class AddACMServerViewModel : WizardStepViewModelBase<ACMServerWizardState>
    {

        #region Private Data

        /// <summary>
        /// Set by OnNext when the server reports an error, and raised through FirePropertyChanged
        /// so the view can show it.
        /// </summary>
        private string m_strACMServerErrorMsg = string.Empty;
        private string m_strACMServerNameOrIP = string.Empty;
        /// <summary>
        /// The new entry starts at port 8443 with SSL on.
        /// </summary>
        private int m_nACMServerPort = 8443;
        private bool m_fACMServerUseSSL = true;

        #endregion

	
        /// <summary>
        /// The shared wizard state goes to the base class; this step does not read it.
        /// </summary>
        public AddACMServerViewModel(ACMServerWizardState businessObject)
            : base(businessObject)
        {
        }

        #region Properties

        #region IWizardStepViewModel Members

        public string ACMServerNameOrIP
        {
            get
            {
                return m_strACMServerNameOrIP;
            }
            set
            {
                m_strACMServerNameOrIP = value;
                // The name passed must match the property name, or listeners are not notified.
                FirePropertyChanged("ACMServerNameOrIP");
            }
        }

      
        public int ACMServerPort
        {
            get
            {
                return m_nACMServerPort;
            }
            set
            {
                m_nACMServerPort = value;
                FirePropertyChanged("ACMServerPort");
            }
        }

        public bool ACMServerUseSSL
        {
            get
            {
                return m_fACMServerUseSSL;
            }
            set
            {
                m_fACMServerUseSSL = value;
                FirePropertyChanged("ACMServerUseSSL");
            }
        }     

        public String ACMServerErrorMessage
        {
            get
            { return m_strACMServerErrorMsg; }

            set
            {
                m_strACMServerErrorMsg = value;
                FirePropertyChanged("ACMServerErrorMessage");
            }
        }

	
		/// <summary>
		/// Gets the display name.
		/// </summary>
		/// <value>The display name.</value>
		public override string DisplayName
		{
			get
			{
				return Resources.AddACMServerDlg_DisplayName;
			}
		}

        #endregion

        #endregion


        #region IWizardStepViewModel Members

        #region IsValid
        /// <summary>
        /// Gets a value indicating whether the ViewModel is in a valid state.
        /// </summary>
        public override bool IsValid()
        {
            bool isValid = true;
            try
            {
                // This check makes no network call: an empty name or a port of 0 or less makes the
                // step invalid.
                isValid &= !string.IsNullOrEmpty(this.ACMServerNameOrIP);
                isValid &= this.ACMServerPort > 0;
            }
            catch
            {
                this.ACMServerErrorMessage = string.Format(Resources.AddACMServerDlg_CannotReachACMServer, this.ACMServerNameOrIP);
            }
 

            return isValid;
        }

        #endregion

        #region OnNext

        public override RouteModifier OnNext()
        {
            bool shouldContinue = false;

            ACMServer.Wizard.ACMServerModel.ACMServer acmServer = null;

            if (this.IsValid())
            {
                // This contacts the server with the entered values, and the returned object
                // carries IsInError and ErrorMessage.
                acmServer = ACMServer.Wizard.ACMServerModel.ACMServer.FromNetwork(this.ACMServerNameOrIP, this.ACMServerPort, this.ACMServerUseSSL);

                if (acmServer.IsInError)
                {
                    this.ACMServerErrorMessage = acmServer.ErrorMessage;
                }
                else
                {

                    // The server is written to the registry only when the lookup reported no
                    // error.
                    acmServer.ToRegistry(add: false);
                }

                // Invalid input leaves shouldContinue false, and so does a server that reported an
                // error.
                shouldContinue = !acmServer.IsInError;
            }

            if (!shouldContinue)
            {
                // The user stays on this step, and any server error message remains set.
                return RouteModifier.StayOnThisStep;
            }

            // Normal navigation is left to the base class once the server is saved.
            return base.OnNext();
        }

        #endregion


        #endregion

    }
}
