/*
 * Exercises the mount controller against the MOCK port, starting each test from the settings and
 * alignment written by Helpers.ResetSettings. Each test builds its own controller through Connect
 * and disposes it. Before moving, a test calibrates a known position with CalibrateZeroPoint, so
 * results do not depend on earlier tests. Some tests reach below the controller to a single axis
 * or to the raw axis driver on a second MOCK port.
 */
using System;
using System.IO.Ports;
using ASCOM.ElbeRa_DalteMex;
using AstroUtils;
using MountDriver;
using Xunit;

public class MountControllerTests
{
    /// <summary>
    /// The controller gets its own Telescope and the given settings, and connects to the MOCK port
    /// named explicitly, not to p.ComPort.
    /// </summary>
    private static MountController Connect(ConfigParams p)
    {
        MountController mc = new MountController(new Telescope(), p);
        mc.ConnectToComPort("MOCK");
        return mc;
    }

    /// <summary>
    /// Azimuth is compared without wrapping, so a reported -160 must be expected as -160, not 200.
    /// </summary>
    private static void AssertAt(double altitude, double azimuth, AltAzPosition pos, double tolerance = 0.01)
    {
        Assert.Equal(altitude, pos.Altitude, tolerance);
        Assert.Equal(azimuth, pos.Azimuth, tolerance);
    }

    [Fact]
    public void ConnectsToTheMockMountAndRefusesAPortWithNoMount()
    {
        using (MountController mc = Connect(Helpers.ResetSettings()))
        {
            Assert.True(mc.IsConnected);
            Assert.False(mc.IsMoving);
        }

        // a serial port of this machine: no mount answers on it
        string port = SerialPort.GetPortNames()[0];
        // GetPortNames()[0] above needs at least one serial port on the machine; with none it
        // throws before the refusal is checked.
        MountController refused = new MountController(new Telescope(), ConfigParams.Load());
        DriverException e = Assert.Throws<DriverException>(() => refused.ConnectToComPort(port));
        Assert.Equal((int)MountErrorCodes.HardwareProblem, e.ErrorCode);
        Assert.Contains("No DalteMex compatible mount found", e.Message);
        Assert.False(refused.IsConnected);
        refused.Dispose();
    }

    [Fact]
    public void PositionFollowsSyncBacklashAndTheAlignmentModel()
    {
        ConfigParams p = Helpers.ResetSettings();
        // The alignment is changed and disposed before Connect, as in ResetSettings, so the
        // controller built next sees a 0.5 degree altitude backlash and an azimuth axis tilted 2
        // degrees toward direction 40.
        using (MountAlignment a = new MountAlignment())
        {
            a.AltitudeBacklash = 0.5;
            a.MountVerticalOffsetFromZenithDistance = 2;
            a.MountVerticalOffsetFromZenithDirection = 40;
        }
        using (MountController mc = Connect(p))
        {
            // Reading back straight after calibration must give exactly the declared place, within
            // 0.001.
            mc.CalibrateZeroPoint(new AltAzPosition(30, 100));
            AssertAt(30, 100, mc.GetPosition(), 1e-3);

            // with the azimuth axis tilted, turning it alone changes the altitude too
            mc.StartMoving(0, 800);
            Helpers.Pause(2);
            mc.Stop();
            Assert.True(Math.Abs(mc.GetPosition().Altitude - 30) > 0.05);
            mc.GotoPosition(new AltAzPosition(30, 200));
            // The goto to azimuth 200 reads back as -160, so azimuth is reported in the -180..180
            // range.
            AssertAt(30, -160, mc.GetPosition());

            // reversing the altitude axis takes up the backlash
            mc.StartMoving(-1, 0);
            // Stop follows the start at once, so nearly all the change is the 0.5 degrees of
            // backlash set above, checked to within 0.1.
            mc.Stop();
            Assert.Equal(30.5, mc.GetPosition().Altitude, 1e-1);
        }
    }

