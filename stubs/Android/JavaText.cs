// Stand-in for Mono.Android's Java.Text: DecimalFormat for plain number patterns and DecimalFormatSymbols.
using System;
using System.Globalization;
using System.Numerics;
using System.Text;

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

        public DecimalFormat(string pattern)
        {
            if (pattern == null)
            {
                throw new ArgumentNullException(nameof(pattern));
            }

            int dot = pattern.IndexOf('.');
            string integerPart = dot < 0 ? pattern : pattern.Substring(0, dot);
            string fractionPart = dot < 0 ? "" : pattern.Substring(dot + 1);

            foreach (char c in integerPart)
            {
                if (c == '0')
                {
                    m_minInteger++;
                }
                else if (c != '#')
                {
                    throw new ArgumentException("Unsupported pattern: " + pattern);
                }
            }
            foreach (char c in fractionPart)
            {
                if (c == '0')
                {
                    m_minFraction++;
                    m_maxFraction++;
                }
                else if (c == '#')
                {
                    m_maxFraction++;
                }
                else
                {
                    throw new ArgumentException("Unsupported pattern: " + pattern);
                }
            }
        }

        public string Format(double number)
        {
            if (double.IsNaN(number))
            {
                return "NaN";
            }

            // Negative zero and values that round to zero keep their sign, as in Java.
            bool negative = number < 0 || (number == 0 && double.IsNegative(number));
            if (double.IsInfinity(number))
            {
                return negative ? "-\u221E" : "\u221E";
            }

            double value = System.Math.Abs(number);
            string digits;
            int decimalAt;
            ShortestDigits(value, out digits, out decimalAt);

            // Compares the shortest decimal with the exact binary value for the tie rule.
            int compare = CompareWithExact(digits, decimalAt, value);
            bool roundedUp = compare > 0;
            bool exact = compare == 0;

            // Java reads a one-digit value below 0.001 ("5.0E-4") as two digits, so its tie is exact.
            if (digits.Length == 1 && value < 1e-3)
            {
                digits += "0";
            }

            RoundFixed(ref digits, ref decimalAt, roundedUp, exact);
            return Compose(negative, digits, decimalAt);
        }

        /// <summary>
        /// Rounds the digits to the maximum fraction digits, half-even; an empty string means zero.
        /// </summary>
        private void RoundFixed(ref string digits, ref int decimalAt, bool roundedUp, bool exact)
        {
            if (digits.Length == 0)
            {
                return;
            }
            if (-decimalAt > m_maxFraction)
            {
                digits = "";
                return;
            }
            if (-decimalAt == m_maxFraction)
            {
                // The first digit sits just past the last shown decimal.
                if (ShouldRoundUp(digits, 0, roundedUp, exact))
                {
                    digits = "1";
                    decimalAt++;
                }
                else
                {
                    digits = "";
                }
                return;
            }

            int position = m_maxFraction + decimalAt;
            if (position >= digits.Length)
            {
                return;
            }

            char[] kept = digits.Substring(0, position).ToCharArray();
            if (ShouldRoundUp(digits, position, roundedUp, exact))
            {
                int i = position - 1;
                while (i >= 0 && kept[i] == '9')
                {
                    kept[i] = '0';
                    i--;
                }
                if (i >= 0)
                {
                    kept[i]++;
                }
                else
                {
                    // All nines carried over: one more integer digit.
                    var carried = new char[kept.Length + 1];
                    carried[0] = '1';
                    System.Array.Copy(kept, 0, carried, 1, kept.Length);
                    kept = carried;
                    decimalAt++;
                }
            }
            digits = new string(kept).TrimEnd('0');
        }

        /// <summary>
        /// Half-even decision at a digit position, using whether the digits are exact or were
        /// rounded up from the binary value.
        /// </summary>
        private static bool ShouldRoundUp(string digits, int position, bool roundedUp, bool exact)
        {
            char digit = digits[position];
            if (digit > '5')
            {
                return true;
            }
            if (digit < '5')
            {
                return false;
            }
            if (position == digits.Length - 1)
            {
                if (roundedUp)
                {
                    return false;
                }
                if (!exact)
                {
                    return true;
                }
                return position > 0 && (digits[position - 1] - '0') % 2 != 0;
            }
            for (int i = position + 1; i < digits.Length; i++)
            {
                if (digits[i] != '0')
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the text: integer digits (zeros past the known digits), then the decimals.
        /// </summary>
        private string Compose(bool negative, string digits, int decimalAt)
        {
            var integerDigits = new StringBuilder();
            var fractionDigits = new StringBuilder();
            if (digits.Length > 0)
            {
                for (int i = 0; i < decimalAt; i++)
                {
                    integerDigits.Append(i < digits.Length ? digits[i] : '0');
                }
                for (int i = decimalAt; i < digits.Length; i++)
                {
                    fractionDigits.Append(i < 0 ? '0' : digits[i]);
                }
            }

            while (integerDigits.Length < m_minInteger)
            {
                integerDigits.Insert(0, '0');
            }
            while (fractionDigits.Length < m_minFraction)
            {
                fractionDigits.Append('0');
            }
            // With no digit at all, a single zero is shown.
            if (integerDigits.Length == 0 && fractionDigits.Length == 0)
            {
                integerDigits.Append('0');
            }

            var result = new StringBuilder();
            if (negative)
            {
                result.Append('-');
            }
            result.Append(integerDigits);
            if (fractionDigits.Length > 0)
            {
                result.Append('.').Append(fractionDigits);
            }
            return result.ToString();
        }

        /// <summary>
        /// Splits the shortest round-trip text of a positive value into significant digits and the
        /// position of the decimal point relative to them (0.05 gives "5" and -1).
        /// </summary>
        private static void ShortestDigits(double value, out string digits, out int decimalAt)
        {
            // Java writes whole numbers from 2^53 below 2^63 from their long value, dropping a few
            // low digits (rounded half up) from 2^58 on.
            if (value >= 9007199254740992.0 && value < 9223372036854775808.0)
            {
                long whole = (long)value;
                int binaryExponent = 63 - BitOperations.LeadingZeroCount((ulong)whole);
                int dropped = binaryExponent >= 61 ? 2 : binaryExponent >= 58 ? 1 : 0;
                long scale = dropped == 2 ? 100 : dropped == 1 ? 10 : 1;
                long kept = whole / scale;
                if (whole % scale >= scale / 2 && scale > 1)
                {
                    kept++;
                }
                string longDigits = kept.ToString(CultureInfo.InvariantCulture);
                decimalAt = longDigits.Length + dropped;
                digits = longDigits.TrimEnd('0');
                return;
            }

            string text = value.ToString("R", CultureInfo.InvariantCulture);
            int exponent = 0;
            int e = text.IndexOfAny(new[] { 'E', 'e' });
            if (e >= 0)
            {
                exponent = int.Parse(text.Substring(e + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
                text = text.Substring(0, e);
            }

            int dot = text.IndexOf('.');
            string all = dot < 0 ? text : text.Remove(dot, 1);
            decimalAt = (dot < 0 ? text.Length : dot) + exponent;

            string trimmed = all.TrimStart('0');
            decimalAt -= all.Length - trimmed.Length;
            digits = trimmed.TrimEnd('0');
            if (digits.Length == 0)
            {
                decimalAt = 0;
            }
        }

        /// <summary>
        /// Compares 0.digits * 10^decimalAt with the exact value of the double.
        /// </summary>
        private static int CompareWithExact(string digits, int decimalAt, double value)
        {
            if (digits.Length == 0)
            {
                return 0;
            }

            long bits = BitConverter.DoubleToInt64Bits(value);
            int exponent2 = (int)((bits >> 52) & 0x7FF);
            long mantissa = bits & 0xFFFFFFFFFFFFFL;
            if (exponent2 == 0)
            {
                exponent2 = 1;
            }
            else
            {
                mantissa |= 1L << 52;
            }
            exponent2 -= 1075;

            // decimal = digits * 10^exponent10, binary = mantissa * 2^exponent2.
            int exponent10 = decimalAt - digits.Length;
            BigInteger left = BigInteger.Parse(digits, CultureInfo.InvariantCulture);
            BigInteger right = new BigInteger(mantissa);
            if (exponent10 >= 0)
            {
                left *= BigInteger.Pow(10, exponent10);
            }
            else
            {
                right *= BigInteger.Pow(10, -exponent10);
            }
            if (exponent2 >= 0)
            {
                right <<= exponent2;
            }
            else
            {
                left <<= -exponent2;
            }
            return left.CompareTo(right);
        }
    }

    /// <summary>
    /// Holds the symbols a format may use; only the decimal separator is kept.
    /// </summary>
    public class DecimalFormatSymbols : Java.Lang.Object
    {
        public DecimalFormatSymbols()
        {
            DecimalSeparator = '.';
        }

        public char DecimalSeparator { get; set; }
    }
}
