using System.Windows;

namespace CadLib5dPlugin.Views
{
    /// <summary>
    /// Interaction logic for SelectNormsWindow.xaml
    /// </summary>
    public partial class SelectNormsWindow : Window
    {
        /// <summary>
        /// Everything here is declared in XAML; there is no code-behind logic.
        /// </summary>
        public SelectNormsWindow()
        {
            InitializeComponent();
        }
    }
}
