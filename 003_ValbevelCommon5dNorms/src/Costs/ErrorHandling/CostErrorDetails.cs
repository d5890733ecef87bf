using System;
using System.Collections.Generic;

namespace Valbevel.Common5d.Costs.ErrorHandling
{
    /// <summary>
    /// The outcome of a costs import: how many elements got indicators, and a warning per problem.
    /// </summary>
    public class CostErrorDetails
    {
        /// <summary>
        /// Elements of the model that got indicators.
        /// </summary>
        public int AppliedCount { get; set; }

        public List<string> Errors { get; } = new List<string>();

        public bool NoCostsApplied => AppliedCount == 0;

        public bool HasErrors => Errors.Count > 0;

        /// <summary>
        /// The warnings, one a line.
        /// </summary>
        public string ErrorReport()
        {
            return string.Join(Environment.NewLine, Errors);
        }
    }
}
