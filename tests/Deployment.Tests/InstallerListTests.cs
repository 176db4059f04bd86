/*
 * Tests InstallerList and the Windows Installer readers against real .msi files that wixl builds
 * from the Package.wxs kept beside this source, with HKLM redirected by TestRegistry. The scan
 * test lays out a medium of package folders, firmware headers and Uninstall entries, then checks
 * which package lands in the installable, upgradable, infrastructure, companion and firmware
 * lists. The reader test checks an integer column and a failed open. The last test checks which
 * Uninstall entries count as installed products and how their removal command is split into
 * program and arguments.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using Talrelor.Deployment;
using Xunit;

namespace Talrelor.Deployment.Tests
{
    public class InstallerListTests
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        static InstallerListTests()
        {
            // A static constructor runs before the first test of the class, so the redirection is
            // set before any HKLM read or write here.
            TestRegistry.Use();
        }

        // Digits only, as Mono lower-cases key names.
        private static string Code(int n)
        {
            // Example: Code(5) gives {11111111-2222-3333-4444-000000000005}; D12 pads the number
            // with zeros to the twelve digits of the last group.
            return "{11111111-2222-3333-4444-" + n.ToString("D12") + "}";
        }

        private static string Source([CallerFilePath] string path = "")
        {
            // CallerFilePath fills path with this source file's path at the call site, so
            // Package.wxs is found next to the test source, not next to the built binaries.
            return Path.GetDirectoryName(path);
        }

        private static void Package(string dir, string file, int code, string name, string version, string ems = "001", string payload = null)
        {
            Directory.CreateDirectory(dir);
            // Product code, name, version, maker and Ems value go to wixl as -D variables for
            // Package.wxs; Ems defaults to "001".
            string args = string.Format("-D Code={0} -D \"Name={1}\" -D Version={2} -D Maker=Talrelor -D Ems={3} -o \"{4}\" \"{5}\"",
                Code(code), name, version, ems, Path.Combine(dir, file), Path.Combine(Source(), "Package.wxs"));
            // wixl takes the payload, a file in dir, by a relative path only.
            if (payload != null)
                args = string.Format("-D \"Payload={0}\" {1}", payload, args);
            // WorkingDirectory is dir, so the relative payload name resolves there; a nonzero wixl
            // exit code fails the test.
            using (Process wixl = Process.Start(new ProcessStartInfo("wixl", args) { UseShellExecute = false, WorkingDirectory = dir }))
            {
                wixl.WaitForExit();
                Assert.Equal(0, wixl.ExitCode);
            }
        }

        private static void Firmware(string path, int personality, int product, string version)
        {
            // The header is 24 bytes: personality ID at byte 0 and product ID at byte 4, each in
            // BitConverter's machine byte order, then the ASCII version from byte 8, zero-padded.
            // A version longer than 16 characters would not fit, and CopyTo would throw.
            byte[] header = new byte[24];
            BitConverter.GetBytes(personality).CopyTo(header, 0);
            BitConverter.GetBytes(product).CopyTo(header, 4);
            System.Text.Encoding.ASCII.GetBytes(version).CopyTo(header, 8);
            File.WriteAllBytes(path, header);
        }

        private static void Installed(int code, string version, string comments = null, string name = null, string uninstall = null)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Uninstall + Code(code)))
            {
                key.SetValue("DisplayVersion", version);
                // Without comments only DisplayVersion is written, which is all the scan test's
                // entries carry.
                if (comments != null)
                {
                    key.SetValue("Comments", comments);
                    key.SetValue("DisplayName", name);
                    key.SetValue("UninstallString", uninstall);
                }
            }
        }

        [Fact]
        public void Scan_SortsPackagesOfTheMedium()
        {
            // Each run uses a new folder under TEMP. icsDir is registered as InstallPath, and its
            // Firmware folder holds the older firmware that the medium's files are compared with.
            string medium = Path.Combine(Path.GetTempPath(), "dm-medium-" + Guid.NewGuid().ToString("N"));
            string icsDir = Path.Combine(medium, "installed");
            Directory.CreateDirectory(Path.Combine(icsDir, "Firmware"));
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Talrelor\Instruments").SetValue("InstallPath", icsDir);

            // The expected outcome, by the assertions below: Alpha (1) is new; Beta (2) is newer
            // than its installed 1.0.0; Gamma (3) equals its installed version; isscript, the Ems
            // "110" package and D.msi directly under DotNetFX are in neither the installable nor
            // the upgradable list, but Zeta under DotNetFX\sub is installable.
            Package(Path.Combine(medium, "a"), "A.msi", 1, "Alpha ICS", "1.0.0");
            File.WriteAllText(Path.Combine(medium, "a", "AlphaSetup.exe"), string.Empty);
            // alpha.sft is 2.0 on the medium against 1.5 installed, with the same IDs (7, 1), so
            // it is listed; beta.sft is 1.0 on both sides, so it is not.
            Firmware(Path.Combine(medium, "a", "alpha.sft"), 7, 1, "2.0");
            Firmware(Path.Combine(icsDir, "Firmware", "alpha-old.sft"), 7, 1, "1.5");
            Firmware(Path.Combine(medium, "a", "beta.sft"), 7, 2, "1.0");
            Firmware(Path.Combine(icsDir, "Firmware", "beta.sft"), 7, 2, "1.0");
            Package(Path.Combine(medium, "b"), "B.msi", 2, "Beta ICS", "2.0.0");
            Installed(2, "1.0.0");
            Package(Path.Combine(medium, "b"), "C.msi", 3, "Gamma ICS", "1.0.0");
            Installed(3, "1.0.0");
            Package(Path.Combine(medium, "c"), "isscript.msi", 4, "Script", "1.0.0");
            Package(Path.Combine(medium, "c"), "E.msi", 5, "Empower only", "1.0.0", "110");
            Package(Path.Combine(medium, "DotNetFX"), "D.msi", 6, "Framework", "1.0.0");
            Package(Path.Combine(medium, "DotNetFX", "sub"), "F.msi", 7, "Zeta ICS", "1.0.0");
            // The infrastructure and companion packages are told apart by their names.
            Package(Path.Combine(medium, "infra"), "I.msi", 8, "ICS Infrastructure", "3.1.0");
            Package(Path.Combine(medium, "companion"), "K.msi", 9, "ICS Companion", "1.0.0");

            InstallerList list = new InstallerList();
            list.Scan(medium);

            // The keys are sorted so the test does not depend on the list's key order.
            Assert.Equal(new[] { Code(1), Code(7) }, list.InstallableList.Keys.OrderBy(k => k));
            Product alpha = (Product)list.InstallableList[Code(1)];
            // SetupPath is the setup .exe in the package's folder, not the .msi itself.
            Assert.Equal(Path.Combine(medium, "a", "AlphaSetup.exe"), alpha.SetupPath);
            Assert.Equal("Detectors", list.Groups[Code(1)]);

            Assert.Equal(new[] { Code(2) }, list.UpgradableList.Keys);
            Assert.Equal("1.0.0", ((Product)list.UpgradableList[Code(2)]).ProductInstalledVersion);

            // InfrastructureList is keyed by the package version, here 3.1.0.
            Assert.Equal(Code(8), ((Product)list.InfrastructureList[new Version(3, 1, 0)]).ProductCode);
            Assert.Equal(Code(9), list.Companion.ProductCode);

            // A firmware entry uses the file name as its ProductCode and carries the installed
            // file's version. The test expects the display name Alpha ICS, the name of the package
            // that shares folder a.
            Product firmware = (Product)list.FirmwareList.Values.Single();
            Assert.Equal("alpha.sft", firmware.ProductCode);
            Assert.Equal("Alpha ICS", firmware.ProductDisplayName);
            Assert.Equal("1.5", firmware.ProductInstalledVersion);

            // Cleanup runs only when every assertion passed, so a failed run leaves its folder in
            // TEMP.
            Directory.Delete(medium, true);
        }

        [Fact]
        public void PackageReaders_ReadIntegersWholeAndReportAFailedOpen()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dm-package-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A 123456-byte payload of zeros gives the File table a FileSize of 123456.
            File.WriteAllBytes(Path.Combine(dir, "payload.bin"), new byte[123456]);
            string package = Path.Combine(dir, "P.msi");
            Package(dir, "P.msi", 31, "Payload ICS", "1.0.0", payload: "payload.bin");

            // FileSize is an integer field, whose data size is that of an int, not of its digits.
            using (Database db = new Database(package, Database.OpenMode.ReadOnly))
            using (View view = new View(db, "SELECT `FileSize` FROM `File`"))
            {
                view.Execute();
                using (Record record = view.Fetch())
                    Assert.Equal("123456", record.GetString(1));
            }

            using (Installer installer = new Installer())
            {
                // Opening the built package must succeed. Opening a path that does not exist must
                // throw Win32Exception.
                installer.OpenPackage(package);
                Assert.Throws<Win32Exception>(() => installer.OpenPackage(Path.Combine(dir, "missing.msi")));
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void GetInstalledProducts_TakesTalrelorEntriesWithRemovalArguments()
        {
            // Four entries with Comments set. Delta uses MsiExec /X and Epsilon a program of its
            // own. Entry 23 has another vendor's comment and entry 24 is named ICS Infrastructure;
            // both are expected to be left out. The "talrelor" comment of entry 22 shows that the
            // match ignores case.
            Installed(21, "1.0", "Talrelor ICS", "Delta ICS", "MsiExec.exe /X" + Code(21));
            Installed(22, "2.0", "talrelor", "Epsilon ICS", "\"C:\\ICS\\un.exe\" -runfromtemp -l0x0409 -removeonly");
            Installed(23, "1.0", "Other vendor", "Other", "MsiExec.exe /X" + Code(23));
            Installed(24, "1.0", "Talrelor ICS", "ICS Infrastructure", "MsiExec.exe /X" + Code(24));

            var installed = InstallerList.GetInstalledProducts();

            Product delta = (Product)installed[Code(21)];
            Assert.Equal("MsiExec.exe", delta.UninstallCommand);
            // Args is a format string with the product code as {0} and the log path as {1}; the
            // MsiExec removal gets REMOVE=ALL, quiet mode and a verbose log.
            Assert.Equal("/X" + Code(21) + " REMOVE=ALL /qn /l*v \"x.log\"", string.Format(delta.Args, delta.ProductCode, "x.log"));
            Assert.Equal("1.0", delta.ProductInstalledVersion);

            Product epsilon = (Product)installed[Code(22)];
            // The quoted executable path becomes UninstallCommand without its quotes.
            Assert.Equal("C:\\ICS\\un.exe", epsilon.UninstallCommand);
            // The expected Args keep -removeonly, drop -runfromtemp and -l0x0409, begin with
            // /clone_wait and end with /s; the double space is part of the expected text.
            Assert.Equal("/clone_wait  -removeonly /s", string.Format(epsilon.Args, epsilon.ProductCode, "x.log"));

            Assert.False(installed.ContainsKey(Code(23)));
            Assert.False(installed.ContainsKey(Code(24)));
        }
    }
}
