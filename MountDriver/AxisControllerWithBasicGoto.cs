/*
 * Drives one axis to a target count with the mount's own goto command, so that the final leg
 * approaches from below. MoveToAsync cancels any earlier goto and converts the angle to a count.
 * When the target lies below the current count, it first sends the axis 1000 counts past the
 * target and sets a flag. A one-second timer polls the motor status. Once the motor stops, a
 * flagged move gets a second leg up to the real destination; otherwise the goto ends and the rest
 * time is recorded, all under m_lock.
 */
using System;
using System.Windows.Forms;
using System.Text;
using AstroUtils;

namespace MountDriver
{
	internal class AxisControllerWithBasicGoto : AxisController
	{
		bool m_bNeedToReGotoInPositiveDirection;
		System.Threading.Timer m_timer;
		int m_gotoDestination = -1;

		int m_slewTarget;
		
		public AxisControllerWithBasicGoto(CommsLayer comms, Axis axis)
			: base(comms, axis)
		{
		}

		protected override bool IsGotoInProgress()
		{
			return (m_gotoDestination != -1);
		}

		public override void MoveToAsync(double position)
		{
			lock (m_lock)
			{
				CancelAsyncGoto();
				int iCurrentPos = m_driver.GetAxisPosition();
				if (Math.Abs(iCurrentPos - m_gotoDestination) < 256)
					return;

				m_gotoDestination = CalculatePositionCount(position);
				// Example: current 5000, destination 3000 sends the axis to 2000 first, then to
				// 3000 on a later tick.
				if (iCurrentPos > m_gotoDestination)
				{
					m_bNeedToReGotoInPositiveDirection = true;
					GotoPositionCountAsync(m_gotoDestination - 1000);
				}
				else
				{
					GotoPositionCountAsync(m_gotoDestination);
				}

				m_timer = new System.Threading.Timer(TimerCallBack, null, 1000, 1000);
			}
		}

		private void TimerCallBack(object o)
		{
			try
			{
				lock (m_lock)
				{
					try
					{
						if (m_driver.GetStatus().Running)
							return;

						if (m_bNeedToReGotoInPositiveDirection)
						{
							LogActualAndTarget();
							System.Threading.Thread.Sleep(1000);
							LogActualAndTarget();
							
							m_bNeedToReGotoInPositiveDirection = false;
							GotoPositionCountAsync(m_gotoDestination);
						}
						else
						{
							LogActualAndTarget();
							// Resets m_gotoDestination to -1 and drops the timer, so
							// IsGotoInProgress turns false.
							CancelAsyncGoto();
							m_cameToRestAt = DateTime.Now;
						}
					}
					catch (Exception)
					{
						try
						{
							Stop();
						}
						catch (Exception)
						{
						}
						throw;
					}
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Async Slew Failed");
			}
		}

		protected override void CancelAsyncGoto()
		{
			m_gotoDestination = -1;
			if (m_timer != null)
			{
				m_timer.Dispose();
				m_timer = null;
			}
			m_bNeedToReGotoInPositiveDirection = false;
		}

		private void LogActualAndTarget()
		{
			int iActual = m_driver.GetAxisPosition();
			// Uses the target of the current leg, not the final destination.
			int iTarget = m_slewTarget;
			StringBuilder s = new StringBuilder();
			s.AppendFormat("Slew finished ({3}) - target was {0}, actual pos is {1}, so we missed by {2} ({4})", 
				iTarget, 
				iActual, 
				iActual - iTarget, 
				m_axis, 
				Utils.AngleToDegMinSec((iActual - iTarget) * 360.0 / m_fullRotationCount));
		}

		private void GotoPositionCountAsync(int iDestCount)
		{
			StopMotor();
			m_slewTarget = iDestCount;
			m_driver.SetMotorDirection((int)Direction.Positive, (int)default(MotorRate));
			m_driver.GotoPosition(iDestCount);
			m_driver.RunMotor();
		}
	}
}