    [Fact]
    public void MovesAtARateStopsAndKeepsBelowTheAltitudeLimit()
    {
        using (MountController mc = Connect(Helpers.ResetSettings()))
        {
            mc.CalibrateZeroPoint(new AltAzPosition(30, 100));
            mc.StartMoving(0, 20);
            Assert.True(mc.IsMoving);
            Helpers.Pause(1);
            mc.Stop();
            Assert.False(mc.IsMoving);
            // The range fits 20 read as a multiple of the sidereal rate, about 0.00418 degrees a
            // second: about 0.084 degrees in the one-second pause, with slack for timing.
            Assert.InRange(mc.GetPosition().Azimuth, 100.05, 100.15);

            // With the limit at 80 from ResetSettings, a fast upward move from 79 must stop by
            // itself within 5 seconds and end at most 2 degrees past the limit.
            mc.CalibrateZeroPoint(new AltAzPosition(79, 100));
            mc.StartMoving(400, 0);
            Assert.True(Helpers.WaitFor(() => !mc.IsMoving, 5));
            Assert.InRange(mc.GetPosition().Altitude, 79, 82);
        }
    }

    [Fact]
    public void GotoReachesTheTargetWithBasicAndWithAccurateSlewing()
    {
        ConfigParams p = Helpers.ResetSettings();
        using (MountController mc = Connect(p))
        {
            mc.CalibrateZeroPoint(new AltAzPosition(30, 100));
            mc.GotoPosition(new AltAzPosition(20, 60));
            // GotoPosition blocks until the move is done, and basic slewing must land within 0.001
            // degrees.
            Assert.False(mc.IsMoving);
            AssertAt(20, 60, mc.GetPosition(), 1e-3);
        }

        // Changed only on the object handed to Connect; the registry keeps false.
        p.UseAccurateSlewing = true;
        using (MountController mc = Connect(p))
        {
            mc.CalibrateZeroPoint(new AltAzPosition(30, 100));
            mc.GotoPositionAsync(new AltAzPosition(45, 120));
            Assert.True(mc.IsMoving);
            // The asynchronous goto returns while still moving; accurate slewing gets up to 60
            // seconds and a 0.1 degree tolerance.
            Assert.True(Helpers.WaitFor(() => !mc.IsMoving, 60));
            AssertAt(45, 120, mc.GetPosition(), 1e-1);
        }
    }

    [Fact]
    public void SyncFeedsTheNStarModelAndIsRefusedWhileMoving()
    {
        ConfigParams p = Helpers.ResetSettings();
        p.UseNStarAlignment = true;
        using (MountController mc = Connect(p))
        {
            mc.CalibrateZeroPoint(new AltAzPosition(40, 30));
            // A single star leaves the tilt at zero.
            Assert.Equal(0, mc.Alignment.MountVerticalOffsetFromZenithDistance);

            // a second star that a level mount could not have seen from here
            mc.GotoPosition(new AltAzPosition(40, 150));
            mc.CalibrateZeroPoint(new AltAzPosition(41, 152));
            // A sync 1 degree higher and 2 degrees further round than the goto must be explained
            // by a tilt above 0.1 degrees, yet the position must still read the synced place
            // exactly.
            Assert.True(mc.Alignment.MountVerticalOffsetFromZenithDistance > 0.1);
            AssertAt(41, 152, mc.GetPosition(), 1e-3);

            mc.StartMoving(10, 0);
            // A sync while an axis is moving is refused with the InvalidOperation code.
            DriverException e = Assert.Throws<DriverException>(() => mc.CalibrateZeroPoint(new AltAzPosition(40, 30)));
            Assert.Equal((int)MountErrorCodes.InvalidOperation, e.ErrorCode);
        }
    }

    [Fact]
    public void TrackingHoldsRADec()
    {
        using (MountController mc = Connect(Helpers.ResetSettings()))
        {
            mc.CalibrateZeroPoint(new AltAzPosition(45, 120));
            // The converter comes from a separate Telescope; the check assumes it uses the same
            // site as the controller.
            SkyCoordConverter c = new Telescope().CreateCoordConverter();
            RADecPosition start = c.ConvertAltAzToRADec(mc.GetPosition(), DateTime.UtcNow);
            bool? reported = null;
            mc.TrackingChangedEvent += status => reported = status;

            mc.StartTracking();
            Assert.True(mc.IsTracking());
            // The event must already have fired by the time StartTracking returns.
            Assert.True(reported);
            // Eleven seconds spans two of the 5-second tracker steps. RA must hold within 0.001
            // hours and Dec within 0.01 degrees.
            Helpers.Pause(11);
            RADecPosition now = c.ConvertAltAzToRADec(mc.GetPosition(), DateTime.UtcNow);
            Assert.Equal(start.RightAscension, now.RightAscension, 1e-3);
            Assert.Equal(start.Declination, now.Declination, 1e-2);

            mc.StopTracking();
            Assert.False(mc.IsTracking());
            Assert.False(reported);
            Assert.False(mc.IsMoving);
        }
    }

