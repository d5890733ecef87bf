using System.Windows;

namespace Valbevel.Common5d.UI.Views
{
   /// <summary>
   /// Window of ExportSmetaViewModel; all behaviour is in the view model.
   /// </summary>
   public partial class ExportSmetaWindow : Window
   {
      public ExportSmetaWindow() => InitializeComponent();
   }
}
