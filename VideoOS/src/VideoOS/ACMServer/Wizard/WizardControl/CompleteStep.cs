/*
 * Holds one wizard step: its view model and the view type to show for it. The Visited and Relevant
 * flags raise PropertyChanged only when their value actually changes. Steps start not visited and
 * relevant. Because the class implements IProvideViewType, StepTemplateConverter can build the
 * step's view from ViewType.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using VideoOS.ACMServer.Wizard.WizardControl.Models;
using VideoOS.ACMServer.Wizard.WizardControl.Views;

namespace VideoOS.ACMServer.Wizard.WizardControl
{
    public class CompleteStep<WizardBusinessObject>:INotifyPropertyChanged, IProvideViewType
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public Type ViewType { get; set; }
        public bool Visited
        {
            get
            {
                return _visited;
            }
            set
            {
                if (_visited != value)
                {
                    _visited = value;
                    OnPropertyChanged("Visited");
                }
            }
        }
        public bool Relevant
        {
            get
            {
                return _relevant;
            }
            set
            {
                if (_relevant != value)
                {
                    _relevant = value;
                    OnPropertyChanged("Relevant");
                }
            }
        }
        /// <summary>
        /// Defaults: a new step counts as unvisited and relevant until told otherwise.
        /// </summary>
        private bool _visited = false;
        private bool _relevant = true;
        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public WizardStepViewModelBase<WizardBusinessObject> ViewModel { get; set; }
    }
}
