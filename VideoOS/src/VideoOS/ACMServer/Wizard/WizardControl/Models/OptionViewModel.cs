/*
 * Wraps one value of type TValue as a selectable option. Its display name is the value's text
 * split at camel-case boundaries, IsSelected notifies bindings only on real changes, and CompareTo
 * orders options by the integer sort value given at construction rather than by the value itself.
 */
using System;
using System.ComponentModel;

namespace VideoOS.ACMServer.Wizard.WizardControl.Models
{
    /// <summary>
    /// One selectable value of an option group; options sort by their sort value.
    /// </summary>
    public class OptionViewModel<TValue> : IWizardOption, INotifyPropertyChanged, IComparable<OptionViewModel<TValue>>
    {
        private readonly TValue _value;
        private readonly int _sortValue;
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public OptionViewModel(TValue value, int sortValue, string description)
        {
            _value = value;
            _sortValue = sortValue;
            Description = description;
        }

        /// <summary>
        /// Computed from the value's ToString on each read, so an enum member OnHold shows as "On
        /// Hold".
        /// </summary>
        public string DisplayName => Helpers.Extensions.SplitCamelCase(_value.ToString());

        public string Description { get; private set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Setting the same value again raises no PropertyChanged.
                if (_isSelected != value)
                {
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
                }
            }
        }

        public TValue GetValue()
        {
            return _value;
        }

        public int CompareTo(OptionViewModel<TValue> other)
        {
            return _sortValue.CompareTo(other._sortValue);
        }
    }
}
