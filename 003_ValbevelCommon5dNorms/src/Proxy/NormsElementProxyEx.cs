using System.Collections.Generic;
using System.Linq;

namespace Valbevel.Common5d.Norms.Proxy
{
    /// <summary>
    /// The norms of one selected object, read from one or more proxies: the first is the object
    /// itself, the rest and the first one's children are its reinforcement. Null proxies (XML that
    /// did not read) are skipped.
    /// </summary>
    public class NormsElementProxyEx
    {
        private readonly List<NormsElementProxy> _elements;

        public NormsElementProxyEx(List<NormsElementProxy> elements)
        {
            _elements = elements?.Where(e => e != null).ToList() ?? new List<NormsElementProxy>();
        }

        /// <summary>
        /// The first estimate number of the object's proxies that is not blank, else null.
        /// </summary>
        public string EstimateNo =>
            _elements.Select(e => e.EstimateNo).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));

        /// <summary>
        /// Null when there is no proxy.
        /// </summary>
        public NormsElementProxy GetTopLevelElement()
        {
            return _elements.FirstOrDefault();
        }

        public List<NormsElementProxy> GetReinforcementElements()
        {
            return _elements.Skip(1)
                .Concat(GetTopLevelElement()?.Children ?? Enumerable.Empty<NormsElementProxy>())
                .ToList();
        }
    }
}
