/*
 * Converts a numeric string between pairs of units identified by integer ids: temperature,
 * temperature difference, length, pressure, speed, and PSI/kPa. Convert parses the input with the
 * invariant culture. It then picks a formula by switching first on the source id and then on the
 * target id, and passes the number to one of the nested static classes. Every nested class except
 * Compaction rounds through the shared protected Round helper. On a false result the output string
 * equals the input, so a caller can display it either way.
 */
using System;

namespace GarveDor.Helpers
{
    public class UnitConversion
    {
        /// <summary>
        /// Convert casts each member to int, so callers must pass these exact integer values. Any
        /// id or pair not listed in the switch below is left unconverted.
        /// </summary>
        private enum _unit {
            F = 1,
            C = 2,
            kPa = 10,
            inches = 12,
            mm = 13,
            inHg = 19,
            hPa = 20,
            mmHg = 21,
            mph = 24,
            kph = 25,
            knots = 32,
            mps = 33,
            dF = 62,
            dC = 63,
            PSI = 64
        }

        // Converts the origin temperature or pressure units to those defined by the target units.
        // Returns true if converted, false if values not converted.
        public static bool Convert(String value, int defaultUnitId, int targetUnitId, out string convertedValue)
        {
            bool converted = false;  
            // The out parameter is assigned before any return, because C# requires it on every
            // path. It stays equal to the input unless a conversion succeeds.
            convertedValue = value;

            // Returns false at once for a null string, identical unit ids, or text that
            // NumberStyles.Number cannot parse. That style allows thousands separators, so
            // "1,013.25" is accepted as 1013.25, while "12abc" is rejected.
            if ((value == null) || (defaultUnitId == targetUnitId) || !decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var val))
            {
                return false;
            }

            // The outer switch selects by source unit and the inner one by target. A pair with no
            // case, such as F to kPa, falls through with converted still false.
            switch (defaultUnitId)
            {
                // Example: Convert("68", 1, 2, out s) reaches FToC, which gives (68 - 32) * 5 / 9
                // = 20, and the method returns true.
                case (int)_unit.F:
                    switch (targetUnitId)
                    {
                        case (int)_unit.C:
                            val = Temperature.FToC(val);
                            converted = true;
                            break;
                    }
                    break;
                case (int)_unit.C:
                    switch (targetUnitId)
                    {
                        case (int)_unit.F:
                            val = Temperature.CToF(val);
                            converted = true;
                            break;
                    }
                    break;
                // Length pairs use the single-argument overloads, which round to one place for mm
                // and three for inches.
                case (int)_unit.inches:
                    switch (targetUnitId)
                    {
                        case (int)_unit.mm:
                            val = Length.InToMm(val);
                            converted = true;
                            break;
                    }
                    break;
                case (int)_unit.mm:
                    switch (targetUnitId)
                    {
                        case (int)_unit.inches:
                            val = Length.MmToIn(val);
                            converted = true;
                            break;
                    }
                    break;
                // Pressure pairs cover hPa, inHg and mmHg in both directions. kPa is handled only
                // against PSI, further down.
                case (int)_unit.hPa:
                    switch (targetUnitId)
                    {
                        case (int)_unit.inHg:
                            val = Pressure.HPaToInHg(val);
                            converted = true;
                            break;
                        case (int)_unit.mmHg:
                            val = Pressure.HPaToMmHg(val);
                            converted = true;
                            break;
                    }
                    break;
                case (int)_unit.inHg:
                    switch (targetUnitId)
                    {
                        case (int)_unit.hPa:
                            val = Pressure.InHgToHPa(val);
                            converted = true;
                            break;
                        case (int)_unit.mmHg:
                            val = Pressure.InHgToMmHg(val);
                            converted = true;
                            break;
                    }
                    break;
                case (int)_unit.mmHg:
                    switch (targetUnitId)
                    {
                        case (int)_unit.inHg:
                            val = Pressure.MmHgToInHg(val);
                            converted = true;
                            break;
                        case (int)_unit.hPa:
                            val = Pressure.MmHgToHPa(val);
                            converted = true;
                            break;
                    }
                    break;
                // PSI and kPa go through Compaction, which rounds to whole numbers.
                case (int)_unit.PSI:
                    switch (targetUnitId)
                    {
                        case (int)_unit.kPa:
                            val = Compaction.PsiToKPa(val);
                            converted = true;
                            break;
                    }
                    break;
                case (int)_unit.kPa:
                    switch (targetUnitId)
                    {
                        case (int)_unit.PSI:
                            val = Compaction.KPaToPsi(val);
                            converted = true;
                            break;
                    }
                    break;
                // Each of the four speed units converts to each of the other three, and every
                // speed result is rounded to a whole number.
                case (int)_unit.mph:
                    switch (targetUnitId)
                    {
                        case (int)_unit.kph:
                            val = Speed.MphToKph(val);
                            converted = true;
                            break;
                        case (int)_unit.knots:
                            val = Speed.MphToKn(val);
                            converted = true;
                            break;
                        case (int)_unit.mps:
                            val = Speed.MphToMps(val);
                            converted = true;
                            break;
                    }
                    break;
                case (int)_unit.kph:
                    switch (targetUnitId)
                    {
                        case (int)_unit.mph:
                            val = Speed.KphToMph(val);
                            converted = true;
                            break;
                        case (int)_unit.knots:
                            val = Speed.KphToKn(val);
                            converted = true;
                            break;
                        case (int)_unit.mps:
                            val = Speed.KphToMps(val);
                            converted = true;
                            break;
                    }
                    break;
                case (int)_unit.knots:
                    switch (targetUnitId)
                    {
                        case (int)_unit.mph:
                            val = Speed.KnToMph(val);
                            converted = true;
                            break;
                        case (int)_unit.kph:
                            val = Speed.KnToKph(val);
                            converted = true;
                            break;
                        case (int)_unit.mps:
                            val = Speed.KnToMps(val);
                            converted = true;
                            break;
                    }
                    break;
                case (int)_unit.mps:
                    switch (targetUnitId)
                    {
                        case (int)_unit.mph:
                            val = Speed.MpsToMph(val);
                            converted = true;
                            break;
                        case (int)_unit.kph:
                            val = Speed.MpsToKph(val);
                            converted = true;
                            break;
                        case (int)_unit.knots:
                            val = Speed.MpsToKn(val);
                            converted = true;
                            break;
                    }
                    break;
                // dF and dC are temperature differences and are scaled without the 32-degree
                // offset, so 18 dF gives 10.0 dC.
                case (int)_unit.dF:
                    switch (targetUnitId)
                    {
                        case (int)_unit.dC:
                            val = Temperature.DegreesFToDegreesC(val);
                            converted = true;
                            break;
                    }
                    break;
                case (int)_unit.dC:
                    switch (targetUnitId)
                    {
                        case (int)_unit.dF:
                            val = Temperature.DegreesCToDegreesF(val);
                            converted = true;
                            break;
                    }
                    break;
            }

