/*
 * Exercises the shared CadFileFormat behaviour through TestFormat, a format whose actual reading
 * and writing are delegates supplied per test. The tests follow named options into import options,
 * export options and preferences, and check the report and error text produced around a read or
 * write. They also cover when a document is flattened before writing and how tessellation
 * preferences clamp and show. TestFormat records what the base class hands its hooks, so the tests
 * can inspect the preferences and the tracker status afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Xunit;

namespace Selmevex.Core.Tests
{
	public class TestImportPreferences : CadFileFormatNonParasolidPreferencesWithHoopsTessellation
	{
	}

	public class TestExportPreferences : CadFileFormatExportPreferences
	{
	}

	// A caller's format: what it reads and writes is left to the test
	public class TestFormat : CadFileFormat
	{
		/// <summary>
		/// Called by OnReadDocument once the document exists; whatever it returns becomes the
		/// read's result.
		/// </summary>
		public Func<String, ICadDocument, IOutputArgs> OnRead;
		public Func<String, ICadDocument, IOutputArgs> OnWrite;
		public Boolean HandlesPartBodies;
		public ICoreApplicationSettings ReadPreferences;
		/// <summary>
		/// Captured from the tracker at the moment of writing, so the status the base class sets
		/// before the hook can be checked.
		/// </summary>
		public String StatusWhenWriting;

		public override String GetPopularName ( )
			{
			return ( "Test" );
			}

		public override ICoreApplicationSettings CreateImportPreferences ( )
			{
			return ( new TestImportPreferences ( ) );
			}

		public override ICoreApplicationSettings CreateExportPreferences ( )
			{
			return ( new TestExportPreferences ( ) );
			}

		public override Boolean CanHandlePartBodies ( )
			{
			return ( this.HandlesPartBodies );
			}

		protected override IOutputArgs OnReadDocument ( String fileName, ref ICadDocument cadDocument, Int32 importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker )
			{
			this.ReadPreferences = importPreferences;
			// A caller that passes a null document gets a fresh one back through the ref, which
			// the tests then query for the import report.
			cadDocument = cadDocument ?? new CadDocument ( );
			return ( this.OnRead ( fileName, cadDocument ) );
			}

		protected override IOutputArgs OnWriteDocument ( String fileName, ICadDocument cadDocument, ICoreApplicationSettings exportPreferences, Int32 exportActionId, ProgressTracker progressTracker, out String documentId )
			{
			this.StatusWhenWriting = progressTracker.Status;
			documentId = null;
			return ( this.OnWrite ( fileName, cadDocument ) );
			}

		/// <summary>
		/// Wrappers that expose the protected interop and library readers and writer with action id
		/// 1 and, for writing, a fresh tracker.
		/// </summary>
		public IOutputArgs ReadInterop ( String fileName, EInteropFormats translator, ref ICadDocument cadDocument )
			{
			return ( this.ReadInteropFile ( fileName, translator, ref cadDocument, 1 ) );
			}

		public IOutputArgs WriteInterop ( String fileName, ICadDocument cadDocument )
			{
			return ( this.WriteInteropFile ( fileName, cadDocument, EInteropFormats.Parasolid, new ProgressTracker ( ) ) );
			}

		public IOutputArgs ReadHoops ( String fileName, EInteropFormats translator, ref ICadDocument cadDocument )
			{
			return ( this.ReadHoopsFile ( fileName, translator, ref cadDocument, 1 ) );
			}
	}

	class ArgsWithOptions : IArgsWithOptions
	{
		public ListDictionary NamedOptions { get; } = new ListDictionary ( );
	}

	public class CadFileFormatTests
	{
		/// <summary>
		/// Builds an option list from alternating keys and values; for example ("a", 1, "b", true)
		/// gives a→1 and b→true.
		/// </summary>
		static ListDictionary Options ( params Object [ ] keysAndValues )
			{
			var options = new ListDictionary ( );
			for ( int i = 0; i < keysAndValues.Length; i += 2 )
				options.Add ( keysAndValues [ i ], keysAndValues [ i + 1 ] );
			return ( options );
			}

		[Fact]
		public void NamedOptionsGoIntoImportAndExportOptions ( )
			{
			var format = new TestFormat ( );
			Assert.True ( format.SetNamedOptions ( Options (
				"Selmevex.Core.CadAdapter.Import.AttributesScope", "TopLevel",
				"Selmevex.Core.CadAdapter.Import.IgnoreConstructions", true,
				"Selmevex.Core.CadAdapter.Import.IgnorePmi", true,
				"Selmevex.Core.CadAdapter.Import.DefaultPartColor.R", 1f,
				"Selmevex.Core.CadAdapter.Import.DefaultPartColor.G", 0.5f,
				"Selmevex.Core.CadAdapter.Import.DefaultPartColor.B", 0f,
				"LevelOfDetail", "High",
				"Selmevex.Core.CadAdapter.Export.Parasolid.SaveVersion", "V30" ) ).Success );
			// The boolean Ignore options come out as scope None, and the three colour channels
			// combine into one Color4f. SaveVersion "V30" becomes kernel version number 300.
			ImportOptions import = format.GetImportOptions ( );
			Assert.Equal ( EScope.TopLevel, import.ImportAttributesScope );
			Assert.Equal ( EScope.None, import.ImportSupplementalGeometryScope );
			Assert.Equal ( EScope.None, import.ImportPmiScope );
			Assert.Equal ( new Color4f ( 1, 0.5, 0 ), import.DefaultPartColor );
			Assert.Equal ( (Int32)HoopsLOD.High, import.HoopsLevelOfDetail );
			Assert.Equal ( 300, format.GetExportOptions ( ).PSKernelVersionNumber );

			// A level may also arrive as the enum value itself, or as the text "Finest", which the
			// import options store as 5.
			format.SetNamedOptions ( Options ( "LevelOfDetail", HoopsLOD.ExtraHigh ) );
			Assert.Equal ( (Int32)HoopsLOD.ExtraHigh, format.GetImportOptions ( ).HoopsLevelOfDetail );
			format.SetNamedOptions ( Options ( "LevelOfDetail", "Finest" ) );
			Assert.Equal ( 5, format.GetImportOptions ( ).HoopsLevelOfDetail );
			}

		[Fact]
		public void ReadingAppliesTheNamedOptionsAndReportsTheImport ( )
			{
			var format = new TestFormat { OnRead = ( file, read ) => new CoreOutputArgs { Success = false, ErrorMessage = "no faces" } };
			// This prefixed key must still set the LevelOfDetail preference, as the assertion on
			// the captured preferences below checks.
			format.SetNamedOptions ( Options ( "Selmevex.Core.CadAdapter.CATIA.LevelOfDetail", "Custom", "Selmevex.Core.CadAdapter.Import.AttributesScope", "TopLevel" ) );
			ICadDocument document = null;
			IOutputArgs result = format.ReadDocument ( "/models/wheel.test", ref document, 3, new ProgressTracker ( ) );

			Assert.False ( result.Success );
			var preferences = (TestImportPreferences)format.ReadPreferences;
			Assert.Equal ( HoopsLOD.Custom, preferences.LevelOfDetail );
			Assert.Equal ( EScope.TopLevel, preferences.AttributeImportScope );
			// The report is stored on the document under the read's action id, 3. Its description
			// holds only the file name, and its settings list just the preferences browsable at
			// this level of detail, so the ratio shows and the millimetre chord height does not.
			ImportExportReport report = document.GetImportExportReport ( 3 );
			Assert.Equal ( "Import (Test):  wheel.test", report.Description );
			Assert.Contains ( new KeyValuePair<String, String> ( "Import Attributes", "TopLevel" ), report.Settings );
			Assert.Contains ( report.Settings, setting => setting.Key == "Chord Height Ratio" );
			Assert.DoesNotContain ( report.Settings, setting => setting.Key == "Chord Height In mm" );
			// A failed read logs a blank line, the failure, and the hook's error message as a
			// warning, in that order.
			Assert.Equal ( new [ ] { "", "Import failure.", "Warning:  no faces" }, report.LogLines );
			}

		[Fact]
		public void AnExceptionWhileReadingIsReportedAndLogged ( )
			{
			var format = new TestFormat { OnRead = ( file, read ) => { throw new InvalidOperationException ( "bad header" ); } };
			ICadDocument document = null;
			// A null tracker is accepted, and the thrown exception becomes a failed result rather
			// than escaping.
			IOutputArgs result = format.ReadDocument ( "broken.test", ref document, 1, null );
			Assert.False ( result.Success );
			Assert.Equal ( "Unhandled exception when reading 'broken.test':  bad header", result.ErrorMessage );
			// The log is the shared LoggingDocument instance, and only the end of a line is
			// compared, so any text before the message is allowed.
			Assert.Contains ( LoggingDocument.Instance.Lines, line => line.EndsWith ( result.ErrorMessage ) );
			}

		static ICadDocument DocumentWithAClosedCube ( )
			{
			IOutputArgs result;
			// The cube is read with unit scale and body healing on, and the reader places its part
			// under an assembly named after the file.
			return ( TestFiles.ReadObj ( TestFiles.Write ( "cube.obj", TestFiles.Cube ( ) ), new ObjFormatOptions { objFileUnitsToMeters = 1, bodyHealingOption = true }, out result ) );
			}

		[Fact]
		public void WritingCollapsesAssembliesWhenThePartBodiesOrTheProductAskIt ( )
			{
			ICadDocument written = null;
			var format = new TestFormat { OnWrite = ( file, document ) => { written = document; return ( new CoreOutputArgs { Success = true } ); } };
			ICadDocument bodies = DocumentWithAClosedCube ( );
			// This format does not take part bodies, so the hook receives a flattened copy. The
			// file-named assembly level is gone, and the root holds one instance named after the
			// part, "cube".
			Assert.True ( format.WriteDocument ( "out.test", bodies, 1, new ProgressTracker ( ) ).Success );
			Assert.Equal ( "Writing out.test", format.StatusWhenWriting );
			Assert.Same ( bodies, written.OriginalCadDocument );
			Assert.Equal ( "cube", Assert.Single ( written.GetProduct ( ).RootAssembly.Instances ).Name );

			// With part bodies handled, the original document is passed through untouched.
			format.HandlesPartBodies = true;
			format.WriteDocument ( "out.test", bodies, 1, new ProgressTracker ( ) );
			Assert.Same ( bodies, written );

			// The flag is set on the source document and stays set, so this write flattens again
			// even though the format handles part bodies.
			bodies.GetProduct ( ).HasCollapsedAssemblies = true;
			format.WriteDocument ( "out.test", bodies, 1, new ProgressTracker ( ) );
			Assert.NotSame ( bodies, written );
			}

		[Fact]
		public void AnExceptionWhileWritingIsReported ( )
			{
			// Part bodies are handled, so the empty document reaches the throwing hook directly.
			var format = new TestFormat { HandlesPartBodies = true, OnWrite = ( file, document ) => { throw new InvalidOperationException ( "disk full" ); } };
			IOutputArgs result = format.WriteDocument ( "out.test", new CadDocument ( ), 1, new ProgressTracker ( ) );
			Assert.False ( result.Success );
			// Write failures say "publishing" where the read message says "reading".
			Assert.Equal ( "Unhandled exception when publishing to 'out.test':  disk full", result.ErrorMessage );
			}

		[Fact]
		public void ACollapsedCopyHoldsEachPartOccurrenceWithItsAccumulatedTransform ( )
			{
			var document = new CadDocument ( );
			CadProduct product = document.GetProduct ( );
			// Builds rim under wheel at (0,2,0), and wheel under root twice, at x = 1 and x = 5.
			ICadAssembly root = product.CreateRootAssembly ( ), wheel = product.CreateCadAssembly ( );
			ICadPart rim = product.CreateCadPart ( );
			rim.Name = "rim";
			Func<ICadEntity, Vector3d, CadInstance> instanceOf = ( entity, offset ) =>
				{
				CadInstance instance = product.CreateCadInstance ( );
				instance.ReferencedEntity = entity;
				var transform = new Matrix4x4 ( );
				transform.SetTranslate ( offset );
				instance.SetTransform ( transform );
				return ( instance );
				};
			wheel.AddInstance ( instanceOf ( rim, new Vector3d ( 0, 2, 0 ) ) );
			root.AddInstance ( instanceOf ( wheel, new Vector3d ( 1, 0, 0 ) ) );
			root.AddInstance ( instanceOf ( wheel, new Vector3d ( 5, 0, 0 ) ) );
			// The occurrence tree must be rebuilt before collapsing, since the collapse walks the
			// product's occurrences.
			product.RebuildOccurrenceTree ( );

			ICadDocument copy = FormatHelpers.CopyAndCollapseAssemblies ( document );
			Assert.Same ( document, copy.OriginalCadDocument );
			// Each flattened instance places rim at its accumulated offset: (1,0,0)+(0,2,0) gives
			// origin (1,2,0), and (5,0,0)+(0,2,0) gives (5,2,0), in occurrence order.
			Assert.Equal ( new [ ] { 1.0, 5.0 }, copy.GetProduct ( ).RootAssembly.Instances.Select ( instance =>
				{
				Assert.Same ( rim, instance.ReferencedEntity );
				Vector3d origin = instance.Transform.TransformPosition ( new Vector3d ( ) );
				Assert.Equal ( 2, origin.y );
				return ( origin.x );
				} ) );
			}

		[Fact]
		public void PreferencesGoToOptionsAndBack ( )
			{
			var format = new TestFormat ( );
			var import = (TestImportPreferences)format.CreateImportPreferences ( );
			import.LevelOfDetail = HoopsLOD.Custom;
			import.ChordHeight = 5000;
			import.AttributeImportScope = EScope.None;
			import.ImportIgnoreSurfaces = true;
			import.ImportDefaultPartColor_3D_G = 0.2f;
			var args = new ArgsWithOptions ( );
			// Preferences go out as named options, are parsed back by SetNamedOptions, and are
			// rebuilt as preferences from the same option list.
			format.SetImportOptionsFromApplicationSettings ( args, import );
			Assert.True ( format.SetNamedOptions ( args.NamedOptions ).Success );
			Assert.Equal ( (Int32)HoopsLOD.Custom, format.GetImportOptions ( ).HoopsLevelOfDetail );
			var back = (TestImportPreferences)format.GetApplicationSettingsFromImportOptions ( args );
			Assert.Equal ( HoopsLOD.Custom, back.LevelOfDetail );
			Assert.Equal ( 5000, back.ChordHeight );
			Assert.Equal ( EScope.None, back.AttributeImportScope );
			Assert.True ( back.ImportIgnoreSurfaces );
			// Only the green channel was set through its own property, yet the whole colour must
			// come back equal, so channel properties and the combined colour stay consistent
			// across the round trip.
			Assert.Equal ( import.ImportDefaultPartColor, back.ImportDefaultPartColor );

			var export = (TestExportPreferences)format.CreateExportPreferences ( );
			export.ExportDivideDisconnectedParts = true;
			format.SetExportOptionsFromApplicationSettings ( args, export );
			Assert.True ( ( (TestExportPreferences)format.GetApplicationSettingsFromExportOptions ( args ) ).ExportDivideDisconnectedParts );
			}

		[Fact]
		public void TessellationPreferencesClampAndShowWithTheLevelOfDetail ( )
			{
			// Setters clamp chord height to between 50 and 10000, angle tolerance to between 10
			// and 40, and a negative maximum chord height to 0.
			var preferences = new TestImportPreferences { ChordHeight = 10, AngleTolerance = 50, MaxChordHeight = -1 };
			Assert.Equal ( new [ ] { 50f, 40f, 0f }, new [ ] { preferences.ChordHeight, preferences.AngleTolerance, preferences.MaxChordHeight } );
			preferences.ChordHeight = 20000;
			preferences.AngleTolerance = 5;
			Assert.Equal ( new [ ] { 10000f, 10f }, new [ ] { preferences.ChordHeight, preferences.AngleTolerance } );

			Func<String [ ]> visible = ( ) => PreferenceOptionMapper.GetUserVisiblePreferenceValues ( preferences ).Select ( value => value.Key )
				.Where ( key => key.Contains ( "Chord" ) || key.Contains ( "Angle" ) ).ToArray ( );
			// The tessellation entries are hidden except at the Custom level, where Use Exact
			// Chord Height swaps the ratio for the millimetre value.
			Assert.Empty ( visible ( ) );
			preferences.LevelOfDetail = HoopsLOD.Custom;
			Assert.Equal ( new [ ] { "Chord Height Ratio", "Angle Tolerance", "Use Exact Chord Height" }, visible ( ) );
			preferences.UseExactChordHeight = true;
			Assert.Equal ( new [ ] { "Angle Tolerance", "Use Exact Chord Height", "Chord Height In mm" }, visible ( ) );
			preferences.LevelOfDetail = HoopsLOD.Low;
			Assert.Empty ( visible ( ) );
			}

		[Fact]
		public void LevelOfDetailShowsAndReadsItsDescriptions ( )
			{
			// The converter is taken from the property descriptor, the way
			// SetPreferencesFromOptions finds it, so descriptions such as "Extra Low" appear here.
			TypeConverter converter = TypeDescriptor.GetProperties ( new TestImportPreferences ( ) ) [ "LevelOfDetail" ].Converter;
			Assert.Equal ( "Extra Low", converter.ConvertToString ( HoopsLOD.ExtraLow ) );
			Assert.Equal ( "Medium", converter.ConvertToString ( HoopsLOD.Medium ) );
			// An undefined value has no field to describe it, so the base converter throws.
			Assert.Throws<ArgumentException> ( ( ) => converter.ConvertToString ( (HoopsLOD)99 ) );
			Assert.Equal ( HoopsLOD.ExtraHigh, converter.ConvertFromString ( "Extra High" ) );
			Assert.Equal ( HoopsLOD.Low, converter.ConvertFromString ( "Low" ) );
			}

		[Fact]
		public void InteropFilesAreReadAndWrittenOnlyWithALicence ( )
			{
			var format = new TestFormat ( );
			ICadDocument document = null;
			IOutputArgs read = format.ReadInterop ( "part.x_t", EInteropFormats.Parasolid, ref document );
			Assert.False ( read.Success );
			// LicenseServer refuses every feature, so both calls fail before any hook runs. The
			// texts differ in that only the write message ends with a period.
			Assert.Equal ( "Required license to read Test files could not be obtained", read.ErrorMessage );
			IOutputArgs write = format.WriteInterop ( "part.x_t", new CadDocument ( ) );
			Assert.False ( write.Success );
			Assert.Equal ( "Required license to write Test files could not be obtained.", write.ErrorMessage );
			}
	}
}
