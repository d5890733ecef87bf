/*
 * Code-behind for the categories settings control; it only loads its XAML, so its behaviour lives
 * in the markup and its data context.
 */
using System.Windows;
using System.Windows.Controls;
using CadLib5dPlugin.Settings;

namespace CadLib5dPlugin.Views
{
    /// <summary>
    /// Interaction logic for CategoriesSettingsControl.xaml
    /// </summary>
    public partial class CategoriesSettingsControl : UserControl
    {
        public CategoriesSettingsControl()
        {
            InitializeComponent();
        }
    }
}
