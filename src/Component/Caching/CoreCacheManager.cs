using System;

namespace Selmevex.Core.Component.Caching.Interfaces.Manager
{
	public enum ECacheMode
	{
		CacheTypeNone,
	}
}

namespace Selmevex.Core.Component.Caching.Implementation.Manager
{
	using Selmevex.Core.Component.Caching.Interfaces.Manager;
	using Selmevex.Core.Framework.Utility;

	// The product's cache of translated files; marshalled to the translator process
	public class CoreCacheManager : MarshalByRefObject
	{
		public static CoreCacheManager Instance { get; } = new CoreCacheManager ( );

		// no cache is kept here: translated files are not cached
		public ECacheMode GetCacheMode ( )
			{
			return ( ECacheMode.CacheTypeNone );
			}

		public String GetCacheLocation ( )
			{
			return ( ApplicationInfo.GetSelmevexCoreTempDirectoryPath ( ) + "Cache" );
			}
	}
}
