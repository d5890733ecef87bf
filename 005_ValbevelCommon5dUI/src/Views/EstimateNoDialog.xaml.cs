using System.Windows;

namespace Valbevel.Common5d.UI.Views
{
   /// <summary>
   /// Asks for the estimate number before a 5D XML export; set EstimateNo before showing it to
   /// offer a value. OK gives true, Cancel or closing gives false.
   /// </summary>
   public partial class EstimateNoDialog : Window
   {
      public string EstimateNo { get; set; }

      public EstimateNoDialog()
      {
         InitializeComponent();
         // Bound once shown: the caller sets the texts after construction, and they have no change notice.
         Loaded += (s, e) => DataContext = this;
      }

      private void OnOkClick(object sender, RoutedEventArgs e)
      {
         DialogResult = true;
      }
   }
}
