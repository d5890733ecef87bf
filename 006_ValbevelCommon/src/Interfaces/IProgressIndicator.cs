namespace Valbevel.Common.Interfaces
{
    /// <summary>
    /// A long operation's progress: the work sets MaxValue, steps through it and calls Finish.
    /// </summary>
    public interface IProgressIndicator
    {
        int MaxValue { get; set; }

        /// <summary>The text of the step that runs now.</summary>
        string CurrentProcess { get; set; }

        /// <summary>True once the user has asked to stop.</summary>
        bool IsCancelled { get; }

        /// <summary>One step done; throws OperationCanceledException once cancelled.</summary>
        void UpdateProgress();

        /// <summary>One step done, then the next step's text; throws OperationCanceledException once cancelled.</summary>
        void UpdateProgress(string process);

        /// <summary>One step done, without the cancellation check.</summary>
        void UpdateCurrentValue();

        /// <summary>Sets the current value and the step's text.</summary>
        void ReportProgress(int value, string process);

        /// <summary>The operation has ended: the indicator closes.</summary>
        void Finish();
    }
}
