/*
 * Helpers that write test input files, read an OBJ file into a new document, find a part by its
 * name and build the lines of a cube OBJ file.
 */
using System;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Tests
{
	// Files the tests make, each in a folder of its own, and the OBJ import they run through
	static class TestFiles
	{
		public static String Write ( String name, params String [ ] lines )
			{
			// Each call makes a new GUID folder under the temp path, so two files with the same
			// name never clash. The "N" format gives 32 hex digits without hyphens.
			String folder = Path.Combine ( Path.GetTempPath ( ), "SelmevexCoreTests", Guid.NewGuid ( ).ToString ( "N" ) );
			Directory.CreateDirectory ( folder );
			String path = Path.Combine ( folder, name );
			File.WriteAllLines ( path, lines );
			return ( path );
			}

		public static ICadDocument ReadObj ( String path, ObjFormatOptions options, out IOutputArgs result )
			{
			ICadDocument document = null;
			// The document starts null and ReadObjFile fills it through ref.
			result = new ObjReader ( ).ReadObjFile ( path, ref document, 7, options );
			return ( document );
			}

		public static ICadPart Part ( ICadDocument document, String name )
			{
			// Single throws when no occurrence or more than one occurrence has that part name.
			return ( document.GetProduct ( ).Occurrences.Single ( occurrence => occurrence.Part.Name == name ).Part );
			}

		// A unit cube of six quads wound outwards, less the sides named
		public static String [ ] Cube ( params String [ ] missingSides )
			{
			// Faces and names line up by index, e.g. "f 1 2 6 5" is front.
			String [ ] sides = { "f 1 4 3 2", "f 5 6 7 8", "f 1 2 6 5", "f 3 4 8 7", "f 1 5 8 4", "f 2 3 7 6" };
			String [ ] names = { "bottom", "top", "front", "back", "left", "right" };
			// Vertices 1–4 sit at z 0 and 5–8 at z 1; Cube("top") gives these ten lines plus five
			// faces.
			return ( new [ ] { "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1", "v 0 1 1", "g cube", "usemtl Color:0:255:0:255" }
				.Concat ( sides.Where ( ( side, i ) => missingSides.Contains ( names [ i ] ) == false ) ).ToArray ( ) );
			}
	}
}
