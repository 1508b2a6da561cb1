/*
 * Checks that CompareNatural orders digit runs by value, so bar10 follows Bar2, and compares
 * letters regardless of case.
 */
using System;
using System.Linq;
using FennoVex.helper;
using Xunit;

namespace PixelPatch.Tests {
    // The library tree lists its template files in natural order (NaturalSortHelper, linked from 001).
    public class NaturalSortTests {
        [Fact]
        public void NumbersCompareByValueAndTextIgnoresCase() {
            string[] files = { "bar10.xml", "Bar2.xml", "bar1.xml", "spot.xml" };
            Array.Sort(files, new Comparison<string>(NaturalSortHelper.CompareNatural));
            Assert.Equal(new[] { "bar1.xml", "Bar2.xml", "bar10.xml", "spot.xml" }, files);
            Assert.Equal(0, NaturalSortHelper.CompareNatural("Spot", "spot"));
            // Equal numbers with different leading zeros still do not compare equal.
            Assert.True(NaturalSortHelper.CompareNatural("a01", "a1") != 0);
        }
    }
}
