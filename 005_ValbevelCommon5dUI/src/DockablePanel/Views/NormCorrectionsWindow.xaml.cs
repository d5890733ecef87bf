/*
 * Code-behind for the corrections window; its constructor only loads the content defined in XAML.
 */
using System.Windows.Controls;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
   /// <summary>Окно коррекций</summary>
   public partial class NormCorrectionsWindow
   {
      public NormCorrectionsWindow() => InitializeComponent();
   }
}
