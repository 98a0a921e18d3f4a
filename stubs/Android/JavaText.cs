// Stand-in for Mono.Android's Java.Text: DecimalFormat for plain number patterns and DecimalFormatSymbols.
using System;
using System.Globalization;
using System.Numerics;

namespace Java.Text
{
    /// <summary>
    /// Formats doubles with a pattern of '#', '0' and one '.', half-even as java.text.DecimalFormat
    /// does: it rounds the shortest decimal digits and settles ties by the exact binary value, so
    /// 0.15 gives "0.1" and 0.25 gives "0.2" with "0.0"; '.' separates the decimals.
    /// </summary>
    public class DecimalFormat : Java.Lang.Object
    {
        private readonly int m_minInteger;
        private readonly int m_minFraction;
        private readonly int m_maxFraction;

        /// <summary>
        /// Grouping commas, percent signs, exponents and quoted text in a pattern are not
        /// understood here, unlike Java, which applies them.
        /// </summary>
        public DecimalFormat(string pattern)
        {
            int dot = pattern.IndexOf('.');
            string integerPart = dot < 0 ? pattern : pattern.Substring(0, dot);
            string fractionPart = dot < 0 ? "" : pattern.Substring(dot + 1);
            m_minInteger = integerPart.Split('0').Length - 1;
            m_minFraction = fractionPart.Split('0').Length - 1;
            m_maxFraction = fractionPart.Length;
        }

        public string Format(double number)
        {
            if (double.IsNaN(number))
            {
                return "NaN";
            }
            // Negative values keep their sign even when they round to zero, as in Java.
            string sign = number < 0 || double.IsNegative(number) ? "-" : "";
            if (double.IsInfinity(number))
            {
                return sign + "\u221E";
            }

            double value = System.Math.Abs(number);
            decimal shortest = decimal.Parse(value.ToString("R", CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
            decimal scale = 1;
            for (int i = 0; i < m_maxFraction; i++)
            {
                scale *= 10;
            }
            decimal scaled = shortest * scale;
            decimal kept = decimal.Floor(scaled);
            decimal rest = scaled - kept;
            int exact = rest == 0.5m ? CompareExact(value, shortest) : 0;
            if (rest > 0.5m || (rest == 0.5m && (exact > 0 || (exact == 0 && kept % 2 == 1))))
            {
                kept++;
            }

            string text = (kept / scale).ToString("F" + m_maxFraction, CultureInfo.InvariantCulture);
            string integer = text.Substring(0, text.Length - (m_maxFraction > 0 ? m_maxFraction + 1 : 0)).TrimStart('0');
            string fraction = m_maxFraction > 0 ? text.Substring(text.Length - m_maxFraction) : "";
            while (fraction.Length > m_minFraction && fraction.EndsWith("0"))
            {
                fraction = fraction.Substring(0, fraction.Length - 1);
            }
            integer = integer.PadLeft(System.Math.Max(m_minInteger, integer.Length == 0 && fraction.Length == 0 ? 1 : 0), '0');
            return sign + integer + (fraction.Length > 0 ? "." + fraction : "");
        }

        /// <summary>Compares the exact binary value of a double with a decimal: -1, 0 or 1.</summary>
        private static int CompareExact(double value, decimal shortest)
        {
            long bits = BitConverter.DoubleToInt64Bits(value);
            int exponent = (int)((bits >> 52) & 0x7FF);
            BigInteger mantissa = bits & 0xFFFFFFFFFFFFFL;
            if (exponent == 0)
            {
                exponent = 1;
            }
            else
            {
                mantissa += BigInteger.One << 52;
            }
            exponent -= 1075;
            int[] parts = decimal.GetBits(shortest);
            BigInteger digits = new BigInteger((uint)parts[0]) + (new BigInteger((uint)parts[1]) << 32) + (new BigInteger((uint)parts[2]) << 64);
            BigInteger left = mantissa * BigInteger.Pow(10, (parts[3] >> 16) & 0xFF);
            if (exponent >= 0)
            {
                left <<= exponent;
            }
            else
            {
                digits <<= -exponent;
            }
            return left.CompareTo(digits);
        }
    }

    public class DecimalFormatSymbols : Java.Lang.Object
    {
        /// <summary>
        /// Setting this changes no output, because DecimalFormat here takes no symbols. In Java,
        /// the symbols given to a format decide its separator.
        /// </summary>
        public char DecimalSeparator { get; set; } = '.';
    }
}
