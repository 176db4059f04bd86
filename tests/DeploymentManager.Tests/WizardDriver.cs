// Runs DeploymentManager.Main in this process and works its wizard as a person would, printing
// what it sees on standard output. The tests start this exe as a child process:
//   DeploymentManager.Tests.exe SCENARIO [KEY=NAME=VALUE ...]
// where each KEY=NAME=VALUE is written under HKLM first (a number as a DWORD).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Talrelor.DeploymentManager;

/// <summary>
/// Drives the wizard from a WinForms timer on the UI thread. A scenario is an iterator of wait
/// conditions: every 100 ms tick re-checks the current condition and, once it is true, runs the
/// scenario code up to the next yield, which prints state and schedules clicks. Clicks and answers
/// go through one-shot timers, so a modal box they open does not block the tick. Controls are found
/// by name in the open WizardDialogWithNavigation, and private members such as SummaryPanel.worker
/// and the message box text are read by reflection.
/// </summary>
static class WizardDriver
{
    /// <summary>
    /// Current is null before the first MoveNext, and the tick handler treats that as a condition
    /// already met.
    /// </summary>
    static IEnumerator<Func<bool>> script;

    static void Main(string[] args)
    {
        // Arguments after the scenario name count as registry seeds only if they contain =; the
        // others are skipped here.
        foreach (string seed in args.Skip(1).Where(a => a.Contains("=")))
        {
            // Split gives key, value name and value, and anything after a third = is dropped.
            // Example: ...\Services\TalrelorService=Status=4 writes DWORD 4, and a non-numeric
            // value is written as a string.
            string[] s = seed.Split('=');
            int n;
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(s[0]))
                k.SetValue(s[1], int.TryParse(s[2], out n) ? (object)n : s[2]);
        }
        // Making the enumerator runs no scenario code; the first tick's MoveNext does that.
        script = Scenario(args[0]).GetEnumerator();
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (o, e) =>
        {
            // If the condition is false the tick does nothing and the check repeats on the next
            // tick. When the scenario has no more steps the timer stops.
            if ((script.Current == null || script.Current()) && !script.MoveNext())
                timer.Stop();
        };
        timer.Start();
        // The program's own Main runs here with no arguments; the timer ticks while it pumps
        // messages, and "main returned" is printed only if it returns.
        typeof(WizardController).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        Console.WriteLine("main returned");
    }

    static IEnumerable<Func<bool>> Scenario(string name)
    {
        if (name == "notadmin")
        {
            // This scenario expects one message box and nothing else, so it only presses OK.
            foreach (Func<bool> step in Answer("OK")) yield return step;
            yield break;
        }
        // Waits for the welcome page: the install link is shown and the load progress bar is gone.
        yield return () => Dialog != null && Dialog.Visible && Find("linkLabelInstall").Visible && !Find("progressBarLoad").Visible;
        // ui: the links' windows belong to this thread, so they are drawn and take clicks.
        Console.WriteLine("welcome install={0} remove={1} ui={2} buttons={3} flag={4} culture={5}", Find("linkLabelInstall").Enabled,
            Find("linkLabelRemove").Enabled, !Find("linkLabelInstall").InvokeRequired, VisibleButtons,
            File.Exists(Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "icop.tmp")), Thread.CurrentThread.CurrentUICulture.Name);
        Click(Find(name == "remove" ? "linkLabelRemove" : "linkLabelInstall"));
        // The summary page has a list with the same name, so the OptionPanel parent marks the
        // options page.
        yield return () => Dialog.Controls.Find("listViewProducts", true).Any(c => c.Parent is OptionPanel);
        ListView options = (ListView)Find("listViewProducts");
        Console.WriteLine("options {0} next={1}", string.Join(";", options.Items.Cast<ListViewItem>()
            .Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text)))), Button("nextButton").Enabled);
        if (name == "cancel")
        {
            Click(Button("cancelButton"));
            foreach (Func<bool> step in Answer("No")) yield return step;
            Console.WriteLine("after no: visible={0}", Dialog.Visible);
            // WndProc is protected, so reflection delivers a message built for the dialog's handle
            // with command 629; the next line checks whether an AboutBox has opened.
            Dialog.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Dialog, new object[] { Message.Create(Dialog.Handle, 0x0112, (IntPtr)629, IntPtr.Zero) });
            Console.WriteLine("about open={0}", Application.OpenForms.OfType<AboutBox>().Any());
            // Close goes through Later because it brings up a modal box, which the Yes step then
            // answers.
            Later(Dialog.Close);
            foreach (Func<bool> step in Answer("Yes")) yield return step;
            yield break;
        }
        // Ticking every item is what enables Next, as the printed line checks.
        foreach (ListViewItem item in options.Items)
            item.Checked = true;
        Console.WriteLine("ticked next={0}", Button("nextButton").Enabled);
        Click(Button("nextButton"));
        // In the running scenario the box after Next is the lab-application message, which has
        // only OK.
        foreach (Func<bool> step in Answer(name == "running" ? "OK" : "Yes")) yield return step;
        if (name == "stop")
        {
            // Waits until the first row shows the PROCESSING image, so Stop is pressed while a
            // setup runs.
            yield return () => Dialog.Controls.Find("listViewProducts", true).OfType<ListView>()
                .Any(l => l.Items.Count > 0 && l.Items[0].ImageIndex == (int)ProcessingType.PROCESSING);
            Click(Find("buttonStop"));
        }
        // The summary page: answer every message until Finish replaces Next and the work is done.
        while (true)
        {
            // Each pass waits for either a message box, answered with OK, or the end state: Finish
            // enabled, Next hidden and the worker thread finished.
            yield return () => MessageBoxForm != null || (Button("finishButton").Enabled && !Button("nextButton").Visible && !Working);
            if (MessageBoxForm == null)
                break;
            foreach (Func<bool> step in Answer("OK")) yield return step;
        }
        ListView rows = (ListView)Find("listViewProducts");
        Console.WriteLine("groups {0}", string.Join("|", rows.Groups.Cast<ListViewGroup>().Select(g => g.Header)));
        Console.WriteLine("summary {0} buttons={1}", string.Join(";", rows.Items.Cast<ListViewItem>().Select(i => i.Text.Trim() + "=" + (ProcessingType)i.ImageIndex)), VisibleButtons);
        // Service states are read at this point, before Finish is clicked.
        Console.WriteLine("services {0}", string.Join(",", ServiceController.GetServices().Select(c => c.ServiceName + "=" + c.Status)));
        Click(Button("finishButton"));
    }

    // Waits for a message box, prints its text and presses the named button.
    static IEnumerable<Func<bool>> Answer(string button)
    {
        yield return () => MessageBoxForm != null;
        Form box = MessageBoxForm;
        // The text comes from the message box form's private msgbox_text field.
        Console.WriteLine("message: {0}", box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
        // & is removed from the button text because it only marks the access key.
        Button b = box.Controls.OfType<Button>().First(c => c.Text.Replace("&", "") == button);
        Later(b.PerformClick);
        // The step ends once that box is no longer the visible one, so a box that follows is not
        // taken for it.
        yield return () => MessageBoxForm != box;
    }

    static Form MessageBoxForm
    {
        // The form is matched by its type name, and only a visible one counts.
        get { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible); }
    }

    static bool Working
    {
        get
        {
            Control summary = Find("listViewProducts");
            // Climbs from the list to its SummaryPanel; this only works on the summary page,
            // because elsewhere Parent reaches null.
            while (!(summary is SummaryPanel))
                summary = summary.Parent;
            return ((Thread)typeof(SummaryPanel).GetField("worker", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(summary)).IsAlive;
        }
    }

    static Form Dialog
    {
        get { return Application.OpenForms.OfType<WizardDialogWithNavigation>().FirstOrDefault(); }
    }

    static string VisibleButtons
    {
        // Texts of the visible navigation buttons in the order Back, Next, Finish, Cancel, for
        // example "< Back,Next >,Cancel" on the welcome page.
        get { return string.Join(",", new[] { "previousButton", "nextButton", "finishButton", "cancelButton" }.Select(Button).Where(b => b.Visible).Select(b => b.Text)); }
    }

    static Control Find(string name)
    {
        // Searches all nested controls; First throws if no control has the name.
        return Dialog.Controls.Find(name, true).First();
    }

    static Button Button(string name)
    {
        return (Button)Find(name);
    }

    // Clicks after this timer tick returns, since a click may open a modal message box.
    static void Click(Control control)
    {
        // OnClick is protected; invoking it raises Click for any control, including a LinkLabel.
        MethodInfo onClick = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
        Later(() => onClick.Invoke(control, new object[] { EventArgs.Empty }));
    }

    static void Later(Action action)
    {
        // The 1 ms timer runs the action on a later pass of the message loop. It stops itself
        // first, so it does not fire again while a modal box opened by the action is pumping
        // messages.
        System.Windows.Forms.Timer once = new System.Windows.Forms.Timer { Interval = 1 };
        once.Tick += (o, e) => { once.Stop(); action(); };
        once.Start();
    }
}
