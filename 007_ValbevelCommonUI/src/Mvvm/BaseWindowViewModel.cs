using System.Windows;
using System.Windows.Input;

namespace Valbevel.CommonUI.Mvvm
{
    /// <summary>
    /// View model that owns its window: the window is created on first use, once the derived view
    /// model has set its properties, with the view model as its DataContext. ApplyCommand (OK, also bound to a double click) closes it as accepted when
    /// CanApply allows; CancelCommand closes it as refused.
    /// </summary>
    public class BaseWindowViewModel<TWindow> : ObservableObject where TWindow : Window, new()
    {
        private TWindow _view;

        public TWindow View => _view ??= new TWindow { DataContext = this };

        public ICommand ApplyCommand { get; }

        public ICommand CancelCommand { get; }

        public BaseWindowViewModel()
        {
            // A double click reaches Execute without asking CanExecute first, so the condition is
            // checked here too.
            ApplyCommand = new RelayCommand(o => { if (CanApply(o)) Apply(); }, CanApply);
            CancelCommand = new RelayCommand(o => View.DialogResult = false);
        }

        /// <summary>
        /// Shows the window modally; true only when it was closed through Apply.
        /// </summary>
        public bool ShowDialog() => View.ShowDialog() == true;

        protected virtual bool CanApply(object o) => true;

        protected virtual void Apply()
        {
            View.DialogResult = true;
        }
    }
}
