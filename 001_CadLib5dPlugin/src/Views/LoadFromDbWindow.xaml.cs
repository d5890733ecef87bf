/*
 * WPF window whose code-behind only loads the layout declared in its XAML.
 */
using System.Windows;

namespace CadLib5dPlugin.Views
{
    public partial class LoadFromDbWindow : Window
    {
        public LoadFromDbWindow()
        {
            InitializeComponent();
        }
    }
}
