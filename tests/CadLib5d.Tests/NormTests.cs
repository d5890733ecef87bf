/*
 * Checks the corrections text of Norm and the re-export flag of NormsMetaData. The culture is
 * pinned to invariant while the text is built, then restored.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Valbevel.Common5d.Norms;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>The corrections text that the norms panel shows for a norm (003 Norm); the export state of the norms metadata.</summary>
    public class NormTests
    {
        [Fact]
        public void CorrectionString_MultipliesEachFactorAcrossCorrections_UnreadableCountsAsOne()
        {
            // The saved culture is restored in finally, so other tests on this thread keep theirs.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal(string.Empty, new Norm { Corrections = new List<Correction>() }.GetCorrectionString());

                var norm = new Norm
                {
                    Corrections = new List<Correction>
                    {
                        new Correction { Salary = "1,15", Machine = "2", Material = "x", Labor = "1.5" },
                        new Correction { Salary = "1.2", Machine = "0.5", Machinist = "1.25" },
                    }
                };
                // Each factor is multiplied across corrections. Salary 1.15 × 1.2 = 1.38 and
                // Machine 2 × 0.5 = 1. Machinist 1.25 and Labor 1.5 come from one correction each.
                // "x" and missing factors count as 1.
                Assert.Equal("ЗП=1.38; ЭМ=1; ЗПМ=1.25; МР=1; ТЗ=1.5; ТЗМ=1", norm.GetCorrectionString());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MetaData_ExportDateSetEvenToNullClearsTheReExportFlag()
        {
            var metaData = new NormsMetaData { LastExportDate = "2026-12-01/10::00::00" };
            metaData.NeedReExport = true;

            // Any assignment, even null, clears NeedReExport.
            metaData.LastExportDate = null;

            Assert.False(metaData.NeedReExport);
        }
    }
}
