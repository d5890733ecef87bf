using System.Windows.Controls;

namespace CadLib5dPlugin.Views
{
    /// <summary>
    /// Interaction logic for SelectSchedulesView.xaml
    /// </summary>
    public partial class SelectSchedulesView : UserControl
    {
        /// <summary>
        /// Content and bindings are defined entirely in the XAML markup.
        /// </summary>
        public SelectSchedulesView()
        {
            InitializeComponent();
        }
    }
}
