/*
 * Exposes an alt-az mount as an ASCOM Telescope COM object by translating each ASCOM call into
 * calls on a MountController and on a SkyCoordConverter. Positions are held in altitude and
 * azimuth, so RA/Dec reads, slews and syncs are converted through a converter built from the site
 * latitude and longitude kept in the shared ConfigParams. Setting Connected to true creates the
 * controller, opens its serial port and shows a virtual handset form. Members that read position
 * or move the mount use that controller, so they need a prior connect. Site and target values use
 * out-of-range numbers to mean "not set", and the AxisRates and TrackingRates collections are
 * indexed from 1 for ASCOM clients.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ASCOM.Helper;
using ASCOM.Interface;
using AstroUtils;
using MountDriver;
using DalneLia;

namespace ASCOM.ElbeRa_DalteMex
{
    [Guid("300f790b-f856-447d-9f61-2349f09fd8eb")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Telescope : ITelescope, ICoordConverterFactory
    {
        /// <summary>
        /// HRESULT codes carried by the COMExceptions below, for a bad argument, an unsupported
        /// member and a value read before it was set.
        /// </summary>
        private const int E_INVALID_ARG = unchecked((int)0x80040405);
        private const int E_NOTIMPLEMENTED = unchecked((int)0x80040400);
        private const int E_NOTSET = unchecked((int)0x80040403);
        private static string s_csDriverID = "ASCOM.ElbeRa_DalteMex.Telescope";

        private static string s_csDriverDescription = "ElbeRa DalteMex Autotracking Telescope Mount Driver";

        private AxisRates[] m_AxisRates;
        private TrackingRates m_TrackingRates;
        private ConfigParams m_params;
        /// <summary>
        /// Sentinel below the valid -90..90 range, so TargetDeclination and SlewToTarget treat the
        /// target as unset until the setter stores a real value.
        /// </summary>
        private double m_targetDeclination = -999;
        /// <summary>
        /// Sentinel below zero, which the RA checks (&lt; 0) read as "not set"; any valid value
        /// stored by the setter lies in 0..24.
        /// </summary>
        private double m_targetRA = -999;
        /// <summary>
        /// Created on the first successful connect; disposed and set back to null on disconnect or
        /// when a connect fails.
        /// </summary>
        private MountController m_mc;
        /// <summary>
        /// Handset window bound to the controller; it exists only while connected.
        /// </summary>
        private VirtualHandset m_handsetForm;

        //
        // Constructor - Must be public for COM registration!
        //
        public Telescope()
        {
            // Array slots 0, 1 and 2 match the order used by the AxisRates(TelescopeAxes) switch.
            m_AxisRates = new AxisRates[3];
            m_AxisRates[0] = new AxisRates(TelescopeAxes.axisPrimary);
            m_AxisRates[1] = new AxisRates(TelescopeAxes.axisSecondary);
            m_AxisRates[2] = new AxisRates(TelescopeAxes.axisTertiary);
            m_TrackingRates = new TrackingRates();
            // Loads the persisted settings; the site, optics and settle-time properties read and
            // write this same object.
            m_params = ConfigParams.Load();
        }

        //
        // PUBLIC COM INTERFACE ITelescope IMPLEMENTATION
        //

        #region Common properties and methods.

        private static void RegUnregASCOM(bool bRegister)
        {
            // Registers or unregisters the driver ID in the ASCOM profile under the Telescope
            // device type, which lets client programs list and choose this driver.
            Profile P = new Profile();
            P.DeviceTypeV = "Telescope";

            if (bRegister)
            {
                P.Register(s_csDriverID, s_csDriverDescription);
            }
            else
            {
                P.Unregister(s_csDriverID);
            }
            // The profile COM object is released explicitly; a failure here is ignored because the
            // register or unregister step has already finished.
            try
            {
                Marshal.ReleaseComObject(P);
            }
            catch (Exception)
            {
            }
            P = null;
        }

        /// <summary>
        /// The runtime calls this while the assembly is being registered for COM, so COM
        /// registration also adds the ASCOM profile entry.
        /// </summary>
        [ComRegisterFunction()]
        public static void RegisterASCOM(Type t)
        {
            RegUnregASCOM(true);
        }

        [ComUnregisterFunction()]
        public static void UnregisterASCOM(Type t)
        {
            RegUnregASCOM(false);
        }

        /// <summary>
        /// Calls only Stop on the controller; the disconnect path calls StopTracking separately
        /// before Stop.
        /// </summary>
        public void AbortSlew()
        {
            this.m_mc.Stop();
        }

        /// <summary>
        /// Positions are kept in alt-az; equatorial values are derived from them on each read.
        /// </summary>
        public AlignmentModes AlignmentMode
        {
            get { return AlignmentModes.algAltAz; }
        }

        public double Altitude
        {
            get { return this.m_mc.GetPosition().Altitude; }
        }

        public double ApertureArea
        {
            get
            {
                return this.m_params.ApertureArea;
            }
        }

        public double ApertureDiameter
        {
            get
            {
                return this.m_params.ApertureDiameter;
            }
        }

        public bool AtHome
        {
            get { return false; }
        }

        public bool AtPark
        {
            get { return false; }
        }

        /// <summary>
        /// Returns one of the preallocated collections; an axis value outside the three cases gives
        /// null.
        /// </summary>
        public IAxisRates AxisRates(TelescopeAxes Axis)
        {
            switch (Axis)
            {
                case TelescopeAxes.axisPrimary:
                    return m_AxisRates[0];
                case TelescopeAxes.axisSecondary:
                    return m_AxisRates[1];
                case TelescopeAxes.axisTertiary:
                    return m_AxisRates[2];
                default:
                    return null;
            }
        }

        public double Azimuth
        {
            get
            {
                double azimuth = this.m_mc.GetPosition().Azimuth;
                // Wraps the value into 0..360: for example -30 gives -30 - (-1)*360 = 330, and 725
                // gives 725 - 2*360 = 5.
                azimuth -= Math.Floor(azimuth/360.0)*360.0;
                return azimuth;
            }
        }

        public bool CanFindHome
        {
            get { return false; }
        }

        /// <summary>
        /// Primary (azimuth) and secondary (altitude) are movable; the tertiary axis and any other
        /// value report false.
        /// </summary>
        public bool CanMoveAxis(TelescopeAxes Axis)
        {
            switch (Axis)
            {
                case TelescopeAxes.axisPrimary:
                case TelescopeAxes.axisSecondary:
                    return true;
                case TelescopeAxes.axisTertiary:
                default:
                    return false;
            }
        }

        public bool CanPark
        {
            get { return false; }
        }

        public bool CanPulseGuide
        {
            get { return false; }
        }

        public bool CanSetDeclinationRate
        {
            get { return false; }
        }

        public bool CanSetGuideRates
        {
            get { return false; }
        }

        public bool CanSetPark
        {
            get { return false; }
        }

        public bool CanSetPierSide
        {
            get { return false; }
        }

        public bool CanSetRightAscensionRate
        {
            get { return false; }
        }

        public bool CanSetTracking
        {
            get { return true; }
        }

        public bool CanSlew
        {
            get { return true; }
        }

        public bool CanSlewAltAz
        {
            get { return true; }
        }

        public bool CanSlewAltAzAsync
        {
            get { return true; }
        }

        public bool CanSlewAsync
        {
            get { return true; }
        }

        public bool CanSync
        {
            get { return true; }
        }

        public bool CanSyncAltAz
        {
            get { return true; }
        }

        public bool CanUnpark
        {
            get { return false; }
        }

        public void CommandBlind(string Command, bool Raw)
        {
            ThrowNotImplementedException("CommandBlind");
        }

        /// <summary>
        /// Shared helper that raises a COMException carrying the not-implemented code with the
        /// given text.
        /// </summary>
        private void ThrowNotImplementedException(string p)
        {
            throw new COMException(p, E_NOTIMPLEMENTED);
        }

        public bool CommandBool(string Command, bool Raw)
        {
            throw new COMException("CommandBool", E_NOTIMPLEMENTED);
        }

        public string CommandString(string Command, bool Raw)
        {
            throw new COMException("CommandString", E_NOTIMPLEMENTED);
        }

        public bool Connected
        {
            // Reports false when no controller exists, so it can be read before any connect.
            get { return this.m_mc != null && this.m_mc.IsConnected; }
            set
            {
                // Connect order: create the controller once and reuse it on later connects, open
                // the configured port, then show a handset bound to that controller.
                if (value)
                {
                    try
                    {
                        if (m_mc == null)
                        {
                            m_mc = new MountController(this, m_params);
                        }
                        m_mc.ConnectToComPort(this.m_params.ComPort);
                        m_handsetForm = new VirtualHandset(m_mc);
                        m_handsetForm.Show();
                    }
                    catch (Exception)
                    {
                        // On any failure the controller and form are torn down and nulled so the
                        // next attempt starts fresh; the bare throw passes the original exception
                        // to the client.
                        if (m_mc != null)
                        {
                            m_mc.Dispose();
                        }
                        m_mc = null;
                        if (m_handsetForm != null)
                        {
                            m_handsetForm.Close();
                        }
                        m_handsetForm = null;
                        throw;
                    }
                }
                else
                {
                    // Disconnect closes the handset first, then stops tracking and motion before
                    // disposing the controller.
                    if (m_handsetForm != null)
                    {
                        m_handsetForm.Close();
                        m_handsetForm = null;
                    }
                    if (m_mc != null)
                    {
                        m_mc.StopTracking();
                        m_mc.Stop();
                        m_mc.Dispose();
                    }
                    m_mc = null;
                }
            }
        }

        public double Declination
        {
            get
            {
                // Reads the current alt-az position and converts it at the current UTC time using
                // the site latitude and longitude.
                AltAzPosition pos = this.m_mc.GetPosition();
                SkyCoordConverter c = this.CreateCoordConverter();
                return c.ConvertAltAzToRADec(pos, DateTime.UtcNow).Declination;
            }
        }

        /// <summary>
        /// Builds a new converter on each call from the current site latitude and longitude, so
        /// changes to SiteLatitude or SiteLongitude apply to every later conversion.
        /// </summary>
        public SkyCoordConverter CreateCoordConverter()
        {
            return new SkyCoordConverter(this.m_params.Latitude, this.m_params.Longitude);
        }

        public double DeclinationRate
        {
            get { return 0.0; }
            set { throw new PropertyNotImplementedException("DeclinationRate", true); }
        }

        public string Description
        {
            get { return "ElbeRa DalteMex auto-tracking mount (and compatible mounts, possibly including Acuter Merlin)"; }
        }

        public PierSide DestinationSideOfPier(double RightAscension, double Declination)
        {
            throw new MethodNotImplementedException("DestinationSideOfPier");
        }

        /// <summary>
        /// Only false is accepted; setting it to false is a no-op, and true raises a
        /// not-implemented error.
        /// </summary>
        public bool DoesRefraction
        {
            get { return false; }
            set
            {
                if (value)
                {
                    ThrowNotImplementedException(
                        "This driver and mount do not support refraction calculations");
                }
                else
                    return;
            }
        }

        public string DriverInfo
        {
            get { return "Daltemex Driver (" + DriverVersion + ")"; }
        }

        /// <summary>
        /// Returns the assembly's full name, which holds its name, version, culture and public key
        /// token rather than a bare version number.
        /// </summary>
        public string DriverVersion
        {
            // Get this DLL's version number
            get { return System.Reflection.Assembly.GetExecutingAssembly().FullName; }
        }

        public EquatorialCoordinateType EquatorialSystem
        {
            get { return EquatorialCoordinateType.equLocalTopocentric; }
        }

        public void FindHome()
        {
            throw new MethodNotImplementedException("FindHome");
        }

        public double FocalLength
        {
            get { return m_params.FocalLength; }
        }

        public double GuideRateDeclination
        {
            get { throw new PropertyNotImplementedException("GuideRateDeclination", false); }
            set { throw new PropertyNotImplementedException("GuideRateDeclination", true); }
        }

        public double GuideRateRightAscension
        {
            get { throw new PropertyNotImplementedException("GuideRateRightAscension", false); }
            set { throw new PropertyNotImplementedException("GuideRateRightAscension", true); }
        }

        public short InterfaceVersion
        {
            get { return 2; }
        }

        public bool IsPulseGuiding
        {
            get { throw new PropertyNotImplementedException("IsPulseGuiding", false); }
        }

        /// <summary>
        /// The tertiary axis is rejected. Primary (azimuth) motion goes into the second StartMoving
        /// argument and secondary (altitude) into the first, each after conversion from degrees per
        /// second.
        /// </summary>
        public void MoveAxis(TelescopeAxes Axis, double Rate)
        {
            if (Axis == TelescopeAxes.axisTertiary)
            {
                throw new COMException("No third axis on this driver", E_NOTIMPLEMENTED);
            }
            if (Axis == TelescopeAxes.axisPrimary)
            {
                this.m_mc.StartMoving(0, DegreesPerSecToSidereal(Rate));
            }
            if (Axis == TelescopeAxes.axisSecondary)
            {
                this.m_mc.StartMoving(DegreesPerSecToSidereal(Rate), 0);
            }
        }

        private static void ThrowASCOMException(string message, MountErrorCodes errorCode)
        {
            // Raises an ASCOM DriverException whose number is the driver base code offset by the
            // mount error code.
            throw new ASCOM.DriverException(message, ErrorCodes.DriverBase + (int)errorCode);
        }

        /// <summary>
        /// Converts degrees per second into multiples of the sidereal rate: rate = p / 360 *
        /// seconds in a sidereal day. With about 86164 s, 1 deg/s gives about 239 and 3.5 deg/s
        /// about 838, which exceeds the 800 limit and is rejected with E_INVALID_ARG. The sign is
        /// kept, so negative rates reverse direction.
        /// </summary>
        private double DegreesPerSecToSidereal(double p)
        {
            double rate = p / 360.0 * AstroConstants.SecondsInSiderealDay;
            if (Math.Abs(rate) > 800)
            {
                throw new COMException("Invalid Rate Specified", E_INVALID_ARG);
            }
            return rate;
        }

        public string Name
        {
            get { return "DalteMex Mounted Scope"; }
        }

        public void Park()
        {
            throw new COMException("This mount cannot park or unpark", E_NOTIMPLEMENTED);
        }

        public void PulseGuide(GuideDirections Direction, int Duration)
        {
            throw new MethodNotImplementedException("PulseGuide");
        }

        public double RightAscension
        {
            get
            {
                // Builds the same kind of converter that CreateCoordConverter returns, and
                // converts at the current UTC time.
                AltAzPosition pos = this.m_mc.GetPosition();

                // now convert to Ra/dec
                SkyCoordConverter c =
                    new SkyCoordConverter(this.m_params.Latitude, this.m_params.Longitude);
                return c.ConvertAltAzToRADec(pos, DateTime.UtcNow).RightAscension;
            }
        }

        public double RightAscensionRate
        {
            get { return 0.0; }
            set { throw new PropertyNotImplementedException("RightAscensionRate", true); }
        }

        public void SetPark()
        {
            throw new MethodNotImplementedException("SetPark");
        }

        public void SetupDialog()
        {
            // The setup dialog receives the shared config, plus the controller's alignment only
            // while connected; otherwise it receives null.
            SetupDialogForm dlg = new SetupDialogForm(this.m_params, m_mc == null ? null : m_mc.Alignment, false);
            dlg.ShowDialog();
        }

        public PierSide SideOfPier
        {
            get { throw new PropertyNotImplementedException("SideOfPier", false); }
            set { throw new PropertyNotImplementedException("SideOfPier", true); }
        }

        public double SiderealTime
        {
            get
            {
                // Adds longitude/15 to the TimeUtils result, turning degrees into hours, so east
                // longitudes add time. The next line wraps into 0..24, for example 23.5 + 1.0 =
                // 24.5 becomes 0.5.
                double sidTime = TimeUtils.CalculateSiderealTime(UTCDate) + m_params.Longitude/15;
                sidTime -= Math.Floor(sidTime/24)*24;
                return sidTime;
            }
        }

        public double SiteElevation
        {
            get
            {
                // Any stored elevation below -300 means the value was never set; the setter
                // accepts -300 to 10000 inclusive.
                if (this.m_params.Elevation < -300)
                {
                    throw new COMException("Elevation not yet set", E_NOTSET);
                }
                return this.m_params.Elevation;
            }
            set
            {
                if (value < -300 || value > 10000)
                {
                    throw new COMException("Invalid argument when setting elevation",
                                           E_INVALID_ARG);
                }
                this.m_params.Elevation = value;
            }
        }

        public double SiteLatitude
        {
            get
            {
                // A stored latitude below -90 means unset. The setter allows only -90..90, so a
                // value written through this driver always reads back.
                if (this.m_params.Latitude < -90)
                {
                    throw new COMException("Site Latitude not yet set", E_NOTSET);
                }
                return this.m_params.Latitude;
            }
            set
            {
                if (value < -90 || value > 90)
                {
                    throw new COMException("Latitude out of range",
                                           E_INVALID_ARG);
                }
                this.m_params.Latitude = value;
            }
        }

        public double SiteLongitude
        {
            get
            {
                // Same rule for longitude: below -180 means unset, and the setter accepts
                // -180..180 inclusive.
                if (this.m_params.Longitude < -180)
                {
                    throw new COMException("Site Longitude not yet set", E_NOTSET);
                }
                return this.m_params.Longitude;
            }
            set
            {
                if (value < -180 || value > 180)
                {
                    throw new COMException("Longitude out of range",
                                           E_INVALID_ARG);
                }
                this.m_params.Longitude = value;
            }
        }

        public short SlewSettleTime
        {
            get
            {
                return m_params.SlewSettleTime;
            }
            set
            {
                // Negative times are rejected; the value is in seconds, which SlewToAltAz
                // multiplies by 1000 for its sleep.
                if (value < 0)
                {
                    throw new COMException("Invalid Settle Time", E_INVALID_ARG);
                }
                m_params.SlewSettleTime = value;
            }
        }

        public void SlewToAltAz(double Azimuth, double Altitude)
        {
            // AltAzPosition takes altitude first, the reverse of this method's parameter order.
            // After GotoPosition returns, the calling thread blocks for the settle time.
            this.m_mc.GotoPosition(new AltAzPosition(Altitude, Azimuth));
            // add in the specified settle time
            System.Threading.Thread.Sleep(this.m_params.SlewSettleTime*1000);
        }

        public void SlewToAltAzAsync(double Azimuth, double Altitude)
        {
            this.m_mc.GotoPositionAsync(new AltAzPosition(Altitude, Azimuth));
        }

        public void SlewToCoordinates(double RightAscension, double Declination)
        {
            // The RA/Dec target is converted to alt-az once, up front; the synchronous alt-az slew
            // then drives toward that fixed alt-az point, including the settle delay.
            RADecPosition newTarget = new RADecPosition(RightAscension, Declination);
            SkyCoordConverter converter = CreateCoordConverter();
            AltAzPosition aapos = converter.ConvertRADecToAltAz(newTarget);
            SlewToAltAz(aapos.Azimuth, aapos.Altitude);
        }

        public void SlewToCoordinatesAsync(double RightAscension, double Declination)
        {
            // Same conversion as SlewToCoordinates, then the asynchronous alt-az slew with no
            // settle wait.
            RADecPosition newTarget = new RADecPosition(RightAscension, Declination);
            SkyCoordConverter converter = CreateCoordConverter();
            AltAzPosition aapos = converter.ConvertRADecToAltAz(newTarget);
            SlewToAltAzAsync(aapos.Azimuth, aapos.Altitude);
        }

        public void SlewToTarget()
        {
            // Checks the sentinels directly and raises an ASCOM DriverException with ValueNotSet,
            // unlike the target getters, which raise COMException with E_NOTSET.
            if (this.m_targetDeclination < -90)
            {
                ThrowASCOMException("Target Declination not yet set", MountErrorCodes.ValueNotSet);
            }
            if (this.m_targetRA < 0)
            {
                ThrowASCOMException("Target RA not yet set", MountErrorCodes.ValueNotSet);
            }
            SlewToCoordinates(this.m_targetRA, this.m_targetDeclination);
        }

        public void SlewToTargetAsync()
        {
            // Same unset-target checks as SlewToTarget, then the asynchronous slew.
            if (this.m_targetDeclination < -90)
            {
                ThrowASCOMException("Target Declination not yet set", MountErrorCodes.ValueNotSet);
            }
            if (this.m_targetRA < 0)
            {
                ThrowASCOMException("Target RA not yet set", MountErrorCodes.ValueNotSet);
            }
            SlewToCoordinatesAsync(this.m_targetRA, this.m_targetDeclination);
        }

        public bool Slewing
        {
            // Reports the controller's motion state; asynchronous slew callers poll this to learn
            // when a move has finished.
            get { return this.m_mc.IsMoving; }
        }

        public void SyncToAltAz(double Azimuth, double Altitude)
        {
            // Recalibrates the controller's zero point so that its current position reads as the
            // given altitude and azimuth.
            m_mc.CalibrateZeroPoint(new AltAzPosition(Altitude, Azimuth));
        }

        public void SyncToCoordinates(double RightAscension, double Declination)
        {
            RADecPosition pos = new RADecPosition(RightAscension, Declination);
            SkyCoordConverter c = CreateCoordConverter();
            // Converts the RA/Dec to alt-az at the moment of the sync and calibrates the zero
            // point against that.
            AltAzPosition aaPos = c.ConvertRADecToAltAz(pos);
            m_mc.CalibrateZeroPoint(aaPos);
        }

        public void SyncToTarget()
        {
            // Reads the target through the properties, so an unset target raises the getters'
            // COMException with E_NOTSET before any conversion.
            RADecPosition pos = new RADecPosition(this.TargetRightAscension, this.TargetDeclination);
            SkyCoordConverter c = CreateCoordConverter();
            AltAzPosition aaPos = c.ConvertRADecToAltAz(pos);
            m_mc.CalibrateZeroPoint(aaPos);
        }

        public double TargetDeclination
        {
            get
            {
                if (this.m_targetDeclination < -90)
                {
                    throw new COMException("Target Declination not yet set", E_NOTSET);
                }
                return this.m_targetDeclination;
            }
            set
            {
                // The range is inclusive, so exactly -90 and 90 are stored.
                if (value < -90 || value > 90)
                {
                    throw new COMException("Target Declination  out of range",
                                           E_INVALID_ARG);
                }
                this.m_targetDeclination = value;
            }
        }

        public double TargetRightAscension
        {
            get
            {
                if (this.m_targetRA < 0)
                {
                    throw new COMException("Target RA not yet set", E_NOTSET);
                }
                return this.m_targetRA;
            }
            set
            {
                // RA is in hours, 0 to 24 inclusive.
                if (value < 0 || value > 24)
                {
                    throw new COMException("Target RA  out of range",
                                           E_INVALID_ARG);
                }
                this.m_targetRA = value;
            }
        }

        public bool Tracking
        {
            get
            {
                return this.m_mc.IsTracking();
            }
            set
            {
                // When not connected, the setter returns silently instead of raising an error.
                if (this.m_mc == null)
                {
                    return;
                }
                if (value)
                {
                    this.m_mc.StartTracking();
                }
                else
                {
                    this.m_mc.StopTracking();
                }
            }
        }

        public DriveRates TrackingRate
        {
            get
            {
                return DriveRates.driveSidereal;
            }
            set
            {
                // Only sidereal is supported; setting sidereal is accepted as a no-op and every
                // other rate raises ValueOutsideBounds.
                if (value != DriveRates.driveSidereal)
                {
                    ThrowASCOMException("Unsupported Tracking Rate set - only supports sidereal tracking", MountErrorCodes.ValueOutsideBounds);
                }
            }
        }

        public ITrackingRates TrackingRates
        {
            get { return m_TrackingRates; }
        }

        public DateTime UTCDate
        {
            get
            {
                // The time comes from the host clock in UTC; setting it is rejected.
                return System.DateTime.UtcNow;
            }
            set
            {
                throw new COMException("No internal UTC clock on this mount", E_NOTIMPLEMENTED);
            }
        }

        public void Unpark()
        {
            throw new COMException("This mount cannot park or unpark", E_NOTIMPLEMENTED);
        }

        #endregion
    }

    /// <summary>
    /// Rate ranges an ASCOM client can use with MoveAxis. Each movable axis has two ranges, and the
    /// 800 upper bound matches the limit enforced in DegreesPerSecToSidereal; the tertiary axis
    /// gets an empty array.
    /// </summary>
    [Guid("7a590b71-640b-418c-883f-b590cffc0678")]
    [ClassInterface(ClassInterfaceType.None)]
    public class AxisRates : IAxisRates, IEnumerable
    {
        private TelescopeAxes m_Axis;
        private Rate[] m_Rates;

        internal AxisRates(TelescopeAxes Axis)
        {
            m_Axis = Axis;
            switch (Axis)
            {
                case TelescopeAxes.axisPrimary:
                    m_Rates = new[] { new Rate(0, 32, true), new Rate(200, 800, true) };
                    break;
                case TelescopeAxes.axisSecondary:
                    m_Rates = new[] { new Rate(0, 32, true), new Rate(200, 800, true) };
                    break;
                case TelescopeAxes.axisTertiary:
                    m_Rates = new Rate[0];
                    break;
            }
        }

        #region IAxisRates Members

        public int Count
        {
            get { return m_Rates.Length; }
        }

        public IEnumerator GetEnumerator()
        {
            // Enumerates the underlying array, so enumeration order matches index order.
            return m_Rates.GetEnumerator();
        }

        public IRate this[int Index]
        {
            // ASCOM indexes from 1, so index 1 returns the first range; index 0 or Count+1 raises
            // an index-out-of-range error.
            get { return m_Rates[Index - 1]; } // 1-based
        }

        #endregion
    }

    /// <summary>
    /// Lists the tracking rates offered to clients; it holds sidereal as its only entry, matching
    /// what the TrackingRate setter accepts.
    /// </summary>
    [Guid("170b33f4-e16a-4241-9c89-1e189c8c1e91")]
    [ClassInterface(ClassInterfaceType.None)]
    public class TrackingRates : ITrackingRates, IEnumerable
    {
        private DriveRates[] m_TrackingRates;

        internal TrackingRates()
        {
            m_TrackingRates = new[] { DriveRates.driveSidereal };
        }

        #region ITrackingRates Members

        public int Count
        {
            get { return m_TrackingRates.Length; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_TrackingRates.GetEnumerator();
        }

        public DriveRates this[int Index]
        {
            // Indexed from 1 like AxisRates, so only index 1 is valid here.
            get { return m_TrackingRates[Index - 1]; } // 1-based
        }

        #endregion
    }
}
