namespace CadLib5dPlugin
{
    /// <summary>
    /// Константы библиотеки
    /// </summary>
    static class Constants
    {
        /// <summary>
        /// Notes:
        /// 5D_LEGAL_NAME, 
        /// Metadata: Юридическое название организации
        /// </summary>
        public const string MetadataLegalNameParamName = "5D_LEGAL_NAME";
        /// <summary>
        /// The parameter name and its caption go together, and renaming the name leaves values
        /// already stored under the old name unreadable.
        /// </summary>
        public const string MetadataLegalNameParamCaption = "Юридическое название организации";

        /// <summary>
        /// Название САПР
        /// </summary>
        public static string ProductName => "5D Смета";

        /// <summary>
        /// Типоименование объекта "Сметные нормы"
        /// </summary>
        public static string NormsName => "Сметные нормы";

        /// <summary>
        /// Типоименование объекта "Сметные показатели"
        /// </summary>
        public static string CostsName => "Сметные показатели";

        /// <summary>
        /// Режим работы ТК
        /// </summary>
        public static string ViewMode5d => Constants.ProductName + ": Просмотр элементов";

        /// <summary>
        /// Идентификатор A3 объекта
        /// </summary>
        public static string ObjectTo5dLinkName => @"objectTo5d";

        /// <summary>
        /// Notes:
        /// Metadate: 5D Показатели
        /// </summary>
        public static string Costs5dParamBaseName => "COSTS_5D";

        /// <summary>
        /// Notes:
        /// 5D Normative data text.
        /// Metadata: 5D Нормы
        /// </summary>
        public static string Norms5dParamBaseName => "NORMS_5D";

        /// <summary>
        /// Notes:
        /// 5D Normative data text. Count of fragments.
        /// Metadata: Кол-во фраментов XMLданных для 5D Norms
        /// </summary>
        public static string Norms5dCntParamName => "NORMS_5D_CNT";

        /// <summary>
        /// Notes:
        /// 5D Normative data text. 
        /// Ignore import to NormBase
        /// </summary>
        public static string Norms5dIgnoreParamName => "NORMS_5D_IGNORE";
        

        /// <summary>
        /// Notes:
        /// 5D Classify data text
        /// </summary>
        public static string Norms5dClassifyParamName => "5D_CLASSIFICATION";

        /// <summary>
        /// Metadata name of the norm reference parameter, shown to the user with the caption below.
        /// </summary>
        public static string MetadataNormBaseParamName => "5D_NORM_BASE";
        public static string MetadataNormBaseParamCaption => "Справочник норм";

        /// <summary>
        /// Kind of "Citation Catalog".
        /// Based on datime in form yyyy-mm-dd
        /// </summary>
        public static string MetadataBaseDateParamName => "5D_BASE_DATE";
        /// <summary>
        /// Caption paired with the base date parameter name above.
        /// </summary>
        public static string MetadataBaseDateParamCaption => "Дата НСБ";
        
        /// <summary>
        /// Price level date
        /// Based on datime in form yyyy-mm-dd
        /// </summary>
        public static string MetadataPriceDateParamName => "5D_PRICE_DATE";
        /// <summary>
        /// Caption paired with the price date parameter name above.
        /// </summary>
        public static string MetadataPriceDateParamCaption => "Дата цен";

        /// <summary>
        /// Root sections of Estrimate
        /// </summary>
        public static string MetadataSectionsParamName => "5D_SECTION";
        /// <summary>
        /// Caption for the estimate sections parameter, whose count is kept under a separate name.
        /// </summary>
        public static string MetadataSectionsParamCaption => "Структура сметы";

        /// <summary>
        /// Cnt of Root sections of Estrimate
        /// </summary>
        public static string MetadataSectionsParamCntName => "5D_SECTIONS_CNT";

        /// <summary>
        /// Schedules for Export
        /// </summary>
        public static string MetadataSchedulesForExportParamName => "5D_SCHEDULES";
        /// <summary>
        /// Caption for the schedules parameter, whose count is kept under a separate name.
        /// </summary>
        public static string MetadataSchedulesForExportParamCaption => "Спецификации";
        /// <summary>
        /// Cnt of Schedules for Export
        /// </summary>
        public static string MetadataSchedulesForExportParamCntName => "5D_SCHEDULES_CNT";
        /// <summary>
        /// Закладка База объекта
        /// </summary>
        public static string PARAMETRIC_ENTITY_NAME => "Параметризация";
        /// <summary>
        /// Закладка Расширенное
        /// </summary>
        public static string WORKS_ENTITY_NAME => "Список работ";
        
        /// <summary>
        /// Максимальное количество символов в текстовом отчете по строке
        /// </summary>
        public static int MaxCharCount => 440;

        /// <summary>
        /// Key string naming the database context type, so it has to stay equal to that type's full
        /// name.
        /// </summary>
        public static string ContextKey => "CadLib5dPlugin.Database5d.Database5dContext";
    }
}
