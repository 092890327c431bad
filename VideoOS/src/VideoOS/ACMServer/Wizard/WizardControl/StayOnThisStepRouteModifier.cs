/*
 * Adds no members to RouteModifier; only its type sets it apart.
 */
namespace VideoOS.ACMServer.Wizard.WizardControl
{
    public class StayOnThisStepRouteModifier : RouteModifier
    {
    }
}
