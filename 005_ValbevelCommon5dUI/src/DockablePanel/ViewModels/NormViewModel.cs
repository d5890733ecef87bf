/*
 * Wraps one Norm for display as a list of label and value rows built from its part, formula,
 * volume and resources, plus a separate correction row, and opens a corrections dialog from a
 * command. Ignored norms keep their name and flags but get empty row lists.
 */
using System.Collections.Generic;
using System.Windows.Input;
using Valbevel.Common5d.Norms;
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.Common5d.UI.DockablePanel.ViewModels
{
  public class NormViewModel
  {
    private readonly Norm _source;

    public string FullName { get { return _source.Code + " " + _source.Name; } }
    public ICommand ViewCorrectionsCommand { get; }
    public bool HasCorrection { get { return _source.HasCorrection; } }
    public bool IsIgnored { get { return _source.IsIgnored; } }

    public List<NormPropertyViewModel> NormProperties { get; } = new List<NormPropertyViewModel>();
    public List<NormPropertyViewModel> NormCorrections { get; } = new List<NormPropertyViewModel>();

    public NormViewModel(Norm norm)
    {
      _source = norm;

      // The command is created before the ignored check, so the corrections dialog stays available
      // even when no rows are built.
      ViewCorrectionsCommand = new RelayCommand(OnViewCorrectionsCommand);

      if (norm.IsIgnored)
      {
        return;
      }

      NormProperties.Add(new NormPropertyViewModel("Часть", norm.NormType));
      NormProperties.Add(new NormPropertyViewModel("Формула", norm.Formula));
      // Volume and unit are joined with a space, so a volume of 12.5 with unit "m3" reads "12.5
      // m3".
      NormProperties.Add(new NormPropertyViewModel("Объём работ", norm.Volume + " " + norm.Unit));

      if (norm.HasCorrection)
      {
        NormCorrections.Add(new NormPropertyViewModel("Поправка", norm.GetCorrectionString()));
      }

      if (norm.HasResources)
      {
        foreach (Resource resource in norm.Resources)
        {
          // A blank resource code falls back to the base code for the row label.
          var name = string.IsNullOrWhiteSpace(resource.Code) ? resource.Basecode : resource.Code;
          // Resources flagged as needing a calculated value show Fnorm, all others show the plain
          // Norm.
          var normValue = resource.MustHaveCalculatedValue ? resource.Fnorm : resource.Norm;
          NormProperties.Add(new NormPropertyViewModel($"{name} {resource.Name}", $"{normValue} {resource.Unit}"));
        }
      }
    }

    private void OnViewCorrectionsCommand(object obj)
    {
      var viewModel = new NormCorrectionsViewModel
      {
        NormName = _source.Name,
        Corrections = _source.Corrections,
      };

      viewModel.ShowDialog();
    }
  }
}
