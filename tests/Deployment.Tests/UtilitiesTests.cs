/*
 * Tests small Talrelor.Deployment helpers under Mono: FlashHeader reading a firmware header,
 * ProcessUtil.CreateProcess with heavy output on both streams, the RegistryUtil value and key
 * helpers, and Utilities.DeleteTransforms. Each works against the HKLM that TestRegistry
 * redirects.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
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
        public void FlashHeader_ReadsIdsAndVersion()
        {
            string file = Path.GetTempFileName();
            // Personality 7 sits at offset 0, product 1234 at 4 and ASCII "1.20.5" from 8, with
            // zeros after it; the test expects Version to parse the string that FlashHeader
            // returns.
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
            // 20 bytes are too short for the header, and the reader must throw
            // EndOfStreamException rather than return partial fields.
            Assert.Throws<EndOfStreamException>(() => new FlashHeader(file));
            File.Delete(file);
        }

        [Fact]
        public void CreateProcess_ReadsAwayOutputLargerThanThePipe()
        {
            // About 590 KB on each of stdout and stderr, far more than a pipe holds.
            string script = "-c \"seq 1 100000; seq 1 100000 >&2\"";
            // Each call runs on a task with a 30 s limit, so a child blocked on a full pipe fails
            // the test instead of hanging it. The second call passes true as its third argument,
            // and both must return exit code 0.
            Task<int> run = Task.Run(() => ProcessUtil.CreateProcess("/bin/sh", script));
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(0, run.Result);

            run = Task.Run(() => ProcessUtil.CreateProcess("/bin/sh", script, true));
            Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            Assert.Equal(0, run.Result);
        }

        [Fact]
        public void RegistryHelpers_RemoveFromMultiStringAndDeleteTree()
        {
            string key = @"SOFTWARE\Talrelor\Test" + Guid.NewGuid().ToString("N");
            using (RegistryKey service = Registry.LocalMachine.CreateSubKey(key + @"\Services"))
            {
                service.SetValue("DependOnService", new[] { "RpcSs", "talrelorICSCompanionSvc", "Tcpip" }, RegistryValueKind.MultiString);
            }

            // The stored entry is talrelorICSCompanionSvc and the call asks for
            // TalrelorICSCompanionSvc, so the test expects a case-insensitive match, with the
            // other entries kept in order.
            RegistryUtil.RegDbRemoveValueFromMultiString(key + @"\Services", "DependOnService", "TalrelorICSCompanionSvc");
            using (RegistryKey service = Registry.LocalMachine.OpenSubKey(key + @"\Services"))
            {
                Assert.Equal(new[] { "RpcSs", "Tcpip" }, (string[])service.GetValue("DependOnService"));
            }

            // With true as the last argument the key and its Services subkey must go; then both
            // the plain and the 64-bit existence checks must be false.
            RegistryUtil.RegDeleteSubKeyTree("HKLM", key, true);
            Assert.False(RegistryUtil.RegKeyExist(key));
            Assert.False(RegistryUtil.RegKeyExists64(key));
        }

        [Fact]
        public void DeleteTransforms_RemovesTransformsOfThePackedProductCode()
        {
            // The key name is the product code below in Windows Installer's packed form. The first
            // three groups are reversed character by character (12345678 to 87654321, ABCD to
            // DCBA, EF01 to 10FE), and in each byte of the rest the two hex digits swap (2345 to
            // 3254).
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
                // Only Transforms is removed; other values of the product key remain.
                Assert.Equal("Instrument Driver", key.GetValue("ProductName"));
            }
        }
    }
}
