/*
 * Tracks export state for a norms document and serializes as an XML root that also carries the
 * base, dates and section list. LastExportDate and NeedReExport are coupled: assigning a date
 * clears the re-export flag, the flag can only be raised once a date exists, and IsExported is
 * true whenever a date is present.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Valbevel.Common5d.Norms
{
    [Serializable]
    [XmlRoot]
    public class NormsMetaData
    {
        public const string DATE_TIME_FORMAT = "yyyy-MM-dd/HH::mm::ss";

        public string DocumentId { get; set; }

        private string _lastExportDate;

        public string LastExportDate
        {
            get => _lastExportDate;
            set
            {
                // Any assignment, null included, resets the pending re-export, so recording a new
                // export clears the request.
                _lastExportDate = value;
                _needReExport = false;
            }
        }

        private bool _needReExport;

        public bool NeedReExport
        {
            get => _needReExport;
            set
            {
                // With no export date, assignments are silently dropped and the flag stays false;
                // set LastExportDate before NeedReExport, or the flag will be cleared again.
                if (LastExportDate != null)
                    _needReExport = value;
            }
        }

        public bool IsExported => LastExportDate != null;

        public string NormBase { get; set; }
        public string BaseDate { get; set; }
        public string PriceDate { get; set; }

        [XmlArray("Sections")]
        [XmlArrayItem("Section")]
        public List<Section> Sections { get; set; }

        public string LegalName { get; set; } = string.Empty;
    }
}
