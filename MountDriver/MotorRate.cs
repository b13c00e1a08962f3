/*
 * Motor speed codes; the simulated axis treats Fast (3) as high speed.
 */
namespace MountDriver
{
	public enum MotorRate
	{
		Normal = 1,
		Fast = 3,
		Goto = 4
	}
}
