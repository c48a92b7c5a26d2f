/*
 * Checks that the font reader turns a string into one polyline group in a shared primitive store,
 * placed by the font grid, the requested height, each character's index and the two supplied axes.
 * A string containing any character the font lacks adds nothing.
 */
using System;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Primitives;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Core.Tests
{
	public class CatiaFontReaderTests
	{
		class FontInfo : IFontInfo
		{
			public Double Height { get; set; }
		}

		/// <summary>
		/// Written once and shared by both tests; the second character's data is split over two
		/// lines.
		/// </summary>
		static readonly String FontFile = TestFiles.Write ( "font.txt", "/ a CATIA stroke font", "/ grid", "10 20",
			"0x0041 0 0 5 10 5 -10 128 0 -8 5 6 0 ;", "",
			"0x0042 0 0", "0 10 ;" );

		[Fact]
		public void DrawsTextAsPolylinesPlacedByTheGridHeightIndexPositionAndAxes ( )
			{
			var primitives = new Primitives ( );
			// A vertex added beforehand shifts every new index by one, so the checks below resolve
			// indices through the shared vertex list rather than assuming they start at 0.
			primitives.AddVertex ( new Coords3f ( 9, 9, 9 ) );
			var red = new Color4f ( 1, 0, 0 );

			Boolean drawn = new CatiaFontReader ( FontFile ).TextToPolylines ( "AB", new Vector3d ( 100, 0, 0 ), new FontInfo { Height = 2 },
				new Vector3d ( 0, 1, 0 ), new Vector3d ( -1, 0, 0 ), red, primitives );

			Assert.True ( drawn );
			IPrimitiveGroup group = Assert.Single ( primitives.Groups );
			Assert.Equal ( PrimitiveType.PolyLine, group.Type );
			Assert.Equal ( red, group.Color );
			Assert.Equal ( new [ ] { 3, 2, 2 }, group.IndexLists.Select ( list => list.Count ) );
			Func<Int32, Int32, String> point = ( line, k ) =>
				{
				Coords3f p = primitives.Vertices [ group.IndexLists [ line ] [ k ] ];
				// Coordinates are compared as text rounded to three decimals, which absorbs
				// single-precision error.
				return ( String.Format ( "{0:0.###} {1:0.###} {2:0.###}", p.x, p.y, p.z ) );
				};
			Assert.Equal ( "100 0 0", point ( 0, 0 ) );
			Assert.Equal ( "99 0.5 0", point ( 0, 1 ) );
			Assert.Equal ( "100 1 0", point ( 0, 2 ) );
			Assert.Equal ( "99.5 0.2 0", point ( 1, 0 ) );
			Assert.Equal ( "99.5 0.8 0", point ( 1, 1 ) );
			Assert.Equal ( "100 1 0", point ( 2, 0 ) );
			Assert.Equal ( "99 1 0", point ( 2, 1 ) );
			}

		[Fact]
		public void TextWithACharacterTheFontLacksIsNotDrawn ( )
			{
			var primitives = new Primitives ( );
			var reader = new CatiaFontReader ( FontFile );
			Func<String, Boolean> draw = text => reader.TextToPolylines ( text, new Vector3d ( ), new FontInfo { Height = 2 },
				new Vector3d ( 1, 0, 0 ), new Vector3d ( 0, 1, 0 ), new Color4f ( 1, 0, 0 ), primitives );
			// Nothing from "A" survives when "Z" is missing: the whole string is rejected before
			// any vertex is added.
			Assert.False ( draw ( "AZ" ) );
			Assert.Empty ( primitives.Vertices );
			Assert.True ( draw ( "B" ) );
			Assert.Equal ( 2, primitives.Vertices.Count );
			}
	}
}
