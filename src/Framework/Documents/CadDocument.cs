/*
 * Holds a CAD document: one product plus a list of import and export reports, each found by its
 * action id. The product is filled as an assembly tree of instances, each pointing at a part or a
 * nested assembly. RebuildOccurrenceTree then flattens that tree into occurrences, each with its
 * instance path and combined transform. HasPartBodies and AutoAssignDefaultView read only those
 * occurrences, so the rebuild must run first. Parts keep their meshes by process key, and
 * BuildVizSignatures hashes the positions of the current mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Documents
{
	// The document and all that it holds are marshalled to the translator process
	public interface ICadDocument
	{
		String Id { get; }
		ICadDocument OriginalCadDocument { get; }
		CadProduct GetProduct ( );
		ImportExportReport GetImportExportReport ( Int32 actionId );
		void AddImportExportReport ( ImportExportReport report );
	}

	public class CadDocument : MarshalByRefObject, ICadDocument
	{
		readonly CadProduct product = new CadProduct ( );
		readonly List<ImportExportReport> reports = new List<ImportExportReport> ( );

		public CadDocument ( )
			{
			// A new document is its own original; the copying constructor below points back to the
			// document it was made from instead.
			this.OriginalCadDocument = this;
			}

		// A copy of the original document
		public CadDocument ( ICadDocument original )
			{
			this.OriginalCadDocument = original;
			}

		/// <summary>
		/// Each document, a copy included, gets its own new Guid text when it is constructed, so a
		/// copy never shares its original's Id.
		/// </summary>
		public String Id { get; } = Guid.NewGuid ( ).ToString ( );
		public ICadDocument OriginalCadDocument { get; private set; }

		public CadProduct GetProduct ( )
			{
			return ( this.product );
			}

		public ImportExportReport GetImportExportReport ( Int32 actionId )
			{
			// Gives back the first report added with this action id, or null when none has it; a
			// later report with the same id is never returned.
			return ( this.reports.Find ( report => report.ActionId == actionId ) );
			}

		public void AddImportExportReport ( ImportExportReport report )
			{
			this.reports.Add ( report );
			}
	}

	// What an import or export did: its settings and its log
	public class ImportExportReport
	{
		public Int32 ActionId { get; set; }
		public String Description { get; set; }
		/// <summary>
		/// Kept as a list of pairs rather than a dictionary, so a setting name may appear more than
		/// once and the order of adding is kept.
		/// </summary>
		public List<KeyValuePair<String, String>> Settings { get; } = new List<KeyValuePair<String, String>> ( );
		public List<String> LogLines { get; } = new List<String> ( );

		public void AddSetting ( String name, String value )
			{
			this.Settings.Add ( new KeyValuePair<String, String> ( name, value ) );
			}

		public void AddLogLine ( String line )
			{
			this.LogLines.Add ( line );
			}

		public void ClearLog ( )
			{
			this.LogLines.Clear ( );
			}
	}

	// A path of instances from the root assembly to a part, with the transform they add up to
	[Serializable]
	public class CadOccurrence
	{
		public List<CadInstance> Path { get; set; }
		public ICadPart Part { get; set; }
		public Matrix4x4 Transform { get; set; }
	}

	public class CadProduct : MarshalByRefObject
	{
		/// <summary>
		/// Counts every call to CreateCadAssembly, the root's included; an assembly made with new
		/// CadAssembly directly is not counted.
		/// </summary>
		Int32 assemblyCount;

		public ICadAssembly RootAssembly { get; private set; }
		public Boolean HasCollapsedAssemblies { get; set; }
		public List<CadOccurrence> Occurrences { get; private set; } = new List<CadOccurrence> ( );
		public BoundingBox DefaultView { get; private set; }

		public Int32 AssemblyCount
			{
			get { return ( this.assemblyCount ); }
			}

		// A part holding a mesh set as assured has a body
		public Boolean HasPartBodies
			{
			// Reads Occurrences, so the answer changes only after RebuildOccurrenceTree has run.
			get { return ( this.Occurrences.Any ( occurrence => occurrence.Part.HasBody ) ); }
			}

		public ICadAssembly CreateRootAssembly ( )
			{
			// Calling this again replaces the root and adds one more to AssemblyCount.
			this.RootAssembly = this.CreateCadAssembly ( );
			this.RootAssembly.Name = "Root";
			return ( this.RootAssembly );
			}

		public ICadAssembly CreateCadAssembly ( )
			{
			this.assemblyCount++;
			return ( new CadAssembly ( ) );
			}

		public ICadPart CreateCadPart ( )
			{
			return ( new CadPart ( ) );
			}

		public CadInstance CreateCadInstance ( )
			{
			return ( new CadInstance ( ) );
			}

		public void RebuildOccurrenceTree ( )
			{
			var occurrences = new List<CadOccurrence> ( );
			// With no root the product ends up with an empty occurrence list. A new list replaces
			// the old one, so a list obtained earlier keeps its old content.
			if ( this.RootAssembly != null )
				AddOccurrences ( this.RootAssembly, new List<CadInstance> ( ), new Matrix4x4 ( ), occurrences );
			this.Occurrences = occurrences;
			}

		public void RefreshOccurrenceTree ( )
			{
			this.RebuildOccurrenceTree ( );
			}

		/// <summary>
		/// Walks depth first, in instance order. An instance's referenced entity must be either a
		/// part, which gives one occurrence, or an assembly, which is walked in turn with the
		/// longer path and combined transform.
		/// </summary>
		static void AddOccurrences ( ICadAssembly assembly, List<CadInstance> path, Matrix4x4 transform, List<CadOccurrence> occurrences )
			{
			foreach ( CadInstance instance in assembly.Instances )
				{
				// A fresh copy of the parent path for each instance keeps siblings from sharing
				// and changing one list.
				var instancePath = new List<CadInstance> ( path ) { instance };
				// The parent transform times the instance's own, so the instance's transform is
				// applied first. For example, an assembly instance translated by (10,0,0) holding
				// a part instance translated by (0,5,0) gives the part occurrence a translation of
				// (10,5,0).
				Matrix4x4 instanceTransform = transform.Multiply ( instance.Transform );
				var part = instance.ReferencedEntity as ICadPart;
				if ( part != null )
					occurrences.Add ( new CadOccurrence { Path = instancePath, Part = part, Transform = instanceTransform } );
				else
					AddOccurrences ( (ICadAssembly)instance.ReferencedEntity, instancePath, instanceTransform, occurrences );
				}
			}

		// The view frames the boxes of all part occurrences
		public void AutoAssignDefaultView ( )
			{
			var view = new BoundingBox ( );
			// Parts whose box is empty are skipped; if no part has a box, DefaultView ends up as
			// an empty box.
			foreach ( CadOccurrence occurrence in this.Occurrences.Where ( o => o.Part.BBox.IsEmpty == false ) )
				for ( int corner = 0; corner < 8; corner++ )
					{
					BoundingBox box = occurrence.Part.BBox;
					var point = new Vector3d ( ( corner & 1 ) == 0 ? box.Min.x : box.Max.x, ( corner & 2 ) == 0 ? box.Min.y : box.Max.y, ( corner & 4 ) == 0 ? box.Min.z : box.Max.z );
					// The transformed point is in doubles and is narrowed to floats for the box.
					view = view.Include ( new Coords3f ( occurrence.Transform.TransformPosition ( point ) ) );
					}
			this.DefaultView = view;
			}
	}

	public interface ICadEntity
	{
		String Name { get; set; }
		String PublishedName { get; }
		Int32 ActionId { get; set; }
		void ResetPublishedName ( String name );
	}

	public interface ICadAssembly : ICadEntity
	{
		List<CadInstance> Instances { get; }
		void AddInstance ( CadInstance instance );
	}

	public interface ICadPart : ICadEntity
	{
		BoundingBox BBox { get; set; }
		IPartMesh Mesh { get; }
		Boolean HasBody { get; }
		Int64 VizSignature { get; }
		void SetMesh ( String key, IPartMesh mesh, MeshControls controls, Int32 lod, Boolean isAssured, Int32 flags );
		void BuildVizSignatures ( );
	}

	public abstract class CadEntity : MarshalByRefObject, ICadEntity
	{
		public String Name { get; set; }
		public String PublishedName { get; private set; }
		public Int32 ActionId { get; set; }

		/// <summary>
		/// PublishedName changes only here, apart from Name.
		/// </summary>
		public void ResetPublishedName ( String name )
			{
			this.PublishedName = name;
			}
	}

	public class CadAssembly : CadEntity, ICadAssembly
	{
		public List<CadInstance> Instances { get; } = new List<CadInstance> ( );

		public void AddInstance ( CadInstance instance )
			{
			this.Instances.Add ( instance );
			}
	}

	public class CadPart : CadEntity, ICadPart
	{
		// the meshes by process key, and whether each was set as assured (a body)
		readonly Dictionary<String, Tuple<IPartMesh, Boolean>> meshes = new Dictionary<String, Tuple<IPartMesh, Boolean>> ( );

		public BoundingBox BBox { get; set; }
		public IPartMesh Mesh { get; private set; }
		public Int64 VizSignature { get; private set; }

		public Boolean HasBody
			{
			// True while any key still holds a mesh set with isAssured; setting that key again
			// with false takes it away.
			get { return ( this.meshes.Values.Any ( mesh => mesh.Item2 ) ); }
			}

		public void SetMesh ( String key, IPartMesh mesh, MeshControls controls, Int32 lod, Boolean isAssured, Int32 flags )
			{
			// A repeated key replaces its entry. Mesh always becomes the mesh set last, whatever
			// its key; controls, lod and flags are not kept.
			this.meshes [ key ] = Tuple.Create ( mesh, isAssured );
			this.Mesh = mesh;
			}

		// A signature of the geometry: the positions of the mesh's triangles, in order
		public void BuildVizSignatures ( )
			{
			// With no mesh the signature stays 17. The mesh must be a PartMesh for the cast below.
			// Because each position is folded in order, the same triangles listed in another order
			// give another signature.
			Int64 signature = 17;
			if ( this.Mesh != null )
				foreach ( Int32 [ ] triangle in ( (PartMesh)this.Mesh ).PositionTriangles ( ) )
					foreach ( Int32 position in triangle )
						{
						Coords3f p = this.Mesh.PositionList [ position ];
						signature = ( ( signature * 31 + p.x.GetHashCode ( ) ) * 31 + p.y.GetHashCode ( ) ) * 31 + p.z.GetHashCode ( );
						}
			this.VizSignature = signature;
			}
	}

	public class CadInstance : CadEntity
	{
		public ICadEntity ReferencedEntity { get; set; }
		/// <summary>
		/// Starts as the identity, so an instance never given a transform leaves its entity in
		/// place.
		/// </summary>
		public Matrix4x4 Transform { get; private set; } = new Matrix4x4 ( );

		public void SetTransform ( Matrix4x4 transform )
			{
			this.Transform = transform;
			}
	}
}
