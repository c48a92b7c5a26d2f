/*
 * These tests check that files read through ReadHoops or imported through
 * RemoteTranslationProcessService end up as parts in a CadDocument. They also check that an export
 * writes the document's part names to its output file, and that aborting kills the processes a
 * service has been given. PartNames reduces a document to one comma-joined string of part names,
 * so each test compares the whole document in one assert. Every input file comes from
 * TestFiles.Write in a fresh folder, so no two tests share a file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Selmevex.Core.Component.Cad.Implementation.Formats;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Utility;
using Xunit;

namespace Selmevex.Core.Tests
{
	// Interop behind the licence check: the HOOPS stand-in in this process, and the translator in another over IPC.
	// One class, as one process has one IPC port.
	public class RemoteTranslationTests
	{
		static String PartNames ( ICadDocument document )
			{
			// The occurrence tree is refreshed before Occurrences is read, and names are joined in
			// occurrence order, e.g. "body,shell,bracket" after the three reads below.
			document.GetProduct ( ).RefreshOccurrenceTree ( );
			return ( String.Join ( ",", document.GetProduct ( ).Occurrences.Select ( occurrence => occurrence.Part.Name ) ) );
			}

		[Fact]
		public void HoopsReadsCatiaCgrAndStepFilesIntoTheDocument ( )
			{
			var format = new TestFormat ( );
			ICadDocument document = new CadDocument ( );
			// All three reads go into the same document passed by ref; the .cgr file is read with
			// EInteropFormats.Catia, like the .CATPart.
			Assert.True ( format.ReadHoops ( TestFiles.Write ( "body.CATPart", "catia" ), EInteropFormats.Catia, ref document ).Success );
			Assert.True ( format.ReadHoops ( TestFiles.Write ( "shell.cgr", "cgr" ), EInteropFormats.Catia, ref document ).Success );
			Assert.True ( format.ReadHoops ( TestFiles.Write ( "bracket.stp", "ISO-10303-21;" ), EInteropFormats.StepAff, ref document ).Success );
			Assert.Equal ( "body,shell,bracket", PartNames ( document ) );

			// A missing path is expected to come back as a failed result whose message names the
			// file, not as an exception.
			IOutputArgs missing = format.ReadHoops ( "/no/such/file.stp", EInteropFormats.StepAff, ref document );
			Assert.False ( missing.Success );
			Assert.Contains ( "file.stp", missing.ErrorMessage );
			}

		static RemoteTranslationProcessService ImportService ( )
			{
			// Only Parasolid is mapped to import options, and the export options are null, so this
			// service serves imports alone.
			return ( new RemoteTranslationProcessService ( new Dictionary<EInteropFormats, ImportOptions> { { EInteropFormats.Parasolid, new ImportOptions ( ) } }, null ) );
			}

		[Fact]
		public void ImportsAParasolidFileThroughTheTranslatorProcess ( )
			{
			ICadDocument document = new CadDocument ( );
			RemoteTranslationProcessService service = ImportService ( );
			IOutputArgs result = service.StartNewProcessForImport ( TestFiles.Write ( "housing.x_t", "parasolid" ), EInteropFormats.Parasolid, document, 4 );
			Assert.True ( result.Success, result.ErrorMessage );
			Assert.Equal ( "housing", PartNames ( document ) );
			// After one import the service is expected to report exactly two process ids, both -1.
			Assert.Equal ( new [ ] { -1, -1 }, service.GetProcessIds ( ) );

			// A new service is used for the failing import, so the ids checked above stay separate
			// from it.
			IOutputArgs missing = ImportService ( ).StartNewProcessForImport ( "/no/such/part.x_t", EInteropFormats.Parasolid, new CadDocument ( ), 4 );
			Assert.False ( missing.Success );
			Assert.Contains ( "part.x_t", missing.ErrorMessage );
			}

		[Fact]
		public void ExportsThroughTheTranslatorProcess ( )
			{
			ICadDocument document = new CadDocument ( );
			var format = new TestFormat ( );
			format.ReadHoops ( TestFiles.Write ( "gear.stp", "step" ), EInteropFormats.StepAff, ref document );
			format.ReadHoops ( TestFiles.Write ( "axle.stp", "step" ), EInteropFormats.StepAff, ref document );
			document.GetProduct ( ).RefreshOccurrenceTree ( );
			String output = TestFiles.Write ( "out.x_t" );
			var tracker = new ProgressTracker ( );

			IOutputArgs result = new RemoteTranslationProcessService ( null, new ExportOptions ( ) ).StartNewProcessForExport ( output, EInteropFormats.Parasolid, document, tracker );
			Assert.True ( result.Success, result.ErrorMessage );
			// The export is expected to write one line per part, in the order the parts were read.
			Assert.Equal ( new [ ] { "gear", "axle" }, File.ReadAllLines ( output ) );
			Assert.Equal ( "Translating to Parasolid", tracker.Status );

			// A null tracker must throw a plain Exception carrying this exact message.
			var noTracker = Assert.Throws<Exception> ( ( ) => new RemoteTranslationProcessService ( null, new ExportOptions ( ) ).StartNewProcessForExport ( output, EInteropFormats.Parasolid, document, null ) );
			Assert.Equal ( "progressTracker cannot be null.", noTracker.Message );
			}

		[Fact]
		public void AbortKillsTheAddedProcesses ( )
			{
			// This starts a real process, so a sleep program must be on the path.
			Process sleeper = Process.Start ( new ProcessStartInfo ( "sleep", "60" ) { UseShellExecute = false } );
			RemoteTranslationProcessService service = ImportService ( );
			service.AddProcessId ( sleeper.Id );
			Assert.True ( service.AbortTranslationProcess ( ) );
			// Waiting five seconds against a sixty-second sleep shows that the abort ended the
			// process rather than the process ending by itself.
			Assert.True ( sleeper.WaitForExit ( 5000 ) );
			}
	}
}
