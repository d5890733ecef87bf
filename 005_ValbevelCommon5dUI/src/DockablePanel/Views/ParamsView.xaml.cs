using System.Windows.Controls;

namespace Valbevel.Common5d.UI.DockablePanel.Views
{
   /// <summary>
   /// Содержимое панели норм, относящееся к выбранным параметрам нормы
   /// </summary>
   public partial class ParamsView
   {
      /// <summary>
      /// Loads the XAML markup: a toggle button above the parameters grid.
      /// </summary>
      public ParamsView() => InitializeComponent();
   }
}
