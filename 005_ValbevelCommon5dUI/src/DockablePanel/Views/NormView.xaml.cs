using System.Windows.Controls;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
   /// <summary>
   /// Содержимое панели норм, относящееся к выбранной норме
   /// </summary>
   public partial class NormView
   {
      /// <summary>
      /// Loads the XAML markup: a toggle button and two grids.
      /// </summary>
      public NormView() => InitializeComponent();
   }
}
