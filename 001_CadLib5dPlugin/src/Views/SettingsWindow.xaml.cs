using System.Windows;

namespace CadLib5dPlugin.Views
{
    /// <summary>
    /// Логика взаимодействия для SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Window content and bindings are defined entirely in the XAML markup.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
        }
    }
}
