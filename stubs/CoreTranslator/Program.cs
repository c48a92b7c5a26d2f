// Stand-in for CoreTranslator.exe, the translator program that runs the Parasolid kernel, which cannot be had here.
// It reaches back over the IPC channel to the objects that RemoteTranslationProcessService marshals. On import a file
// that it can open becomes one part, named after the file, in the document; on export it writes the names of the
// document's parts to the file, one a line.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Component.Cad.Prc;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.CoreTranslator
{
	static class Program
	{
		// -i "file" -iformat F -pid P -importActionId N, or -o "file" -oformat F -pid P; either with -cache "dir"
		static Int32 Main ( String [ ] args )
			{
			var arguments = new Dictionary<String, String> ( );
			for ( int i = 0; i + 1 < args.Length; i += 2 )
				arguments [ args [ i ] ] = args [ i + 1 ];

			Boolean isImport = arguments.ContainsKey ( "-i" );
			String url = "ipc://RemoteTranslationService_" + arguments [ "-pid" ] + "/" + ( isImport ? "Import" : "Export" );
			ChannelServices.RegisterChannel ( new IpcClientChannel ( ), false );
			var service = (RemoteTranslationProcessService)Activator.GetObject ( typeof ( RemoteTranslationProcessService ), url + "Service.rem" );
			var document = (ICadDocument)Activator.GetObject ( typeof ( CadDocument ), url + "CadDocument.rem" );

			Int32 processId = Process.GetCurrentProcess ( ).Id;
			service.AddProcessId ( processId );
			IOutputArgs result = new CoreOutputArgs { Success = true };
			try
				{
				if ( isImport )
					CPrcModel.AddPartNamedAfterFile ( document, arguments [ "-i" ], Int32.Parse ( arguments [ "-importActionId" ] ) );
				else
					{
					var tracker = (ProgressTracker)Activator.GetObject ( typeof ( ProgressTracker ), url + "ProgressTracker.rem" );
					tracker.SetStatus ( "Translating to " + arguments [ "-oformat" ] );
					File.WriteAllLines ( arguments [ "-o" ], document.GetProduct ( ).Occurrences.Select ( occurrence => occurrence.Part ).Distinct ( ).Select ( part => part.Name ) );
					}
				}
			catch ( Exception e )
				{
				result.Success = false;
				result.ErrorMessage = e.Message;
				}
			service.SetTranslationResult ( result );
			service.RemoveProcessId ( processId );
			return ( result.Success ? 0 : 1 );
			}
	}
}
