/*
 * Dockable WinForms panel, registered through its GUID attribute, that hosts a WPF norms panel
 * inside an ElementHost and exposes the view model bound to that panel.
 */
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using CADLib.Forms;
using CadLib5dPlugin.Views;
using Valbevel.Common5d.UI.DockablePanel.ViewModels;
using Valbevel.Common5d.UI.DockablePanel.Views;
using NormsPanel = Valbevel.Common5d.UI.DockablePanel.Views.NormsPanel;

namespace CadLib5dPlugin.Views
{
    [DockableForm("{095D47D5-75C3-4E1F-A32C-EB3123A1DF7B}")]
    public partial class NormsDockForm : Form
    {
        public NormsPanelViewModel ViewModel { get; }

        public NormsDockForm()
        {
            InitializeComponent();

            ViewModel = new NormsPanelViewModel();
            // This must follow InitializeComponent, which creates elementHost1. The panel is bound
            // to the same ViewModel instance that callers read from the property.
            elementHost1.Child = new NormsPanel
            {
                DataContext = ViewModel
            };
        }
    }
}
