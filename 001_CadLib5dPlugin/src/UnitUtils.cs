/*
 * Turns free-form unit text from CAD parameters into canonical Russian unit labels, and then into
 * a coarse unit type and a conversion scale. GetUnitsFromName cuts the unit out of a "caption,
 * unit" display name. NormalizeUnitName folds superscripts, spaces and case, then maps many
 * spellings and system unit identifiers onto one label. ConvertStringToUnitType and
 * TryGetUnitScale each normalize their raw input first and then switch on those labels. The labels
 * returned by NormalizeUnitName are the vocabulary shared by all three switches. A label added or
 * renamed there must also be matched in both later switches; otherwise it falls through to Number
 * and gets no scale.
 */
using System;
using System.Linq;

namespace CadLib5dPlugin
{
    /// <summary>
    /// Mapping between CADLib5d unit display strings and Valbevel.Common5d.Units type codes
    /// </summary>
    static class UnitUtils
    {
        /// <summary>
        /// Type codes returned by ConvertStringToUnitType. Of these, only Length, Area, Volume,
        /// Mass, Text and Number are produced in this class.
        /// </summary>
        public const string LENGTH_TYPE = @"Length";
        public const string AREA_TYPE = @"Area";
        public const string VOLUME_TYPE = @"Volume";
        public const string ANGLE_TYPE = @"Angle";
        public const string MASS_TYPE = @"Mass";
        public const string TEXT_TYPE = @"Text";
        public const string NUMBER_TYPE = @"Number";
        public const string BOOLEAN_TYPE = @"YesNo";

        /// <summary>
        /// Canonical labels that serve both as case labels and as return values in the switches
        /// below, so changing one changes matching and output together.
        /// </summary>
        public const string LENGTH_DEFAULT_UNIT = @"мм";
        public const string AREA_DEFAULT_UNIT = @"м2";
        public const string VOLUME_DEFAULT_UNIT = @"м3";

        public const string MASS_DEFAULT_UNIT = @"кг";

        public const string ANGLE_DEFAULT_UNIT = @"";