            // Only a successful conversion overwrites the output with the rounded number's text.
            if (converted)
            {
                convertedValue = val.ToString();
            }

            return converted;
        }
        /// <summary>
        /// Rounds to the given number of decimal places, with midpoints going away from zero. For
        /// example, 2.25 to one place is 2.3 and -2.25 is -2.3. It is protected so the nested
        /// classes can call it.
        /// </summary>
        protected static decimal Round(decimal value, int places)
        {
            return decimal.Round(value, places, MidpointRounding.AwayFromZero);
        }

        #region Temperature

        /// <summary>
        /// Temperature formulas, each rounded to one decimal place.
        /// </summary>
        public class Temperature
        {
            public static decimal FToC(decimal fahrenheit)
            {
                // Example: 98.6 F gives 66.6 * 5 / 9 = 37.0 C.
                return Round((fahrenheit - 32.0m) * 5.0m / 9.0m, 1);
            }

            public static decimal CToF(decimal celsius)
            {
                return Round(celsius * 9.0m / 5.0m + 32.0m, 1);
            }

            public static decimal DegreesFToDegreesC(decimal degreesFahrenheit)
            {
                // Scales a difference only: an 18 F rise is a 10.0 C rise, whereas FToC(18) would
                // give -7.8.
                return Round(degreesFahrenheit * 5.0m / 9.0m, 1);
            }

            public static decimal DegreesCToDegreesF(decimal degreesCelsius)
            {
                return Round(degreesCelsius * 9.0m / 5.0m, 1);
            }
        }
        #endregion

        #region Length

        /// <summary>
        /// Each conversion has an overload taking a caller-chosen number of places. The
        /// single-argument forms use one place for mm and cm and three for inches.
        /// </summary>
        public class Length
        {
            public static decimal InToMm(decimal inches)
            {
                return Round(inches * 25.4m, 1);
            }

            public static decimal InToMm(decimal inches, int decimals)
            {
                return Round(inches * 25.4m, decimals);
            }

            public static decimal MmToIn(decimal millimeters)
            {
                // Three places keep small readings visible: 1 mm gives 0.039 in, which one place
                // would round to 0.0.
                return Round(millimeters / 25.4m, 3);
            }

            public static decimal MmToIn(decimal millimeters, int decimals)
            {
                return Round(millimeters / 25.4m, decimals);
            }

