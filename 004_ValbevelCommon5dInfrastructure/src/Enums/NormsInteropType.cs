using System.ComponentModel;

namespace Valbevel.Common5d.Infrastructure.Enums
{
	/// <summary>
	/// Тип обмена данными по нормативам
	/// </summary>
	public enum NormsInteropType
	{
		/// <summary>
		/// Выгружать в файл
		/// </summary>
		[Description("Выгружать в файл")]
		File = 0,
		/// <summary>
		/// Выгружать в БД
		/// </summary>
		[Description("Выгружать в БД")]
		Db = 1
	}
	
}
