/*
 * Declares progress-reporting types: an event-argument class that carries a step counter, a step
 * total and a context tag, plus delegates for handlers that receive it.
 */
using System;

namespace StateHasChanged2.Utils
{
    public static class Utils
    {
        /// <summary>
        /// Inside Utils this name hides System.EventHandler, so unqualified uses here refer to this
        /// single-argument delegate.
        /// </summary>
        public delegate void EventHandler(object sender);

        public class ProgressEventArgs : EventArgs
        {
            public enum ActionContextType
            {
                None,
                BackgroundServiceTask,
                SendMail,
            }

            public enum BackgroundServiceTaskAction
            {
                None,
                GetDomains,
                ProcessDomain,
                GetUsers,
                ProcessUser,
                GetCompanies,
                ProcessCompany,
            }

            /// <summary>
            /// Both counts are stored as given, with no range check; reporting step 3 of 10 just
            /// stores 3 and 10.
            /// </summary>
            public int CurrentStep { get; set; }
            public int StepCount { get; set; }
            public ActionContextType ContextType { get; set; } = ActionContextType.None;
            /// <summary>
            /// This is a plain int rather than either nested enum, so it accepts any integer.
            /// </summary>
            public int ActionType { get; set; }
            public string ActionDescription { get; set; }

            public ProgressEventArgs()
            { }

            /// <summary>
            /// Only the first two arguments are required; omitted ones leave the context at None
            /// and the action type at 0.
            /// </summary>
            public ProgressEventArgs(
                int currentStep,
                int stepCount,
                ActionContextType contextType = ActionContextType.None,
                int actionType = 0,
                string actionDescription = "") : this()
            {
                CurrentStep = currentStep;
                StepCount = stepCount;
                ContextType = contextType;
                ActionType = actionType;
                ActionDescription = actionDescription;
            }
        }

        public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
    }
}
