using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Talrelor.Deployment;
using Xunit;

namespace Talrelor.Deployment.Tests
{
    public class UtilitiesTests
    {
        static UtilitiesTests()
        {
            TestRegistry.Use();
        }

        [Fact]
        public void MsiLogFile_IsProductAndSuffixInTemp()
        {
            Assert.Equal(Path.Combine(Path.GetTempPath(), "ACQUITY I_O_I1.log"), Utilities.MsiLogFile("ACQUITY I/O", "I1"));
        }

        [Fact]
        public void FlashHeader_ReadsIdsAndVersion()
        {
            string file = Path.GetTempFileName();
            byte[] header = new byte[40];
            BitConverter.GetBytes(7).CopyTo(header, 0);
            BitConverter.GetBytes(1234).CopyTo(header, 4);
            Encoding.ASCII.GetBytes("1.20.5").CopyTo(header, 8);
            File.WriteAllBytes(file, header);

            FlashHeader flash = new FlashHeader(file);
            Assert.Equal(7, flash.PersonalityID);
            Assert.Equal(1234, flash.ProductID);
            Assert.Equal(new Version(1, 20, 5), new Version(flash.Version));

            File.WriteAllBytes(file, new byte[20]);
            Assert.Throws<EndOfStreamException>(() => new FlashHeader(file));
            File.Delete(file);
        }

        [Fact]
        public void RegistryHelpers_SetRemoveFromMultiStringAndDeleteTree()
        {
            string key = @"SOFTWARE\Talrelor\Test" + Guid.NewGuid().ToString("N");
            Assert.Equal(string.Empty, RegistryUtil.RegGetValue(key, "Value"));

            RegistryUtil.RegSetValue(key + @"\Services", "Value", "text");
            Assert.Equal("text", RegistryUtil.RegGetValue(key + @"\Services", "Value"));

            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(key + @"\Services", true))
            {
                service.SetValue("DependOnService", new[] { "RpcSs", "talrelorICSCompanionSvc", "Tcpip" }, RegistryValueKind.MultiString);
            }

            RegistryUtil.RegDbRemoveValueFromMultiString(key + @"\Services", "DependOnService", "TalrelorICSCompanionSvc");
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(key + @"\Services"))
            {
                Assert.Equal(new[] { "RpcSs", "Tcpip" }, (string[])service.GetValue("DependOnService"));
            }

            RegistryUtil.RegDeleteSubKeyTree("HKLM", key, true);
            Assert.False(RegistryUtil.RegKeyExist(key));
            Assert.False(RegistryUtil.RegKeyExists64(key));
        }

        [Fact]
        public void RebootValue_IsZeroUntilSet()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Talrelor\DM", false);
            Assert.Equal(0, Utilities.GetRebootRegValue());

            Utilities.SetRebootRegValue(1);
            Assert.Equal(1, Utilities.GetRebootRegValue());
        }

        [Fact]
        public void SetupExitCodeAndMessage_AreReadAndCleared()
        {
            string product = "Product" + Guid.NewGuid().ToString("N");
            string message;
            Assert.Equal(-1, Utilities.GetSetupExitCodeAndMessage(product, out message));
            Assert.Equal(string.Empty, message);

            // What a failing setup leaves behind.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Talrelor\Instruments\Setup\" + product))
            {
                key.SetValue("ExitCode", 1603, RegistryValueKind.DWord);
                key.SetValue("ExitMessage", "Driver not signed");
            }

            Assert.Equal(1603, Utilities.GetSetupExitCodeAndMessage(product, out message));
            Assert.Equal("Driver not signed", message);

            Utilities.SetSetupExitCodeAndMessage(product, string.Empty);
            Assert.Equal(0, Utilities.GetSetupExitCodeAndMessage(product, out message));
            Assert.Equal(string.Empty, message);
        }

        [Fact]
        public void DeleteTransforms_RemovesTransformsOfThePackedProductCode()
        {
            string products = @"SOFTWARE\Classes\Installer\Products\87654321DCBA10FE32547698BADCFE10";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(products))
            {
                key.SetValue("Transforms", @":1033.mst");
                key.SetValue("ProductName", "Instrument Driver");
            }

            Utilities.DeleteTransforms("{12345678-ABCD-EF01-2345-6789ABCDEF01}");

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(products))
            {
                Assert.Null(key.GetValue("Transforms"));
                Assert.Equal("Instrument Driver", key.GetValue("ProductName"));
            }
        }
    }
}
