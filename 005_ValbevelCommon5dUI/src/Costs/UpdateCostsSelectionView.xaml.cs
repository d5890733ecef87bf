/*
 * Dialog for choosing a CostsUpdateMode, bound to the window itself; OK sets DialogResult to true,
 * which closes a window opened with ShowDialog and reports acceptance.
 */
using Valbevel.Common5d.Costs;
using System.Windows;

namespace Valbevel.Common5d.UI.Costs
{
  /// <summary>
  /// Логика взаимодействия для UpdateCostsSelectionView.xaml
  /// </summary>
  public partial class UpdateCostsSelectionView : Window
  {
    public CostsUpdateMode SelectedUpdateMode { get; set; }

    public UpdateCostsSelectionView()
    {
      InitializeComponent();
      DataContext = this;
    }

    private void OnButtonOkClick(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
    }
  }
}
