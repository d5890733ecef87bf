using Valbevel.Common.Interfaces;

namespace CadLib5d.Tests
{
    /// <summary>The progress dialog's part that the jobs use, without the window: it counts the steps.</summary>
    internal sealed class Progress : IProgressIndicator
    {
        public int Steps;
        public bool Finished;
        public int MaxValue { get; set; }
        public string CurrentProcess { get; set; }
        public bool IsCancelled => false;
        public void UpdateProgress() => Steps++;
        public void UpdateProgress(string process) => Steps++;
        public void UpdateCurrentValue() => Steps++;
        public void ReportProgress(int value, string process) => Steps = value;
        public void Finish() => Finished = true;
    }
}