    [Fact]
    public void TrackingStopsTheMountWhenItGivesUpAtTheAltitudeLimit()
    {
        ConfigParams p = Helpers.ResetSettings();
        p.AltitudeLimit = 45;
        using (MountController mc = Connect(p))
        {
            // rising in the east at about 0.013 degrees in 5 s: the tracker's second step would pass the limit
            mc.CalibrateZeroPoint(new AltAzPosition(44.98, 90));
            mc.StartTracking();
            Helpers.Pause(7);
            AltAzPosition gaveUp = mc.GetPosition();
            Helpers.Pause(2);
            // Two more seconds must bring no movement: the mount has stopped, not just stopped
            // correcting.
            AssertAt(gaveUp.Altitude, gaveUp.Azimuth, mc.GetPosition(), 1e-3);
            Assert.False(mc.IsMoving);
            mc.StopTracking();
        }
    }

    // An axis of the MOCK mount, with no goto of its own.
    private class AxisWithoutGoto : AxisController
    {
        public AxisWithoutGoto() : base(CommsLayer.OpenPort("MOCK"), Axis.Azimuth) { }
        public override void MoveToAsync(double p) { }
        protected override bool IsGotoInProgress() { return false; }
        protected override void CancelAsyncGoto() { }
    }

    [Fact]
    public void ARateOfZeroWhileTrackingStopsTheAxisWhicheverWayItRan()
    {
        // The controller only brings up the MOCK mount; the axis opens its own port to it.
        using (Connect(Helpers.ResetSettings()))
        {
            AxisWithoutGoto axis = new AxisWithoutGoto();
            foreach (double rate in new[] { -1.0, 1.0 })
            {
                axis.StartMoving(rate, true, false);
                axis.UpdateMovementRate(0);
                // Both signs are tried, since a zero rate must stop the axis whichever way it was
                // running.
                Assert.False(axis.IsMoving);
            }
        }
    }

    [Fact]
    public void TheMockMountKeepsItsPlaceWhenTheSpeedChanges()
    {
        using (MountController mc = Connect(Helpers.ResetSettings()))
        {
            // A raw driver on a second port to the same MOCK mount, below the axis and controller
            // layers.
            AxisDriver azimuth = new AxisDriver(CommsLayer.OpenPort("MOCK"), Axis.Azimuth);
            azimuth.SetMotorDirection((int)Direction.Positive, (int)MotorRate.Normal);
            azimuth.SetMotorSpeedValue(795);
            azimuth.RunMotor();
            Helpers.Pause(1);
            int before = azimuth.GetAxisPosition();
            azimuth.SetMotorSpeedValue(50);
            // Changing the speed while running must not make the position count jump: the count
            // may rise by only 0 to 100 across the change.
            Assert.InRange(azimuth.GetAxisPosition() - before, 0, 100);
        }
    }

    [Fact]
    public void SettingsAndTheLastPositionAreKeptInTheRegistry()
    {
        ConfigParams p = Helpers.ResetSettings();
        p.Latitude = 12.5;
        p.UseAccurateSlewing = true;
        p.SlewSettleTime = 3;
        // A double, a bool and an int are saved and loaded back, and ComPort must survive the
        // round trip unchanged.
        p.Save();
        ConfigParams loaded = ConfigParams.Load();
        Assert.Equal(12.5, loaded.Latitude);
        Assert.True(loaded.UseAccurateSlewing);
        Assert.Equal(3, loaded.SlewSettleTime);
        Assert.Equal("MOCK", loaded.ComPort);

        // Puts the settings back, including UseAccurateSlewing false, before the position part.
        p = Helpers.ResetSettings();
        using (MountController mc = Connect(p))
        {
            mc.CalibrateZeroPoint(new AltAzPosition(30, 100));
            mc.GotoPosition(new AltAzPosition(40, 120));
        }
        using (MountController mc = Connect(p))
        {
            // The second controller is never calibrated, so reading 40, 120 shows that the
            // position reached before the first controller was disposed was kept.
            AssertAt(40, 120, mc.GetPosition(), 1e-3);
        }
    }
}
