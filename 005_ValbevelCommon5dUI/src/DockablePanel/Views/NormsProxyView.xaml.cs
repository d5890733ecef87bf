/*
 * Code-behind for the norms proxy view; its constructor just loads the XAML content.
 */
using System.Windows.Controls;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
   public partial class NormsProxyView
   {
      public NormsProxyView() => InitializeComponent();
   }
}
