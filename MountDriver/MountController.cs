/*
 * Coordinates the two axis controllers, the alignment model and an optional sidereal tracker
 * behind one API. ConnectToComPort opens the port, builds both axes (accurate or basic goto, per
 * config), stops them and seeds backlash and zero points from the saved alignment; calls that
 * touch the axes need this to have succeeded. Positions pass through MountAlignment in both
 * directions, so callers see aligned sky coordinates while the axes work in mount coordinates.
 * Public calls take m_lock, and the same object goes to the tracker so tracking work serialises
 * with user commands. Manual moves and gotos suspend tracking first.
 */
using System;
using System.IO.Ports;
using System.Threading;
using AstroUtils;

namespace MountDriver
{
	public class MountController : IDisposable
	{
		public delegate void TrackingChangedEventHandler(bool bNewStatus);
		public event TrackingChangedEventHandler TrackingChangedEvent;

		private AxisController m_altitude;
		private AxisController m_azimuth;
		private CommsLayer m_comms;
		private MountAlignment m_align;
		private ICoordConverterFactory m_converterFactory;

		private ConfigParams m_params;
		private SiderealTracking m_tracker;
		private readonly object m_lock = new object();

		public MountAlignment Alignment { get { return m_align; } }

		public MountController(ICoordConverterFactory factory, ConfigParams confParams)
		{
			m_params = confParams.Clone();
			m_converterFactory = factory;
			m_align = new MountAlignment();
		}

		public void ConnectToComPort(string comPort)
		{
			lock (m_lock)
			{
				m_comms = CommsLayer.OpenPort(comPort);
				try
				{
					m_altitude = BuildAxis(Axis.Altitude);
					// Only altitude gets a limit, the same value that SanitizeAltitude and the
					// tracker use.
					m_altitude.SetLimit(m_params.AltitudeLimit);
					m_azimuth  = BuildAxis(Axis.Azimuth);
				}
				catch (Exception e)
				{
					// Any failure while building the axes is reported as a hardware problem naming
					// the port.
					throw new DriverException("No DalteMex compatible mount found on " + comPort, MountErrorCodes.HardwareProblem, e);
				}

				Stop();
				if (IsMoving)
					throw new DriverException("Mount still moving after we requested a stop", MountErrorCodes.HardwareProblem);

				m_azimuth.SetBacklash(m_align.AzimuthBacklash);
				m_altitude.SetBacklash(m_align.AltitudeBacklash);

				// Restores the positions that Dispose saved into the alignment when the last
				// session closed.
				m_altitude.CalibrateZeroPoint(m_align.CurrentAltitude);
				m_azimuth.CalibrateZeroPoint(m_align.CurrentAzimuth);
			}
		}

		public bool IsTracking()
		{
			if (m_tracker == null)
				return false;

			return true;
		}

		public bool IsConnected
		{
			get
			{
				lock (m_lock)
				{
					if ((m_altitude != null) && (m_azimuth != null))
						return true;
					else
						return false;
				}
			}
		}

		public bool IsMoving
		{
			get
			{
				lock (m_lock)
				{
					// Axis motion during tracking is expected, so it is not reported as moving;
					// the wait loop in GotoPosition and the guard in CalibrateZeroPoint rely on
					// this.
					if (IsCurrentlyTracking())
						return false;

					bool altitudeMoving = m_altitude.IsMoving;
					bool azimuthMoving  = m_azimuth.IsMoving;

					return altitudeMoving || azimuthMoving;
				}
			}
		}

		public AltAzPosition GetPosition()
		{
			lock (m_lock)
			{
				var mountCoords = GetMountPosition();

				return MountCoordsToSkyCoords(mountCoords);
			}
		}

		private AltAzPosition GetMountPosition()
		{
			AltAzPosition pos = new AltAzPosition();
			pos.Altitude = m_altitude.GetPosition();
			pos.Azimuth = m_azimuth.GetPosition();
			return pos;
		}

		public void Stop()
		{
			lock (m_lock)
			{
				m_altitude.Stop();
				m_azimuth.Stop();
			}
		}

		public void StartMoving(double altitudeRate, double azimuthRate)
		{
			lock (m_lock)
			{
				StartMoving(altitudeRate, azimuthRate, false);
			}
		}

		public void CalibrateZeroPoint(AltAzPosition targetPosition)
		{
			lock (m_lock)
			{
				if (IsMoving)
					throw new DriverException("Cannot calibrate zero point while mount is moving", MountErrorCodes.InvalidOperation);

				// Sync the model if we're using it
				if (m_params.UseNStarAlignment)
					m_align.SyncTo(targetPosition, GetMountPosition());

				// If we're using it, apply it immediately so that we can use the uniformity of the coordinates
				var mountTargetPosition = SkyCoordsToMountCoords(targetPosition);

				// Sync the mount
				double resultingAltitude = m_altitude.CalibrateZeroPoint(mountTargetPosition.Altitude);
				double resultingAzimuth = m_azimuth.CalibrateZeroPoint(mountTargetPosition.Azimuth);

				// Sync the model
				if (m_params.UseNStarAlignment)
					m_align.UpdateSyncPoints(resultingAltitude, resultingAzimuth);

				GetPosition();
				// Restarts tracking from the newly calibrated position, so the tracker's fixed sky
				// target is recomputed.
				if (IsCurrentlyTracking())
					StartTracking();
			}
		}