            public static decimal InToCm(decimal inches)
            {
                return Round(inches * 2.54m, 1);
            }

            public static decimal InToCm(decimal inches, int decimals)
            {
                return Round(inches * 2.54m, decimals);
            }

            public static decimal CmToIn(decimal centimeters)
            {
                return Round(centimeters / 2.54m, 3);
            }

            public static decimal CmToIn(decimal centimeters, int decimals)
            {
                return Round(centimeters / 2.54m, decimals);
            }
        }
        #endregion

        #region Pressure

        /// <summary>
        /// Converts between hPa, inHg and mmHg with fixed factors. Results in hPa are rounded to
        /// whole numbers and all others to two places.
        /// </summary>
        public class Pressure
        {
            public static decimal HPaToInHg(decimal hectopascals)
            {
                // Example: 1013.25 hPa / 33.864 = 29.921..., giving 29.92 inHg. The reverse, 29.92
                // * 33.864 = 1013.21, gives 1013 hPa, so a round trip need not return the starting
                // value.
                return Round(hectopascals / 33.864m, 2);
            }

            public static decimal HPaToMmHg(decimal hectopascals)
            {
                return Round(hectopascals * 0.7500616827m, 2);
            }

            public static decimal InHgToHPa(decimal inchesOfMercury)
            {
                return Round(inchesOfMercury * 33.864m, 0);
            }

            public static decimal InHgToMmHg(decimal inchesOfMercury)
            {
                // Divides by the same factor that MmHgToInHg multiplies by, so 1 inHg gives 25.40
                // mmHg.
                return Round(inchesOfMercury / 0.0393700791974m, 2);
            }

            public static decimal MmHgToHPa(decimal millimetersOfMercury)
            {
                return Round(millimetersOfMercury / 0.7500616827m, 0);
            }

            public static decimal MmHgToInHg(decimal millimetersOfMercury)
            {
                return Round(millimetersOfMercury * 0.0393700791974m, 2);
            }
        }
        #endregion

        #region Speed

        /// <summary>
        /// All factors are relative to mph. A conversion between two non-mph units first divides
        /// into mph without rounding, then reuses an mph method, so rounding to a whole number
        /// happens only once.
        /// </summary>
        public class Speed
        {
            public static decimal MphToKph(decimal milesPerHour)
            {
                // Example: 60 mph * 1.6093 = 96.558, giving 97 kph.
                return Round(milesPerHour * 1.6093m, 0);
            }

            public static decimal MphToKn(decimal milesPerHour)
            {
                return Round(milesPerHour * 0.868976m, 0);
            }

            public static decimal MphToMps(decimal milesPerHour)
            {
                return Round(milesPerHour * 0.44704m, 0);
            }

            public static decimal KphToMph(decimal kilometersPerHour)
            {
                return Round(kilometersPerHour / 1.6093m, 0);
            }
            public static decimal KphToKn(decimal kilometersPerHour)
            {
                // Example: 100 kph / 1.6093 = 62.139 mph, then * 0.868976 = 53.997, giving 54
                // knots.
                return MphToKn(kilometersPerHour / 1.6093m);
            }
            public static decimal KphToMps(decimal kilometersPerHour)
            {
                return MphToMps(kilometersPerHour / 1.6093m);
            }
            public static decimal KnToMph(decimal knots)
            {
                return Round(knots / 0.868976m, 0);
            }
            public static decimal KnToKph(decimal knots)
            {
                return MphToKph(knots / 0.868976m);
            }
            public static decimal KnToMps(decimal knots)
            {
                return MphToMps(knots / 0.868976m);
            }
            public static decimal MpsToMph(decimal metersPerSecond)
            {
                return Round(metersPerSecond / 0.44704m, 0);
            }
            public static decimal MpsToKph(decimal metersPerSecond)
            {
                return MphToKph(metersPerSecond / 0.44704m);
            }
            public static decimal MpsToKn(decimal metersPerSecond)
            {
                return MphToKn(metersPerSecond / 0.44704m);
            }
        }
        #endregion

        #region Compaction

        /// <summary>
        /// Converts between PSI and kPa using the default Math.Round. That rounds to a whole number
        /// and sends midpoints to the even neighbour, unlike the Round helper above.
        /// </summary>
        public class Compaction
        {
            public static decimal PsiToKPa(decimal poundsPerSquareInch)
            {
                // Example: 30 PSI * 6.8948 = 206.844, giving 207 kPa.
                return Math.Round(6.8948m * poundsPerSquareInch);
            }

            public static decimal KPaToPsi(decimal kiloPascals)
            {
                // Example: 200 kPa * 0.14504 = 29.008, giving 29 PSI.
                return Math.Round(0.14504m * kiloPascals);
            }
        }
        #endregion
    }
}
