/*
 * A modal dialog that collects a server name or IP, a port and an SSL flag, and raises
 * PropertyChanged whenever one of them is set. OK_Click first checks IsValid, which only tests the
 * entered values, and then asks ACMServer.FromNetwork to reach the server. If the server reports
 * an error, the message goes into ACMServerErrorMessage and the dialog stays open. Otherwise the
 * server is written with ToRegistry, and DialogResult is set to true, which closes the dialog. The
 * fields start at port 8443 with SSL on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using VideoOS.ACMServer.Wizard.ACMServerModel;

using VideoOS.ACMServer.Wizard.Properties;

namespace VideoOS.ACMServer.Wizard.ACMServerView
{
	/// <summary>
	/// Interaction logic for AddACMServerDlg.xaml
	/// </summary>
	public partial class AddACMServerDlg : Window, INotifyPropertyChanged
	{
		#region Private Data

		/// <summary>
		/// Stays empty until OK_Click copies a server error into it through the property.
		/// </summary>
		private string m_strACMServerErrorMsg = string.Empty;
		private string m_strACMServerNameOrIP = string.Empty;
		/// <summary>
		/// The defaults remain 8443 and true until the user changes them through the properties.
		/// </summary>
		private int m_nACMServerPort = 8443;
		private bool m_fACMServerUseSSL = true;

		#endregion

		#region Constructor

		public AddACMServerDlg()
		{
			this.InitializeComponent();
		}

		#endregion

		#region Public Properties

        public string ACMServerNameOrIP
        {
            get
            {
                return m_strACMServerNameOrIP;
            }
            set
            {
                m_strACMServerNameOrIP = value;
                // The string must match the property name exactly, or listeners keyed on that name
                // are not told of the change.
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
		
		public string DisplayName
		{
			get
			{
				return Properties.Resources.AddACMServerDlg_DisplayName;
			}
		}

		#region IsValid

		/// <summary>
		/// Gets a value indicating whether the ViewModel is in a valid state.
		/// </summary>
		public bool IsValid
		{
			get
			{
				bool isValid = true;
				try
				{
					// Only the entered values are checked, and nothing touches the network: an
					// empty name or a port of 0 or less gives false, while "host" with port 8443
					// gives true.
					isValid &= !string.IsNullOrEmpty(this.ACMServerNameOrIP);
					isValid &= this.ACMServerPort > 0;
				}
				catch
				{
					this.ACMServerErrorMessage = string.Format(Properties.Resources.AddACMServerDlg_CannotReachACMServer, this.ACMServerNameOrIP);
				}


				return isValid;
			}

		}

		#endregion 
		#endregion

		#region Notify Property Changed Stuff
		public event PropertyChangedEventHandler PropertyChanged;
		private void FirePropertyChanged(String propertyName)
		{
			// The handler is copied to a local first, so a listener that unsubscribes between the
			// null check and the call cannot cause a null invocation.
			PropertyChangedEventHandler handler = this.PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		#region Event Handlers
		private void OK_Click(object sender, RoutedEventArgs e)
		{
			// The event stays unhandled unless the server is reached and saved.
			e.Handled = false;

			VideoOS.ACMServer.Wizard.ACMServerModel.ACMServer acmServer = null;

			if (this.IsValid)
			{
				// This contacts the server with the values entered in the dialog, and the returned
				// object reports failure through IsInError and ErrorMessage.
				acmServer = VideoOS.ACMServer.Wizard.ACMServerModel.ACMServer.FromNetwork(this.ACMServerNameOrIP,this.ACMServerPort,this.ACMServerUseSSL);

				if (acmServer.IsInError)
				{
					this.ACMServerErrorMessage = acmServer.ErrorMessage;
					// Returning here keeps the dialog open, with the error message set for
					// display.
					return;
				}

				// The server is saved only after the network lookup succeeded.
				acmServer.ToRegistry(add: false);

				e.Handled = true;
				// Setting DialogResult to true closes the modal dialog and makes ShowDialog return
				// true.
				this.DialogResult = true;

			}

		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{

		}
		#endregion
	}
}
