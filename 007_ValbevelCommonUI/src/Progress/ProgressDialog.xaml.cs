using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Valbevel.Common.Interfaces;

namespace Valbevel.CommonUI.Progress
{
    /// <summary>
    /// Modal progress window. The caller runs its work in ContentRendered, on the window's own
    /// thread; every progress call lets the window redraw and take the Cancel click. The window
    /// closes when the work calls Finish, or at the latest when the ContentRendered work returns.
    /// Closing it while the work runs only asks the work to stop.
    /// </summary>
    public partial class ProgressDialog : Window, IProgressIndicator
    {
        private bool _working;
        private bool _finished;
        private bool _closed;

        public ProgressDialog()
        {
            InitializeComponent();
        }

        public int MaxValue
        {
            get => (int)Bar.Maximum;
            set => Bar.Maximum = value;
        }

        public string CurrentProcess
        {
            get => ProcessText.Text;
            set => ProcessText.Text = value;
        }

        /// <summary>An indeterminate bar shows activity without a known maximum.</summary>
        public bool IsIndeterminate
        {
            get => Bar.IsIndeterminate;
            set => Bar.IsIndeterminate = value;
        }

        public bool IsCancelled { get; private set; }

        public void UpdateProgress()
        {
            if (IsCancelled)
                throw new OperationCanceledException();

            UpdateCurrentValue();
        }

        public void UpdateProgress(string process)
        {
            UpdateProgress();
            CurrentProcess = process;
        }

        public void UpdateCurrentValue()
        {
            Bar.Value++;
            DoEvents();
        }

        public void ReportProgress(int value, string process)
        {
            Bar.Value = value;
            CurrentProcess = process;
            DoEvents();
        }

        public void Finish()
        {
            _finished = true;
            if (!_closed)
                Close();
        }

        protected override void OnContentRendered(EventArgs e)
        {
            _working = true;
            try
            {
                base.OnContentRendered(e);
            }
            finally
            {
                _working = false;
                if (!_closed)
                    Close();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_working && !_finished)
            {
                Cancel();
                e.Cancel = true;
            }

            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            base.OnClosed(e);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        private void Cancel()
        {
            IsCancelled = true;
            CancelButton.IsEnabled = false;
        }

        /// <summary>
        /// Runs the queued input and rendering of the window before the work goes on.
        /// </summary>
        private void DoEvents()
        {
            Dispatcher.Invoke(DispatcherPriority.Background, new Action(() => { }));
        }
    }
}
