using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Valbevel.Common5d.UI.NormsClassifier.Views;
using Valbevel.CommonUI.Mvvm;
using Microsoft.Win32;
using Serilog;

namespace Valbevel.Common5d.UI.NormsClassifier.ViewModels;

/// <summary>
///     Модель представления окна подбора классификации норм
/// </summary>
public class ClassificationWindowViewModel : BaseWindowViewModel<ClassificationWindow>
{
   /// <summary>
   ///     Имя элемента в списке корневых классов, сразу под классом "Все категории",
   ///     который не определяет определяющий класс элемента в рамках набора норм
   /// </summary>
   private const string AllCategoriesName = "Все категории";
   /// <summary>
   ///     Имя элемента в списке классификаций наборов норм, который не определяет класс элемента в рамках набора норм
   /// </summary>
   private const string NoClassificationName = "набор не задан";
   /// <summary>
   ///     Список ключей классификации, которые устанавливает Revit (плагин)
   /// </summary>
   private readonly List<string> _rengaElementClassificationKeys;
   /// <summary>
   ///     Имя файла классификации
   /// </summary>
   private string _classificator;
   /// <summary>
   ///     Список ключей классификаций в выполняемой строке подбора
   /// </summary>
   private List<string> _elementsClassification;
   /// <summary>
   ///     Выбранный ключ классификации
   /// </summary>
   private string _selectedElementsClassification;
   /// <summary>
   ///     Префикс классификации. Поиск по префиксу.
   /// </summary>
   private string _nameFilter;
   /// <summary>
   ///     Список классификаций из файла норм
   /// </summary>
   private ObservableCollection<ClassificationItemViewModel> _items;
   /// <summary>
   ///     Выбранная классификация
   /// </summary>
   private ClassificationItemViewModel _selectedItem;
   /// <summary>
   /// Команда выбора файла классификации
   /// </summary>
   public ICommand SelectClassificatorCommand { get; }
   /// <summary>
   /// Команда сброса фильтра поиска в файле классификации
   /// </summary>
   public ICommand ClearFilterCommand { get; }
   /// <summary>
   ///     Конструктор
   /// </summary>
   /// <param name="classificationKeys">Список ключей класификации, устанавливаемые Revit</param>
   /// <param name="elementsCount"></param>
   /// <param name="classificatorPath">Полный путь к файлу классификации</param>
   public ClassificationWindowViewModel(List<string> classificationKeys, int elementsCount, string classificatorPath)
   {
      // Set ElementsCount and the key list before Classificator, because that setter rebuilds the
      // tree at once and UpdateClassificationItems reads _rengaElementClassificationKeys; in the
      // other order it would meet a null list.
      ElementsCount = elementsCount;
      _rengaElementClassificationKeys = classificationKeys;
      // Надо сначала зарегистрировать все классификации из Revit
      Classificator = classificatorPath;

      SelectClassificatorCommand = new RelayCommand(o => OnSelectClassificatorCommand());
      ClearFilterCommand = new RelayCommand(
         o => OnClearFilterCommand(),
         o => CanClearFilterCommand());
   }

   /// <summary>
   ///     Полный путь к файлу классификации
   /// </summary>
   public string Classificator
   {
      get => _classificator;

      set
      {
         // Set returns false for an equal path, so assigning the same path again does not reread
         // the file.
         if (Set(ref _classificator, value))
            UpdateClassification(); // Когда изменилась классификация, надо обновить все данные
      }
   }

   /// <summary>
   ///     Кол-во элементов модели в выполняемой строке подбора их норм
   /// </summary>
   public int ElementsCount { get; private set; }

   /// <summary>
   ///     Список ключей классификаций в выполняемой строке подбора
   /// </summary>
   public List<string> ElementsClassification
   {
      get => _elementsClassification;
      set => Set(ref _elementsClassification, value);
   }

   /// <summary>
   ///     Выбранный ключ классификации
   /// </summary>
   public string SelectedElementsClassification
   {
      get => _selectedElementsClassification;
      set => Set(ref _selectedElementsClassification, value);
   }

   /// <summary>
   ///     Префикс классификации. Поиск по префиксу.
   /// </summary>
   public string NameFilter
   {
      get => _nameFilter;

      set
      {
         // An unchanged filter value returns false here, so the tree is not walked again.
         if (Set(ref _nameFilter, value))
            ApplyFilter(); // Когда изменился фильтр, надо обновить отображение записей
      }
   }

   /// <summary>
   /// Применить отображение записей классификации в зависимости от действующего фильтра
   /// </summary>
   private void ApplyFilter()
   {
      if (Items == null)
         return;

      foreach (var classificationItem in Items)
      {
         // The "набор не задан" entry is never filtered, so it stays visible and selectable
         // whatever prefix is typed.
         if (classificationItem.Model.Name != NoClassificationName)
            classificationItem.CheckVisibility(NameFilter);
      }
   }

