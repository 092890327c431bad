using System.ComponentModel;

namespace VideoOS.ACMServer.Wizard.WizardControl.Models
{
    /// <summary>
    /// Base of every step's view model; all steps of one wizard share the business object.
    /// </summary>
    public abstract class WizardStepViewModelBase<T> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected WizardStepViewModelBase(T businessObject)
        {
            BusinessObject = businessObject;
        }

        public T BusinessObject { get; private set; }

        public abstract string DisplayName { get; }

        public abstract bool IsValid();

        /// <summary>
        /// Called when Next is pressed on a valid step. Null moves on to the next relevant step.
        /// </summary>
        public virtual RouteModifier OnNext()
        {
            return null;
        }

        /// <summary>
        /// Called when Finish is pressed on the last step.
        /// </summary>
        public virtual void OnFinish()
        {
        }

        protected void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
