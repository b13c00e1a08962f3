/*
 * Integration tests of the ASCOM Telescope driver. They cover profile registration, connect and
 * disconnect with the VirtualHandset window, position and sidereal time, slews, syncs, target
 * checks, tracking, MoveAxis rates, site values and the setup dialog. Most tests run inside
 * Helpers.WithConnectedTelescope. Settings persist between tests through ConfigParams, so tests
 * reset them before relying on defaults.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ASCOM.ElbeRa_DalteMex;
using ASCOM.Interface;
using AstroUtils;
using DalneLia;
using Microsoft.Win32;
using MountDriver;
using Xunit;

public class TelescopeTests
{
    private static RADecPosition SkyAt(double altitude, double azimuth)
    {
        // Expected RA/Dec comes from the converter of a fresh Telescope at the current UTC time,
        // so it uses the same saved site the driver does.
        return new Telescope().CreateCoordConverter().ConvertAltAzToRADec(new AltAzPosition(altitude, azimuth), DateTime.UtcNow);
    }

    private static void AssertAtRADec(RADecPosition expected, Telescope t)
    {
        Assert.Equal(expected.RightAscension, t.RightAscension, 1e-2);
        Assert.Equal(expected.Declination, t.Declination, 1e-2);
    }

    private static int ErrorCode(Exception e)
    {
        // The cast throws InvalidCastException if the exception is not a COMException.
        return ((COMException)e).ErrorCode;
    }

    [Fact]
    public void RegistersWithTheASCOMProfile()
    {
        // The key is under HKEY_CURRENT_USER. Registering writes the driver description as its
        // default value, and unregistering deletes the key.
        const string key = @"Software\ASCOM\Telescope Drivers\ASCOM.ElbeRa_DalteMex.Telescope";
        Telescope.RegisterASCOM(typeof(Telescope));
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
        {
            Assert.Equal("ElbeRa DalteMex Autotracking Telescope Mount Driver", k.GetValue(""));
        }
        Telescope.UnregisterASCOM(typeof(Telescope));
        Assert.Null(Registry.CurrentUser.OpenSubKey(key));
    }

    [Fact]
    public void ConnectingOpensTheHandsetAndDisconnectingClosesBoth()
    {
        Helpers.ResetSettings();
        Telescope t = new Telescope();
        t.Connected = true;
        Assert.True(t.Connected);
        // Single fails if zero forms or several forms are open, so connecting must show exactly
        // one handset.
        Assert.True(Application.OpenForms.OfType<VirtualHandset>().Single().Visible);

        t.Connected = false;
        Assert.False(t.Connected);
        Assert.Empty(Application.OpenForms.OfType<VirtualHandset>());

        // a port with no mount: the connect fails and leaves no handset behind
        ConfigParams p = ConfigParams.Load();
        // Needs at least one serial port on the machine. The test expects no mount to answer on
        // it.
        p.ComPort = System.IO.Ports.SerialPort.GetPortNames()[0];
        p.Save();
        t = new Telescope();
        // After a failed connect the driver reports disconnected and no handset form remains.
        Assert.Throws<DriverException>(() => t.Connected = true);
        Assert.False(t.Connected);
        Assert.Empty(Application.OpenForms.OfType<VirtualHandset>());
    }

    [Fact]
    public void PositionInAltAzRADecAndSiderealTime()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            // Azimuth comes first and altitude second.
            t.SyncToAltAz(270, 30);
            Assert.Equal(30, t.Altitude, 1e-3);
            Assert.Equal(270, t.Azimuth, 1e-3);
            AssertAtRADec(SkyAt(30, 270), t);

            // 1/15 hour is one degree of longitude at 15 degrees per hour. Reset settings put
            // longitude at −1, as the last setup-dialog test shows. The result is wrapped into
            // 0–24 hours.
            double lst = TimeUtils.CalculateSiderealTime(DateTime.UtcNow) - 1 / 15.0;
            Assert.Equal(lst < 0 ? lst + 24 : lst, t.SiderealTime, 1e-4);
        });
    }

    [Fact]
    public void SlewsByAltAzAndByRADec()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            t.SyncToAltAz(100, 30);
            t.SlewSettleTime = 1;
            DateTime start = DateTime.Now;
            // With a 1 s settle time, the synchronous slew must not return sooner.
            t.SlewToAltAz(120, 40);
            Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(1));
            Assert.Equal(40, t.Altitude, 1e-3);
            Assert.Equal(120, t.Azimuth, 1e-3);

            // The async slew returns while still moving, and AbortSlew stops it.
            t.SlewToAltAzAsync(150, 50);
            Assert.True(t.Slewing);
            t.AbortSlew();
            Assert.False(t.Slewing);

            RADecPosition target = SkyAt(45, 200);
            t.SlewToCoordinatesAsync(target.RightAscension, target.Declination);
            // Fails if the slew has not ended within 10 s.
            Assert.True(Helpers.WaitFor(() => !t.Slewing, 10));
            AssertAtRADec(target, t);

            target = SkyAt(35, 160);
            t.TargetRightAscension = target.RightAscension;
            t.TargetDeclination = target.Declination;
            // SlewToTarget is synchronous, so the target is reached by the time it returns.
            t.SlewToTarget();
            AssertAtRADec(target, t);
        });
    }

    [Fact]
    public void TargetsMustBeSetAndInRange()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            // With no target set, the COM error is DriverBase plus ValueNotSet.
            Exception e = Assert.ThrowsAny<Exception>(() => t.SlewToTarget());
            Assert.Equal(ASCOM.ErrorCodes.DriverBase + (int)MountErrorCodes.ValueNotSet, ErrorCode(e));
            // Right ascension is still unset, so both the async slew and the sync are still
            // refused.
            t.TargetDeclination = 20;
            Assert.ThrowsAny<COMException>(() => t.SlewToTargetAsync());
            Assert.ThrowsAny<COMException>(() => t.SyncToTarget());

            // Right ascension above 24 hours and declination below −90 degrees are refused. None
            // of these refusals starts a slew.
            Assert.ThrowsAny<COMException>(() => t.TargetRightAscension = 24.5);
            Assert.ThrowsAny<COMException>(() => t.TargetDeclination = -91);
            Assert.False(t.Slewing);
        });
    }

    [Fact]
    public void SyncsByRADecAndToTheTarget()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            RADecPosition star = SkyAt(50, 80);
            t.SyncToCoordinates(star.RightAscension, star.Declination);
            AssertAtRADec(star, t);
            // SkyAt uses the same time and site, so syncing on its RA/Dec puts the mount back at
            // altitude 50.
            Assert.Equal(50, t.Altitude, 1e-2);

            star = SkyAt(20, 300);
            t.TargetRightAscension = star.RightAscension;
            t.TargetDeclination = star.Declination;
            t.SyncToTarget();
            AssertAtRADec(star, t);
        });
    }

    [Fact]
    public void TrackingGoesOnFromASync()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            t.SyncToAltAz(120, 40);
            t.Tracking = true;
            // While tracking, the mount syncs to a point 0.05 hours east and 0.7 degrees south of
            // where it is.
            RADecPosition star = new RADecPosition(t.RightAscension + 0.05, t.Declination - 0.7);
            t.SyncToCoordinates(star.RightAscension, star.Declination);
            Helpers.Pause(7); // the tracker's first update comes after 5 s
            // Tracking must hold the synced coordinates even though the sky has turned for 7 s.
            Assert.Equal(star.RightAscension, t.RightAscension, 1e-3);
            Assert.Equal(star.Declination, t.Declination, 1e-3);
            t.Tracking = false;
        });
    }

    [Fact]
    public void MoveAxisWithinTheAxisRates()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            IAxisRates rates = t.AxisRates(TelescopeAxes.axisPrimary);
            Assert.Equal(2, rates.Count);
            // The rates are in degrees per second. The sidereal rate is 360 degrees per 86164.1 s,
            // so 32× is about 0.1337 and 800× is about 3.34. Rates are indexed from 1.
            Assert.Equal(32 * 360 / 86164.1, rates[1].Maximum, 1e-9);
            Assert.Equal(800 * 360 / 86164.1, rates[2].Maximum, 1e-9);
            Assert.Equal(0, t.AxisRates(TelescopeAxes.axisTertiary).Count);

            t.SyncToAltAz(100, 30);
            t.MoveAxis(TelescopeAxes.axisPrimary, rates[1].Maximum);
            Assert.True(t.Slewing);
            Helpers.Pause(1);
            // After 1 s at about 0.134 deg/s, azimuth goes from 100 to about 100.13. The 800× rate
            // would have moved it over 3 degrees.
            Assert.InRange(t.Azimuth, 100.1, 100.2); // 32 x sidereal, not the next faster rate
            // A rate of 0 stops the motion and clears Slewing. Position and altitude stay where
            // they were.
            t.MoveAxis(TelescopeAxes.axisPrimary, 0);
            Assert.False(t.Slewing);
            Assert.InRange(t.Azimuth, 100.1, 100.2);
            Assert.Equal(30, t.Altitude, 1e-3);
            t.MoveAxis(TelescopeAxes.axisPrimary, rates[2].Maximum);
            Assert.True(t.Slewing);
            t.MoveAxis(TelescopeAxes.axisPrimary, 0);

            // 4 is refused on the secondary axis, and any motion on the tertiary axis, which has
            // no rates, is refused as well.
            Assert.ThrowsAny<COMException>(() => t.MoveAxis(TelescopeAxes.axisSecondary, 4));
            Assert.ThrowsAny<COMException>(() => t.MoveAxis(TelescopeAxes.axisTertiary, 0.01));
            Assert.False(t.Slewing);
        });
    }

    [Fact]
    public void TracksAtTheSiderealRateOnly()
    {
        Helpers.WithConnectedTelescope((t, h) =>
        {
            t.SyncToAltAz(120, 45);
            t.Tracking = true;
            Assert.True(t.Tracking);
            t.Tracking = false;
            Assert.False(t.Tracking);

            // One rate, at index 1. Setting it is accepted, while any other rate is refused with
            // ValueOutsideBounds.
            Assert.Equal(1, t.TrackingRates.Count);
            Assert.Equal(DriveRates.driveSidereal, t.TrackingRates[1]);
            t.TrackingRate = DriveRates.driveSidereal;
            Exception e = Assert.ThrowsAny<Exception>(() => t.TrackingRate = (DriveRates)1);
            Assert.Equal(ASCOM.ErrorCodes.DriverBase + (int)MountErrorCodes.ValueOutsideBounds, ErrorCode(e));
        });
    }

    [Fact]
    public void SiteValuesAreRangeCheckedAndUnsupportedCallsRefused()
    {
        Helpers.ResetSettings();
        Telescope t = new Telescope();
        // These values are accepted and read back unchanged. Aperture and focal length come from
        // the saved settings.
        t.SiteLatitude = -33.5;
        t.SiteLongitude = 151.2;
        t.SiteElevation = 120;
        Assert.Equal(-33.5, t.SiteLatitude);
        Assert.Equal(151.2, t.SiteLongitude);
        Assert.Equal(120, t.SiteElevation);
        Assert.Equal(ConfigParams.Load().ApertureDiameter, t.ApertureDiameter);
        Assert.Equal(ConfigParams.Load().FocalLength, t.FocalLength);

        // Latitude beyond 90, longitude below −180, elevation below −300 and a negative settle
        // time are all refused. A refused set leaves the earlier value in place.
        Assert.ThrowsAny<COMException>(() => t.SiteLatitude = 90.5);
        Assert.ThrowsAny<COMException>(() => t.SiteLongitude = -181);
        Assert.ThrowsAny<COMException>(() => t.SiteElevation = -301);
        Assert.ThrowsAny<COMException>(() => t.SlewSettleTime = -1);
        Assert.Equal(-33.5, t.SiteLatitude);

        Assert.False(t.CanPark);
        Assert.True(t.CanSlewAsync);
        // Some calls throw the typed not-implemented exceptions. The remaining calls are refused
        // as plain COM errors.
        Assert.Throws<ASCOM.MethodNotImplementedException>(() => t.FindHome());
        Assert.Throws<ASCOM.PropertyNotImplementedException>(() => t.SideOfPier);
        Assert.ThrowsAny<COMException>(() => t.Park());
        Assert.ThrowsAny<COMException>(() => t.CommandBlind("X", true));
        Assert.ThrowsAny<COMException>(() => t.DoesRefraction = true);
    }

    [Fact]
    public void SetupDialogSavesThePortAndSiteForTheNextConnect()
    {
        ConfigParams p = Helpers.ResetSettings();
        p.ComPort = "COM1";
        p.Save();
        Telescope t = new Telescope();

        // The handler is registered before SetupDialog is called. Its OK click is what ends the
        // dialog.
        Helpers.WhenOpen("SetupDialogForm", dlg =>
        {
            Helpers.Find<ComboBox>(dlg, "ComPort").Text = "MOCK";
            Helpers.Find<TextBox>(dlg, "Latitude").Text = "48.5";
            Helpers.Find<Button>(dlg, "buttonOK").PerformClick();
        });
        // On OK, the port and latitude are saved, so the next connect uses the MOCK port.
        t.SetupDialog();

        p = ConfigParams.Load();
        Assert.Equal("MOCK", p.ComPort);
        Assert.Equal(48.5, p.Latitude);
        t.Connected = true;
        Assert.True(t.Connected);

        // connected, it shows the mount's backlash too, which is saved on disconnect
        Helpers.WhenOpen("SetupDialogForm", dlg =>
        {
            // The backlash field is on the dialog only while connected. The value is stored on
            // disconnect and read back through a new MountAlignment.
            Helpers.Find<TextBox>(dlg, "AzimuthBacklash").Text = "0.3";
            Helpers.Find<Button>(dlg, "buttonOK").PerformClick();
        });
        t.SetupDialog();
        t.Connected = false;
        Assert.Equal(0.3, new MountAlignment().AzimuthBacklash);
    }

    [Fact]
    public void SetupDialogRefusesAValueThatDoesNotParse()
    {
        Helpers.ResetSettings();
        Telescope t = new Telescope();
        string message = null;

        Helpers.WhenOpen("SetupDialogForm", dlg =>
        {
            Helpers.Find<TextBox>(dlg, "Longitude").Text = "12";
            // "north" does not parse. OK then shows a message naming Latitude and leaves the
            // dialog open, and Cancel closes it.
            Helpers.Find<TextBox>(dlg, "Latitude").Text = "north";
            // Registered before the OK click, which opens the message box.
            Helpers.WhenOpen("MessageBoxForm", box =>
            {
                message = Helpers.MessageOf(box);
                box.Close();
            });
            Helpers.Find<Button>(dlg, "buttonOK").PerformClick();
            Assert.True(dlg.Visible);
            Helpers.Find<Button>(dlg, "buttonCancel").PerformClick();
        });
        t.SetupDialog();

        Assert.Contains("Latitude", message);
        // The longitude typed was discarded by Cancel. Both the driver and the saved settings keep
        // the reset value of −1.
        Assert.Equal(-1, t.SiteLongitude);
        Assert.Equal(-1, ConfigParams.Load().Longitude);
    }
}
