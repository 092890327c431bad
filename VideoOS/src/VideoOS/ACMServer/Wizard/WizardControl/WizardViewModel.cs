/*
 * Tracks the wizard's position in an ordered list of steps that share one business object created
 * with new T(). Next asks the current step to validate, lets its OnNext return a RouteModifier
 * that changes step relevance or jumps back, and then moves to the nearest relevant later step;
 * Previous moves to the nearest relevant earlier step. The commands and IsOnLastStep are computed
 * from the current index and the Relevant flags, so a relevance change at once alters which step
 * counts as last. Once ExecutingFinalAction is set on the last step, both commands are disabled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;

namespace VideoOS.ACMServer.Wizard.WizardControl
{
    /// <summary>
    /// Drives a list of steps over one business object: Next runs the current step's IsValid and
    /// OnNext and follows the returned RouteModifier, Previous goes back to the prior relevant step.
    /// </summary>
    public class WizardViewModel<T> : IWizardViewModel, INotifyPropertyChanged where T : IWizardBusinessObject, new()
    {
        #region Fields

        private List<CompleteStep<T>> m_steps = new List<CompleteStep<T>>();
        private CompleteStep<T> m_currentStep;
        private bool m_fExecutingFinalAction;
        private ICommand m_cmdMoveNext;
        private ICommand m_cmdMovePrevious;

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public WizardViewModel()
        {
            BusinessObject = new T();
        }

        #region Properties

        public T BusinessObject { get; private set; }

        public CompleteStep<T> CurrentStep
        {
            get { return m_currentStep; }
            private set
            {
                m_currentStep = value;
                if (m_currentStep != null)
                {
                    // Visited is marked here so that ProvideSteps, Next, Previous and jumps all
                    // set it on arrival.
                    m_currentStep.Visited = true;
                }
                FirePropertyChanged(nameof(CurrentStep));
                // IsOnLastStep depends on the current step, so bindings to it are told to read it
                // again.
                FirePropertyChanged(nameof(IsOnLastStep));
            }
        }

        public ICommand MoveNextCommand
        {
            get
            {
                if (m_cmdMoveNext == null)
                {
                    // Created once, on first read; Next is unavailable on the last step and after
                    // the final action has started.
                    m_cmdMoveNext = new RelayCommand(MoveNext, () => !ExecutingFinalAction && CurrentStep != null && !IsOnLastStep);
                }
                return m_cmdMoveNext;
            }
        }

        public ICommand MovePreviousCommand
        {
            get
            {
                if (m_cmdMovePrevious == null)
                {
                    m_cmdMovePrevious = new RelayCommand(MovePrevious, () => !ExecutingFinalAction && FindRelevantStep(-1) != null);
                }
                return m_cmdMovePrevious;
            }
        }

        public bool IsOnLastStep
        {
            // Last means no relevant step follows, not the end of the list: with steps A, B, C
            // where C is not relevant, B counts as last.
            get { return CurrentStep != null && FindRelevantStep(1) == null; }
        }

        /// <summary>
        /// Setting it to true on the last step runs that step's OnFinish, once; the wizard then no
        /// longer moves.
        /// </summary>
        public bool ExecutingFinalAction
        {
            get { return m_fExecutingFinalAction; }
            set
            {
                // Ignored unless on the last step and not already started, so OnFinish runs at
                // most once; setting false does nothing.
                if (value && !m_fExecutingFinalAction && IsOnLastStep)
                {
                    m_fExecutingFinalAction = true;
                    FirePropertyChanged(nameof(ExecutingFinalAction));
                    CurrentStep.ViewModel.OnFinish();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// The list order is the page order; the wizard starts on the first step.
        /// </summary>
        public void ProvideSteps(List<CompleteStep<T>> steps)
        {
            m_steps = steps;
            // Null when the list is empty, which leaves both commands disabled.
            CurrentStep = m_steps.FirstOrDefault();
        }

        public void MoveNext()
        {
            // IsValid is asked before OnNext, so OnNext only runs on a valid step.
            if (CurrentStep == null || IsOnLastStep || !CurrentStep.ViewModel.IsValid())
            {
                return;
            }

            RouteModifier routeModifier = CurrentStep.ViewModel.OnNext();
            if (routeModifier is StayOnThisStepRouteModifier)
            {
                return;
            }

            if (routeModifier != null)
            {
                // Include is applied before exclude, so a view type listed in both ends up not
                // relevant.
                SetRelevance(routeModifier.IncludeViewTypes, true);
                SetRelevance(routeModifier.ExcludeViewTypes, false);

                if (routeModifier.JumpToPriorStepViewType != null)
                {
                    // Only steps before the current one are searched, and the nearest match wins;
                    // its relevance is not checked. If none matches, a normal forward move
                    // follows.
                    CompleteStep<T> priorStep = m_steps.Take(m_steps.IndexOf(CurrentStep)).LastOrDefault(s => s.ViewType == routeModifier.JumpToPriorStepViewType);
                    if (priorStep != null)
                    {
                        CurrentStep = priorStep;
                        return;
                    }
                }
            }

            // Relevance was updated above, so steps just included or excluded change where Next
            // lands.
            CompleteStep<T> nextStep = FindRelevantStep(1);
            if (nextStep != null)
            {
                CurrentStep = nextStep;
            }
        }

        public void MovePrevious()
        {
            CompleteStep<T> previousStep = FindRelevantStep(-1);
            if (previousStep != null)
            {
                CurrentStep = previousStep;
            }
        }

        public void Cancel()
        {
            BusinessObject.Cancel();
        }

        private void SetRelevance(List<Type> viewTypes, bool relevant)
        {
            if (viewTypes == null)
            {
                return;
            }
            foreach (CompleteStep<T> step in m_steps.Where(s => viewTypes.Contains(s.ViewType)))
            {
                step.Relevant = relevant;
            }
        }

        /// <summary>
        /// The nearest relevant step after (direction 1) or before (direction -1) the current one.
        /// </summary>
        private CompleteStep<T> FindRelevantStep(int direction)
        {
            // Walks outward from the current index: with steps 0 to 3 and current 1, direction -1
            // checks only 0, and direction 1 checks 2, then 3.
            for (int i = m_steps.IndexOf(CurrentStep) + direction; i >= 0 && i < m_steps.Count; i += direction)
            {
                if (m_steps[i].Relevant)
                {
                    return m_steps[i];
                }
            }
            return null;
        }

        private void FirePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
