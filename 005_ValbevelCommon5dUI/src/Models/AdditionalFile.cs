using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Valbevel.Common5d.UI.Models;

/// <summary>
/// A file path with a description; both raise PropertyChanged for bindings.
/// </summary>
public class AdditionalFile : INotifyPropertyChanged
{
	private string _filePath;
	private string _description;

	/// <summary>
	/// Путь к файлу
	/// </summary>
	public string FilePath
	{
		get => _filePath;
		set => Set(ref _filePath, value);
	}
	/// <summary>
	/// Описание
	/// </summary>
	public string Description
	{
      get => _description;
      set => Set(ref _description, value);
   }


   #region NotifyPropertyChanged_Implementation

   public event PropertyChangedEventHandler PropertyChanged;

   protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
   {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
   }
   protected bool Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
   {
      // Equals also handles null on either side; an unchanged value raises no event and returns
      // false.
      if (Equals(field, value))
         return false;

      field = value;
      OnPropertyChanged(propertyName);

      // В случае необходимости действий при изменении свойства переписать метод
      // с поиском и вызовом методов типа OnValueChanged();
      return true;
   }
   #endregion
}
