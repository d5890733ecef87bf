namespace CadLib5dPlugin.Help
{
  /// <summary>
  /// Идентификаторы тем справочной системы
  /// </summary>
  public static class Topics
  {
    /// <summary>
    /// О подключаемом модуле
    /// </summary>
    public static int Hlp_PluginCADLib = 310;

    /// <summary>
    /// Описание панели нанесения сметных норм
    /// </summary>
    public static int Hlp_CADLib_Norms = 312;
    
    /// <summary>
    /// Описание панели из Renga
    /// </summary>
    public static int Hlp_PluginRenga_PanelNorms = 257;
    
    /// <summary>
    /// Выбор объектов
    /// </summary>
    public static int Hlp_PluginCADLib_Selection = 313;

    /// <summary>
    /// Статистика по затратам
    /// </summary>
    public static int Hlp_PluginRenga_Costs = 307;
    
    /// <summary>
    /// Сервисные функции для проекта
    /// </summary>
    public static int Hlp_PluginCADLib_Service = 315;
    
    /// <summary>
    /// Функции администратора
    /// </summary>
    public static int Hlp_PluginCADLib_View = 316;
    
    /// <summary>
    /// Модуль специфкации nanoCAD
    /// </summary>
    public static int Hlp_PluginNanoCAD_Specif = 296;
  }
}
