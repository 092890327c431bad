/*
 * Backs the extras step of a coffee-ordering wizard for one CupOfCoffee. Flavoring and temperature
 * option groups are built lazily on first read. Each option's PropertyChanged handler writes
 * choices straight back to BusinessObject, so the cup stays current without a separate commit.
 * Flavorings form a flags set rebuilt from every selected option, while temperature takes the
 * value of whichever selected option last raised a change. OnNext reads the same flavoring options
 * to decide whether to route back to the type-and-size page.
 */
using CoffeeLibrary;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using VideoOS.ACMServer.Wizard.CoffeeView;
using VideoOS.ACMServer.Wizard.WizardControl;
using VideoOS.ACMServer.Wizard.WizardControl.Models;

namespace VideoOS.ACMServer.Wizard.CoffeeModel
{
    public class ExtrasStepViewModel : WizardStepViewModelBase<CupOfCoffee>
    {
        /// <summary>
        /// Both stay null until their getter first runs, and are then reused.
        /// </summary>
        RegularOptionGroupViewModel<Flavorings> _availableFlavorings = null;
        RegularOptionGroupViewModel<Temperature> _availableTemperatures = null;

        public ExtrasStepViewModel(CupOfCoffee cupOfCoffee) : base(cupOfCoffee)
        {

        }

        public RegularOptionGroupViewModel<Flavorings> AvailableFlavorings
        {
            get
            {
                if (_availableFlavorings == null)
                    CreateAvailableFlavorings();

                return _availableFlavorings;
            }
        }

        public RegularOptionGroupViewModel<Temperature> AvailableTemperatures
        {
            get
            {
                if (_availableTemperatures == null)
                    CreateAvailableTemperatures();

                return _availableTemperatures;
            }
        }

        private void CreateAvailableFlavorings()
        {
            
            List<OptionViewModel<Flavorings>> flavoringOptionsSourceCollection = new List<OptionViewModel<Flavorings>>();

            flavoringOptionsSourceCollection.Add(new OptionViewModel<Flavorings>(Flavorings.JumpToPriorStep, 2, "Select this option to jump to previous step"));
            flavoringOptionsSourceCollection.Add(new OptionViewModel<Flavorings>(Flavorings.Gingerbread, 3, "Gingery"));
            flavoringOptionsSourceCollection.Add(new OptionViewModel<Flavorings>(Flavorings.Hazelnut, 4, "Nutty"));
            flavoringOptionsSourceCollection.Add(new OptionViewModel<Flavorings>(Flavorings.IrishCream, 5, "Irish (and creamy)"));
            flavoringOptionsSourceCollection.Add(new OptionViewModel<Flavorings>(Flavorings.Pumpkin, 1, "Note that this sorts to top"));
            flavoringOptionsSourceCollection.Add(new OptionViewModel<Flavorings>(Flavorings.Vanilla, 6, "As in plain"));

            // Handlers are attached before sorting, and Sort reorders the same objects, so the
            // subscriptions are kept.
            foreach (OptionViewModel<Flavorings> option in flavoringOptionsSourceCollection)
                option.PropertyChanged += OnFlavoringOptionPropertyChanged;
            
            // Sort with no comparer uses OptionViewModel's own comparison, so the display order
            // comes from it and not from the order of the Add calls above.
            flavoringOptionsSourceCollection.Sort();

            // The ReadOnlyCollection wrapper keeps options from being added or removed through the
            // group.
            _availableFlavorings = new RegularOptionGroupViewModel<Flavorings>(""){ OptionModels = new ReadOnlyCollection<OptionViewModel<Flavorings>>(flavoringOptionsSourceCollection) };
        }

        /// <summary>
        /// Rebuilds the whole flag set on any property change of any flavoring option. Example:
        /// with Hazelnut and Vanilla selected the cup gets Hazelnut | Vanilla, and with nothing
        /// selected it gets None. A selected JumpToPriorStep is ORed in too.
        /// </summary>
        private void OnFlavoringOptionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Flavorings flavorings = Flavorings.None;

            foreach(OptionViewModel<Flavorings> option in AvailableFlavorings.OptionModels)
            {
                if(option.IsSelected)
                {
                    flavorings = flavorings | option.GetValue();
                }
            }

            BusinessObject.Flavorings = flavorings;
        }


        private void CreateAvailableTemperatures()
        {
            List<OptionViewModel<Temperature>> temperatureOptionsSourceCollection = new List<OptionViewModel<Temperature>>();

            temperatureOptionsSourceCollection.Add(new OptionViewModel<Temperature>(Temperature.ExtraHot, 1, "Some like it hot"));
            temperatureOptionsSourceCollection.Add(new OptionViewModel<Temperature>(Temperature.Normal, 0, "So... normal"));
            temperatureOptionsSourceCollection.Add(new OptionViewModel<Temperature>(Temperature.WithIce, 2, "Like that Vietnamese coffee"));

            // The option matching the cup's current temperature is selected before its handler is
            // attached, so this preselection does not write back to the cup.
            foreach (var temp in temperatureOptionsSourceCollection)
            {
                if (temp.GetValue() == BusinessObject.Temperature)
                    temp.IsSelected = true;

                temp.PropertyChanged += OnTemperatureOptionPropertyChanged;
            }
            
            temperatureOptionsSourceCollection.Sort();

            _availableTemperatures = new RegularOptionGroupViewModel<Temperature>("") { OptionModels = new ReadOnlyCollection<OptionViewModel<Temperature>>(temperatureOptionsSourceCollection) };
        }

        /// <summary>
        /// Ignores changes on unselected options, so BusinessObject.Temperature keeps the last
        /// selected value until another option is selected.
        /// </summary>
        private void OnTemperatureOptionPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OptionViewModel<Temperature> viewModel = sender as OptionViewModel<Temperature>;

            if (viewModel.IsSelected)
            {
                BusinessObject.Temperature = viewModel.GetValue();
            }

        }

        /// <summary>
        /// Returns a RouteModifier naming CoffeeTypeSizePageView as the jump target when the
        /// JumpToPriorStep option is selected, and null otherwise. Reading AvailableFlavorings here
        /// builds the group if it does not exist yet.
        /// </summary>
        public override RouteModifier OnNext()
        {
            // Several flavorings may be selected; the jump happens whenever JumpToPriorStep is one
            // of them.
            OptionViewModel<Flavorings> viewModel = AvailableFlavorings.OptionModels.FirstOrDefault(option => option.IsSelected && option.GetValue() == Flavorings.JumpToPriorStep);
            if (viewModel != null && viewModel.GetValue() == Flavorings.JumpToPriorStep)
            {
                return new RouteModifier() { JumpToPriorStepViewType = typeof(CoffeeTypeSizePageView) }; 
            }

            return null;
        }      

        public override string DisplayName
        {
            get { return "Extras"; }
        }

        /// <summary>
        /// Always true, whatever options are selected.
        /// </summary>
        public override bool IsValid()
        {
            return true;
        }
    }
}
