using System;
using System.Xml.Serialization;
using Valbevel.Common.Utils;

namespace Valbevel.Common5d.Costs
{
    /// <summary>
    /// Сметный показатель элемента
    /// </summary>
    [Serializable]
    public class Cost
    {
        /// <summary>
        /// System name; the parameter in the project is COSTS_5D_&lt;Name&gt;.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string DisplayName { get; set; }

        [XmlAttribute]
        public CostType Type { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        /// <summary>
        /// The value as a number, with a decimal point or comma; throws FormatException when it is
        /// not one.
        /// </summary>
        public double GetDoubleValue()
        {
            if (!Value.ToDouble(out var d))
                throw new FormatException($"Значение показателя \"{DisplayName}\" не является числом: {Value}");
            return d;
        }
    }
}
