using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using ASCOM.ElbeRa_DalteMex;
using DalneLia;
using MountDriver;
using Xunit;

// The MOCK port is one shared object and the settings live in the registry: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Helpers
{
    // Puts the settings and the saved alignment that the tests rest on into the registry.
    public static ConfigParams ResetSettings()
    {
        ConfigParams p = ConfigParams.Load();
        p.ComPort = "MOCK";
        p.Latitude = 51;
        p.Longitude = -1;
        p.AltitudeLimit = 80;
        p.SlewSettleTime = 0;
        p.UseAccurateSlewing = false;
        p.UseNStarAlignment = false;
        p.Save();
        using (MountAlignment a = new MountAlignment())
        {
            a.CurrentAltitude = 0;
            a.CurrentAzimuth = 0;
            a.MountVerticalOffsetFromZenithDistance = 0;
            a.MountVerticalOffsetFromZenithDirection = 0;
            a.AltitudeBacklash = 0.164;
            a.AzimuthBacklash = 0.127;
        }
        // The settings are reloaded so the caller sees what was stored, not the object that was
        // edited.
        return ConfigParams.Load();
    }

    // Waits, handling window messages, until the condition holds or the time is up.
    public static bool WaitFor(Func<bool> condition, double seconds)
    {
        Stopwatch sw = Stopwatch.StartNew();
        while (!condition())
        {
            if (sw.Elapsed.TotalSeconds > seconds)
                return false;
            // Pumping messages keeps WinForms timers (WhenOpen) and the handset form alive while
            // the test waits on this thread.
            Application.DoEvents();
            System.Threading.Thread.Sleep(50);
        }
        return true;
    }

    public static void Pause(double seconds)
    {
        WaitFor(() => false, seconds);
    }

    // Once a modal window of this type (by name) opens on this thread, hands it to the action.
    public static void WhenOpen(string typeName, Action<Form> action)
    {
        // A WinForms timer ticks only on this thread, and only while messages are pumped, by
        // WaitFor or by a modal dialog's own loop.
        Timer timer = new Timer();
        timer.Interval = 100;
        timer.Tick += (s, e) =>
        {
            Form form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.GetType().Name == typeName);
            if (form == null)
                return;
            // The timer is disposed before the action, so a modal loop the action starts cannot
            // fire it again; the action runs at most once.
            timer.Dispose();
            action(form);
        };
        timer.Start();
    }

    // The text of an open message box (Mono's own message box form).
    public static string MessageOf(Form box)
    {
        // The field name is private to Mono's form. Elsewhere GetField returns null and the
        // GetValue call throws.
        return (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
    }

    public static T Find<T>(Control parent, string name) where T : Control
    {
        // Single throws unless exactly one control with that name exists anywhere below parent.
        return (T)parent.Controls.Find(name, true).Single();
    }

    public static void WithConnectedTelescope(Action<Telescope, VirtualHandset> test)
    {
        ResetSettings();
        Telescope t = new Telescope();
        t.Connected = true;
        try
        {
            // Connecting must have opened exactly one VirtualHandset; Single fails otherwise.
            test(t, Application.OpenForms.OfType<VirtualHandset>().Single());
        }
        finally
        {
            // Disconnects even when the test fails, so the next test connects from scratch.
            t.Connected = false;
        }
    }
}
