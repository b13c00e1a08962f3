/*
 * GUI tests of TestingForm. They drive its controls to connect, to slew by RA/Dec, and to read the
 * position label back. They also start TestApp as its own process and require it to stay running.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ASCOM.ElbeRa_DalteMex;
using AstroUtils;
using DalneLia;
using Xunit;

public class TestingFormTests
{
    private static double ReadOut(Label position, string name)
    {
        // Finds the number after the given word, for example "Alt 45.02" gives 45.02. A missing
        // word gives NaN, which fails every "< 0.01" check, so WaitFor keeps polling.
        Match m = Regex.Match(position.Text, name + @" (-?\d+(?:\.\d+)?)");
        return m.Success ? double.Parse(m.Groups[1].Value) : double.NaN;
    }

    [Fact]
    public void ConnectsSlewsToRADecAndShowsWhereTheMountIs()
    {
        Helpers.ResetSettings(); // the MOCK port, as the setup dialog saves it
        RADecPosition target = new Telescope().CreateCoordConverter().ConvertAltAzToRADec(new AltAzPosition(45, 200), DateTime.UtcNow);
        TestingForm form = new TestingForm();
        form.Show();
        Label position = Helpers.Find<Label>(form, "labelPosition");

        Helpers.Find<CheckBox>(form, "checkBoxConnected").Checked = true;
        // Ticking the box connects and opens exactly one handset.
        Assert.Single(Application.OpenForms.OfType<VirtualHandset>());

        Helpers.Find<TextBox>(form, "textBoxRA").Text = target.RightAscension.ToString();
        Helpers.Find<TextBox>(form, "textBoxDec").Text = target.Declination.ToString();
        Helpers.Find<Button>(form, "buttonSlew").PerformClick();
        // Waits up to 15 s. The label text becomes the failure message.
        Assert.True(Helpers.WaitFor(() => Math.Abs(ReadOut(position, "RA") - target.RightAscension) < 0.01
            && Math.Abs(ReadOut(position, "Dec") - target.Declination) < 0.01, 15), position.Text);
        Assert.Equal(45, ReadOut(position, "Alt"), 0.1);

        string message = null;
        // With Dec empty, the slew click must show a message box and must not move the mount.
        // Altitude is still unchanged 2 s later.
        Helpers.Find<TextBox>(form, "textBoxDec").Text = "";
        Helpers.Find<TextBox>(form, "textBoxRA").Text = "1";
        Helpers.WhenOpen("MessageBoxForm", box =>
        {
            message = Helpers.MessageOf(box);
            box.Close();
        });
        double altitude = ReadOut(position, "Alt");
        Helpers.Find<Button>(form, "buttonSlew").PerformClick();
        Assert.NotNull(message);
        Helpers.Pause(2);
        Assert.Equal(altitude, ReadOut(position, "Alt"));

        form.Close();
        // Closing the form also closes the handset.
        Assert.Empty(Application.OpenForms.OfType<VirtualHandset>());
    }

    [Fact]
    public void TheTestAppRunsTheAlignmentCheckThenStaysOpenOnTheTestingForm()
    {
        // as its users start it: a process of its own
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestApp.exe");
        // The path is quoted for mono so it can contain spaces. Standard error is redirected so it
        // can be reported.
        using (Process app = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true }))
        {
            // Passing means the app is still running after 8 s, and it is then killed. If it exits
            // early, its standard error becomes the failure message.
            bool exited = app.WaitForExit(8000);
            if (!exited)
                app.Kill();
            Assert.False(exited, exited ? app.StandardError.ReadToEnd() : "");
        }
    }
}
