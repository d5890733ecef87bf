/*
 * Shows a dictionary of cost summaries in a window whose bindings point at the window itself. A
 * size handler makes the last grid column fill whatever width the other columns leave, and a
 * button copies every entry to the clipboard as tab-separated text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Linq;

namespace Valbevel.Common5d.UI.Costs
{
  /// <summary>
  /// Логика взаимодействия для ShowCostsView.xaml
  /// </summary>
  public partial class ShowCostsView : Window
  {
    public System.Collections.Generic.Dictionary<string, Common5d.Costs.CostInfoCounter<string>> Costs { get; }

    public ShowCostsView(System.Collections.Generic.Dictionary<string, Common5d.Costs.CostInfoCounter<string>> costsSummary)
    {
      InitializeComponent();

      Costs = costsSummary;
      DataContext = this;
    }

    private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      if (sender is ListView lv)
      {
        // The vertical scrollbar width is reserved up front so that the stretched last column does
        // not push the content past the visible area.
        var width = lv.ActualWidth - SystemParameters.VerticalScrollBarWidth;
        if (lv.View is GridView gv)
        {
          int n = gv.Columns.Count - 1;
          for (int i = 0; i < n; ++i)
          {
            width -= gv.Columns[i].ActualWidth;
          }
          gv.Columns[n].Width = width;
        }
      }
    }

    private void CopyClipButton_Click(object sender, RoutedEventArgs e)
    {
      // Each entry becomes one line holding its key, Value and Count, separated by tabs, so key
      // "A" with value 10 and count 2 gives "A\t10\t2".
      var stringToCopy = string.Join(System.Environment.NewLine, Costs.Select(c => $"{c.Key}\t{c.Value.Value}\t{c.Value.Count}"));
      System.Windows.Clipboard.SetData(System.Windows.DataFormats.UnicodeText, stringToCopy);
      MessageBox.Show("Успешно скопировано", Title);
    }
  }
}
