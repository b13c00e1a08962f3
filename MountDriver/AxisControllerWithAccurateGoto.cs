using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using AstroUtils;

namespace MountDriver
{
	/// <summary>
	/// A goto made of timed runs. Each step measures the position, runs at a computed speed for the
	/// expected time, then stops and measures again. It ends after 8 steps or once close enough.
	/// </summary>
	internal class AxisControllerWithAccurateGoto : AxisController
	{
		private int m_targetPos;
		private bool m_bGotoInProgress;
		private System.Threading.Timer m_timer;
		private int m_iStep;
		private DateTime m_lastStepStart;
		private DateTime m_lastStepStop;
		private int m_iLastPos;
		private int m_iMaxRate;
		private int m_iPositiveMoveCount;

		public AxisControllerWithAccurateGoto(CommsLayer comms, Axis axis, int iMaxRate)
			: base(comms, axis)
		{
			m_iMaxRate = iMaxRate;
		}

		public override void MoveToAsync(double position)
		{
			lock (m_lock)
			{
				CancelAsyncGoto();
				m_targetPos = CalculatePositionCount(position);
				m_iStep = 0;
				// Each goto starts with step 0 and no positive travel counted.
				m_iPositiveMoveCount = 0;

				StartGotoStep();
			}
		}

		protected override bool IsGotoInProgress()
		{
			return m_bGotoInProgress;
		}

		protected override void CancelAsyncGoto()
		{
			DisposeOfTimer();
			StopMotor();
			m_bGotoInProgress = false;
			m_targetPos = -1;
		}

		private void DisposeOfTimer()
		{
			if (m_timer != null)
			{
				m_timer.Dispose();
				m_timer = null;
			}
		}

		private bool StartGotoStep()
		{
			m_iStep++;

			int iCurrentPos = GetAccurateCurrentPosition();

			int iPositiveMove = iCurrentPos - m_iLastPos;
			// This accumulates counts moved in the positive direction and resets on any negative
			// movement. Finishing therefore needs a final approach from below.
			if (iPositiveMove >= 0)
				m_iPositiveMoveCount += iPositiveMove;
			else
				m_iPositiveMoveCount = 0;

			LogLastStepActuals(iCurrentPos);

			int iOffset = m_targetPos - iCurrentPos;
			if (HasSlewFinished(iOffset))
				return DealWithReachedTarget(iCurrentPos);

			SetupNextStep(iCurrentPos, iOffset);
			m_iLastPos = iCurrentPos;
			return true;
		}

		private bool HasSlewFinished(int iOffset)
		{
			// Past 8 steps the goto ends wherever the axis is.
			if (m_iStep > 8)
				return true;

			// Finishing needs an offset within 24 counts and more than 128 counts of positive
			// travel since the last reversal, so backlash is taken up.
			return (Math.Abs(iOffset) <= 24) && (m_iPositiveMoveCount > 128);
		}

		private void SetupNextStep(int iCurrentPos, int iOffset)
		{
			m_bGotoInProgress = true;

			// Negative moves overshoot by 512 counts, so the next step comes back in the positive
			// direction. Example: an offset of -100 runs -612.
			if (iOffset < 0)
				iOffset -= 512;

			double degreesToMove = iOffset * 360.0 / FullRotationCount;
			double targetSiderealMultiple = CalculateRequiredSpeed(degreesToMove);

			// The time is the distance divided by degrees per second at that multiple of sidereal
			// rate. Example: twice the multiple halves the time.
			double expectedTime = Math.Abs(degreesToMove) / (targetSiderealMultiple * 360.0 / AstroConstants.SecondsInSiderealDay);
			AdjustTimeAndSpeed(ref targetSiderealMultiple, ref expectedTime);

			LogStepInfo(iCurrentPos, degreesToMove, targetSiderealMultiple, expectedTime);

			StartMoving(iOffset > 0 ? targetSiderealMultiple : -targetSiderealMultiple, false, true);

			m_lastStepStart = DateTime.Now;
			// This is a one-shot timer, and OnTimer starts the next step.
			m_timer = new System.Threading.Timer(OnTimer, null, (int)(expectedTime * 1000.0), Timeout.Infinite);
		}

