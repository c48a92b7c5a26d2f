/*
 * Holds the option types for importing and exporting: a scope enum, an interop format enum, and
 * the Parasolid versions a file can be saved as. There are also two serializable bags of import
 * and export settings with public setters.
 */
using System;
using Selmevex.Core.Framework.Utility.Math;

namespace Selmevex.Core.Framework.Kernel
{
	public enum EScope
	{
		/// <summary>
		/// None is the first member, so each EScope property of a new ImportOptions starts as None.
		/// </summary>
		None,
		TopLevel,
		All,
	}

	public enum EInteropFormats
	{
		Parasolid,
		Catia,
		StepAff,
	}

	// Parasolid versions a file can be saved as; each value is that version's number
	public enum EParasolidSaveVersion
	{
		/// <summary>
		/// The stored number is ten times the version, for example 280 for V28 and 360 for V36.
		/// </summary>
		V28 = 280,
		V29 = 290,
		V30 = 300,
		V31 = 310,
		V32 = 320,
		V33 = 330,
		V34 = 340,
		V35 = 350,
		V36 = 360,
	}

	// Crosses to the translator process
	[Serializable]
	public class ImportOptions
	{
		/// <summary>
		/// Being [Serializable] and not MarshalByRefObject, an instance is copied when it crosses
		/// to the other process, so changes made there do not come back. A new instance has false,
		/// zero, None and an all-zero colour everywhere.
		/// </summary>
		public Boolean IgnoreSuppressedEntities { get; set; }
		public Boolean IgnoreSurfaces { get; set; }
		public Boolean IgnoreWireframes { get; set; }
		public EScope ImportSupplementalGeometryScope { get; set; }
		public EScope ImportAttributesScope { get; set; }
		public EScope ImportPmiScope { get; set; }
		public Boolean FitViewsToVisibleGDT { get; set; }
		public Color4f DefaultPartColor { get; set; }
		public Boolean CombineDisjointBodies { get; set; }
		public Boolean RepairMeshData { get; set; }
		public Boolean DifferentiateMeshFacesByFeature { get; set; }
		public Boolean ExpandAssembliesToTree { get; set; }
		public Single MeshChordHeightInMm { get; set; }
		public Single MeshAngleTolerance { get; set; }
		public Single MeshAngleControl { get; set; }
		public Double MeshChordHeightRatio { get; set; }
		public Boolean UseExactChordHeight { get; set; }
		public Int32 HoopsLevelOfDetail { get; set; }
		public Boolean Repair3dxStepPMI { get; set; }
		public Boolean AnalyticalTessellation { get; set; }
	}

	// Crosses to the translator process
	[Serializable]
	public class ExportOptions
	{
		public Boolean ConcealNames { get; set; }
		public Boolean ConcealColors { get; set; }
		public Boolean DivideDisconnectedParts { get; set; }
		public Int32 PSKernelVersionNumber { get; set; }
	}
}
