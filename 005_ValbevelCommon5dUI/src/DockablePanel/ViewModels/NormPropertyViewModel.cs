using Valbevel.Common5d.Norms;

namespace Valbevel.Common5d.UI.DockablePanel.ViewModels
{
   /// <summary>
   /// Пара имя значение для отображения в таблице
   /// </summary>
   public class NormPropertyViewModel
   {
      /// <summary>
      /// A null error becomes an empty string, so IsValid is true exactly when no error text was
      /// given. Name, Value and ErrorInfo cannot change after construction.
      /// </summary>
      public NormPropertyViewModel(string name, string value, string errorInfo = null)
      {
         Name = name;
         Value = value;
			ErrorInfo = errorInfo ?? string.Empty;
      }

      /// <summary>
      /// Имя параметра
      /// </summary>
      public string Name { get; }

      /// <summary>
      /// Отображаемое значение параметра
      /// </summary>
      public string Value { get; }

		/// <summary>
		/// Признак того что параметр с заданным именем определен в списке параметров справочника или остальных параметров
		/// </summary>
		public bool IsValid => string.IsNullOrEmpty(ErrorInfo);

		/// <summary>
		/// Информация об ошибке параметра норм
		/// </summary>
		public string ErrorInfo { get; }
   }
}
