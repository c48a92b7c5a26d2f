/*
 * Tests the OBJ reader on files written to disk. It covers how groups, materials, normals and
 * slashed indices become parts and coloured meshes, along with failure messages and detection of
 * the Rentero header. It also checks a culture-independent write and read-back, and the mesh
 * options for welding, face splitting, body healing and shared normals. Two helpers expand strip
 * faces into triangles and map each triangle vertex to its position, because vertex and position
 * indices are kept in separate lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Core.Tests
{
	public class ObjReaderTests
	{
		static Int32 TriangleCount ( IPartMesh mesh )
			{
			return ( mesh.TriStripFaceList.Sum ( face => face.Triangles ( ).Count ( ) ) );
			}

		/// <summary>
		/// Each vertex index goes through Vertex2PositionMap, since a mesh vertex and its position
		/// are indexed separately.
		/// </summary>
		static IEnumerable<Coords3f> TrianglePositions ( IPartMesh mesh )
			{
			return ( mesh.TriStripFaceList.SelectMany ( face => face.Triangles ( ) ).SelectMany ( t => t ).Select ( v => mesh.PositionList [ mesh.Vertex2PositionMap [ v ] ] ) );
			}

		[Fact]
		public void ImportsGroupsAsPartsOfATopAssemblyWithMeshesAndColours ( )
			{
			// Two groups become two parts under one assembly named after the file. base uses the
			// inline Color form with 0–255 channels, so 255 maps to 1, and top uses a material
			// from the library file written next to it.
			String path = TestFiles.Write ( "model.obj", "mtllib model.mtl", "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 1", "v 1 0 1", "v 1 1 1",
				"g base", "usemtl Color:255:0:0:255", "f 1 2 3 4", "g top", "usemtl blue", "f 5 6 7" );
			File.WriteAllLines ( Path.Combine ( Path.GetDirectoryName ( path ), "model.mtl" ), new [ ] { "newmtl blue", "Kd 0 0 1", "d 0.5" } );
			IOutputArgs result;
			ICadDocument document = TestFiles.ReadObj ( path, new ObjFormatOptions { objFileUnitsToMeters = 0.001f }, out result );

			Assert.True ( result.Success, result.ErrorMessage );
			CadInstance top = Assert.Single ( document.GetProduct ( ).RootAssembly.Instances );
			Assert.Equal ( "model.obj", ( (ICadAssembly)top.ReferencedEntity ).Name );
			Assert.Equal ( new [ ] { "model.obj/base", "model.obj/top" }, document.GetProduct ( ).Occurrences.Select ( o => String.Join ( "/", o.Path.Select ( i => i.Name ) ) ) );
			IPartMesh baseMesh = TestFiles.Part ( document, "base" ).Mesh, topMesh = TestFiles.Part ( document, "top" ).Mesh;
			// The quad splits into two triangles, and the triangle stays one.
			Assert.Equal ( 2, TriangleCount ( baseMesh ) );
			Assert.Equal ( 1, TriangleCount ( topMesh ) );
			// Scaling by 0.001 turns v 1 1 0 into (0.001, 0.001, 0).
			Assert.Contains ( new Coords3f ( 0.001f, 0.001f, 0 ), TrianglePositions ( baseMesh ) );
			Assert.Equal ( new Color4f ( 1, 0, 0, 1 ), baseMesh.TriStripFaceList [ 0 ].Color );
			// Blue's Kd gives the colour, and d 0.5 gives the alpha.
			Assert.Equal ( new Color4f ( 0, 0, 1, 0.5 ), topMesh.TriStripFaceList [ 0 ].Color );
			// The import report is looked up under action id 7, where the object's processing is
			// logged.
			Assert.Contains ( "Processing object: model.obj", document.GetImportExportReport ( 7 ).LogLines );
			}

		[Fact]
		public void ReadsNormalsTexturesSlashedFacesVerticesBetweenFacesAndAMaterialBeforeTheGroups ( )
			{
			String path = TestFiles.Write ( "n.obj", "mtllib n.mtl", "usemtl blue", "v 0 0 0", "v 1 0 0", "v 1 1 0", "vn 0 0 1", "vt 0 0",
				"g n", "usemtl Color:9:9:9:255", "f 1/1/1 2/1/1 3/1/1", "v 2 0 0", "f 2//1 4//1 3//1" );
			File.WriteAllLines ( Path.Combine ( Path.GetDirectoryName ( path ), "n.mtl" ), new [ ] { "newmtl blue", "Kd 0 0 1" } );
			IOutputArgs result;
			ICadDocument document = TestFiles.ReadObj ( path, new ObjFormatOptions { objFileUnitsToMeters = 1 }, out result );
			Assert.True ( result.Success, result.ErrorMessage );
			IPartMesh mesh = TestFiles.Part ( document, "n" ).Mesh;
			Assert.Equal ( 2, TriangleCount ( mesh ) );
			// The x values trace the two faces: vertices 1, 2, 3 give 0, 1, 1, and vertices 2, 4,
			// 3 give 1, 2, 1, where vertex 4 is the one declared after the first face.
			Assert.Equal ( new [ ] { 0f, 1, 1, 1, 2, 1 }, TrianglePositions ( mesh ).Select ( p => p.x ) );
			}

		[Fact]
		public void FailsOnAMissingFileAndOnAnUnknownMaterial ( )
			{
			IOutputArgs result;
			TestFiles.ReadObj ( Path.Combine ( Path.GetTempPath ( ), "no-such-file.obj" ), new ObjFormatOptions ( ), out result );
			Assert.False ( result.Success );
			Assert.Contains ( "no-such-file.obj", result.ErrorMessage );

			// The material is named only in a usemtl line, with no library to define it, so the
			// read fails with that line quoted.
			TestFiles.ReadObj ( TestFiles.Write ( "m.obj", "v 0 0 0", "g a", "usemtl chrome" ), new ObjFormatOptions ( ), out result );
			Assert.False ( result.Success );
			Assert.Equal ( "Unrecognized color/material: usemtl chrome", result.ErrorMessage );
			}

		[Fact]
		public void TellsARenteroObjFile ( )
			{
			Boolean isRentero;
			// Success reports whether the file could be read, and the out flag reports the header
			// test; a missing file gives Success false.
			Assert.True ( ObjReader.IsRenteroObjFile ( TestFiles.Write ( "r.obj", "# Rentero Proprietary Data | IVT OBJ Version 1.0", "v 0 0 0" ), out isRentero ).Success );
			Assert.True ( isRentero );
			Assert.True ( ObjReader.IsRenteroObjFile ( TestFiles.Write ( "o.obj", "# another", "v 0 0 0" ), out isRentero ).Success );
			Assert.False ( isRentero );
			Assert.False ( ObjReader.IsRenteroObjFile ( Path.Combine ( Path.GetTempPath ( ), "no-such-file.obj" ), out isRentero ).Success );
			}

		[Fact]
		public void WritesAGroupThatReadsBackWithTheSameTriangles ( )
			{
			IOutputArgs result;
			ICadDocument document = TestFiles.ReadObj ( TestFiles.Write ( "cube.obj", TestFiles.Cube ( ) ), new ObjFormatOptions { objFileUnitsToMeters = 1 }, out result );
			IPartMesh mesh = TestFiles.Part ( document, "cube" ).Mesh;
			String written = TestFiles.Write ( "written.obj" );
			CultureInfo culture = CultureInfo.CurrentCulture;
			// Writing under a culture with a decimal comma checks that the written numbers still
			// parse on reading.
			CultureInfo.CurrentCulture = new CultureInfo ( "de-DE" );
			ObjReader.WriteGroupToFile ( written, (PartMesh)mesh, new ObjGroup { name = "copy", color = new Color4f ( 0, 1, 0 ) } );
			CultureInfo.CurrentCulture = culture;

			Boolean isRentero;
			ObjReader.IsRenteroObjFile ( written, out isRentero );
			// The writer marks its output with the Rentero header.
			Assert.True ( isRentero );
			// Read back with another unit factor, the triangles must still equal the original's
			// within 1e-5.
			ICadDocument readBack = TestFiles.ReadObj ( written, new ObjFormatOptions { objFileUnitsToMeters = 0.0254f }, out result );
			Assert.True ( result.Success, result.ErrorMessage );
			IPartMesh copy = TestFiles.Part ( readBack, "copy" ).Mesh;
			Assert.Equal ( TrianglePositions ( mesh ).Select ( p => new [ ] { p.x, p.y, p.z } ), TrianglePositions ( copy ).Select ( p => new [ ] { p.x, p.y, p.z } ), new CoordsComparer ( ) );
			Assert.Equal ( new Color4f ( 0, 1, 0 ), copy.TriStripFaceList [ 0 ].Color );
			}

		class CoordsComparer : IEqualityComparer<Single [ ]>
		{
			public Boolean Equals ( Single [ ] a, Single [ ] b )
				{
				return ( a.Zip ( b, ( x, y ) => Math.Abs ( x - y ) < 1e-5 ).All ( same => same ) );
				}

			public Int32 GetHashCode ( Single [ ] a )
				{
				// A constant hash makes every comparison fall through to Equals, which a tolerance
				// comparer needs because near-equal arrays would hash differently.
				return ( 0 );
				}
		}

		[Fact]
		public void WeldsVerticesCloserThanTheThreshold ( )
			{
			// Vertex 4 lies 0.05 mm from vertex 1 at unit scale, inside the 0.1 mm threshold, so
			// welding removes exactly one position and keeps both triangles.
			String path = TestFiles.Write ( "weld.obj", "v 0 0 0", "v 1 0 0", "v 0 1 0", "v 0.00005 0 0", "v 1 1 0", "g w", "usemtl Color:9:9:9:255", "f 1 2 3", "f 4 5 2" );
			IOutputArgs result;
			Int32 plain = TestFiles.Part ( TestFiles.ReadObj ( path, new ObjFormatOptions { objFileUnitsToMeters = 1 }, out result ), "w" ).Mesh.PositionList.Count;
			IPartMesh welded = TestFiles.Part ( TestFiles.ReadObj ( path, new ObjFormatOptions { objFileUnitsToMeters = 1, weldVerticesThresholdInMm = 0.1f }, out result ), "w" ).Mesh;
			Assert.Equal ( plain - 1, welded.PositionList.Count );
			Assert.Equal ( 2, TriangleCount ( welded ) );
			}

		[Fact]
		public void SplitsFacesAtTheBreakAngle ( )
			{
			String path = TestFiles.Write ( "cube.obj", TestFiles.Cube ( ) );
			IOutputArgs result;
			// At 30 degrees every right-angled cube edge breaks, giving six faces, each with a
			// single axis-aligned normal; without the option the cube stays one face.
			IPartMesh split = TestFiles.Part ( TestFiles.ReadObj ( path, new ObjFormatOptions { objFileUnitsToMeters = 1, faceBreakAngleInDegrees = 30 }, out result ), "cube" ).Mesh;
			Assert.Equal ( 6, split.FaceCount );
			var sideNormals = split.TriStripFaceList.Select ( face => face.StripData.SelectMany ( s => s.vertexList ).Select ( v => split.NormalList [ split.Vertex2NormalMap [ v ] ] ).Distinct ( ).Single ( ) );
			Assert.Equal ( new HashSet<String> { "(-1,0,0)", "(0,-1,0)", "(0,0,-1)", "(0,0,1)", "(0,1,0)", "(1,0,0)" }, new HashSet<String> ( sideNormals.Select ( n => "(" + n.x + "," + n.y + "," + n.z + ")" ) ) );
			Assert.Equal ( 1, TestFiles.Part ( TestFiles.ReadObj ( path, new ObjFormatOptions { objFileUnitsToMeters = 1 }, out result ), "cube" ).Mesh.FaceCount );
			}

		[Fact]
		public void BodyHealingClosesPlanarHolesAndTheOthersWhenAsked ( )
			{
			IOutputArgs result;
			// Healing closes the planar hole, giving 12 triangles, two per square side, and the
			// part gains a body.
			ICadPart healed = TestFiles.Part ( TestFiles.ReadObj ( TestFiles.Write ( "open.obj", TestFiles.Cube ( "top" ) ), new ObjFormatOptions { objFileUnitsToMeters = 1, bodyHealingOption = true }, out result ), "cube" );
			Assert.Equal ( 12, TriangleCount ( healed.Mesh ) );
			Assert.True ( healed.HasBody );

			// Lifting one corner to z = 1.5 makes the hole non-planar, so plain healing leaves it
			// open with 10 triangles; fillRemainingLoops fills it, and the part gets a body.
			String bent = TestFiles.Write ( "bent.obj", TestFiles.Cube ( "top" ).Select ( line => line == "v 1 1 1" ? "v 1 1 1.5" : line ).ToArray ( ) );
			ICadPart open = TestFiles.Part ( TestFiles.ReadObj ( bent, new ObjFormatOptions { objFileUnitsToMeters = 1, bodyHealingOption = true }, out result ), "cube" );
			Assert.Equal ( 10, TriangleCount ( open.Mesh ) );
			Assert.False ( open.HasBody );
			ICadPart filled = TestFiles.Part ( TestFiles.ReadObj ( bent, new ObjFormatOptions { objFileUnitsToMeters = 1, bodyHealingOption = true, fillRemainingLoops = true }, out result ), "cube" );
			Assert.True ( filled.HasBody );
			}

		[Fact]
		public void BodyHealingFailsOnAnEdgeOfThreeTrianglesAndTheImportGoesOn ( )
			{
			// The edge from vertex 1 to vertex 2 is shared by all three triangles, which healing
			// cannot close. It logs the failure, the import still succeeds, and the mesh keeps its
			// 3 triangles.
			String path = TestFiles.Write ( "fin.obj", "v 0 0 0", "v 1 0 0", "v 0 1 0", "v 0 -1 0", "v 0 0 1", "g fin", "usemtl Color:9:9:9:255", "f 1 2 3", "f 2 1 4", "f 1 2 5" );
			IOutputArgs result;
			ICadDocument document = TestFiles.ReadObj ( path, new ObjFormatOptions { objFileUnitsToMeters = 1, bodyHealingOption = true }, out result );
			Assert.True ( result.Success, result.ErrorMessage );
			Assert.Contains ( document.GetImportExportReport ( 7 ).LogLines, line => line.StartsWith ( "Triangulation Failed" ) );
			Assert.Equal ( 3, TriangleCount ( TestFiles.Part ( document, "fin" ).Mesh ) );
			}

		[Fact]
		public void ShareFaceNormalsSmoothsAndMergesTheVerticesOfAFace ( )
			{
			String path = TestFiles.Write ( "fold.obj", "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 1", "g fold", "usemtl Color:9:9:9:255", "f 1 2 3", "f 1 3 4" );
			IOutputArgs result;
			IPartMesh mesh = ObjReader.ShareFaceNormals ( TestFiles.Part ( TestFiles.ReadObj ( path, new ObjFormatOptions { objFileUnitsToMeters = 1 }, out result ), "fold" ).Mesh );

			// Merging leaves one vertex per position on the face, four in all.
			List<Int32> vertices = mesh.TriStripFaceList [ 0 ].StripData.SelectMany ( s => s.vertexList ).Distinct ( ).ToList ( );
			Assert.Equal ( 4, vertices.Count );
			// Triangle 1 has normal (0,0,1), and triangle 2, from the cross product of (1,1,0) and
			// (0,1,1), has (1,-1,1). The shared positions 0 and 2 get the normalized sum of
			// (0,0,1) and the normalized (1,-1,1).
			Coords3f expected = Vector3f.Normalize ( Vector3f.Plus ( new Coords3f ( 0, 0, 1 ), Vector3f.Normalize ( new Coords3f ( 1, -1, 1 ) ) ) );
			foreach ( Int32 v in vertices.Where ( v => mesh.Vertex2PositionMap [ v ] == 0 || mesh.Vertex2PositionMap [ v ] == 2 ) )
				Assert.Equal ( expected, mesh.NormalList [ mesh.Vertex2NormalMap [ v ] ] );
			}
	}
}
