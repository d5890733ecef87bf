/*
 * Exposes a Parameter's name, value and unit for binding, tagged with the layer id it came from;
 * the default -1 marks element-level parameters.
 */
using Valbevel.Common5d.Norms;
using Valbevel.CommonUI.Mvvm;
namespace Valbevel.Common5d.UI.DockablePanel.ViewModels
{
  public class NormsParameterViewModel : ObservableObject
  {
    private Parameter _source;
    public int LayerId { get; }
    public string Name { get { return _source.Name; } }
    public string Value { get { return _source.Value; } }
    public string NormUnit { get { return _source.Unit; } }

    public NormsParameterViewModel(Parameter source, int layerId= -1)
    {
      _source = source;
      LayerId = layerId;
    }
  }
}
