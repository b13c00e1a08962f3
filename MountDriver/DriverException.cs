/*
 * Holds the mount error codes and the exception that carries them. The code is stored as a plain
 * int, so a caller can read it without the enum.
 */
using System;

namespace MountDriver
{
	public enum MountErrorCodes
	{
		InvalidAxis = 0,
		BadParameter = 1,
		NoDataAvailable = 2,
		HardwareProblem = 3,
		InvalidOperation = 4,
		ValueNotSet = 5,
		ValueOutsideBounds = 6,
	}

	public class DriverException : Exception
	{
		public int ErrorCode;

		public DriverException(string message, MountErrorCodes errorCode)
			: base (message)
		{
			ErrorCode = (int)errorCode;
		}

		public DriverException(string message, MountErrorCodes errorCode, Exception innerException)
			: base (message, innerException)
		{
			ErrorCode = (int)errorCode;
		}
	}
}
