namespace CadLib5dPlugin.Settings;

using System;
using System.Xml.Serialization;

/// <summary>
/// Класс элемента категории в классе настроек "Маппинг файлов"
/// </summary>
[Serializable]
public class Category
{
    /// <summary>
    ///  Ид-категории из БД
    /// </summary>
    [XmlAttribute]
    public string Id { get; set; }

    /// <summary>
    /// Шаблон пути по которой проходит выгрузка
    /// </summary>
    [XmlAttribute]
    public string Name { get; set; }
}
