// Stand-in for the licence server, which cannot be had here: it refuses every feature.
using System;

namespace Selmevex.Core.Framework.Licensing
{
	public static class LicenseServer
	{
		public static Boolean IsFeatureLicensed ( String feature )
			{
			return ( false );
			}
	}
}
