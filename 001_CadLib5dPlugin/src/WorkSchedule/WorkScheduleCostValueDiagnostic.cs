/*
 * Holds one diagnostic row: the indicator looked up, the norm or user parameter read, its raw
 * text, the numeric or text result, and a status.
 */
namespace CadLib5dPlugin.WorkSchedule
{
    internal sealed class WorkScheduleCostValueDiagnostic
    {
        public string IndicatorName { get; set; }
        public string SourceKind { get; set; }
        public string SourceName { get; set; }
        public string SourceMember { get; set; }
        public string RawValue { get; set; }
        public bool HasNumericValue { get; set; }
        public double NumericValue { get; set; }
        public bool HasTextValue { get; set; }
        public string TextValue { get; set; }
        public string Status { get; set; }
    }
}