		public void StartTracking()
		{
			lock (m_lock)
			{
				SkyCoordConverter converter = CreateCoordConverter();
				// Tracking holds this RA/Dec fixed, taken from the current aligned position at the
				// current UTC time.
				RADecPosition currentPos = converter.ConvertAltAzToRADec(GetPosition(), DateTime.UtcNow);
				if (IsCurrentlyTracking())
					Stop();
				DisposeOfTracker();
				// The tracker gets this controller and m_lock, so its updates serialise with the
				// public methods.
				m_tracker = new SiderealTracking(this, m_lock, currentPos, m_params.AltitudeLimit);
				m_tracker.StartTracking();

				if (TrackingChangedEvent != null)
					TrackingChangedEvent(true);
			}
		}

		public void StopTracking()
		{
			lock (m_lock)
			{
				if (IsCurrentlyTracking())
					Stop();

				DisposeOfTracker();

				if (TrackingChangedEvent != null)
					TrackingChangedEvent(false);
			}
		}

		internal SkyCoordConverter CreateCoordConverter()
		{
			return m_converterFactory.CreateCoordConverter();
		}

		public void GotoPosition(AltAzPosition destinationPos)
		{
			lock (m_lock)
			{
				SuspendTracking();
				destinationPos = SkyCoordsToMountCoords(destinationPos);
				// Altitude is clamped to 0..AltitudeLimit in mount coordinates; azimuth is passed
				// unclamped. With a limit of 85, a request of 90 becomes 85 and -5 becomes 0.
				m_altitude.MoveToAsync(SanitizeAltitude(destinationPos.Altitude));
				m_azimuth.MoveToAsync(destinationPos.Azimuth);

				// m_lock stays held while polling once a second, so any other call that takes it
				// waits until the slew ends or tracking resumes.
				while (!IsCurrentlyTracking() && IsMoving)
					Thread.Sleep(1000);
			}
		}

		public void GotoPositionAsync(AltAzPosition destinationPos)
		{
			lock (m_lock)
			{
				SuspendTracking();
				destinationPos = SkyCoordsToMountCoords(destinationPos);
				m_altitude.MoveToAsync(SanitizeAltitude(destinationPos.Altitude));
				m_azimuth.MoveToAsync(destinationPos.Azimuth);
			}
		}

		public void Dispose()
		{
			lock (m_lock)
			{
				if (m_altitude != null && m_azimuth != null)
				{
					try
					{
						// Make sure the mount is really stationary before we save the position
						Stop();
						m_align.CurrentAzimuth = m_azimuth.GetPosition();
						m_align.CurrentAltitude = m_altitude.GetPosition();
					}
					catch (Exception)
					{
					}
				}

				if (m_comms != null)
					CommsLayer.Close(m_comms.PortName);

				if (m_align != null)
				{
					m_align.Dispose();
					m_align = null;
				}

				m_azimuth = null;
				m_altitude = null;
				m_comms = null;
			}
		}

		/// <summary>
		/// Takes no lock itself; the rates go straight to each axis.
		/// </summary>
		internal void UpdateMovementRates(double altRate, double azRate)
		{
			m_altitude.UpdateMovementRate(altRate);
			m_azimuth.UpdateMovementRate(azRate);
		}

		internal void StartMoving(double altitudeRate, double azimuthRate, bool bForTracking)
		{
			if (!bForTracking)
				SuspendTracking();

			// A zero rate stops that axis instead of starting it at zero speed.
			if (altitudeRate != 0)
				m_altitude.StartMoving(altitudeRate, bForTracking, false);
			else
				m_altitude.Stop();
			
			if (azimuthRate != 0)
				m_azimuth.StartMoving(azimuthRate, bForTracking, false);
			else
				m_azimuth.Stop();			
		}

		private bool IsCurrentlyTracking()
		{
			if (m_tracker == null)
				return false;

			return m_tracker.IsCurrentlyTracking();
		}

		private void SuspendTracking()
		{
			if (m_tracker != null)
				m_tracker.SuspendTracking();
		}

		private double SanitizeAltitude(double p)
		{
			if (p < 0)
				return 0;

			if (p > m_params.AltitudeLimit)
				return m_params.AltitudeLimit;

			return p;
		}

		private AltAzPosition SkyCoordsToMountCoords(AltAzPosition skyPos)
		{
			return m_align.SkyCoordsToMountCoords(skyPos);
		}

		private AltAzPosition MountCoordsToSkyCoords(AltAzPosition mountPos)
		{
			return m_align.MountCoordsToSkyCoords(mountPos);
		}

		private void DisposeOfTracker()
		{
			if (m_tracker != null)
				m_tracker.Dispose();
			m_tracker = null;
		}

		private AxisController BuildAxis(Axis axis)
		{
			if (m_params.UseAccurateSlewing)
				return new AxisControllerWithAccurateGoto(m_comms, axis, m_params.AccurateSlewingMaxRate);

			return new AxisControllerWithBasicGoto(m_comms, axis);
		}

		internal bool IsAxisMoving(Axis axis)
		{
			// Any value other than Altitude reports the azimuth axis.
			if (axis == Axis.Altitude)
				return m_altitude.IsMoving;

			return m_azimuth.IsMoving;
		}
	}
}
