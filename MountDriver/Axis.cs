/*
 * Names the two mount axes, with explicit values 1 and 2.
 */
namespace MountDriver
{
	public enum Axis
	{
		Azimuth = 1,
		Altitude = 2,
	}
}
