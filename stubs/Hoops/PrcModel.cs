// Stand-in for HOOPS Exchange, the library that reads CATIA and STEP files into PRC models, which cannot be had here.
// It reads no geometry: a file that it can open becomes one part, named after the file, in the document.
using System;
using System.IO;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Cad.Prc
{
	public class CPrcModel
	{
		public Int32 StartUp ( )
			{
			return ( 0 );
			}

		public IOutputArgs ReadCadFile ( String fileName, ImportOptions importOptions, EInteropFormats format, ref ICadDocument cadDocument, Int32 importActionId, String cacheFolder, ImportExportReport report )
			{
			try
				{
				AddPartNamedAfterFile ( cadDocument, fileName, importActionId );
				}
			catch ( IOException e )
				{
				return ( new CoreOutputArgs { Success = false, ErrorMessage = e.Message } );
				}
			if ( report != null )
				report.AddLogLine ( "Read " + Path.GetFileName ( fileName ) );
			return ( new CoreOutputArgs { Success = true } );
			}

		public void ShutDown ( )
			{
			}

		// Opens the file, and adds a part named after it under the document's root
		public static void AddPartNamedAfterFile ( ICadDocument cadDocument, String fileName, Int32 importActionId )
			{
			using ( File.OpenRead ( fileName ) )
				{
				}
			CadProduct product = cadDocument.GetProduct ( );
			ICadAssembly root = product.RootAssembly ?? product.CreateRootAssembly ( );
			ICadPart part = product.CreateCadPart ( );
			part.Name = Path.GetFileNameWithoutExtension ( fileName );
			part.ResetPublishedName ( part.Name );
			part.ActionId = importActionId;
			CadInstance instance = product.CreateCadInstance ( );
			instance.ReferencedEntity = part;
			instance.Name = part.Name;
			instance.ResetPublishedName ( part.Name );
			instance.ActionId = importActionId;
			root.AddInstance ( instance );
			}
	}

	public class CatiaPrcModel : CPrcModel
	{
	}

	public class STEPPrcModel : CPrcModel
	{
	}
}
