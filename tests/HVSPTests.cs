/*
 * Unit tests of HVSP, which splits a version string into Version, sp_first, sp_second and Lang and
 * sets IncorrectFormat when the string does not fit, and whose static Compare orders an installed
 * version against a listed one.
 */
using Xunit;

namespace HashHdsLoader.Tests
{
    public class HVSPTests
    {
        [Fact]
        public void Parses_a_version_with_and_without_SP()
        {
            HVSP withSP = new HVSP(" 8.33.28 sp2.1 HE ");
            Assert.False(withSP.IncorrectFormat);
            // Surrounding and doubled spaces are tolerated and the SP tag matches in lower case;
            // without a tag both SP numbers read 0.
            Assert.Equal(("8.33.28", 2, 1, "HE"), (withSP.Version, withSP.sp_first, withSP.sp_second, withSP.Lang));

            HVSP withoutSP = new HVSP("8.33.28  HE");
            Assert.False(withoutSP.IncorrectFormat);
            Assert.Equal(("8.33.28", 0, 0, "HE"), (withoutSP.Version, withoutSP.sp_first, withoutSP.sp_second, withoutSP.Lang));
        }

        [Theory]
        [InlineData("8.33.28")]
        [InlineData("8.33.28 XP2.1 HE")]
        [InlineData("8.33.28 SP HE")]
        [InlineData("8.33.28 SP2.x HE")]
        [InlineData("8.33.28 SP2.1 HEB")]
        public void Rejects_a_malformed_version(string version)
        {
            Assert.True(new HVSP(version).IncorrectFormat);
        }

        [Theory]
        [InlineData("8.33.28 SP2 EN", "8.33.28 SP2 HE", 2)]
        [InlineData("8.33.27 SP9 HE", "8.33.28 HE", -1)]
        [InlineData("8.33.29 HE", "8.33.28 SP9 HE", 1)]
        [InlineData("8.9.1 HE", "8.33.1 HE", -1)]
        [InlineData("8.33.28 SP1.9 HE", "8.33.28 SP2 HE", -1)]
        [InlineData("8.33.28 SP2.2 HE", "8.33.28 SP2.1 HE", 1)]
        [InlineData("8.33.28 SP2.1 he", "8.33.28 SP2.1 HE", 0)]
        public void Compares_by_language_then_version_then_SP(string installed, string listed, int expected)
        {
            Assert.Equal(expected, HVSP.Compare(new HVSP(installed), new HVSP(listed)));
        }
    }
}
