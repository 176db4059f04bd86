// Test program standing in for a product's setup, its uninstaller and the AutoLoader. Every start
// is appended to %TEMP%\calls.txt.
//   setup:     product.txt beside it gives ProductCode, DisplayName, DisplayVersion, exit code,
//              milliseconds to run and how many characters to write to stdout and to stderr; on
//              exit code 0 the product's Uninstall entry is written.
//   /x CODE:   deletes that Uninstall entry.
using System;
using System.IO;
using Microsoft.Win32;

static class FakeSetup
{
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    static int Main(string[] args)
    {
        string exe = System.Reflection.Assembly.GetEntryAssembly().Location;
        File.AppendAllText(Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "calls.txt"),
            Path.GetFileName(Path.GetDirectoryName(exe)) + "/" + Path.GetFileName(exe) + " " + string.Join(" ", args) + "\n");
        int x = Array.IndexOf(args, "/x");
        if (x >= 0)
        {
            Registry.LocalMachine.DeleteSubKeyTree(Uninstall + args[x + 1], false);
            return 0;
        }
        string product = Path.Combine(Path.GetDirectoryName(exe), "product.txt");
        if (!File.Exists(product))
            return 0;
        string[] p = File.ReadAllLines(product);
        int exitCode = int.Parse(p[3]);
        System.Threading.Thread.Sleep(int.Parse(p[4]));
        Console.Out.Write(new string('o', int.Parse(p[5])));
        Console.Error.Write(new string('e', int.Parse(p[5])));
        if (exitCode == 0)
        {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Uninstall + p[0]))
            {
                k.SetValue("DisplayName", p[1]);
                k.SetValue("DisplayVersion", p[2]);
                k.SetValue("Comments", "TALRELOR test product");
                k.SetValue("UninstallString", exe + " /x " + p[0]);
            }
        }
        return exitCode;
    }
}
