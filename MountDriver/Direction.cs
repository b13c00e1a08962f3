/*
 * Motor direction values, passed as integers to the axis driver.
 */
namespace MountDriver
{
	public enum Direction
	{
		Positive = 0,
		Negative = 1,
	}
}
