using CADLib;
using CADLibKernel;

namespace CadLib5dPlugin.CadLibExtensions
{
    /// <summary>
    /// Parameter definitions that the plug-in creates in the library when it first needs them.
    /// </summary>
    internal static class CadLibraryExtensions
    {
        /// <summary>
        /// Defines the parameter in the parameter category unless a parameter of that name is
        /// defined; a numeric one holds whole numbers, any other text.
        /// </summary>
        public static void EnsureParameterExists(this CADLibrary library, string categoryName, string paramName,
            string caption, bool isNumeric)
        {
            if (library.GetParamDefId(paramName) > 0)
                return;

            var paramDef = new CLibParamDefInfo
            {
                mstrName = paramName,
                mstrCaption = caption,
                midType = isNumeric ? 2 : 16
            };
            paramDef.mCategories.Add(new CLibParamCategoryInfo { mstrName = categoryName });
            library.AddParamDef(paramDef);
        }

        /// <summary>
        /// A text parameter of the project's 5D metadata.
        /// </summary>
        public static void EnsureMetadataParamExists(this CADLibrary library, string paramName, string caption)
        {
            library.EnsureParameterExists(Constants.ProductName, paramName, caption, false);
        }

        public static void EnsureNorms5dCntParamExists(this CADLibrary library)
        {
            library.EnsureParameterExists(Constants.NormsName, Constants.Norms5dCntParamName,
                "Кол-во фрагментов XML данных 5D норм", true);
        }

        public static void EnsureNorms5dIgnoreParamExists(this CADLibrary library)
        {
            library.EnsureParameterExists(Constants.NormsName, Constants.Norms5dIgnoreParamName,
                "Исключён из сметных расчётов", true);
        }
    }
}
