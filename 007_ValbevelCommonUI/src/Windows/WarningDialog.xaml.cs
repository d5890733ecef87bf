using System.Windows;

namespace Valbevel.CommonUI.Windows
{
    /// <summary>
    /// Warning with a yes/no answer: a header, the message and a footer with the question.
    /// ShowDialog gives true only for "Да". Set the texts before the dialog is shown.
    /// </summary>
    public partial class WarningDialog : Window
    {
        public string MessageHeader { get; set; }

        public string Message { get; set; }

        public string MessageFooter { get; set; }

        public WarningDialog()
        {
            InitializeComponent();
            // Bound once shown: the caller sets the texts after construction, and they have no change notice.
            Loaded += (s, e) => DataContext = this;
        }

        private void OnYesClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
