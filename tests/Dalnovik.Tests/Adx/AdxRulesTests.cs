/*
 * Tests two Adx input rules: reading a Windows 10 build number out of an operating-system version
 * string, and refusing a malformed custom-property CSV file. The CSV test writes each content into
 * a file in a temporary folder and expects an InvalidFileFormatException whose message holds the
 * given fragment.
 */
using System.IO;
using Dalnovik.Adx;
using Dalnovik.Adx.CsvParser;
using Xunit;

namespace Dalnovik.Tests.Adx
{
    public class AdxRulesTests
    {
        /// <summary>
        /// Only a "10.0 (n)" version with a numeric build parses, giving n. A 6.1 version and a
        /// non-numeric build both give false and a build of 0.
        /// </summary>
        [Theory]
        [InlineData("10.0 (19045)", true, 19045)]
        [InlineData("6.1 (7601)", false, 0)]
        [InlineData("10.0 (unknown)", false, 0)]
        public void OnlyAWindows10VersionGivesItsBuild(string version, bool parsed, int build)
        {
            int w10Build;

            Assert.Equal(parsed, new W10OperatingSystemVersionParser().Parse(version, out w10Build));
            Assert.Equal(build, w10Build);
        }

        [Theory]
        [InlineData("Name,MacAddress\r\nPC1,\"00-11\r\n", "line 2 col 5")]
        [InlineData("Name,MacAddress\r\nPC1,00-11\r\npc1,00-22\r\n", "The computer 'pc1' is used previously in the file")]
        public void AMalformedCustomPropertyFileIsRefused(string content, string reason)
        {
            using (var folder = new TestFolder())
            {
                var file = folder.File("properties.csv");
                File.WriteAllText(file, content);

                var error = Assert.Throws<InvalidFileFormatException>(() => GetCaltafenADComputerCommand.GetCustomPropertiesDictionary(file));

                Assert.Contains(reason, error.Message);
            }
        }
    }
}
