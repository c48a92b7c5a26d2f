using System;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting.Lifetime;

namespace Selmevex.Core.Framework.Utility
{
	public interface IOutputArgs
	{
		Boolean Success { get; set; }
		String ErrorMessage { get; set; }
	}

	[Serializable]
	public class CoreOutputArgs : IOutputArgs
	{
		public Boolean Success { get; set; }
		public String ErrorMessage { get; set; }
	}

	// Marshalled to the translator process, which reports its progress through it
	public class ProgressTracker : MarshalByRefObject
	{
		public String Status { get; private set; }

		public void SetStatus ( String status )
			{
			this.Status = status;
			}
	}

	public static class ApplicationInfo
	{
		public static String GetSelmevexCoreTempDirectoryPath ( )
			{
			String path = Path.Combine ( Path.GetTempPath ( ), "SelmevexCore" ) + Path.DirectorySeparatorChar;
			Directory.CreateDirectory ( path );
			return ( path );
			}
	}

	public static class MultiFilenameHelpers
	{
		public static String GetFilenameTextForUserPresentation ( String fileName )
			{
			return ( Path.GetFileName ( fileName ) );
			}
	}

	public static class CoreFileUtility
	{
		// The path of the product's library where it was installed (not a shadow copy): the product's binaries stand in its folder
		public static String GetRootPath ( )
			{
			return ( new Uri ( Assembly.GetExecutingAssembly ( ).CodeBase ).LocalPath );
			}
	}

	// Keeps the leases of the objects marshalled to another process alive while it is registered with them
	public class RemoteObjectSponsor : MarshalByRefObject, ISponsor
	{
		public TimeSpan Renewal ( ILease lease )
			{
			return ( lease.InitialLeaseTime );
			}
	}
}
