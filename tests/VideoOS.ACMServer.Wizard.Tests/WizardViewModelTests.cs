/*
 * Drives the generic wizard view model through four scripted steps that share one Journey business
 * object, checking navigation and the final action. On MoveNext the wizard reads each Step's
 * validity and the RouteModifier the test supplies, and advances, stays, skips or jumps
 * accordingly. Steps are told apart only by their view types. xUnit creates a new instance per
 * test, so the constructor gives each test a fresh wizard with A already visited.
 */
using System;
using System.Collections.Generic;

using VideoOS.ACMServer.Wizard.WizardControl;
using VideoOS.ACMServer.Wizard.WizardControl.Models;

using Xunit;

namespace VideoOS.ACMServer.Wizard.Tests
{
    public class WizardViewModelTests
    {
        public class Journey : IWizardBusinessObject
        {
            /// <summary>
            /// Names of the steps whose OnFinish has run, in call order. The final-action test
            /// inspects this list.
            /// </summary>
            public List<string> Finished { get; } = new List<string>();
            public void Cancel() { }
            public void Dispose() { }
        }

        private class Step : WizardStepViewModelBase<Journey>
        {
            private readonly string m_strName;
            public Step(Journey journey, string strName) : base(journey) { m_strName = strName; }
            public bool Valid { get; set; } = true;
            /// <summary>
            /// By default a step passes validation and returns a null modifier, which the wizard
            /// treats as a plain move forward, as the first MoveNext from A shows.
            /// </summary>
            public Func<RouteModifier> Next { get; set; } = () => null;
            public override string DisplayName => m_strName;
            public override bool IsValid() => Valid;
            public override RouteModifier OnNext() => Next();
            public override void OnFinish() { BusinessObject.Finished.Add(m_strName); }
        }

        // The view types only tell the steps apart.
        private class ViewA { }
        private class ViewB { }
        private class ViewC { }
        private class ViewD { }

        private readonly WizardViewModel<Journey> m_wizard = new WizardViewModel<Journey>();
        private readonly Step m_a, m_b, m_c, m_d;
        private readonly List<CompleteStep<Journey>> m_steps;

        public WizardViewModelTests()
        {
            // Each step takes the wizard's own business object, so OnFinish writes to the list the
            // tests read.
            m_a = new Step(m_wizard.BusinessObject, "A");
            m_b = new Step(m_wizard.BusinessObject, "B");
            m_c = new Step(m_wizard.BusinessObject, "C");
            m_d = new Step(m_wizard.BusinessObject, "D");
            m_steps = new List<CompleteStep<Journey>>
            {
                new CompleteStep<Journey> { ViewModel = m_a, ViewType = typeof(ViewA), Visited = true },
                new CompleteStep<Journey> { ViewModel = m_b, ViewType = typeof(ViewB) },
                new CompleteStep<Journey> { ViewModel = m_c, ViewType = typeof(ViewC) },
                new CompleteStep<Journey> { ViewModel = m_d, ViewType = typeof(ViewD) },
            };
            // The tests later read Visited from m_steps, so they depend on the wizard updating
            // these same entries.
            m_wizard.ProvideSteps(m_steps);
        }

        /// <summary>
        /// Display name of the step the wizard is currently on.
        /// </summary>
        private string Current => m_wizard.CurrentStep.ViewModel.DisplayName;

        [Fact]
        public void NextAndPreviousWalkTheRelevantSteps()
        {
            Assert.Equal("A", Current);
            // The first step has nothing before it, so Previous is disabled.
            Assert.False(m_wizard.MovePreviousCommand.CanExecute(null));

            m_wizard.MoveNextCommand.Execute(null);
            Assert.Equal("B", Current);
            // Moving marks the reached step as visited, while later steps stay unvisited.
            Assert.True(m_steps[1].Visited);
            Assert.False(m_steps[2].Visited);

            // A step that is not valid, or asks to stay, keeps the wizard where it is.
            m_b.Valid = false;
            m_wizard.MoveNext();
            Assert.Equal("B", Current);
            m_b.Valid = true;
            m_b.Next = () => RouteModifier.StayOnThisStep;
            m_wizard.MoveNext();
            Assert.Equal("B", Current);

            // Excluding a view skips its step both ways; including it brings it back.
            m_b.Next = () => new RouteModifier { ExcludeViewTypes = new List<Type> { typeof(ViewC) } };
            // With C excluded, D follows B and is the last step, so Next is disabled there.
            m_wizard.MoveNext();
            Assert.Equal("D", Current);
            Assert.True(m_wizard.IsOnLastStep);
            Assert.False(m_wizard.MoveNextCommand.CanExecute(null));
            // Going back from D also skips C and lands on B.
            m_wizard.MovePreviousCommand.Execute(null);
            Assert.Equal("B", Current);
            m_b.Next = () => new RouteModifier { IncludeViewTypes = new List<Type> { typeof(ViewC) } };
            m_wizard.MoveNext();
            Assert.Equal("C", Current);
            Assert.False(m_wizard.IsOnLastStep);

            // A jump goes back to the earlier step showing that view.
            m_c.Next = () => new RouteModifier { JumpToPriorStepViewType = typeof(ViewA) };
            // The jump returns to A even though A is not the previous step.
            m_wizard.MoveNext();
            Assert.Equal("A", Current);
        }

        [Fact]
        public void TheFinalActionRunsTheLastStepsOnFinishOnce()
        {
            // On the first step the flag is refused and reset to false, and no OnFinish runs.
            m_wizard.ExecutingFinalAction = true;
            Assert.False(m_wizard.ExecutingFinalAction);
            Assert.Empty(m_wizard.BusinessObject.Finished);

            // Three moves take the wizard from A to D.
            m_wizard.MoveNext();
            m_wizard.MoveNext();
            m_wizard.MoveNext();
            Assert.True(m_wizard.IsOnLastStep);
            // Setting the flag twice runs D's OnFinish once. No earlier step's OnFinish runs.
            m_wizard.ExecutingFinalAction = true;
            m_wizard.ExecutingFinalAction = true;
            Assert.Equal(new[] { "D" }, m_wizard.BusinessObject.Finished);

            // Once finished, the wizard no longer moves back.
            Assert.False(m_wizard.MovePreviousCommand.CanExecute(null));
        }
    }
}
