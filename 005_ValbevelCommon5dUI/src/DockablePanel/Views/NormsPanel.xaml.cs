/*
 * Code-behind for the norms panel; its constructor just loads the XAML content.
 */
using System.Windows.Controls;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
   public partial class NormsPanel
   {
      public NormsPanel() => InitializeComponent();
   }
}
