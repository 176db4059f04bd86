/*
 * The medium holds package folders with .msi files copied from the build output and copies of
 * FakeSetup.exe, whose product.txt gives the code, name, version, exit code, delay and output size
 * they report. Environment variables give the child its own TEMP and HKLM. After each run the
 * tests read the driver's printed lines, calls.txt (each program call with its arguments),
 * icop.log, and service states from the Mono registry files. An "installed" product is made by
 * running such a setup before the wizard starts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

// Each test lays out an installation medium, a registry and a TEMP folder of its own, then runs
// the wizard in a child process (WizardDriver) and checks what it showed and what it left.
public class WizardTests : IDisposable
{
    /// <summary>
    /// The two product codes differ only in their first group.
    /// </summary>
    const string Alpha = "{11111111-2222-3333-4444-555555555555}";
    const string Beta = "{22222222-2222-3333-4444-555555555555}";
    /// <summary>
    /// A seed prefix; AutoLoaderFolder appends the folder path as the InstallPath value.
    /// </summary>
    const string AutoLoader = @"SOFTWARE\Talrelor\Instruments\Setup\AutoLoader=InstallPath=";
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    /// <summary>
    /// The driver exe, FakeSetup.exe, the package .msi files and the transform tool are taken from
    /// this folder.
    /// </summary>
    static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own root, which Dispose
    /// deletes.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "dmtest-" + Guid.NewGuid().ToString("N"));
    readonly string temp, media, registry;

    public WizardTests()
    {
        temp = Dir("tmp");
        media = Dir("media");
        registry = Dir("registry");
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    string Dir(string name)
    {
        return Directory.CreateDirectory(Path.Combine(root, name)).FullName;
    }

    // A package folder on the medium (path below it, ending in the package's name): the .msi and
    // its setup program.
    void Package(string path, string code, string version, int exitCode, int delay = 0, int output = 0)
    {
        // name is the last part of path, so "Beta/Alpha" copies Alpha.msi and its setup reports
        // "Alpha Tool".
        string name = Path.GetFileName(path);
        string folder = Directory.CreateDirectory(Path.Combine(media, path)).FullName;
        File.Copy(Path.Combine(Bin, name + ".msi"), Path.Combine(folder, name + ".msi"));
        Program(folder, "setup.exe", code, name + " Tool", version, exitCode, delay, output);
    }

    void Program(string folder, string exe, string code, string name, string version, int exitCode, int delay = 0, int output = 0)
    {
        File.Copy(Path.Combine(Bin, "FakeSetup.exe"), Path.Combine(folder, exe));
        // With no code no product.txt is written, as for AutoLoader.exe.
        if (code != null)
            File.WriteAllLines(Path.Combine(folder, "product.txt"), new[] { code, name, version, exitCode.ToString(), delay.ToString(), output.ToString() });
    }

    // Installs an older version by running its setup, which writes the Uninstall entry.
    void Installed(string code, string name, string version)
    {
        // The folder is installed-<first word of name>, e.g. installed-Beta, which is the path the
        // tests expect in the uninstall call.
        string folder = Dir("installed-" + name.Split(' ')[0]);
        Program(folder, "setup.exe", code, name, version, 0);
        // Runs with no arguments, which makes the plain call that opens calls.txt in the install
        // test.
        Run(Path.Combine(folder, "setup.exe"), "").WaitForExit();
    }

    string AutoLoaderFolder()
    {
        string folder = Dir("autoloader");
        Program(folder, "AutoLoader.exe", null, null, null, 0);
        return AutoLoader + folder;
    }

    Process Run(string exe, string args)
    {
        // The working directory is the medium, so the wizard scans there. MONO_IOMAP=all lets Mono
        // resolve paths whatever their case and separators.
        ProcessStartInfo start = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = media };
        start.EnvironmentVariables["TEMP"] = temp;
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        return Process.Start(start);
    }

    string Wizard(params string[] args)
    {
        // Each argument is quoted so that paths with spaces stay whole.
        Process p = Run(Path.Combine(Bin, "DeploymentManager.Tests.exe"), string.Join(" ", args.Select(a => "\"" + a + "\"")));
        // Output is read while waiting, so the child cannot stall on a full pipe; after 120 s it
        // is killed, and the assertion message shows what it printed.
        System.Threading.Tasks.Task<string> output = p.StandardOutput.ReadToEndAsync();
        bool exited = p.WaitForExit(120000);
        if (!exited)
            p.Kill();
        Assert.True(exited, output.Result);
        return output.Result;
    }

    string Temp(string file)
    {
        string path = Path.Combine(temp, file);
        // A missing file reads as empty, so tests can expect "" when nothing ran.
        return File.Exists(path) ? File.ReadAllText(path) : "";
    }

    string ServiceStatus(string name)
    {
        // Reads Mono's stored values of the service key under its lower-cased name; since
        // ServiceControllerStatus 4 is Running, any ">4<" in the file counts as Running and
        // anything else as Stopped.
        string values = Path.Combine(registry, "LocalMachine", "system", "currentcontrolset", "services", name.ToLowerInvariant(), "values.xml");
        return File.ReadAllText(values).Contains(">4<") ? "Running" : "Stopped";
    }

    /// <summary>
    /// Seeds: TalrelorService starts Running (4) and AcquityLCCServer Stopped (1).
    /// </summary>
    const string TalrelorService = @"SYSTEM\CurrentControlSet\Services\TalrelorService=Status=4";
    const string LccServer = @"SYSTEM\CurrentControlSet\Services\AcquityLCCServer=Status=1";

    [Fact]
    public void InstallAndUpgrade_RunEachSetup_ThenServicesAndAutoLoaderStart()
    {
        Package("Alpha", Alpha, "2.1.0", 0);
        Package("Beta", Beta, "3.0.0", 0);
        // Beta 2.0.0 is installed by its own setup, so its entry is removable and the upgrade
        // uninstalls it first.
        Installed(Beta, "Beta Tool", "2.0.0");

        string output = Wizard("install", AutoLoaderFolder(), TalrelorService, LccServer);

        // flag: icop.tmp exists in TEMP while the wizard runs; the last assertion checks that it
        // is gone afterwards.
        Assert.Contains("welcome install=True remove=True ui=True buttons=< Back,Next >,Cancel flag=True", output);
        Assert.Contains("options Alpha Tool|2.1.0|Not installed;Beta Tool|3.0.0|2.0.0 next=False", output);
        Assert.Contains("ticked next=True", output);
        Assert.Contains("message: The following products will be installed:\n\nAlpha Tool\nBeta Tool\n\nAre you sure?", output);
        Assert.Contains("groups The following 1 product(s) will be downloaded and installed.", output);
        Assert.Contains("|The following 1 product(s) will be downloaded and upgraded to the latest version.", output);
        Assert.Contains("summary Alpha Tool=COMPLETED;Beta Tool=COMPLETED buttons=< Back,Finish,Cancel", output);
        // The lab application's service is stopped by Next, and started again after the wizard.
        Assert.Contains("talrelorservice=Stopped", output);
        Assert.Equal("Running", ServiceStatus("TalrelorService"));
        // AcquityLCCServer was seeded Stopped and is expected Running at the end.
        Assert.Equal("Running", ServiceStatus("AcquityLCCServer"));
        // Expected order: the install that seeded Beta, Alpha's install, Beta's uninstall with /x
        // and /s, Beta's new install, then AutoLoader. The final "" comes from the newline after
        // the last call.
        string[] calls = Temp("calls.txt").Split('\n');
        Assert.Equal(new[] { "installed-Beta/setup.exe ", "Alpha/setup.exe /s /v/qn", "installed-Beta/setup.exe /x " + Beta + " /s",
            "Beta/setup.exe /s /v/qn", "autoloader/AutoLoader.exe ", "" }, calls);
        Assert.Contains("Installing product Alpha Tool, version 2.1.0.Succeeded", Temp("icop.log"));
        Assert.Contains("Upgrading product Beta Tool, version 2.0.0.Succeeded", Temp("icop.log"));
        Assert.False(File.Exists(Path.Combine(temp, "icop.tmp")));
    }

    [Fact]
    public void FailingSetup_ShowsItsErrorCodeAndTheFailedIcon_TheNextUpgradeStillRuns()
    {
        // The failing setup also writes more than a pipe holds.
        Package("Alpha", Alpha, "2.1.0", 42, output: 200000);
        Package("Beta", Beta, "3.0.0", 0);

        // Beta is installed, but not as a removable product, so its upgrade has no uninstall.
        string output = Wizard("install", Uninstall + Beta + "=DisplayVersion=2.0.0");

        Assert.Contains("message: Installing product Alpha Tool, version 2.1.0.Failed Error 2a", output);
        Assert.Contains("summary Alpha Tool=FAILED;Beta Tool=COMPLETED", output);
        Assert.Contains("Beta/setup.exe /s /v/qn", Temp("calls.txt"));
        // The program still ends normally after the failure.
        Assert.Contains("main returned", output);
        Assert.Contains("Installing product Alpha Tool, version 2.1.0.Failed Error 2a", Temp("icop.log"));
    }

    [Fact]
    public void Scan_LeavesOutOnlyThePackageItCannotCompare()
    {
        Package("Beta", Beta, "3.0.0", 0);
        // Alpha lies inside Beta's folder and is still found.
        Package("Beta/Alpha", Alpha, "2.1.0", 0);

        // A one-part installed version does not parse.
        string output = Wizard("cancel", Uninstall + Beta + "=DisplayVersion=2");

        // Only Alpha is offered: Beta's installed "2" cannot be compared with 3.0.0, and only Beta
        // is dropped, not the whole scan.
        Assert.Contains("options Alpha Tool|2.1.0|Not installed next=False", output);
    }

    [Fact]
    public void Remove_RunsTheUninstallOfTheRemovableEntry_AndNoAutoLoader()
    {
        Package("Alpha", Alpha, "2.1.0", 0);
        Installed(Beta, "Beta Tool", "2.0.0");

        string output = Wizard("remove", AutoLoaderFolder());

        // Removal rows show the name and installed version only; Alpha on the medium is not
        // offered.
        Assert.Contains("options Beta Tool|2.0.0 next=False", output);
        Assert.Contains("message: Beta Tool will be uninstalled. Are you sure?", output);
        Assert.Contains("summary Beta Tool=COMPLETED", output);
        Assert.Contains("installed-Beta/setup.exe /x " + Beta + " /s", Temp("calls.txt"));
        Assert.DoesNotContain("AutoLoader.exe", Temp("calls.txt"));
        Assert.Contains("Removing product Beta Tool, version 2.0.0.Succeeded", Temp("icop.log"));
    }

    [Fact]
    public void Stop_EndsTheRunAfterTheRunningSetup()
    {
        // Both setups are slow, since the scan gives no fixed order to two new products.
        Package("Alpha", Alpha, "2.1.0", 0, 2000);
        Package("Beta", Beta, "3.0.0", 0, 2000);

        // The driver presses Stop once the first row shows PROCESSING.
        string output = Wizard("stop");

        Assert.Contains("message: Stopped", output);
        // The running setup finishes and the other row stays PENDING; its setup never starts, so
        // calls.txt has one line.
        Assert.Matches("summary (Alpha|Beta) Tool=COMPLETED;(Alpha|Beta) Tool=PENDING", output);
        Assert.Single(Temp("calls.txt").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void CancelAsks_NoKeepsTheWizard_ClosingWithYesEndsItWithoutAutoLoader_AboutOpens()
    {
        Package("Alpha", Alpha, "2.1.0", 0);

        // An AutoLoader folder is seeded, yet calls.txt must stay empty: no setup and no
        // AutoLoader run.
        string output = Wizard("cancel", AutoLoaderFolder(), TalrelorService);

        Assert.Contains("message: Press Cancel to remain in the installation or UPLC, or OK to exit", output);
        Assert.Contains("after no: visible=True", output);
        Assert.Contains("about open=True", output);
        Assert.Contains("main returned", output);
        Assert.Equal("", Temp("calls.txt"));
        Assert.False(File.Exists(Path.Combine(temp, "icop.tmp")));
    }

    [Fact]
    public void LabApplicationRunning_NextShowsTheMessageAndEndsTheProgram()
    {
        Package("Alpha", Alpha, "2.1.0", 0);
        // A process whose image is named mil0.dll has that path among its modules.
        string module = Path.Combine(Dir("lab"), "mil0.dll");
        // /bin/sleep is copied as mil0.dll and run for 60 s, so the process lasts for the whole
        // wizard; finally kills it even if an assertion fails.
        File.Copy("/bin/sleep", module);
        Run("chmod", "+x \"" + module + "\"").WaitForExit();
        Process holder = Run(module, "60");
        try
        {
            string output = Wizard("running");

            Assert.Contains("message: Empower is running. Please either close or stop the service", output);
            // After OK the process ends without Main returning, so neither the summary nor "main
            // returned" is printed.
            Assert.DoesNotContain("summary", output);
            Assert.DoesNotContain("main returned", output);
        }
        finally
        {
            holder.Kill();
        }
    }

    [Fact]
    public void LanguageSwitch_SetsTheUICultureAndProductNames_WhenTheLabApplicationIsInstalled()
    {
        string bin = Dir("empower");
        // An Empower.exe in the seeded BinDirectory marks the lab application as installed.
        File.WriteAllText(Path.Combine(bin, "Empower.exe"), "");
        Package("Disk1/Alpha", Alpha, "2.1.0", 0);
        // The transform tool writes 1041.mst next to Alpha's package with the name Alpha Werkzeug,
        // which /L-J makes the options list show.
        Run(Path.Combine(Bin, "transform"), "\"" + Path.Combine(media, "Disk1", "Alpha", "1041.mst") + "\" \"Alpha Werkzeug\"").WaitForExit();

        string output = Wizard("cancel", "/L-J", @"SOFTWARE\Talrelor\Empower=BinDirectory=" + bin);

        Assert.Contains("culture=ja", output);
        Assert.Contains("options Alpha Werkzeug|2.1.0|Not installed", output);
    }

    [Fact]
    public void NotAnAdministrator_ShowsTheMessageAndLeavesNothingInTemp()
    {
        string copy = Dir("program");
        // The binaries are copied to a folder that the nobody account can reach.
        foreach (string file in Directory.GetFiles(Bin))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        foreach (string dir in new[] { root, temp, media, registry, copy })
            Run("chmod", "777 \"" + dir + "\"").WaitForExit();
        string xauth = Environment.GetEnvironmentVariable("XAUTHORITY");
        if (xauth != null)
        {
            // The X authority file is copied with mode 644 so nobody can open the display; the
            // variable changes for the child and is restored after the run.
            File.Copy(xauth, Path.Combine(root, "xauth"));
            Run("chmod", "644 \"" + Path.Combine(root, "xauth") + "\"").WaitForExit();
            Environment.SetEnvironmentVariable("XAUTHORITY", Path.Combine(root, "xauth"));
        }
        // HOME points at the same TEMP folder, so the final check also covers anything written
        // under HOME.
        Environment.SetEnvironmentVariable("HOME", temp);

        // runuser starts the driver as the unprivileged nobody account; Run still supplies the
        // test's TEMP and registry paths.
        Process p = Run("runuser", "-u nobody -- mono \"" + Path.Combine(copy, "DeploymentManager.Tests.exe") + "\" notadmin");
        // Output is read to the end before waiting, so the child cannot block on a full pipe.
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (xauth != null)
            Environment.SetEnvironmentVariable("XAUTHORITY", xauth);

        Assert.Contains("message: You do not have administrative rights.", output);
        Assert.Contains("main returned", output);
        // TEMP must be empty: no flag file, log or other file is left behind.
        Assert.Empty(Directory.GetFileSystemEntries(temp));
    }
}
