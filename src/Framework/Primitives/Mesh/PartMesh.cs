/*
 * Builds indexed triangle meshes. Positions and normals are separate lists, each vertex is an
 * entry in two maps pointing into them, and faces hold triangle strips of vertex indices. HealMesh
 * runs in order: it joins equal positions, stops on edges shared by more than two triangles,
 * traces holes from open edges and fan-fills them into the first face, optionally re-splits faces
 * through FaceMesh, and reports whether the surface is closed. AddTriangle, used by hole filling
 * and FaceMesh, always appends three new vertices and normals. Copy and WeldVertices leave the
 * source mesh unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selmevex.Core.Framework.Primitives.Mesh.FaceFeature;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Primitives.Mesh
{
	public enum PartMeshType
	{
		FaceVertexMesh,
	}

	public enum EMeshGeneration
	{
		Facets,
	}

	public class MeshControls
	{
		public EMeshGeneration MeshGeneration { get; set; }

		// The key under which a part keeps a mesh made with these controls
		public String MakeProcessKey ( Double chordHeight )
			{
			// For example, Facets with 0.5 gives "Facets_0.5". The round-trip format and invariant
			// culture make a given double always yield the same key text, whatever the locale.
			return ( this.MeshGeneration + "_" + chordHeight.ToString ( "R", CultureInfo.InvariantCulture ) );
			}
	}

	// A triangle strip: triangle k is (v[k], v[k+1], v[k+2]), odd k wound (v[k], v[k+2], v[k+1])
	public class TriStrip
	{
		public List<Int32> vertexList = new List<Int32> ( );

		public IEnumerable<Int32 [ ]> Triangles ( )
			{
			// A strip with n vertices gives n-2 triangles and one with fewer than three gives
			// none. For example, [a,b,c,d] gives (a,b,c) then (b,d,c).
			for ( int k = 0; k + 2 < this.vertexList.Count; k++ )
				{
				if ( k % 2 == 1 )
					yield return ( new [ ] { this.vertexList [ k ], this.vertexList [ k + 2 ], this.vertexList [ k + 1 ] } );
				else
					yield return ( new [ ] { this.vertexList [ k ], this.vertexList [ k + 1 ], this.vertexList [ k + 2 ] } );
				}
			}
	}

	public class TriStripFace
	{
		public Int32 FacePid { get; set; }
		public Boolean HasColorAttribute { get; set; }
		public Color4f Color { get; set; }
		public List<TriStrip> StripData { get; } = new List<TriStrip> ( );

		public IEnumerable<Int32 [ ]> Triangles ( )
			{
			// The triangles of all strips are joined lazily, in strip order.
			return ( this.StripData.SelectMany ( strip => strip.Triangles ( ) ) );
			}
	}

	public interface IPartMesh
	{
		List<Coords3f> PositionList { get; }
		List<Coords3f> NormalList { get; }
		List<Int32> Vertex2PositionMap { get; }
		List<Int32> Vertex2NormalMap { get; }
		List<TriStripFace> TriStripFaceList { get; }
		PartMeshType PartMeshType { get; set; }
		Int32 FaceCount { get; }
		void AddFace ( TriStripFace face );
		IPartMesh Copy ( );
		IPartMesh WeldVertices ( Double distance );
		BoundingBox GetBBox ( );
		void MergeFaceIndices ( );
	}

	// A mesh of faces; each vertex points at a position and a normal
	public class PartMesh : IPartMesh
	{
		public List<Coords3f> PositionList { get; private set; } = new List<Coords3f> ( );
		public List<Coords3f> NormalList { get; private set; } = new List<Coords3f> ( );
		public List<Int32> Vertex2PositionMap { get; private set; } = new List<Int32> ( );
		public List<Int32> Vertex2NormalMap { get; private set; } = new List<Int32> ( );
		public List<TriStripFace> TriStripFaceList { get; private set; } = new List<TriStripFace> ( );
		public PartMeshType PartMeshType { get; set; }

		public Int32 FaceCount
			{
			// Counts faces, not triangles.
			get { return ( this.TriStripFaceList.Count ); }
			}

		public void AddFace ( TriStripFace face )
			{
			this.TriStripFaceList.Add ( face );
			}

		public IPartMesh Copy ( )
			{
			// All four lists are new lists, and each face and strip is rebuilt below, so changing
			// the copy leaves this mesh as it was.
			var copy = new PartMesh
				{
				PartMeshType = this.PartMeshType,
				PositionList = new List<Coords3f> ( this.PositionList ),
				NormalList = new List<Coords3f> ( this.NormalList ),
				Vertex2PositionMap = new List<Int32> ( this.Vertex2PositionMap ),
				Vertex2NormalMap = new List<Int32> ( this.Vertex2NormalMap ),
				};
			foreach ( TriStripFace face in this.TriStripFaceList )
				{
				var faceCopy = new TriStripFace { FacePid = face.FacePid, HasColorAttribute = face.HasColorAttribute, Color = face.Color };
				foreach ( TriStrip strip in face.StripData )
					faceCopy.StripData.Add ( new TriStrip { vertexList = new List<Int32> ( strip.vertexList ) } );
				copy.AddFace ( faceCopy );
				}
			return ( copy );
			}

		// A new mesh whose positions closer than the distance (metres) are one
		public IPartMesh WeldVertices ( Double distance )
			{
			// Welding is done on a copy; this mesh keeps its positions.
			var welded = (PartMesh)this.Copy ( );
			welded.MergePositions ( distance );
			return ( welded );
			}

		// Each position is kept or joined to the first kept one within the distance (0: the same point)
		void MergePositions ( Double distance )
			{
			// Cells are as wide as the distance, so any position within reach lies in the same
			// cell or one of its 26 neighbours. A distance of 0 uses a tiny cell and joins exactly
			// equal points only. For example, with 0.01 the points (0,0,0) and (0.005,0,0) share
			// cell (0,0,0), and the second maps to kept index 0.
			Double cellSize = distance > 0 ? distance : 1e-6;
			var cells = new Dictionary<Tuple<Int64, Int64, Int64>, List<Int32>> ( );
			var kept = new List<Coords3f> ( );
			var map = new Int32 [ this.PositionList.Count ];
			for ( int i = 0; i < this.PositionList.Count; i++ )
				{
				Coords3f position = this.PositionList [ i ];
				Int64 cx = (Int64)Math.Floor ( position.x / cellSize ), cy = (Int64)Math.Floor ( position.y / cellSize ), cz = (Int64)Math.Floor ( position.z / cellSize );
				map [ i ] = -1;
				for ( Int64 dx = -1; dx <= 1; dx++ )
					for ( Int64 dy = -1; dy <= 1; dy++ )
						for ( Int64 dz = -1; dz <= 1; dz++ )
							{
							List<Int32> cell;
							// The first kept position found in cell search order wins, not
							// necessarily the nearest one.
							if ( map [ i ] < 0 && cells.TryGetValue ( Tuple.Create ( cx + dx, cy + dy, cz + dz ), out cell ) )
								foreach ( Int32 k in cell )
									if ( map [ i ] < 0 && Vector3f.Length ( Vector3f.Minus ( kept [ k ], position ) ) <= distance )
										map [ i ] = k;
							}
				if ( map [ i ] < 0 )
					{
					var key = Tuple.Create ( cx, cy, cz );
					if ( cells.ContainsKey ( key ) == false )
						cells.Add ( key, new List<Int32> ( ) );
					cells [ key ].Add ( kept.Count );
					map [ i ] = kept.Count;
					kept.Add ( position );
					}
				}
			// Only the position list and the position map change; vertices, normals and strips
			// stay as they are, now pointing at the merged positions.
			this.PositionList = kept;
			this.Vertex2PositionMap = this.Vertex2PositionMap.ConvertAll ( p => map [ p ] );
			}

		// The box of the positions that vertices use
		public BoundingBox GetBBox ( )
			{
			var box = new BoundingBox ( );
			// Only positions that some vertex uses count; a mesh with no vertices gives an empty
			// box.
			foreach ( Int32 position in this.Vertex2PositionMap )
				box = box.Include ( this.PositionList [ position ] );
			return ( box );
			}

		// Within each face, vertices with the same position and normal become one
		public void MergeFaceIndices ( )
			{
			foreach ( TriStripFace face in this.TriStripFaceList )
				{
				var firstVertex = new Dictionary<Tuple<Int32, Coords3f>, Int32> ( );
				foreach ( TriStrip strip in face.StripData )
					for ( int i = 0; i < strip.vertexList.Count; i++ )
						{
						Int32 vertex = strip.vertexList [ i ];
						// The key holds the normal's value, not its index, so separate normal
						// entries with equal components count as the same.
						var key = Tuple.Create ( this.Vertex2PositionMap [ vertex ], this.NormalList [ this.Vertex2NormalMap [ vertex ] ] );
						Int32 first;
						// Only the strip references are rewritten; the dropped vertex entries stay
						// in the maps, unused.
						if ( firstVertex.TryGetValue ( key, out first ) )
							strip.vertexList [ i ] = first;
						else
							firstVertex.Add ( key, vertex );
						}
				}
			}

		// The position indices of each triangle of each face
		internal IEnumerable<Int32 [ ]> PositionTriangles ( )
			{
			return ( this.TriStripFaceList.SelectMany ( face => face.Triangles ( ) ).Select ( t => Array.ConvertAll ( t, v => this.Vertex2PositionMap [ v ] ) ) );
			}

		internal static Tuple<Int32, Int32> EdgeKey ( Int32 a, Int32 b )
			{
			// Undirected: (5,2) and (2,5) both give (2,5).
			return ( Tuple.Create ( Math.Min ( a, b ), Math.Max ( a, b ) ) );
			}

		Dictionary<Tuple<Int32, Int32>, Int32> CountEdgeUses ( )
			{
			var uses = new Dictionary<Tuple<Int32, Int32>, Int32> ( );
			foreach ( Int32 [ ] triangle in this.PositionTriangles ( ) )
				for ( int i = 0; i < 3; i++ )
					{
					var key = EdgeKey ( triangle [ i ], triangle [ ( i + 1 ) % 3 ] );
					Int32 count;
					// A missing key leaves count at 0, so a new edge is stored as 1.
					uses.TryGetValue ( key, out count );
					uses [ key ] = count + 1;
					}
			return ( uses );
			}

		// Joins coinciding positions, closes holes (the planar ones when fillLoops is set, the others when fillRemainingLoops is),
		// splits the faces at the break angle when it is above 0, and tells whether every edge is then shared by two triangles.
		// The mesh holds no vertex colours, so generateFaceColors has nothing to act on.
		public void HealMesh ( Boolean fillRemainingLoops, Boolean fillLoops, Boolean generateFaceColors, Single faceBreakAngle, out Boolean isAssured )
			{
			// Exactly equal positions are joined first, so triangles built from separate vertices
			// at one point share edges. If the check below throws, this merge has already changed
			// the mesh.
			this.MergePositions ( 0 );
			Dictionary<Tuple<Int32, Int32>, Int32> uses = this.CountEdgeUses ( );
			if ( uses.Values.Any ( count => count > 2 ) )
				throw new InvalidOperationException ( "an edge is shared by more than two triangles" );

			// each open edge a->b of a triangle is b->a around the hole
			var holeNext = new Dictionary<Int32, Int32> ( );
			// An edge used once is open. Its end position is mapped to its start, so loops run
			// opposite to the triangles' own edges, and the fan triangles later wind the same way
			// as their neighbours.
			foreach ( Int32 [ ] triangle in this.PositionTriangles ( ) )
				for ( int i = 0; i < 3; i++ )
					if ( uses [ EdgeKey ( triangle [ i ], triangle [ ( i + 1 ) % 3 ] ) ] == 1 )
						holeNext [ triangle [ ( i + 1 ) % 3 ] ] = triangle [ i ];

			while ( holeNext.Count > 0 )
				{
				// Each visited position is removed, so the outer loop ends. A walk that stops
				// somewhere other than its start is an open chain and is dropped.
				Int32 start = holeNext.Keys.First ( );
				var loop = new List<Int32> ( );
				Int32 current = start;
				Int32 next;
				while ( holeNext.TryGetValue ( current, out next ) )
					{
					loop.Add ( current );
					holeNext.Remove ( current );
					current = next;
					}
				// Planar holes are filled only with fillLoops and other holes only with
				// fillRemainingLoops. Filling is a fan from the first loop point into face 0. For
				// example, loop 1,2,3,4 gives (1,2,3) and (1,3,4).
				if ( current == start && loop.Count >= 3 && ( this.IsPlanar ( loop ) ? fillLoops : fillRemainingLoops ) )
					for ( int i = 1; i + 1 < loop.Count; i++ )
						this.AddTriangle ( this.TriStripFaceList [ 0 ], loop [ 0 ], loop [ i ], loop [ i + 1 ] );
				}

			// A break angle of 0 or less keeps the current faces. The split mesh holds a copy of
			// the same positions, so PositionList is left as it is.
			if ( faceBreakAngle > 0 )
				{
				var split = (PartMesh)new FaceMesh ( this, faceBreakAngle ).BuildFaceMesh ( );
				this.NormalList = split.NormalList;
				this.Vertex2PositionMap = split.Vertex2PositionMap;
				this.Vertex2NormalMap = split.Vertex2NormalMap;
				this.TriStripFaceList = split.TriStripFaceList;
				}

			// True only when every edge is used by exactly two triangles, so any hole left
			// unfilled makes it false. A mesh with no triangles counts as assured.
			isAssured = this.CountEdgeUses ( ).Values.All ( count => count == 2 );
			}

		bool IsPlanar ( List<Int32> loop )
			{
			// Newell's normal of the loop, and the distance of each point from the plane through the first
			var normal = new Coords3f ( );
			var box = new BoundingBox ( );
			for ( int i = 0; i < loop.Count; i++ )
				{
				Coords3f a = this.PositionList [ loop [ i ] ], b = this.PositionList [ loop [ ( i + 1 ) % loop.Count ] ];
				normal = Vector3f.Plus ( normal, new Coords3f ( ( a.y - b.y ) * ( a.z + b.z ), ( a.z - b.z ) * ( a.x + b.x ), ( a.x - b.x ) * ( a.y + b.y ) ) );
				box = box.Include ( a );
				}
			normal = Vector3f.Normalize ( normal );
			// The tolerance is 1e-4 of the loop's box diagonal, for example 0.0002 for a diagonal
			// of 2. A loop whose Newell normal is zero gives dot products of 0 and counts as
			// planar.
			Single tolerance = 1e-4f * Vector3f.Length ( Vector3f.Minus ( box.Max, box.Min ) );
			Coords3f origin = this.PositionList [ loop [ 0 ] ];
			return ( loop.All ( p => Math.Abs ( Vector3f.Dot ( Vector3f.Minus ( this.PositionList [ p ], origin ), normal ) ) <= tolerance ) );
			}

		internal static Coords3f TriangleNormal ( List<Coords3f> positions, Int32 [ ] triangle )
			{
			Coords3f a = positions [ triangle [ 0 ] ];
			// The normal follows the order p0, p1, p2 by the right-hand rule, and is zero for a
			// degenerate triangle.
			return ( Vector3f.Normalize ( Vector3f.Cross ( Vector3f.Minus ( positions [ triangle [ 1 ] ], a ), Vector3f.Minus ( positions [ triangle [ 2 ] ], a ) ) ) );
			}

		// Adds a triangle of three positions to the face, its vertices carrying the triangle's normal
		internal void AddTriangle ( TriStripFace face, Int32 p0, Int32 p1, Int32 p2 )
			{
			Coords3f normal = TriangleNormal ( this.PositionList, new [ ] { p0, p1, p2 } );
			var strip = new TriStrip ( );
			foreach ( Int32 position in new [ ] { p0, p1, p2 } )
				{
				// Each corner gets a new vertex and a new normal entry, so nothing is shared
				// between triangles until MergeFaceIndices joins equal ones. A three-vertex strip
				// keeps the given order as its one triangle.
				strip.vertexList.Add ( this.Vertex2PositionMap.Count );
				this.Vertex2PositionMap.Add ( position );
				this.Vertex2NormalMap.Add ( this.NormalList.Count );
				this.NormalList.Add ( normal );
				}
			face.StripData.Add ( strip );
			}
	}
}
