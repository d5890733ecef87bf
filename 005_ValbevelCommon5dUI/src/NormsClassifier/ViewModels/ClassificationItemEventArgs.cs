/*
 * Event data carrying the classification item chosen in the tree; the item is set at construction
 * and cannot change afterwards.
 */
using System;

namespace Valbevel.Common5d.UI.NormsClassifier.ViewModels;

/// <summary>
///     Выбранная в дереве классификация
/// </summary>
public class ClassificationItemEventArgs : EventArgs
{
   public ClassificationItemEventArgs(ClassificationItemViewModel selectedItem)
   {
      SelectedItem = selectedItem;
   }

   public ClassificationItemViewModel SelectedItem { get; }
}
