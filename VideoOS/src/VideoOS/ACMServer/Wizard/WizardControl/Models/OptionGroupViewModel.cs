/*
 * Abstract base for a named group of options, where subclasses supply the option collection and
 * the constructor fixes the group's display name.
 */
using System.Collections.ObjectModel;

namespace VideoOS.ACMServer.Wizard.WizardControl.Models
{
    public abstract class OptionGroupViewModel<TOption, TValue>
    {
        private readonly string _displayName;

        public OptionGroupViewModel(string displayName)
        {
            // Only an exact empty string gets a name from TValue; null is stored as given, and
            // bool groups get a blank name.
            if (displayName == string.Empty)
                _displayName = typeof(TValue) == typeof(bool) ? "" : Helpers.Extensions.SplitCamelCase(typeof(TValue).Name);
            else
                _displayName = displayName;
        }

        public string DisplayName => _displayName;
        public abstract ReadOnlyCollection<TOption> OptionModels { get; set; }
    }
}
