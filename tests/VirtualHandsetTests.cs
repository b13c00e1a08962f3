/*
 * Tests of the VirtualHandset form through a connected telescope. They check that the tracking box
 * and Telescope.Tracking follow each other, that slider drags move one axis and release stops it,
 * and that location, transparency and top-most return on the next connection.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ASCOM.ElbeRa_DalteMex;
using DalneLia;
using Xunit;

public class VirtualHandsetTests
{
    private static void Mouse(XYSlider slider, string handler, double x, double y)
    {
        // Coordinates are fractions of the slider's size, so 0.5, 0.5 is its centre.
        MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, (int)(slider.Width * x), (int)(slider.Height * y), 0);
        // The On* mouse handlers are protected, so they are invoked by reflection. Calling the
        // virtual Control method on the slider runs the slider's override.
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(slider, new object[] { e });
    }

    [Fact]
    public void TrackingBoxStartsAndStopsTrackingAndLeavesTheMountStill()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            t.SyncToAltAz(120, 45);
            CheckBox box = Helpers.Find<CheckBox>(h, "checkBoxTracking");
            // The box starts unchecked. Changes made in either direction, box or Tracking, show up
            // in the other.
            Assert.False(box.Checked);
            box.Checked = true;
            Assert.True(t.Tracking);
            box.Checked = false;
            Assert.False(t.Tracking);

            t.Tracking = true;
            Assert.True(box.Checked);
            Helpers.Pause(1);
            t.Tracking = false;
            Assert.False(box.Checked);
            // After tracking stops, the mount must stay put for 7 s.
            double altitude = t.Altitude, azimuth = t.Azimuth;
            Helpers.Pause(7);
            Assert.Equal(altitude, t.Altitude, 1e-6);
            Assert.Equal(azimuth, t.Azimuth, 1e-6);
        });
    }

    [Fact]
    public void DraggingTheSliderMovesTheMatchingAxisAndReleaseStops()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            t.SyncToAltAz(100, 30);
            XYSlider slider = Helpers.Find<XYSlider>(h, "xySlider1");

            Mouse(slider, "OnMouseDown", 0.5, 0.5);
            // Dragging right by a tenth of the width must move azimuth only.
            Mouse(slider, "OnMouseMove", 0.6, 0.5);
            Assert.True(t.Slewing);
            Helpers.Pause(1);
            Mouse(slider, "OnMouseUp", 0.6, 0.5);
            // Releasing the mouse stops the slew.
            Assert.False(t.Slewing);
            Assert.True(t.Azimuth > 100.01);
            Assert.Equal(30, t.Altitude, 1e-3);

            double azimuth = t.Azimuth;
            Mouse(slider, "OnMouseDown", 0.5, 0.5);
            // Dragging up, toward a smaller y, must raise altitude only.
            Mouse(slider, "OnMouseMove", 0.5, 0.4);
            Helpers.Pause(1);
            Mouse(slider, "OnMouseUp", 0.5, 0.4);
            Assert.False(t.Slewing);
            Assert.True(t.Altitude > 30.01);
            Assert.Equal(azimuth, t.Azimuth, 1e-3);
        });
    }

    [Fact]
    public void PositionTransparencyAndTopMostComeBack()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            h.Location = new Point(150, 120);
            // A transparency of 30 appears in the next session as an opacity of 1 − 30/100 = 0.7.
            Helpers.Find<TrackBar>(h, "trackBarTransparency").Value = 30;
            Helpers.Find<CheckBox>(h, "checkBoxTopMost").Checked = true;
        });
        // A second connection must restore what the first one set.
        Helpers.WithConnectedTelescope((t, h) =>
        {
            Assert.Equal(new Point(150, 120), h.Location);
            Assert.Equal(30, Helpers.Find<TrackBar>(h, "trackBarTransparency").Value);
            Assert.Equal(0.7, h.Opacity, 1e-2);
            Assert.True(h.TopMost);
        });
    }
}
