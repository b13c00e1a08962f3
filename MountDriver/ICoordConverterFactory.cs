/*
 * Lets the mount controller obtain sky coordinate converters on demand.
 */
using AstroUtils;

namespace MountDriver
{
	public interface ICoordConverterFactory
	{
		SkyCoordConverter CreateCoordConverter();
	}
}