   /// <summary>
   /// Обработчик выбора файла классификации
   /// </summary>
   private void OnSelectClassificatorCommand()
   {
      var dlg = new OpenFileDialog { InitialDirectory = Path.GetDirectoryName(Classificator), Filter = "Файлы наборов норм (*.txt)|*.txt" };
      if (dlg.ShowDialog() != true) return;

      // Items is cleared before the filter reset, so ApplyFilter returns early instead of walking
      // the old tree.
      Items = null;              // Важно передёрнуть классификацию
      NameFilter = string.Empty;
      _classificator = null;     // the same file chosen again is read again
      Classificator = dlg.FileName;
   }

   /// <summary>
   /// Обработчик сброса фильтра классификации
   /// </summary>
   private void OnClearFilterCommand()
   {
      NameFilter = string.Empty;
   }

   /// <summary>
   /// Возможность сброса фильтра классификации
   /// </summary>
   private bool CanClearFilterCommand()
   {
      return !string.IsNullOrEmpty(NameFilter);
   }

   /// <summary>
   ///     Список классификаций из файла норм
   /// </summary>
   public ObservableCollection<ClassificationItemViewModel> Items
   {
      get => _items;
      set => Set(ref _items, value);
   }

   /// <summary>
   ///     Выбранная классификация
   /// </summary>
   public ClassificationItemViewModel SelectedItem
   {
      get => _selectedItem;
      private set => Set(ref _selectedItem, value);
   }

   /// <summary>
   ///     Основное условие готовности диалога завершению: выбранная классификация ЕСТЬ
   ///     или выбран корневой элемент NoClassificationName
   /// </summary>
   public bool CanApplySelectedItem => SelectedItem != null
      && (SelectedItem.Model.Name == NoClassificationName || SelectedItem.HasCategory);

   /// <summary>
   ///     Определим для базового класса и разрешение выхода "Ок", и выбор записи двойным кликом
   /// </summary>
   protected override bool CanApply(object o) => CanApplySelectedItem;

   /// <summary>
   ///     Перестраиваем иерархию классификации на каждое обновление пути к файлу классификации
   /// </summary>
   private void UpdateClassification()
   {
      // The choice made in the previous tree is not an entry of the new one.
      SelectedItem = null;
      // Собственно иерархия, которую потом будет отображать дерево элементов
      var classificationTree = BuildClassificationTree(ReadVmClassification(Classificator));
      
      // Добавили самую нижнюю запись дерева - "набор не задан"
      var noClassificationItem = new ClassificationItemViewModel(new ClassificationItem { Name = NoClassificationName});
      // Inserted after sorting, at index 0, so this entry always stays first regardless of
      // alphabetical order.
      classificationTree.Insert(0, noClassificationItem);

      // Пишем обработчик выбора классификации. Это нужно для того, чтобы потом OK нажимался, когда пользователь выбирает.
      foreach (var item in classificationTree)
         item.SelectedItemChanged += OnSelectedItemChanged;

      // Runs before Items is assigned, so bindings receive the tree with its preselection already
      // applied.
      UpdateClassificationItems(classificationTree);

      Items = classificationTree;
   }

   private void OnSelectedItemChanged(object sender, ClassificationItemEventArgs e)
   {
      SelectedItem = e.SelectedItem;
   }

   /// <summary>
   ///     Подобрать классификации для отображения на UI, для выполняющейся подборки
   /// </summary>
   /// <param name="classificationTree"></param>
   private void UpdateClassificationItems(ObservableCollection<ClassificationItemViewModel> classificationTree)
   {
      // В Теории подборка может быть по ЛЮБОЙ классификации из Revit
      // В случае пакетной обработки это будут объекты с разными классификациями.

      // Если до этого классификация выполнялась для элементов с классификационным ключом?
      var preSelectedItemName = string.Empty;
      // Preselection happens only for exactly one key; no keys or several keys select nothing, and
      // a single "набор не задан" key counts as none.
      if (_rengaElementClassificationKeys.Count == 1)
      {
         // Если все элементы или их общий элемент
         preSelectedItemName = _rengaElementClassificationKeys.First();
         if (preSelectedItemName == NoClassificationName)
            preSelectedItemName = string.Empty;
      }

      // Копируем для того, чтобы не было ущерба обработанной коллекции.
      var classificationKeys = _rengaElementClassificationKeys.ToList();
      // Keys still left in this copy after the pass are the ones reported below as absent from the
      // file, and any such key cancels the preselection.
      var shownClassifications = new List<string>();
      // Отображаем для каждого класса только ОДНУ классификацию максимальной длины
      foreach (var classificationItem in classificationTree)
         classificationItem.UpdateClassificationList(ref classificationKeys, ref shownClassifications);

      // Если выполняющаяся классификация содержит ключи, которых не существует в иерархии
      if (classificationKeys.Any())
      {
         // Сначала записываем отсутствующие
         foreach (var classificationKey in classificationKeys)
            shownClassifications.Add($"{classificationKey} - ???");

         // И сбрасываем предварительный выбор
         if (!string.IsNullOrEmpty(preSelectedItemName))
            preSelectedItemName = string.Empty;
      }

      // The selected key is the first listed one, or null when the list is empty.
      ElementsClassification = shownClassifications;
      SelectedElementsClassification = ElementsClassification.FirstOrDefault();

      // Пытаемся выделить предварительно выбранную классификацию
      foreach (var classificationTreeItem in classificationTree)
         if (classificationTreeItem.SelectItem(preSelectedItemName))
            break;
   }

