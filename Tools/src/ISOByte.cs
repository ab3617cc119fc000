/*
 * Formats byte counts with binary (IEC) prefixes, where each step is a factor of 1024.
 */
using System;

namespace Tools
{
    public class ISOByte
    {
        public static readonly double KiB = Math.Pow(2, 10);
        public static readonly double MiB = Math.Pow(2, 20);
        public static readonly double GiB = Math.Pow(2, 30);
        public static readonly double TiB = Math.Pow(2, 40);
        public static readonly double PiB = Math.Pow(2, 50);
        public static readonly double EiB = Math.Pow(2, 60);

        public static string getByteInISO(long number, int round)
        {
            string prefix;
            int bits;

            // The ranges are half-open and together cover every non-negative value; a negative
            // number matches none of them and null is returned.
            if (number >= 0 && number < KiB)
            {
                prefix = ""; bits = 0;
            }
            else if (number >= KiB && number < MiB)
            {
                prefix = "Ki"; bits = 10;
            }
            else if (number >= MiB && number < GiB)
            {
                prefix = "Mi"; bits = 20;
            }
            else if (number >= GiB && number < TiB)
            {
                prefix = "Gi"; bits = 30;
            }
            else if (number >= TiB && number < PiB)
            {
                prefix = "Ti"; bits = 40;
            }
            else if (number >= PiB && number < EiB)
            {
                prefix = "Pi"; bits = 50;
            }
            else if (number >= EiB)
            {
                prefix = "Ei"; bits = 60;
            }
            else
            {
                return null;
            }
            // The division is floating point. For example, 1536 with round 1 selects bits 10, and
            // 1536 / 1024 = 1.5 gives "1.5 KiB". The double is converted with the current culture,
            // so the decimal separator may differ.
            var rounded = Math.Round(number / Math.Pow(2, bits), round);

            return rounded + " " + prefix + "B";
        }
    }
}
