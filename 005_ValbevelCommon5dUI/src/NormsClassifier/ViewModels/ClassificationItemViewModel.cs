using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Valbevel.CommonUI.Mvvm;

namespace Valbevel.Common5d.UI.NormsClassifier.ViewModels;

/// <summary>
///     Узел дерева классификации. Выбор узла в дереве поднимается по цепочке родителей,
///     так что подписки на корневые узлы хватает
/// </summary>
public class ClassificationItemViewModel : ObservableObject
{
   private ObservableCollection<ClassificationItemViewModel> _children;
   private bool _isSelected;
   private bool _isExpanded;
   private bool _isVisible = true;

   public ClassificationItemViewModel(ClassificationItem model)
   {
      Model = model;
   }

   /// <summary>
   ///     Выбран узел или один из его потомков
   /// </summary>
   public event EventHandler<ClassificationItemEventArgs> SelectedItemChanged;

   public ClassificationItem Model { get; }

   public string Name => Model.Name;

   /// <summary>
   ///     Текст узла: ключ и имя класса; у записи "набор не задан" ключа нет
   /// </summary>
   public string DisplayName => string.IsNullOrEmpty(Model.Id) ? Model.Name : $"{Model.Id} {Model.Name}";

   public uint Level => Model.Level;

   /// <summary>
   ///     Класс определяет категорию набора норм, его можно назначить элементам
   /// </summary>
   public bool HasCategory => Model.CategoryId.HasValue;

   public ObservableCollection<ClassificationItemViewModel> Children
   {
      get => _children;
      set
      {
         if (!Set(ref _children, value) || value == null)
            return;

         foreach (var child in value)
            child.SelectedItemChanged += (sender, e) => SelectedItemChanged?.Invoke(this, e);
      }
   }

   public bool IsSelected
   {
      get => _isSelected;
      set
      {
         if (Set(ref _isSelected, value) && value)
            SelectedItemChanged?.Invoke(this, new ClassificationItemEventArgs(this));
      }
   }

   public bool IsExpanded
   {
      get => _isExpanded;
      set => Set(ref _isExpanded, value);
   }

   public bool IsVisible
   {
      get => _isVisible;
      private set => Set(ref _isVisible, value);
   }

   /// <summary>
   ///     Показать узел, если его ключ или имя начинается с префикса или виден кто-то из потомков.
   ///     У подошедшего узла видно всё поддерево. Пустой префикс показывает всё.
   /// </summary>
   public bool CheckVisibility(string prefix)
   {
      var matches = string.IsNullOrEmpty(prefix)
         || (Model.Id ?? string.Empty).StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase)
         || (Model.Name ?? string.Empty).StartsWith(prefix, StringComparison.CurrentCultureIgnoreCase);

      var childVisible = false;
      if (Children != null)
      {
         foreach (var child in Children)
            childVisible |= child.CheckVisibility(matches ? string.Empty : prefix);
      }

      IsVisible = matches || childVisible;
      // Раскрываем узлы, под которыми нашлось совпадение
      IsExpanded = !string.IsNullOrEmpty(prefix) && !matches && childVisible;
      return IsVisible;
   }

   /// <summary>
   ///     Убрать из keys ключи этого поддерева и дописать в shown их текст. Записи
   ///     "набор не задан" соответствуют пустой ключ и её собственное имя.
   /// </summary>
   public void UpdateClassificationList(ref List<string> keys, ref List<string> shown)
   {
      var removed = Model.Id == null
         ? keys.RemoveAll(k => string.IsNullOrEmpty(k) || k == Model.Name)
         : keys.RemoveAll(k => k == Model.Id);
      if (removed > 0)
         shown.Add(Model.Id == null ? Model.Name : $"{Model.Id} - {Model.Name}");

      if (Children == null)
         return;

      foreach (var child in Children)
         child.UpdateClassificationList(ref keys, ref shown);
   }

   /// <summary>
   ///     Выбрать узел с ключом key и раскрыть путь к нему; пустой ключ не выбирает ничего
   /// </summary>
   public bool SelectItem(string key)
   {
      if (string.IsNullOrEmpty(key))
         return false;

      if (Model.Id == key)
      {
         IsSelected = true;
         return true;
      }

      if (Children == null)
         return false;

      foreach (var child in Children)
      {
         if (child.SelectItem(key))
         {
            IsExpanded = true;
            return true;
         }
      }

      return false;
   }
}
