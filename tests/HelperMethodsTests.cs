using System.Collections.Generic;
using System.Linq;
using DimIQ.Models;
using Xunit;

namespace DimIQ.Tests
{
    public class HelperMethodsTests
    {
        private static readonly List<ToleranceModel> Tolerances = ToleranceModel.InitializeDefaultTolerances().ToList();

        [Theory]
        [InlineData(10, 0.05, "Fine", true)]      // 6-30 band, fine 0.1
        [InlineData(10, 0.15, "Fine", false)]
        [InlineData(3, 0.25, "Coarse", false)]    // 3 closes the 0.5-3 band (coarse 0.2), not 3-6 (0.3)
        [InlineData(10, 0.4, "Coarse", true)]     // 6-30 band, coarse 0.5 as ISO 2768-1 has it
        [InlineData(0.2, 0.04, "fine", true)]     // below the first band counts as the first band
        [InlineData(0, 0.01, "Fine", false)]
        [InlineData(2500, 0.01, "Fine", false)]   // above every band
        [InlineData(10, 0.15, "Medium", true)]    // medium 0.2
        [InlineData(10, 0.15, "Unknown", false)]  // a class that does not parse is Fine
        public void IsOutOfTolerance_uses_the_band_of_the_size_and_the_class_column(double size, double tol, string fitClass, bool expected)
        {
            Assert.Equal(expected, HelperMethods.IsOutOfTolerance(size, tol, Tolerances, fitClass));
        }

        [Fact]
        public void GetDimTextWithTolerance_writes_symmetric_and_bilateral_tolerances()
        {
            Assert.Equal("10 mm±0.1", HelperMethods.GetDimTextWithTolerance(0.1, 0.1, 10));
            Assert.Equal("10 mm+0.2 / -0.1 ", HelperMethods.GetDimTextWithTolerance(0.1, 0.2, 10));
        }
    }
}
