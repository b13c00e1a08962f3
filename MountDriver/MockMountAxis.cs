using System;

namespace MountDriver
{
	internal class MockMountAxis
	{
		/// <summary>
		/// 0x800000 is the midpoint of the 24-bit range that the 3-byte hex format carries.
		/// </summary>
		private int PositionCount = 0x800000;

		private bool Direction = true;

		private bool Running;
		private int Rate;
		private DateTime RunningStartedAt;
		private bool HighSpeed;
		DateTime gotoFinishTime = DateTime.MinValue;
		private int GotoDestination;

		private static readonly object m_lock = new object();

		internal string HandleCommand(string command)
		{
			string result;
			lock (m_lock)
			{
				char cCommand = command[0];
				switch (cCommand)
				{
					case 'F':
						result = "=\r";
						break;
					case 'a':
						result = "=1A5020\r";
						break;
					case 'f':
						result = MakeStatus();
						break;
					case 'D':
						result = "=1B0300\r";
						break;
					case 'J':
						// RunningStartedAt is also the clock that goto interpolation uses, so it
						// restarts here in both cases.
						if (gotoFinishTime == DateTime.MinValue)
							Running = true;
						RunningStartedAt = DateTime.Now;
						result = "=\r";
						break;
					case 'G':
						result = PerformSetDirectionCommand(command.Substring(2));
						break;
					case 'I':
						if (Running)
						{
							// the new rate holds from now on, not from the start of the run
							PositionCount += CalculateOffset();
							RunningStartedAt = DateTime.Now;
						}
						// Rate acts as a divisor: at slow speed 19531.25 / Rate counts per second,
						// so Rate 100 gives about 195 counts per second.
						Rate = AxisDriver.Parse3ByteValue(command.Substring(2));
						result = "=\r";
						break;
					case 'S':
						result = DoGoto(command.Substring(2));
						break;
					case 'L':
						result = DoStop();
						break;
					case 'j':
						result = DoGetPosition();
						break;
					default:
						result = "!1\r"; // bad char
						break;
				}
			}
			return result;
		}

		private string DoGetPosition()
		{
			return "=" + AxisDriver.Format3ByteAsHex(PositionCount + CalculateOffset()) + "\r";
		}

		private int CalculateOffset()
		{
			if (Running)
			{
				TimeSpan runningDuration = DateTime.Now - RunningStartedAt;
				return (int)(runningDuration.TotalSeconds * CalculateSteppingRate());
			}

			if (gotoFinishTime != DateTime.MinValue)
			{
				TimeSpan runningDuration = DateTime.Now - RunningStartedAt;
				// Example: 0.5 s into a 1 s goto from 1000 to 3000 gives fraction 0.5 and an
				// offset of 1000.
				double fractionComplete = runningDuration.TotalSeconds / (gotoFinishTime - RunningStartedAt).TotalSeconds;
				// Capping at 1 makes the reported position stop at the destination even before a
				// status poll closes the goto.
				if (fractionComplete > 1)
					fractionComplete = 1;
				return (int)((GotoDestination - PositionCount) * fractionComplete);
			}

			return 0;
		}

		private double CalculateSteppingRate()
		{
			double mult = 1;
			if (!Direction)
				mult = -1;

			if (HighSpeed)
				return mult * 666666.0 / Rate;

			return mult * 19531.25 / Rate;
		}

		private string DoGoto(string where)
		{
			int destination = AxisDriver.Parse3ByteValue(where);
			RunningStartedAt = DateTime.Now;
			gotoFinishTime = DateTime.Now + new TimeSpan(0, 0, 1);
			GotoDestination = destination;
			return "=\r";
		}

		private string DoStop()
		{
			// Folds the goto progress into the base before the goto state is cleared, so a stopped
			// goto stays where it had reached.
			if (!Running && gotoFinishTime != DateTime.MinValue)
				PositionCount += CalculateOffset();
			gotoFinishTime = DateTime.MinValue;
			if (Running)
			{
				DateTime currentTime = DateTime.Now;
				double seconds = (currentTime - RunningStartedAt).TotalSeconds;
				// high speed slews are less responsive than you'd think,
				// so we fudge it to get them closer
				if (HighSpeed)
					seconds = Math.Max(seconds - 1.1, seconds*0.2);
				int offset = (int)(seconds * CalculateSteppingRate());
				Running = false;
				PositionCount += offset;
			}
			return "=\r";
		}

		private string PerformSetDirectionCommand(string p)
		{
			// The argument is a speed digit then a direction digit; "30" means Fast, Positive.
			int direction = int.Parse(p.Substring(1, 1));
			int speed = int.Parse(p.Substring(0, 1));
			Direction = (direction == (int)MountDriver.Direction.Positive);
			HighSpeed = (speed == (int)MotorRate.Fast);
			return "=\r";
		}

		private string MakeStatus()
		{
			string result = "=";
			// Example: fast and reverse give 1+4+2 = 7, so a moving axis reports "=713\r".
			int whatMatters = 1; // forward, slow
			if (HighSpeed)
				whatMatters += 4; // fast
			if (!Direction)
				whatMatters += 2; // reverse
			result += whatMatters.ToString();
			result += (IsRunning() ? "1" : "0"); // 'moving' flag
			result += "3" + "\r";
			return result;
		}

		private bool IsRunning()
		{
			if (Running)
				return true;

			// A status poll is what completes a goto: once its second has passed, the position
			// jumps to the destination and the goto state is cleared.
			if (DateTime.Now < gotoFinishTime)
				return true;

			if (gotoFinishTime != DateTime.MinValue)
				PositionCount = GotoDestination;
			gotoFinishTime = DateTime.MinValue;
			return false;
		}
	}
}
