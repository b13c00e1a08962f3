/*
 * Marker attribute with no data, allowed on properties and fields.
 */
using System;

namespace MountDriver
{
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public class PersistAttribute : Attribute
	{
		public PersistAttribute()
		{
		}
	}
}