		private void LogLastStepActuals(int iCurrentPos)
		{
		}

		private bool DealWithReachedTarget(int iCurrentPos)
		{
			m_bGotoInProgress = false;
			StringBuilder s = new StringBuilder();
			s.AppendFormat("Accurate Goto Complete - target was {0}, got to {1}, delta is {2}",
				m_targetPos,
				iCurrentPos,
				Utils.AngleToDegMinSec((iCurrentPos - m_targetPos) * 360.0 / FullRotationCount));
			
			return false;
		}

		private static void AdjustTimeAndSpeed(ref double targetSiderealMultiple, ref double expectedTime)
		{
			if (targetSiderealMultiple > 32)
			{
				// Above around 32x sidereal the actual rate differs from the expected
				// rate, so we allow extra time - a little more still below 200x.
				expectedTime += 0.9;
				if (targetSiderealMultiple < 200)
					expectedTime += 0.05;
			}

			// Makes sure we don't overrun the serial buffer - we need to wait for at least 100ms between commands
			// if we know that we're not going to take 100ms, we reduce the rate to make it take longer, and calculate time accordingly
			if (expectedTime < 0.1)
			{
				// Halving the rate and doubling the time keep the distance the same.
				expectedTime *= 2.0;
				targetSiderealMultiple /= 2.0;
			}
		}

		private void LogStepInfo(int iCurrentPos, double dDegreesToMove, double targetSiderealMultiple, double expectedTime)
		{
			StringBuilder s = new StringBuilder();
			s.AppendFormat(
				"Accurate Goto : Step {0} - current pos = {1}, target pos = {2}, need to move {5} degrees ({6} counts)\r\n." +
				"Running at {3:0.0} x Sidereal for {4:0.000} s",
				m_iStep, iCurrentPos, m_targetPos, targetSiderealMultiple, expectedTime, dDegreesToMove.ToString("0.000"), m_targetPos - iCurrentPos);
		}

		private double CalculateRequiredSpeed(double dDegreesToMove)
		{
			// This is the multiple of sidereal rate that covers the distance in about one second.
			// It is capped at m_iMaxRate, halved after step 4, sanitised, then raised to at least
			// 16.
			double dTargetSiderealMultiple = Math.Abs(dDegreesToMove / 360 * AstroConstants.SecondsInSiderealDay);
			if (dTargetSiderealMultiple > m_iMaxRate)
				dTargetSiderealMultiple = m_iMaxRate;

			if (m_iStep > 4)
				dTargetSiderealMultiple /= 2;

			dTargetSiderealMultiple = SanitiseRate(dTargetSiderealMultiple);
			if (dTargetSiderealMultiple < 16)
				dTargetSiderealMultiple = 16;

			return dTargetSiderealMultiple;
		}

		private void OnTimer(object oData)
		{
			try
			{
				lock (m_lock)
				{
					try
					{
						StopMotor();
                        m_lastStepStop = DateTime.Now;
						DisposeOfTimer();
						StartGotoStep();
					}
					catch (Exception)
					{
						try
						{
							StopMotor();
							DisposeOfTimer();
						}
						catch (Exception)
						{
						}
						// The rethrow reaches the outer catch, which shows a message box instead
						// of letting the exception end the process from the timer thread.
						throw;
					}
				}
			}
			catch (Exception e)
			{
				MessageBox.Show(e.Message, "Accurate Slew Failed");
			}
		}

		private int GetAccurateCurrentPosition()
		{
			// we sometimes seem to get a long response just after
			// we call StopMotor - to be sure, we read the position
			// until we get the same reading back twice,
			// because it takes at least 50 ms between readings
			// we don't run the risk of getting the same reading back twice erroneously.
			int iLast = -1;
			// This never returns while readings keep changing.
			while (true)
			{
				int iPos = m_driver.GetAxisPosition();
				if (iPos == iLast)
					return iPos;
				iLast = iPos;
				Thread.Sleep(50);
			}
		}
	}
}
