using System;
using System.Globalization;

namespace FennoVex.helper
{
    internal static class NaturalSortHelper
    {
        /// <summary>
        /// Uses the current culture and ignores case.
        /// </summary>
        public static int CompareNatural(String strA, String strB)
        {
            return CompareNatural(strA, strB, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns negative, zero or positive. A null string throws. Numbers compare digit by
        /// digit, so runs of any length never overflow. Examples: "item2" &lt; "item10", and "a01"
        /// &lt; "a1".
        /// </summary>
        public static int CompareNatural(String strA, String strB, CultureInfo culture, CompareOptions options)
        {
            // Get Unicode-aware CompareInfo
            CompareInfo compareInfo = culture.CompareInfo;

            // Starting comparison index for both strings
            int ndxA = 0;
            int ndxB = 0;

            // Tracking remembered return value
            // Reset back to default (no difference)
            int rememberedReturn = 0;
            // This variable tracks if/what 
            // remembered value has been processed
            int procRememberedLevel = 0;

            // Begin comparison of both strings
            while (ndxA < strA.Length && ndxB < strB.Length)
            {
                bool isNumdCharA = char.IsDigit(strA[ndxA]);
                bool isNumdCharB = char.IsDigit(strB[ndxB]);

                // A digit against a non-digit is decided by the culture comparison
                if (isNumdCharA != isNumdCharB)
                {
                    // Where one side has a digit and the other does not, the culture comparison of
                    // both remainders decides.
                    return compareInfo.Compare(strA, ndxA, strB, ndxB, options);
                }

                int zeroEatIndxA;
                int zeroEatIndxB;

                // Text comparison Mode (both characters are not digits)
                if (!isNumdCharA && !isNumdCharB)
                {
                    // Find the end of the text run in both strings
                    zeroEatIndxA = ndxA + 1;
                    zeroEatIndxB = ndxB + 1;
                    while (zeroEatIndxA < strA.Length && !char.IsDigit(strA[zeroEatIndxA])) zeroEatIndxA++;
                    while (zeroEatIndxB < strB.Length && !char.IsDigit(strB[zeroEatIndxB])) zeroEatIndxB++;

                    int result = compareInfo.Compare(strA, ndxA, zeroEatIndxA - ndxA, strB, ndxB, zeroEatIndxB - ndxB, options);
                    if (result != 0)
                    {
                        string textA = strA.Substring(ndxA, zeroEatIndxA - ndxA);
                        string textB = strB.Substring(ndxB, zeroEatIndxB - ndxB);
                        // If the text runs differ regardless of what follows them, compare the remainders directly
                        if (compareInfo.Compare(textA + "1", textB + "2", options) == compareInfo.Compare(textA + "2", textB + "1", options))
                        {
                            return compareInfo.Compare(strA, ndxA, strB, ndxB, options);
                        }
                        // Otherwise remember the text difference as a tie breaker
                        if (procRememberedLevel < 1)
                        {
                            rememberedReturn = result;
                            procRememberedLevel = 1;
                        }
                    }
                    ndxA = zeroEatIndxA;
                    ndxB = zeroEatIndxB;
                }
                else
                {
                    // The codepoint of the zero digit in the script of each number
                    char numEqualizerForA = (char)(strA[ndxA] - (int)char.GetNumericValue(strA[ndxA]));
                    char numEqualizerForB = (char)(strB[ndxB] - (int)char.GetNumericValue(strB[ndxB]));

                    // Eat leading zeros in both strings
                    zeroEatIndxA = ndxA;
                    zeroEatIndxB = ndxB;
                    while (zeroEatIndxA < strA.Length && strA[zeroEatIndxA] == numEqualizerForA) zeroEatIndxA++;
                    while (zeroEatIndxB < strB.Length && strB[zeroEatIndxB] == numEqualizerForB) zeroEatIndxB++;

                    // Run a contiguous digit comparison
                    int digCompare = 0;
                    int aNum;
                    int bNum;
                    do
                    {
                        // Digits are walked in step after the zeros. The first differing digit
                        // decides, but only when both runs have the same length.
                        isNumdCharA = zeroEatIndxA < strA.Length && char.IsDigit(strA[zeroEatIndxA]);
                        isNumdCharB = zeroEatIndxB < strB.Length && char.IsDigit(strB[zeroEatIndxB]);

                        aNum = isNumdCharA ? (int)char.GetNumericValue(strA[zeroEatIndxA]) : 0;
                        bNum = isNumdCharB ? (int)char.GetNumericValue(strB[zeroEatIndxB]) : 0;

                        // A digit of another script ends the number
                        if (isNumdCharA && (ushort)(strA[zeroEatIndxA] - aNum) != numEqualizerForA) isNumdCharA = false;
                        if (isNumdCharB && (ushort)(strB[zeroEatIndxB] - bNum) != numEqualizerForB) isNumdCharB = false;

                        // If both chars are numeric save the first value difference
                        if (isNumdCharA && isNumdCharB)
                        {
                            if (aNum != bNum && digCompare == 0)
                            {
                                digCompare = aNum < bNum ? -1 : 1;
                            }
                            zeroEatIndxA++;
                            zeroEatIndxB++;
                        }
                    } while (isNumdCharA && isNumdCharB);

                    // Different digit count?
                    if (isNumdCharA != isNumdCharB)
                    {
                        // The longer run of significant digits is larger: "12" > "9".
                        return isNumdCharA ? 1 : -1;
                    }

                    // Was different digit value?
                    if (digCompare != 0)
                    {
                        return digCompare;
                    }

                    // Equal values: more leading zeros sorts first
                    int digitCountA = zeroEatIndxA - ndxA;
                    int digitCountB = zeroEatIndxB - ndxB;
                    if (digitCountA != digitCountB)
                    {
                        return (digitCountA > digitCountB) ? -1 : 1;
                    }

                    // Remember a difference in digit script as a tie breaker
                    if (numEqualizerForA != numEqualizerForB && procRememberedLevel < 2)
                    {
                        rememberedReturn = compareInfo.Compare(strA, ndxA, 1, strB, ndxB, 1, options);
                        procRememberedLevel = 2;
                    }

                    // Set the new indexes to the index following the numeric comparison
                    ndxA = zeroEatIndxA;
                    ndxB = zeroEatIndxB;
                }
            }

            // The longer string is greater
            if (ndxA < strA.Length || ndxB < strB.Length)
            {
                return (ndxA < strA.Length) ? 1 : -1;
            }

            // Return the remembered result in the case of strict equality...
            if (rememberedReturn != 0) return rememberedReturn;

            // return 0 for strict equality
            return 0;
        }
    }
}
