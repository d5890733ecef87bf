/*
 * Holds what the norms panel shows for the current selection. Update is the entry point: it clears
 * the previous results and builds element, layer and reinforcement view models only when exactly
 * one element is selected and that element has norms. Otherwise it only writes a count
 * description. It then derives a shared estimate number and classification value. Update writes
 * most backing fields directly, so it finishes by raising change notifications for every bound
 * property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.Norms.Extensions;
using Valbevel.Common5d.Norms.Proxy;
using Valbevel.Common5d.Utils;
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.Common5d.UI.DockablePanel.ViewModels
{
  public class NormsPanelViewModel : ObservableObject
  {
    private readonly bool _isAutonomusMode = RegistryTools.IsAutonomusMode();

    private string _estimateNo;
    private string _classificationParameterName;
    private string _classificationParameterValue;

    private List<NormsElementProxyEx> _elements;
    private NormsProxyViewModel _elementNorms = new NormsProxyViewModel();
    private List<NormsProxyViewModel> _layersNorms = new List<NormsProxyViewModel>();
    private string _elementDescription;
    private List<NormsProxyViewModel> _reinforcementNorms = new List<NormsProxyViewModel>();
    
    public string EstimateNo
    {
      get { return _estimateNo; }
      set { Set(ref _estimateNo, value); }
    }

    public string ClassificationParameterName
    {
      get { return _classificationParameterName; }
      set { Set(ref _classificationParameterName, value); }
    }

    public string ClassificationParameterValue
    {
      get { return _classificationParameterValue; }
      set { Set(ref _classificationParameterValue, value); }
    }

    public List<NormsElementProxyEx> Elements
    {
      get { return _elements; }
      set { Set(ref _elements, value); }
    }

    public NormsProxyViewModel ElementNorms
    {
      get { return _elementNorms; }
      set { Set(ref _elementNorms, value); }
    }

    public List<NormsProxyViewModel> LayersNorms
    {
      get { return _layersNorms; }
      set { Set(ref _layersNorms, value); }
    }

    public string ElementDescription
    {
      get { return _elementDescription; }
      set { Set(ref _elementDescription, value); }
    }

    /// <summary>
    /// Reinforcement norms are not counted here; HasReinforcementNorms reports them separately.
    /// </summary>
    public bool HasNorms
    {
      get { return HasElementNorms || HasLayerNorms; }
    }

    public bool HasElementNorms
    {
      // An element with parameters but no norms still counts as having element norms, so its
      // parameters are shown.
      get { return _elementNorms != null && (_elementNorms.HasNorms || _elementNorms.HasParams); }
    }

    public bool HasLayerNorms
    {
      get { return LayersNorms?.Count > 0; }
    }

    public List<NormsProxyViewModel> ReinforcementNorms
    {
      get { return _reinforcementNorms; }
      set { Set(ref _reinforcementNorms, value); }
    }

    public bool HasReinforcementNorms
    {
      get { return ReinforcementNorms?.Count > 0; }
    }

    public void Update(List<NormsElementProxyEx> elements, int overallCount, List<string> classificatorValues)
    {
      // Fields are assigned directly, so bindings see no change until the notification batch at
      // the end of Update.
      _elements = elements;
      // Reset empties the instance that is already bound; when one element is selected,
      // UpdateProxiesView replaces it with a new instance.
      _elementNorms.Reset();
      _layersNorms.Clear();
      _reinforcementNorms.Clear();
      _elementDescription = string.Empty;

      // обновление чисто для моделей
      if (elements?.Count == 1 && overallCount == 1)
      {
        var element = elements.First();
        UpdateProxiesView(element);

        _elementDescription = "Выбран 1 элемент с нормами";
      }
      else if (elements?.Count > 0)
      {
        // With 3 elements that have norms out of 5 selected, this gives "Выбрано элементов с
        // нормами: 3 из 5"; with 3 of 3, the " из" suffix is dropped.
        _elementDescription = $"Выбрано элементов с нормами: {elements.Count}" +
                              (overallCount != elements.Count ? $" из {overallCount}" : string.Empty);
      }
      else
      {
        // Reached when elements is null or empty.
        _elementDescription = "Не выбрано элементов с нормами";
      }

      EstimateNo = GetEstimateNo(elements);

      ClassificationParameterName = SettingsInterop.GetClassificationParameterName();
      // Several classifier values give an empty string, exactly one gives that value, and none
      // gives null from FirstOrDefault.
      ClassificationParameterValue = classificatorValues.Count() > 1 ? string.Empty : classificatorValues.FirstOrDefault();

      OnPropertyChanged(nameof(Elements));
      OnPropertyChanged(nameof(ElementNorms));
      OnPropertyChanged(nameof(LayersNorms));
      OnPropertyChanged(nameof(HasLayerNorms));
      OnPropertyChanged(nameof(HasElementNorms));
      OnPropertyChanged(nameof(HasNorms));
      OnPropertyChanged(nameof(ElementDescription));
      OnPropertyChanged(nameof(ReinforcementNorms));
      OnPropertyChanged(nameof(HasReinforcementNorms));
    }

    private string GetEstimateNo(ICollection<NormsElementProxyEx> normElements)
    {
      if (normElements == null || !normElements.Any())
      {
        return string.Empty;
      }

      // Blank estimate numbers are dropped before Distinct, so {"A", "", "A"} yields "A", while
      // {"A", "B"} yields an empty string.
      var distinctEstimates = normElements.Select(e => e.EstimateNo).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct().ToList();

      if (distinctEstimates.Count() != 1)
      {
        return string.Empty;
      }

      return distinctEstimates.First();
    }

    private void UpdateProxiesView(NormsElementProxyEx elementEx)
    {
      // When there is no top-level element, element and layer norms stay in their reset state and
      // only reinforcement is built.
      var toplevelElement = elementEx.GetTopLevelElement();

      if (toplevelElement != null)
      {
        UpdateProxiesView(toplevelElement);
      }

      // Reinforcement comes from the selected element itself, not from its top-level element.
      var reinfElementsList = elementEx.GetReinforcementElements();

      if (reinfElementsList?.Count > 0)
      {
        UpdateReinforcementProxiesView(reinfElementsList);
      }
    }
    
    private void UpdateProxiesView(NormsElementProxy element)
    {
      // параметры элемента
      var paramList = new List<NormsParameterViewModel>();
      foreach (var userParameter in element.UserParameters)
      {
        var paramVm = new NormsParameterViewModel(userParameter);
        paramList.Add(paramVm);
      }

      // параметры слоёв
      var layerParamDict = new Dictionary<int, List<NormsParameterViewModel>>();
      if (element.Layers?.Count > 0)
      {
        foreach (var layer in element.Layers)
        {
          // A layer id that does not parse maps to -1, the same key used for element-level items.
          var layerId = int.TryParse(layer.LayerId, out int id) ? id : -1;

          var layerParameters = new List<NormsParameterViewModel>();
          foreach (var parameter in layer.Parameters)
          {
            var paramVm = new NormsParameterViewModel(parameter, layerId);
            layerParameters.Add(paramVm);
          }

          // Layers that share an id (two whose ids both fail to parse, say) share their parameters,
          // as they share their norms below.
          if (layerParamDict.TryGetValue(layerId, out var sameIdParameters))
            sameIdParameters.AddRange(layerParameters);
          else
            layerParamDict.Add(layerId, layerParameters);
        }
      }

      // нормы
      var currentElementNorms = new List<NormViewModel>();
      var layerNorms = new Dictionary<int, List<NormViewModel>>();

      // Norms are grouped by parsed layer id. Groups with a negative or unparseable id are treated
      // as element-level norms, and groups with an id of zero or more are layer norms.
      foreach (IGrouping<int, Norm> g in element.Norms.GroupBy(norm => int.TryParse(norm.LayerId, out int id) ? id : -1))
      {
        var normVmList = new List<NormViewModel>();

        foreach (var norm in g)
        {
          normVmList.Add(new NormViewModel(norm));
        }

        if (g.Key < 0)
        {
          currentElementNorms = normVmList;
        }
        else
        {
          layerNorms.Add(g.Key, normVmList);
        }
      }

      // собираем нормы элемента
      _elementNorms = new NormsProxyViewModel(currentElementNorms, paramList);
      _layersNorms = new List<NormsProxyViewModel>();

      // собираем нормы + параметры для слоёв
      if ((layerNorms.Count > 0 || layerParamDict.Count > 0) && element.Layers != null)
      {
        foreach (var layer in element.Layers)
        {
          var layerId = int.TryParse(layer.LayerId, out int id) ? id : -1;

          var normVmList = new List<NormViewModel>();
          if (layerNorms.ContainsKey(layerId))
          {
            normVmList = layerNorms[layerId];
          }

          var paramVmList = new List<NormsParameterViewModel>();
          if (layerParamDict.ContainsKey(layerId))
          {
            paramVmList = layerParamDict[layerId];
          }

          if (normVmList.Count > 0 || paramVmList.Count > 0)
          {
            // A layer is skipped when its first norm is ignored, which also hides that layer's
            // parameters.
            if (normVmList.Count == 0 || !normVmList[0].IsIgnored)
            {
              _layersNorms.Add(new NormsProxyViewModel(normVmList, paramVmList, layer.GetLayerName()));
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Builds one group per reinforcement element, headed by its ElementName, and skips elements
    /// with neither norms nor parameters. The result replaces the previous reinforcement list.
    /// </summary>
    private void UpdateReinforcementProxiesView(List<NormsElementProxy> reinforcmentElements)
    {
      var reinfVmList = new List<NormsProxyViewModel>();
      foreach (var reinfElement in reinforcmentElements)
      {
        // параметры элемента
        var paramList = new List<NormsParameterViewModel>();
        foreach (var userParameter in reinfElement.UserParameters)
        {
          var paramVm = new NormsParameterViewModel(userParameter);
          paramList.Add(paramVm);
        }

        // нормы
        var normVmList = new List<NormViewModel>();

        foreach (var norm in reinfElement.Norms)
        {
          normVmList.Add(new NormViewModel(norm));
        }

        if (normVmList.Count > 0 || paramList.Count > 0)
        {
          reinfVmList.Add(new NormsProxyViewModel(normVmList, paramList, reinfElement.ElementName));
        }
      }

      _reinforcementNorms = reinfVmList;
    }
  }
}
