using System;
using System.Collections.Generic;

namespace VideoOS.ACMServer.Wizard.WizardControl
{
    /// <summary>
    /// Returned by a step's OnNext to change the route: the steps whose ViewType is listed in
    /// IncludeViewTypes become relevant, those in ExcludeViewTypes are skipped, and a
    /// JumpToPriorStepViewType moves back to the earlier step showing that view.
    /// </summary>
    public class RouteModifier
    {
        public List<Type> IncludeViewTypes { get; set; }

        public List<Type> ExcludeViewTypes { get; set; }

        public Type JumpToPriorStepViewType { get; set; }

        /// <summary>
        /// Keeps the wizard on the current step.
        /// </summary>
        public static RouteModifier StayOnThisStep
        {
            get { return new StayOnThisStepRouteModifier(); }
        }
    }
}
