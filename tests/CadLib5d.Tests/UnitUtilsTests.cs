using CadLib5dPlugin;
using Xunit;

namespace CadLib5d.Tests
{
    /// <summary>The unit scales by which the norms export converts a parameter from its base unit to its shown unit.</summary>
    public class UnitUtilsTests
    {
        // As ElementsExporter.TryGetBaseToTargetMultiplier: a value in the base unit times base/target.
        private static decimal Convert(decimal value, string baseUnit, string targetUnit)
        {
            Assert.True(UnitUtils.TryGetUnitScale(baseUnit, out var baseScale));
            Assert.True(UnitUtils.TryGetUnitScale(targetUnit, out var targetScale));
            return value * baseScale / targetScale;
        }

        [Theory]
        [InlineData(24000, "мм", "м", 24)]
        [InlineData(1, "л/с", "м3/ч", 3.6)]
        [InlineData(1, "м3/с", "м3/сут", 86400)]
        [InlineData(1, "чел.(маш)-д", "чел.(маш)-ч", 8)]
        [InlineData(9.80665, "Н", "кгс", 1)]
        public void ConvertsToTheShownUnit(double value, string baseUnit, string targetUnit, double expected)
        {
            Assert.Equal((decimal)expected, decimal.Round(Convert((decimal)value, baseUnit, targetUnit), 6));
        }
    }
}
