/*
 * Groups the norm rows and parameter rows shown under one heading, such as an element, a layer or
 * a reinforcement element. Each setter raises the matching Has flag only when Set returns true, so
 * the flags follow list replacement. Adding items to a list that is already assigned raises
 * nothing.
 */
using Valbevel.CommonUI.Mvvm;
using System.Collections.Generic;

namespace Valbevel.Common5d.UI.DockablePanel.ViewModels
{
  public class NormsProxyViewModel : ObservableObject
  {
    private List<NormViewModel> _norms;
    private List<NormsParameterViewModel> _params;
    private string _elementInfo;

    public List<NormViewModel> Norms
    {
      get { return _norms; }
      set
      {
        if (Set(ref _norms, value))
        {
          OnPropertyChanged(nameof(HasNorms));
        }
      }
    }

    public bool HasNorms
    {
      get { return Norms?.Count > 0; }
    }

    public List<NormsParameterViewModel> Params
    {
      get { return _params; }
      set
      {
        if (Set(ref _params, value))
        {
          OnPropertyChanged(nameof(HasParams));
        }
      }
    }

    public bool HasParams
    {
      get { return Params?.Count > 0; }
    }

    public string ElementInfo
    {
      get => _elementInfo;
      set
      {
        if (Set(ref _elementInfo, value))
        {
          OnPropertyChanged(nameof(HasElementInfo));
        }
      }
    }
    public bool HasElementInfo
    {
      get => !string.IsNullOrWhiteSpace(ElementInfo);
    }
    /// <summary>
    /// Starts with empty lists rather than nulls, so HasNorms and HasParams are false and bindings
    /// have collections to show.
    /// </summary>
    public NormsProxyViewModel()
    {
      Reset();
    }

    /// <summary>
    /// With elementInfo left null, HasElementInfo is false and no heading is shown.
    /// </summary>
    public NormsProxyViewModel(List<NormViewModel> norms, List<NormsParameterViewModel> parameters, string elementInfo = null)
    {
      Norms = norms;
      Params = parameters;
      ElementInfo = elementInfo;
    }

    /// <summary>
    /// Reset assigns new lists instead of clearing the current ones, so lists handed out earlier
    /// keep their items.
    /// </summary>
    public void Reset()
    {
      Norms = new List<NormViewModel>();
      Params = new List<NormsParameterViewModel>();
      ElementInfo = string.Empty;
    }
  }
}