        /// <summary>
        /// Copied from mstAPIConstants3D
        /// </summary>
        public static string GetUnitsFromName(string displayName)
        {
            // Null input skips the split and yields an empty string.
            if (displayName != null)
            {
                // For example, "Длина, мм" splits into two parts and yields "мм". "Длина" has one
                // part and yields an empty string.
                var split = displayName.Split(',');
                // When there are several commas, only the text after the last one is kept, so "A,
                // B, м2" gives "м2".
                if (split.Length > 1)
                    return split.Last().Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns an empty string for null or blank input, a canonical label for recognised
        /// spellings, and otherwise the trimmed input with its original case and inner spaces kept.
        /// </summary>
        public static string NormalizeUnitName(string unitString)
        {
            if (string.IsNullOrWhiteSpace(unitString))
                return string.Empty;

            var text = unitString.Trim();
            // Superscript two and three become digits, every plain space is removed, and the text
            // is lowercased with the invariant culture. So "Квадратный метр" becomes
            // "квадратныйметр" and "м²" becomes "м2", and both end at the "м2" label. Case labels
            // must therefore be written in this folded form: lowercase and without spaces.
            var normalized = text
                .Replace("\u00B2", "2")
                .Replace("\u00B3", "3")
                .Replace(" ", string.Empty)
                .ToLowerInvariant();

            // Several groups list a spelling twice with one letter swapped for a lookalike from
            // the other alphabet, as with "см" and "cм", so text typed in either keyboard layout
            // matches. Some results are not in folded form: "МПа" folds to "мпа", which maps back
            // to "МПа", so normalizing such a label again returns it unchanged.
            switch (normalized)
            {
                case "sysumeter":
                case "sysmumeter":
                case "meter":
                case "metre":
                case "meters":
                case "metres":
                case "метр":
                case "метры":
                case "м":
                    return @"м";

                case "sysucentimeter":
                case "sysmucm":
                case "centimeter":
                case "centimetre":
                case "centimeters":
                case "centimetres":
                case "сантиметр":
                case "сантиметры":
                case "см":
                case "cм":
                    return @"см";

                case "sysumillimeter":
                case "sysmumm":
                case "millimeter":
                case "millimetre":
                case "millimeters":
                case "millimetres":
                case "миллиметр":
                case "миллиметры":
                // The millimetre label is matched through the constant, so "мм" itself and its
                // long names all return the same string.
                case LENGTH_DEFAULT_UNIT:
                    return LENGTH_DEFAULT_UNIT;

                case "sysukilometer":
                case "sysmukm":
                case "kilometer":
                case "kilometre":
                case "kilometers":
                case "kilometres":
                case "километр":
                case "километры":
                case "км":
                    return "км";

                case "sysusquaremeter":
                case "sysum2":
                case "sysmum2":
                case "squaremeter":
                case "squaremetre":
                case "квадратныйметр":
                case "квадратныеметры":
                case AREA_DEFAULT_UNIT:
                    return AREA_DEFAULT_UNIT;

                case "sysusquarecentimeter":
                case "sysucm2":
                case "sysmucm2":
                case "squarecentimeter":
                case "squarecentimetre":
                case "квадратныйсантиметр":
                case "квадратныесантиметры":
                case "см2":
                case "cм2":
                    return "см2";

                case "sysusquaremillimeter":
                case "sysumm2":
                case "sysmumm2":
                case "squaremillimeter":
                case "squaremillimetre":
                case "квадратныймиллиметр":
                case "квадратныемиллиметры":
                case "мм2":
                    return "мм2";

                case "sysusquarekilometer":
                case "sysukm2":
                case "sysmukm2":
                case "squarekilometer":
                case "squarekilometre":
                case "квадратныйкилометр":
                case "квадратныекилометры":
                case "км2":
                    return "км2";

                case "sysusot2":
                case "sysmusot2":
                case "сотка":
                case "сотки":
                case "сот.":
                    return "сот.";

                case "sysug2":
                case "sysmug2":
                case "гектар":
                case "гектары":
                case "га":
                    return "га";

                case "sysucubicmeter":
                case "cubicmeter":
                case "cubicmetre":
                case "кубическийметр":
                case "кубическиеметры":
                case VOLUME_DEFAULT_UNIT:
                    return VOLUME_DEFAULT_UNIT;

                case "sysucubiccentimeter":
                case "cubiccentimeter":
                case "cubiccentimetre":
                case "кубическийсантиметр":
                case "кубическиесантиметры":
                case "см3":
                case "cм3":
                    return "см3";

                case "sysucubicmillimeter":
                case "cubicmillimeter":
                case "cubicmillimetre":
                case "кубическиймиллиметр":
                case "кубическиемиллиметры":
                case "мм3":
                    return "мм3";

                case "sysmuflowm3perhour":
                case "м3/ч":
                case "м3/час":
                    return "м3/ч";

                case "sysmuflowm3perday":
                case "м3/сут":
                case "м3/сутки":
                    return "м3/сут";

                case "sysmuflowm3persec":
                case "м3/с":
                case "м3/сек":
                    return "м3/с";

                case "sysmuflowlperhour":
                case "л/ч":
                case "л/час":
                    return "л/ч";

                case "sysmuflowlperday":
                case "л/сут":
                case "л/сутки":
                    return "л/сут";

                case "sysmuflowlpersec":
                case "л/с":
                case "л/сек":
                    return "л/с";

                case "sysukilogram":
                case "sysmukg":
                case "kg":
                case "kilogram":
                case "kilograms":
                case "килограмм":
                case "килограммы":
                case MASS_DEFAULT_UNIT:
                    return MASS_DEFAULT_UNIT;

                case "sysuton":
                case "sysutonne":
                case "sysmuton":
                case "ton":
                case "tonne":
                case "tons":
                case "tonnes":
                case "тонна":
                case "тонны":
                case "т":
                    return "т";

                case "sysmugramm":
                case "gram":
                case "gramm":
                case "grams":
                case "грамм":
                case "граммы":
                case "г":
                    return "г";

                case "sysmukgs-cm2":
                case "кгс/см2":
                    return "кгс/см2";

                case "sysmumpa":
                case "мпа":
                    return "МПа";

                case "sysmupa":
                case "па":
                    return "Па";

                case "sysmusysmcarbonused_1":
                case "кгco2/кг":
                case "кгсо2/кг":
                    return "кгCO2/кг";

                case "sysmu10units":
                case "x10шт.":
                case "x10шт":
                    return "x10 шт.";

                case "sysmu100units":
                case "x100шт.":
                case "x100шт":
                    return "x100 шт.";

                case "sysmu1000units":
                case "тыс.":
                case "тыс":
                    return "тыс.";

                case "sysmuunits":
                case "шт":
                    return "шт";

                case "sysmdensity_1":
                case "кг/м3":
                    return "кг/м3";

                case "sysmukgs":
                case "кгс":
                    return "кгс";

                case "sysmun":
                case "н":
                    return "Н";

                case "sysmuvelmpersec":
                case "м/с":
                case "м/сек":
                    return "м/с";

                case "sysmtthermcapacity_1":
                case "sysmthermcapacity_1":
                case "дж/кг*к":
                case "дж/кг*k":
                    return "Дж/кг*К";

                case "sysmtthermсonduct_1":
                case "sysmthermсonduct_1":
                case "sysmtthermconduct_1":
                case "sysmthermconduct_1":
                case "вт/м*к":
                case "вт/м*k":
                    return "Вт/м*К";

                case "sysmupersonperday":
                case "чел.(маш)-день":
                case "чел.(маш)-д":
                    return "чел.(маш)-д";

                case "sysmupersonperhour":
                case "чел.(маш)--час":
                case "чел.(маш)--ч":
                case "чел.(маш)-час":
                case "чел.(маш)-ч":
                    return "чел.(маш)-ч";

                case "sysmusysmeenergyconsumpt_1":
                case "sysmusysmenergyconsumpt_1":
                case "мдж/кг*к":
                case "мдж/кг*k":
                    return "МДж/кг*К";

                // Unrecognised text is returned trimmed but not folded. "Шт." comes back as "Шт.",
                // because only "шт" without a dot is listed, while "ШТ" folds to "шт" and matches.
                default:
                    return text;
            }
        }

        /// <summary>
        /// Blank input gives Text. Length, area, volume and mass labels give their own type codes.
        /// Every other value gives Number, including flow, pressure, count and labour labels and
        /// any unrecognised text: "м3/ч" gives Number, while "га" gives Area.
        /// </summary>
        public static string ConvertStringToUnitType(string unitString)
        {
            var normalizedUnit = NormalizeUnitName(unitString);

            // The normalized unit is empty only for null or whitespace input, since otherwise
            // NormalizeUnitName returns at least the trimmed text.
            if (string.IsNullOrWhiteSpace(normalizedUnit))
                return TEXT_TYPE;

            switch (normalizedUnit)
            {
                case "см":
                case LENGTH_DEFAULT_UNIT:
                case "км":
                case "м":
                    return LENGTH_TYPE;
                case AREA_DEFAULT_UNIT:
                case "см2":
                case "мм2":
                    return AREA_TYPE;
                case "га":
                case "км2":
                case "сот.":
                    return AREA_TYPE;
                case VOLUME_DEFAULT_UNIT:
                case "см3":
                case "мм3":
                    return VOLUME_TYPE;
                case MASS_DEFAULT_UNIT:
                case "г":
                case "т":
                    return MASS_TYPE;
                default:
                    return NUMBER_TYPE;
            }
        }

        /// <summary>
        /// The scale is how many base units of its group one given unit holds. The bases are м for
        /// length, м2 for area, м3 for volume, л/с for flow, кг for mass, МПа for pressure, шт for
        /// counts, Н for force and чел.(маш)-д for labour time. Labels that form no group, such as
        /// кг/м3 or м/с, get scale 1. For example, "см" gives 0.01, so 250 см is 2.5 м.
        /// </summary>
        public static bool TryGetUnitScale(string unitString, out decimal scale)
        {
            switch (NormalizeUnitName(unitString))
            {
                case "км":
                    scale = 1000m;
                    return true;
                case "м":
                    scale = 1m;
                    return true;
                case "см":
                    scale = 0.01m;
                    return true;
                case LENGTH_DEFAULT_UNIT:
                    scale = 0.001m;
                    return true;
                case "км2":
                    scale = 1000000m;
                    return true;
                case AREA_DEFAULT_UNIT:
                    scale = 1m;
                    return true;
                case "см2":
                    scale = 0.0001m;
                    return true;
                case "мм2":
                    scale = 0.000001m;
                    return true;
                case "сот.":
                    scale = 100m;
                    return true;
                case "га":
                    scale = 10000m;
                    return true;
                case VOLUME_DEFAULT_UNIT:
                    scale = 1m;
                    return true;
                case "см3":
                    scale = 0.000001m;
                    return true;
                case "мм3":
                    scale = 0.000000001m;
                    return true;
                // Flow scales are relative to л/с: 1 м3/ч is 1000 л in 3600 с.
                case "м3/ч":
                    // 1000/3600 does not divide evenly, so the stored decimal is rounded to about
                    // 28 significant digits (0.2777…). Products using it are therefore very close
                    // to the true value but not exact.
                    scale = 1000m / 3600m;
                    return true;
                case "м3/сут":
                    // One м3/сут is 1000 л over 86400 с, about 0.011574 л/с, again rounded by
                    // decimal division.
                    scale = 1000m / 86400m;
                    return true;
                case "м3/с":
                    scale = 1000m;
                    return true;
                case "л/ч":
                    scale = 1m / 3600m;
                    return true;
                case "л/сут":
                    scale = 1m / 86400m;
                    return true;
                case "л/с":
                    scale = 1m;
                    return true;
                case "т":
                    scale = 1000m;
                    return true;
                case MASS_DEFAULT_UNIT:
                    scale = 1m;
                    return true;
                case "г":
                    scale = 0.001m;
                    return true;
                // Pressure labels are scaled to МПа: Па by 0.000001 and кгс/см2 by 0.1.
                case "кгс/см2":
                    scale = 0.1m;
                    return true;
                case "МПа":
                    scale = 1m;
                    return true;
                case "Па":
                    scale = 0.000001m;
                    return true;
                case "кгCO2/кг":
                    scale = 1m;
                    return true;
                // Count labels are scaled to шт, so "x10 шт." is 10 pieces and "тыс." is 1000.
                case "x10 шт.":
                    scale = 10m;
                    return true;
                case "x100 шт.":
                    scale = 100m;
                    return true;
                case "тыс.":
                    scale = 1000m;
                    return true;
                case "шт":
                    scale = 1m;
                    return true;
                case "кг/м3":
                    scale = 1m;
                    return true;
                case "кгс":
                    // Force is scaled to Н; 9.80665 is standard gravity, the number of newtons in
                    // one кгс.
                    scale = 9.80665m;
                    return true;
                case "Н":
                    scale = 1m;
                    return true;
                case "м/с":
                    scale = 1m;
                    return true;
                case "Дж/кг*К":
                    scale = 1m;
                    return true;
                case "Вт/м*К":
                    scale = 1m;
                    return true;
                case "чел.(маш)-д":
                    scale = 1m;
                    return true;
                case "чел.(маш)-ч":
                    // Labour time is scaled to days, with one hour counted as 1/8 of a day, that
                    // is 0.125.
                    scale = 1m / 8m;
                    return true;
                case "МДж/кг*К":
                    scale = 1m;
                    return true;
                default:
                    // Returns false with scale 0 for empty input and for any label not listed
                    // above, so callers must check the result before using scale.
                    scale = default(decimal);
                    return false;
            }
        }
    }
}
