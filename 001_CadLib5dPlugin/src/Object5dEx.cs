using System.Collections.Generic;
using System.Text;
using CADLibKernel;
using System.Xml.Serialization;

using Valbevel.Common5d.Norms.Proxy;
using Valbevel.Common.Xml;
using Serilog;

namespace CadLib5dPlugin
{
    /// <summary>
    /// Объект плагина, расширенный метаданными
    /// </summary>
    class Object5dEx
    {
        /// <summary>
        /// Связка A_ID
        /// </summary>
        public int LinkId { get; }

        /// <summary>
        /// Объект САПР
        /// </summary>
        public CLibObjectInfo Object5dInfo { get; }

        /// <summary>
        /// Перечень параметров объекта САПР
        /// </summary>
        public List<CADLibraryBase.ParamValue> Params { get; }

        /// <summary>
        /// Stores the parameter list as given, without copying it; a null list makes GetNorms
        /// return null.
        /// </summary>
        public Object5dEx(int linkId, CLibObjectInfo object5dInfo, List<CADLibraryBase.ParamValue> @params)
        {
            LinkId = linkId;
            Object5dInfo = object5dInfo;
            Params = @params;
        }

        /// <summary>
        /// Извлекает расценку из Xml расценки, хранимоц в метаданных
        /// </summary>
        /// <param name="parameters">Перечень параметров объекта САПР</param>
        public static NormsElementProxy GetNorms(List<CADLibraryBase.ParamValue> parameters)
        {
            // The count parameter is what marks an object as carrying norms. Without it the XML
            // fragments are ignored and null is returned.
            var paramCnt = parameters?.Find(p => p.ParamDef.Name == Constants.Norms5dCntParamName);
            if (paramCnt == null)
                return null;
            var sb = new StringBuilder();
            // Throws if the stored count is not an integer. A count of zero or less gives an empty
            // XML string.
            var count = int.Parse(paramCnt.Value.ToString());
            for (var i = 0; i < count; i++)
            {
                // Fragment names run NORMS_5D, NORMS_5D_1, NORMS_5D_2 and so on. With a count of 3
                // the parts are joined in that order.
                var parName = Constants.Norms5dParamBaseName;
                if (i > 0)
                    parName += $"_{i}";
                var parX = parameters.Find(p => p.ParamDef.Name == parName);

                // A missing fragment is skipped, so the joined XML may be incomplete and fail to
                // deserialize.
                if (parX != null)
                    sb.Append(parX.Value);
            }

            var xmlData = sb.ToString();
            return XmlUtils.DeserializeFromXml<NormsElementProxy>(xmlData);
        }
        /// <summary>
        /// Извлекает расценку из Xml расценки, хранимоц в метаданных
        /// </summary>
        /// <returns>Расценка</returns>
        public NormsElementProxy GetNorms()
        {
            // A null result here covers both an object with no count parameter and XML that did
            // not deserialize, and both are logged the same way.
            var retVal = GetNorms(Params);
            if (retVal == null)
                Log.Error($"Invalid 5D XML in element {Object5dInfo.Name} with ID {Object5dInfo.UID}");
            return retVal;
        }
    }
}
