// Stand-in for the ASCOM Platform's ASCOM.Interface: only the types and members that this driver uses.
using System;
using System.Collections;

namespace ASCOM.Interface
{
    public enum TelescopeAxes { axisPrimary, axisSecondary, axisTertiary }

    public enum AlignmentModes { algAltAz }

    public enum DriveRates { driveSidereal }

    /// <summary>
    /// Only one member, and it takes the value zero here, while in ASCOM equLocalTopocentric is 1
    /// and zero belongs to equOther.
    /// </summary>
    public enum EquatorialCoordinateType { equLocalTopocentric }

    /// <summary>
    /// This stub gives PierSide no named values, whereas the ASCOM enum names east, west and
    /// unknown pier sides.
    /// </summary>
    public enum PierSide { }

    /// <summary>
    /// This stub names no directions, unlike the ASCOM enum, which defines north, south, east and
    /// west.
    /// </summary>
    public enum GuideDirections { }

    public interface IRate
    {
        double Minimum { get; }
        double Maximum { get; }
    }

    public interface IAxisRates
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        IRate this[int Index] { get; }
    }

    public interface ITrackingRates
    {
        int Count { get; }
        IEnumerator GetEnumerator();
        DriveRates this[int Index] { get; }
    }

    public interface ITelescope
    {
        void AbortSlew();
        AlignmentModes AlignmentMode { get; }
        double Altitude { get; }
        double ApertureArea { get; }
        double ApertureDiameter { get; }
        bool AtHome { get; }
        bool AtPark { get; }
        IAxisRates AxisRates(TelescopeAxes Axis);
        double Azimuth { get; }
        bool CanFindHome { get; }
        bool CanMoveAxis(TelescopeAxes Axis);
        bool CanPark { get; }
        bool CanPulseGuide { get; }
        bool CanSetDeclinationRate { get; }
        bool CanSetGuideRates { get; }
        bool CanSetPark { get; }
        bool CanSetPierSide { get; }
        bool CanSetRightAscensionRate { get; }
        bool CanSetTracking { get; }
        bool CanSlew { get; }
        bool CanSlewAltAz { get; }
        bool CanSlewAltAzAsync { get; }
        bool CanSlewAsync { get; }
        bool CanSync { get; }
        bool CanSyncAltAz { get; }
        bool CanUnpark { get; }
        void CommandBlind(string Command, bool Raw);
        bool CommandBool(string Command, bool Raw);
        string CommandString(string Command, bool Raw);
        bool Connected { get; set; }
        double Declination { get; }
        double DeclinationRate { get; set; }
        string Description { get; }
        PierSide DestinationSideOfPier(double RightAscension, double Declination);
        bool DoesRefraction { get; set; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        EquatorialCoordinateType EquatorialSystem { get; }
        void FindHome();
        double FocalLength { get; }
        double GuideRateDeclination { get; set; }
        double GuideRateRightAscension { get; set; }
        short InterfaceVersion { get; }
        bool IsPulseGuiding { get; }
        void MoveAxis(TelescopeAxes Axis, double Rate);
        string Name { get; }
        void Park();
        void PulseGuide(GuideDirections Direction, int Duration);
        double RightAscension { get; }
        double RightAscensionRate { get; set; }
        void SetPark();
        void SetupDialog();
        PierSide SideOfPier { get; set; }
        double SiderealTime { get; }
        double SiteElevation { get; set; }
        double SiteLatitude { get; set; }
        double SiteLongitude { get; set; }
        short SlewSettleTime { get; set; }
        void SlewToAltAz(double Azimuth, double Altitude);
        void SlewToAltAzAsync(double Azimuth, double Altitude);
        void SlewToCoordinates(double RightAscension, double Declination);
        void SlewToCoordinatesAsync(double RightAscension, double Declination);
        void SlewToTarget();
        void SlewToTargetAsync();
        bool Slewing { get; }
        void SyncToAltAz(double Azimuth, double Altitude);
        void SyncToCoordinates(double RightAscension, double Declination);
        void SyncToTarget();
        double TargetDeclination { get; set; }
        double TargetRightAscension { get; set; }
        bool Tracking { get; set; }
        DriveRates TrackingRate { get; set; }
        ITrackingRates TrackingRates { get; }
        DateTime UTCDate { get; set; }
        void Unpark();
    }
}
