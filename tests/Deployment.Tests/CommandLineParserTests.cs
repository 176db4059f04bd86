/*
 * Checks how CommandLineParser.ParseCommandLine turns switch arrays into a
 * DMCommandLineParameters: switches of any case, the last language switch winning, install and
 * upgrade overriding remove, whole-word switches not read as one-letter switches, and bad input
 * setting InvalidExit with a message.
 */
using Talrelor.Deployment;
using Xunit;

namespace Talrelor.Deployment.Tests
{
    public class CommandLineParserTests
    {
        private static DMCommandLineParameters Parse(params string[] args)
        {
            // The parser fills p through a ref argument, and the helper returns it so each test
            // reads the result in one expression.
            var p = new DMCommandLineParameters();
            CommandLineParser.ParseCommandLine(args, ref p);
            return p;
        }

        [Fact]
        public void Language_KeepsFirstLetterOfLastSwitch()
        {
            // Both /L- switches are read; the later "/l-Jpn" wins and only its first letter is
            // kept.
            Assert.Equal("J", Parse("/L-ENG", "/l-Jpn").Language);
        }

        [Theory]
        [InlineData(ACTION.Remove, "/S", "/Remove")]
        [InlineData(ACTION.InstallAll, "/s", "/R", "/I")]
        [InlineData(ACTION.UpgradeAll, "/S", "/R", "/U")]
        [InlineData(ACTION.InstallAndUpgradeAll, "/Silent", "/Install", "/upgrade", "/R")]
        public void Operation_InstallAndUpgradeOverrideRemove(ACTION expected, params string[] args)
        {
            var p = Parse(args);
            Assert.True(p.Silent);
            Assert.False(p.InvalidExit);
            // /R alone gives Remove; adding /I, /U or both gives InstallAll, UpgradeAll or
            // InstallAndUpgradeAll, in any switch order.
            Assert.Equal(expected, p.Operation);
        }

        [Fact]
        public void WordSwitches_AreNotTakenForTheirPrefixes()
        {
            var p = Parse("/Restart", "/ScanOnly", "/msilog", "/?", @"/LOG-\\server\logs");
            Assert.True(p.Restart && p.ScanOnly && p.MsiLogging && p.DisplayHelp);
            Assert.Equal(@"\\server\logs", p.LogFileNetworkLocation);
            Assert.False(p.Silent);
            Assert.NotEqual(ACTION.Remove, p.Operation);
            Assert.False(p.InvalidExit);
        }

        [Theory]
        [InlineData("/X")]
        [InlineData("/LOG-")]
        public void UnacceptableCommandLine_SetsInvalidExit(string arg)
        {
            // A valid "/L-E" follows the bad switch, so the error must survive later good
            // switches.
            var p = Parse(arg, "/L-E");
            Assert.True(p.InvalidExit);
            Assert.False(string.IsNullOrEmpty(p.LastErrorMessage));
        }
    }
}