   /// <summary>
   ///     Прочитать иерархию классификации. На выходе - выровненный список
   /// </summary>
   /// <param name="classificatorName"></param>
   private IEnumerable<ClassificationItemViewModel> ReadVmClassification(string classificatorName) =>
      ReadClassification(classificatorName).Select(i => new ClassificationItemViewModel(i));

   /// <summary>
   ///     Прочитать файл классификации Ренги
   /// </summary>
   /// <param name="classificatorName"></param>
   private static List<ClassificationItem> ReadClassification(string classificatorName)
   {
      var classificationTree = new List<ClassificationItem>();
      // A missing file gives an empty list, so the tree holds only the "набор не задан" entry.
      if (!File.Exists(classificatorName)) return classificationTree;

      try
      {
         using var stream = File.OpenRead(classificatorName);
         using var streamReader = new StreamReader(stream);
         while (streamReader.ReadLine() is { } fullLineString)
         {
            var classItem = CreateClassificationItem(fullLineString);

            if (classItem != null)
               classificationTree.Add(classItem);
         }
      }
      catch (Exception exc)
      {
         Log.Error(exc, "Ошибка чтения файла классификации");

         // Any read error discards the lines read so far; a partly read file is never shown.
         return new List<ClassificationItem>();
      }

      return classificationTree;
   }

   /// <summary>
   ///     Создать элемент иерархии классификации из строки файла
   /// </summary>
   /// <param name="classificationString">Строка из файла</param>
   private static ClassificationItem CreateClassificationItem(string classificationString)
   {
      // Класс;Имя класса;Уровень иерархии класса;AdditionalCategoryId
      var strings = classificationString.Split('\t');
      // Example: the line "A1\tWalls\t2\t15" gives Id A1, Name Walls, Level 2, CategoryId 15.
      // Lines with fewer than three tab fields or a non-numeric level are skipped, and quotes are
      // trimmed only at the ends.
      if (strings.Length < 3)
         return null;

      if (!uint.TryParse(strings[2], out uint level)) return null;
      var item = new ClassificationItem { Id = strings[0].Trim('"'), Name = strings[1].Trim('"'), Level = level };
      if (strings.Length > 3 && int.TryParse(strings[3], out var categoryId))
         item.CategoryId = categoryId;

      return item;
   }

   /// <summary>
   ///     Из набора элементов, выстроенных в порядке поиска в глубину, составить иерархию.
   /// </summary>
   /// <param name="vmFlatCollection">
   ///     Коллекция, выстроенная в порядке поиска в глубину. Таковы и файлы
   ///     классификации, из которых она была составлена
   /// </param>
   private static ObservableCollection<ClassificationItemViewModel> BuildClassificationTree(
      IEnumerable<ClassificationItemViewModel> vmFlatCollection)
   {
      // ///////////////////////////////////////////////////////////////////////
      // Извлекаем данные о текущем корневом элементе
      var classificationRootItems = new List<ClassificationItemViewModel>();
      // Example: levels 1,2,2,1,2 give two roots, with two children and one child. The input is a
      // lazy sequence, so every Skip, TakeWhile and recursive call enumerates it again.
      var rootItem = vmFlatCollection.FirstOrDefault();
      if (rootItem != null)
      {
         classificationRootItems.Add(rootItem);

         // /////////////////////////////////////////////////////////////////////
         // Всё, что ниже - подкласс. Таковым считается класс, у которого
         // больше рекурсивная глубина. В эту выборку попадут все не пронумерованные - 
         // подэламенты, комментарии и т.п.
         vmFlatCollection = vmFlatCollection.Skip(1);
         var topLevel = rootItem.Level;
         // Children are the consecutive items deeper than the root; the run stops at the first
         // item whose level is equal or lower.
         var subItemCollection = vmFlatCollection.TakeWhile(vm => vm.Level > topLevel);

         // Делаем то же самое для подэлемента и кладём в подклассы рута
         rootItem.Children = BuildClassificationTree(subItemCollection);
         // /////////////////////////////////////////////////////////////////////

         // Извлекаем из выборки всё, что уже записали
         vmFlatCollection = vmFlatCollection.SkipWhile(vm => vm.Level > topLevel);

         // А теперь делаем то же самое, что в начале, только уже по другим корневым
         // элементам, 
         var rootObservableCollection = BuildClassificationTree(vmFlatCollection);

         // И добавляем их в конец списка.
         classificationRootItems.AddRange(rootObservableCollection);
         // /////////////////////////////////////////////////////////////////////
      }

      // Переводим в альтернативный вид коллекции. И перезаписываем, отсортированный по алфавиту.
      var sortedCollection = classificationRootItems.OrderBy(vm => vm.Name);
      // Siblings are sorted by Name at every level, so file order survives only as the
      // parent-child structure.
      return new ObservableCollection<ClassificationItemViewModel>(sortedCollection);
   }
}
