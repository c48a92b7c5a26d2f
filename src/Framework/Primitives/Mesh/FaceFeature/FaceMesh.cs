/*
 * Regroups a mesh's triangles into new faces. Each triangle is first turned into position indices,
 * and its normal and the undirected edges it uses are recorded. Faces are then grown from each
 * unplaced triangle by a stack-based flood across shared edges. A neighbour joins only when it
 * came from the same original face and its normal is close enough to the current triangle's. The
 * result keeps the positions, gets new vertices and normals through AddTriangle, and takes each
 * face's colour from its original face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh.FaceFeature
{
	// Splits a mesh into faces: triangles of one face that share an edge stay together while their normals differ by less than the break angle
	public class FaceMesh
	{
		readonly IPartMesh mesh;
		readonly Double breakAngleDegrees;

		public FaceMesh ( IPartMesh mesh, Double breakAngleDegrees )
			{
			this.mesh = mesh;
			this.breakAngleDegrees = breakAngleDegrees;
			}

		public IPartMesh BuildFaceMesh ( )
			{
			var triangles = new List<Int32 [ ]> ( );
			var sourceFaces = new List<TriStripFace> ( );
			var normals = new List<Coords3f> ( );
			var edgeTriangles = new Dictionary<Tuple<Int32, Int32>, List<Int32>> ( );
			foreach ( TriStripFace face in this.mesh.TriStripFaceList )
				foreach ( Int32 [ ] vertices in face.Triangles ( ) )
					{
					// Vertex indices are mapped to positions, so triangles that meet at one
					// position through different vertices still count as neighbours.
					Int32 [ ] triangle = Array.ConvertAll ( vertices, v => this.mesh.Vertex2PositionMap [ v ] );
					// A degenerate triangle gets a zero normal, whose dot product with anything is
					// 0. It therefore joins a neighbour only when the break angle is above 90°.
					normals.Add ( PartMesh.TriangleNormal ( this.mesh.PositionList, triangle ) );
					for ( int i = 0; i < 3; i++ )
						{
						var edge = PartMesh.EdgeKey ( triangle [ i ], triangle [ ( i + 1 ) % 3 ] );
						if ( edgeTriangles.ContainsKey ( edge ) == false )
							edgeTriangles.Add ( edge, new List<Int32> ( ) );
						// The triangle's index is the count before it is added below, so edge
						// lists and the triangle list stay in step.
						edgeTriangles [ edge ].Add ( triangles.Count );
						}
					triangles.Add ( triangle );
					sourceFaces.Add ( face );
					}

			// The positions are copied unchanged; vertices and normals are built afresh for each
			// placed triangle.
			var result = new PartMesh { PartMeshType = this.mesh.PartMeshType };
			result.PositionList.AddRange ( this.mesh.PositionList );
			// For example, a break angle of 30° gives a cosine of about 0.866. A neighbour 29°
			// away (cosine 0.875) joins, while one at exactly 30° does not, since the test is
			// strictly greater.
			Double cosBreakAngle = Math.Cos ( this.breakAngleDegrees * Math.PI / 180.0 );
			var placed = new Boolean [ triangles.Count ];
			for ( int seed = 0; seed < triangles.Count; seed++ )
				{
				if ( placed [ seed ] )
					continue;
				TriStripFace source = sourceFaces [ seed ];
				// FacePid is the face count before adding, so the new faces are numbered 0, 1, 2
				// and so on in order.
				var face = new TriStripFace { FacePid = result.FaceCount, HasColorAttribute = source.HasColorAttribute, Color = source.Color };
				result.AddFace ( face );
				var pending = new Stack<Int32> ( );
				pending.Push ( seed );
				placed [ seed ] = true;
				while ( pending.Count > 0 )
					{
					Int32 t = pending.Pop ( );
					Int32 [ ] triangle = triangles [ t ];
					result.AddTriangle ( face, triangle [ 0 ], triangle [ 1 ], triangle [ 2 ] );
					for ( int i = 0; i < 3; i++ )
						{
						// Each neighbour is compared with the triangle just popped, not with the
						// seed, so a face can bend further than the break angle in total. With 30°
						// and triangles turning 20° each, a whole curved strip stays one face. The
						// same-source test is by reference, so original faces are never merged.
						foreach ( Int32 neighbour in edgeTriangles [ PartMesh.EdgeKey ( triangle [ i ], triangle [ ( i + 1 ) % 3 ] ) ] )
							if ( placed [ neighbour ] == false && sourceFaces [ neighbour ] == source && Vector3f.Dot ( normals [ t ], normals [ neighbour ] ) > cosBreakAngle )
								{
								placed [ neighbour ] = true;
								pending.Push ( neighbour );
								}
						}
					}
				}
			return ( result );
			}
	}
}
