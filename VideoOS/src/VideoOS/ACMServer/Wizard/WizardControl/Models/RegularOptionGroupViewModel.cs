using System.Collections.ObjectModel;

namespace VideoOS.ACMServer.Wizard.WizardControl.Models
{
    /// <summary>
    /// A group of options of one value type, shown under the group's display name.
    /// </summary>
    public class RegularOptionGroupViewModel<TValue> : OptionGroupViewModel<OptionViewModel<TValue>, TValue>
    {
        public RegularOptionGroupViewModel(string displayName) : base(displayName)
        {
        }

        public override ReadOnlyCollection<OptionViewModel<TValue>> OptionModels { get; set; }
    }
}
