/*
 * Holds a norm's name and its list of corrections as data for the corrections window.
 */
using System.Collections.Generic;
using Valbevel.CommonUI.Mvvm;
using Valbevel.Common5d.Norms;
using Valbevel.Common5d.UI.DockablePanel.Views;

namespace Valbevel.Common5d.UI.DockablePanel.ViewModels
{
   public class NormCorrectionsViewModel : BaseWindowViewModel<NormCorrectionsWindow>
   {
      public string NormName { get; set; }

      /// <summary>
      /// Plain auto-properties, so assigning them raises no change notification.
      /// </summary>
      public List<Correction> Corrections { get; set; }
   }
}
