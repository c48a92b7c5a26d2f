// Imports the OBJ file named on the command line and prints each part occurrence, then the import report.
// Usage: mono ObjImportExample.exe file.obj [unitsToMeters]
using System;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Examples
{
	/// <summary>
	/// Takes an OBJ path and an optional scale, and turns the import into console lines and an exit
	/// code.
	/// </summary>
	static class Program
	{
		static Int32 Main ( String [ ] args )
			{
			if ( args.Length < 1 )
				{
				Console.Error.WriteLine ( "usage: ObjImportExample.exe file.obj [unitsToMeters]" );
				// Exit code 2 is kept for a missing argument, apart from 1 for a failed import.
				return ( 2 );
				}
			// The scale is parsed with the invariant culture, so "0.001" reads the same in any
			// locale; text that is not a number throws. Without the argument the scale is 1.
			var options = new ObjFormatOptions { objFileUnitsToMeters = args.Length > 1 ? Single.Parse ( args [ 1 ], CultureInfo.InvariantCulture ) : 1 };
			ICadDocument document = null;
			// The document starts null and is passed by ref. The action id 1 given here is the one
			// the report is looked up by at the end.
			IOutputArgs result = new ObjReader ( ).ReadObjFile ( args [ 0 ], ref document, 1, options );
			if ( result.Success == false )
				Console.WriteLine ( "Import failed: " + result.ErrorMessage );

			foreach ( CadOccurrence occurrence in document.GetProduct ( ).Occurrences )
				{
				// Each strip of n vertices adds n-2 triangles, so a face with one five-vertex
				// strip counts 3.
				Int32 triangles = occurrence.Part.Mesh.TriStripFaceList.Sum ( face => face.Triangles ( ).Count ( ) );
				// The colour shown is the first face's; a part with no faces shows the default
				// colour, all four channels 0.
				var color = occurrence.Part.Mesh.TriStripFaceList.Select ( face => face.Color ).FirstOrDefault ( );
				// The path shows instance names joined by "/", and each channel is printed with at
				// most three decimals.
				Console.WriteLine ( "{0}: {1} triangles, colour {2:0.###} {3:0.###} {4:0.###} {5:0.###}",
					String.Join ( "/", occurrence.Path.Select ( instance => instance.Name ) ), triangles, color.R, color.G, color.B, color.A );
				}
			foreach ( String line in document.GetImportExportReport ( 1 ).LogLines )
				Console.WriteLine ( line );
			// Exits with 0 on success and 1 on failure, after printing whatever the document
			// holds.
			return ( result.Success ? 0 : 1 );
			}
	}
}
