namespace Valbevel.Common5d.UI.NormsClassifier;

/// <summary>
///     Строка файла классификации: ключ класса, его имя, уровень в иерархии и,
///     если задана, категория, которую класс определяет
/// </summary>
public class ClassificationItem
{
   /// <summary>
   ///     Ключ класса, он и записывается в параметр классификации элемента
   /// </summary>
   public string Id { get; set; }

   public string Name { get; set; }

   /// <summary>
   ///     Уровень иерархии: подклассы идут за классом с большим уровнем
   /// </summary>
   public uint Level { get; set; }

   /// <summary>
   ///     Категория набора норм; без неё класс лишь группирует подклассы
   /// </summary>
   public int? CategoryId { get; set; }
}
