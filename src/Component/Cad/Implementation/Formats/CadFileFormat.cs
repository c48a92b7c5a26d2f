/*
 * Holds the import and export preference classes for CAD file formats and an abstract base format
 * that reads and writes CAD documents with them. Each preference is stored in the settings store
 * under its property name, and its PreferenceKey attribute links it to the option keys that
 * SetNamedOptions reads. SetNamedOptions keeps the option dictionary and copies the keys it
 * recognizes into the format's ImportOptions and ExportOptions objects. ReadDocument and
 * WriteDocument then map that same dictionary onto a preference object, hand off to OnReadDocument
 * or OnWriteDocument in a derived format, and turn any exception into a failed result. Derived
 * formats can call ReadInteropFile and WriteInteropFile, which check licensing and then run the
 * translation either in a separate process or through an in-process PRC model.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Kernel;
using Selmevex.Core.Framework.Factory;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Preferences;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Component.Cad.Prc;
using Selmevex.Core.Component.Cad.Implementation.FormatUtility;


namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	[SettingsGroupName ( "CadFileFormatImportPreferences" )]
	public abstract class CadFileFormatImportPreferences : CoreApplicationSettings
	{
		protected const String CategoryNameImport = "Import Preferences";

		[Category ( CategoryNameImport )]
		[DisplayName ( "Default Part Color" )]
		[Description ( "This color will be used for parts that do not have a color specified." )]
		[DefaultSettingValue ( "-6710862" )]
		[UserScopedSetting]
		public Color ImportDefaultPartColor
		    {
		    // The value is read from the settings store under the property's own name, and the
		    // cast assumes the stored object is a Color.
		    get	{ return ( (Color)this [ "ImportDefaultPartColor" ] ); }
		    set	{ this [ "ImportDefaultPartColor" ] = value; }
		    }

		/// <summary>
		/// The three channel properties expose the default color as single-precision components
		/// under PreferenceKey names. These keys match the R, G and B keys that SetNamedOptions
		/// reads, whereas ImportDefaultPartColor itself has no PreferenceKey.
		/// </summary>
		[PreferenceKey ( "Selmevex.Core.CadAdapter.Import.DefaultPartColor.R" )]
		[Browsable ( false )]
		public Single  ImportDefaultPartColor_3D_R
		    {
		    get	{ return ( new Color4f ( ImportDefaultPartColor ).R ); }
		    // The whole color is rebuilt from the new red value and the current green and blue
		    // read through their getters, so the other two channels are kept. For example, setting
		    // R to 0.5 when G is 0.2 and B is 0.3 stores Color4f(0.5, 0.2, 0.3).
		    set	{ this.ImportDefaultPartColor = new Color4f ( value, this.ImportDefaultPartColor_3D_G, this.ImportDefaultPartColor_3D_B ).ToDotNet; }
		    }
		[PreferenceKey ( "Selmevex.Core.CadAdapter.Import.DefaultPartColor.G" )]
		[Browsable ( false )]
		public Single  ImportDefaultPartColor_3D_G
		    {
		    get	{ return ( new Color4f ( ImportDefaultPartColor ).G ); }
		    set	{ this.ImportDefaultPartColor = new Color4f ( this.ImportDefaultPartColor_3D_R, value, this.ImportDefaultPartColor_3D_B ).ToDotNet; }
		    }
		[PreferenceKey ( "Selmevex.Core.CadAdapter.Import.DefaultPartColor.B" )]
		[Browsable ( false )]
		public Single  ImportDefaultPartColor_3D_B
		    {
		    get	{ return ( new Color4f ( ImportDefaultPartColor ).B ); }
		    set	{ this.ImportDefaultPartColor = new Color4f ( this.ImportDefaultPartColor_3D_R, this.ImportDefaultPartColor_3D_G, value ).ToDotNet; }
		    }

		/// <summary>
		/// This key is the same one SetNamedOptions reads to set
		/// ImportOptions.CombineDisjointBodies.
		/// </summary>
		[PreferenceKey ( "Selmevex.Core.CadAdapter.Import.CombineDisjointBodies" )]
		[Category ( CategoryNameImport )]
		[DisplayName ( "Combine Disjoint Bodies" )]
		[Description ( "Multiple Brep parts that share the same name may be combined into a single Brep part." )]
		[DefaultSettingValue ( "false" )]
		[UserScopedSetting]
		public Boolean ImportCombineDisjointBodies
		    {
		    get	{ return ( (Boolean)this [ "ImportCombineDisjointBodies" ] ); }
		    set	{ this [ "ImportCombineDisjointBodies" ] = value; }
		    }
		}
	// Preferences that are recognized by implementations that are not NX Parasolid only
	[SettingsGroupName ( "CadFileFormatImportPreferencesWithNonParasolidOptions" )]
	public abstract class CadFileFormatImportPreferencesWithNonParasolidOptions : CadFileFormatImportPreferences
		{
		[PreferenceKey ( "Selmevex.Core.CadAdapter.Import.IgnoreSurfaces" )]
		[Category ( CategoryNameImport )]
		[DisplayName ( "Ignore Surfaces" )]
		[Description ( "Some files may contain unwanted surfaces." )]
		[DefaultSettingValue ( "false" )]
		[UserScopedSetting]
		public Boolean ImportIgnoreSurfaces
		    {
		    get	{ return ( (Boolean)this [ "ImportIgnoreSurfaces" ] ); }
		    set	{ this [ "ImportIgnoreSurfaces" ] = value; }
		    }

		[PreferenceKey ( "Selmevex.Core.CadAdapter.Import.IgnoreSuppressedEntities" )]
		[Category ( CategoryNameImport )]
		[DisplayName ( "Ignore Suppressed Entities" )]
		[Description ( "Some files may contain suppressed entities that are not required." )]
		[DefaultSettingValue ( "true" )]
		[UserScopedSetting]
		public Boolean  ImportIgnoreSuppressedEntities
		    {
		    get	{ return ( (Boolean)this [ "ImportIgnoreSuppressedEntities" ] ); }
		    set	{ this [ "ImportIgnoreSuppressedEntities" ] = value; }
		    }

		/// <summary>
		/// The property name and the preference key differ (AttributeImportScope versus
		/// AttributesScope). SetNamedOptions reads this key as the name of an EScope member in text
		/// form.
		/// </summary>
		[PreferenceKey ( "Selmevex.Core.CadAdapter.Import.AttributesScope" )]
		[Category ( CategoryNameImport )]
		[DisplayName ( "Import Attributes" )]
		[Description ( "Specifies whether to import attributes data from top level component or all components or none." )]
		[DefaultSettingValue ( "All" )]
		[UserScopedSetting]
		public EScope AttributeImportScope
		    {
		    get	{ return ( (EScope)this [ "AttributeImportScope" ] ); }
		    set	{ this [ "AttributeImportScope" ] = value; }
		    }

		/// <summary>
		/// SetNamedOptions reads this key as an EScope name. It is applied after
		/// IgnoreConstructions, so it wins when both are given.
		/// </summary>
		[PreferenceKey ( "Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope" )]
		[Category ( CategoryNameImport )]
		[DisplayName ( "Import Supplemental Geometry" )]
		[Description ( "Specifies whether to import supplemental geometry data (e.g. datum planes, coord systems) from top level component or all components or none." )]
		[DefaultSettingValue ( "TopLevel" )]
		[UserScopedSetting]
		public EScope SupplementalGeometryImportScope
		    {
		    get	{ return ( (EScope)this [ "SupplementalGeometryImportScope" ] ); }
		    set	{ this [ "SupplementalGeometryImportScope" ] = value; }
		    }

		[PreferenceKey ( "Selmevex.Core.CadAdapter.Import.ExpandAssembliesToTree" )]
		[Category ( CategoryNameImport )]
		[DisplayName ( "Expand multiply-instanced assemblies" )]
		[Description ( "Multiply-instanced assemblies may be expanded into singly-instanced copies to ease some restructuring operations." )]
		[DefaultSettingValue ( "false" )]
		[UserScopedSetting]
		public Boolean ExpandAssembliesToTree
		    {
		    get	{ return ( (Boolean)this [ "ExpandAssembliesToTree" ] ); }
		    set	{ this [ "ExpandAssembliesToTree" ] = value; }
		    }
		}

	public abstract class CadFileFormatExportPreferences : CoreApplicationSettings
	{
		protected const String CategoryNameExport = "Export Preferences";

		/// <summary>
		/// The key matches the one SetNamedOptions copies into
		/// ExportOptions.DivideDisconnectedParts.
		/// </summary>
		[PreferenceKey ( "Selmevex.Core.CadAdapter.Export.DivideDisconnectedParts" )]
		[Category ( CategoryNameExport )]
		[DisplayName ( "Divide Disconnected Parts" )]
		[Description ( "A Brep part that contains physically disconnected regions may be divided into separate parts." )]
		[DefaultSettingValue ( "false" )]
		[UserScopedSetting]
		public Boolean ExportDivideDisconnectedParts
		    {
		    get	{ return ( (Boolean)this [ "ExportDivideDisconnectedParts" ] ); }
		    set	{ this [ "ExportDivideDisconnectedParts" ] = value; }
		    }
		}
	
	[NoAutoLoad]
	public abstract class CadFileFormat : CoreFormat, ICadFileFormat
	    {
		/// <summary>
		/// Each format instance creates its option objects once, and SetNamedOptions changes them
		/// in place. A key that is missing or null in a later call leaves the value from an earlier
		/// call unchanged.
		/// </summary>
		readonly ImportOptions	importOptions	= new ImportOptions ( );
		readonly ExportOptions	exportOptions	= new ExportOptions ( );
		/// <summary>
		/// Stays null until SetNamedOptions is called, which stores the caller's dictionary
		/// reference itself. Changes the caller makes to that dictionary later are seen by
		/// ReadDocument and WriteDocument.
		/// </summary>
		protected ListDictionary namedOptions;
		/// <summary>
		/// Replaced on each Parasolid read through ReadInteropFile and on each WriteInteropFile
		/// call, so it holds only the most recent service.
		/// </summary>
		RemoteTranslationProcessService remoteTranslationService;

		public ICommandOptions OptionsToCopyBackToCommandArgs { get; protected set; }

		/// <summary>
		/// Tests whether the key exists, so a key stored with a null value counts as present.
		/// SetNamedOptions instead skips null values. This method dereferences namedOptions, so
		/// SetNamedOptions must be called first.
		/// </summary>
		protected Boolean IsOptionPresent ( String optionKey )
			{
			return ( namedOptions.Contains ( optionKey ) );
			}

		/// <summary>
		/// Every key is looked up by value, and a missing key and a null value are both skipped.
		/// Values are cast directly, so a value of the wrong boxed type throws
		/// InvalidCastException, and an unknown enum name makes Enum.Parse throw. Neither is caught
		/// here. When no exception occurs, the result always reports success.
		/// </summary>
		public virtual IOutputArgs SetNamedOptions ( ListDictionary optionSettings)
			{
			namedOptions = optionSettings;
			IOutputArgs result = new CoreOutputArgs ( ) { Success = true };

			// IMPORT
			if ( optionSettings [ "Selmevex.Core.CadAdapter.Import.IgnoreSuppressedEntities" ] != null )
                GetImportOptions().IgnoreSuppressedEntities = (bool)optionSettings["Selmevex.Core.CadAdapter.Import.IgnoreSuppressedEntities"];

			if ( optionSettings [ "Selmevex.Core.CadAdapter.Import.IgnoreSurfaces" ] != null )
                GetImportOptions().IgnoreSurfaces = (bool)optionSettings["Selmevex.Core.CadAdapter.Import.IgnoreSurfaces"];

			if ( optionSettings [ "Selmevex.Core.CadAdapter.Import.IgnoreWireframes" ] != null )
                GetImportOptions().IgnoreWireframes = (bool)optionSettings["Selmevex.Core.CadAdapter.Import.IgnoreWireframes"];

			// Only a true value acts, setting the supplemental geometry scope to None; false
			// leaves the scope as it is. An explicit SupplementalGeometryScope key is applied
			// later and overrides this. For example, IgnoreConstructions=true with
			// SupplementalGeometryScope="All" ends as All.
			if(optionSettings["Selmevex.Core.CadAdapter.Import.IgnoreConstructions"] != null)
			{
				if((bool)optionSettings["Selmevex.Core.CadAdapter.Import.IgnoreConstructions"])
				{
					GetImportOptions().ImportSupplementalGeometryScope = EScope.None;
				}
			}

			if(optionSettings["Selmevex.Core.CadAdapter.Import.IgnoreAttributes"] != null)
			{
				if((bool)optionSettings["Selmevex.Core.CadAdapter.Import.IgnoreAttributes"])
				{
					GetImportOptions().ImportAttributesScope = EScope.None;
				}
			}
			
			// As with IgnoreConstructions, only true clears the PMI scope, and the PmiScope key
			// that follows takes precedence over it.
			if(optionSettings["Selmevex.Core.CadAdapter.Import.IgnorePmi"] != null)
			{
				if((bool)optionSettings["Selmevex.Core.CadAdapter.Import.IgnorePmi"])
				{
					GetImportOptions().ImportPmiScope = EScope.None;
				}
			}
			if(optionSettings["Selmevex.Core.CadAdapter.Import.PmiScope"] !=null)
			{
				// The value must be a String holding an EScope member name; Enum.Parse here is
				// case-sensitive.
				EScope	PMIScope =	(EScope)Enum.Parse(typeof(EScope), (String)optionSettings["Selmevex.Core.CadAdapter.Import.PmiScope"]);
				GetImportOptions().ImportPmiScope = PMIScope;
			}
			if(optionSettings["Selmevex.Core.CadAdapter.Import.AttributesScope"]!=null)
			{
				EScope	AttribScope = (EScope)Enum.Parse(typeof(EScope), (String)optionSettings["Selmevex.Core.CadAdapter.Import.AttributesScope"]);
				GetImportOptions().ImportAttributesScope = AttribScope;
			}
			if(optionSettings["Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope"]!=null)
			{
				EScope	SupplGeomScope = (EScope)Enum.Parse(typeof(EScope), (String)optionSettings["Selmevex.Core.CadAdapter.Import.SupplementalGeometryScope"]);
				GetImportOptions().ImportSupplementalGeometryScope = SupplGeomScope;
			}
			if(optionSettings["Selmevex.Core.CadAdapter.Import.FitViewsToVisibleGDT"] != null )
			{
				Boolean	fitViews = (Boolean)optionSettings["Selmevex.Core.CadAdapter.Import.FitViewsToVisibleGDT"];
				GetImportOptions().FitViewsToVisibleGDT = fitViews;
			}

			// The color changes only when all three channels are present. Each value is unboxed as
			// Single, so a boxed double throws InvalidCastException.
			if ( optionSettings [ "Selmevex.Core.CadAdapter.Import.DefaultPartColor.R" ] != null && optionSettings [ "Selmevex.Core.CadAdapter.Import.DefaultPartColor.G" ] != null && optionSettings [ "Selmevex.Core.CadAdapter.Import.DefaultPartColor.B" ] != null )
                GetImportOptions().DefaultPartColor =
					new Color4f ( ( (Single)optionSettings [ "Selmevex.Core.CadAdapter.Import.DefaultPartColor.R" ] ),
								  ( (Single)optionSettings [ "Selmevex.Core.CadAdapter.Import.DefaultPartColor.G" ] ),
								  ( (Single)optionSettings [ "Selmevex.Core.CadAdapter.Import.DefaultPartColor.B" ] ) );

			if ( optionSettings [ "Selmevex.Core.CadAdapter.Import.CombineDisjointBodies" ] != null )
                GetImportOptions().CombineDisjointBodies = (bool)optionSettings["Selmevex.Core.CadAdapter.Import.CombineDisjointBodies"];

            if ( optionSettings["Selmevex.Core.CadAdapter.Import.RepairMeshData"] != null )
                GetImportOptions().RepairMeshData = (bool)optionSettings["Selmevex.Core.CadAdapter.Import.RepairMeshData"];

            if ( optionSettings["Selmevex.Core.CadAdapter.Import.DifferentiateMeshFacesByFeature"] != null )
                GetImportOptions().DifferentiateMeshFacesByFeature = (bool)optionSettings["Selmevex.Core.CadAdapter.Import.DifferentiateMeshFacesByFeature"];

			if ( optionSettings [ "Selmevex.Core.CadAdapter.Import.ExpandAssembliesToTree" ] != null )
				GetImportOptions().ExpandAssembliesToTree = (bool)optionSettings["Selmevex.Core.CadAdapter.Import.ExpandAssembliesToTree"];

			// This writes the same field as MaxChordHeight below, which is applied later and wins
			// if both are given.
			if ( optionSettings [ "Selmevex.Core.CadAdapter.Import.ChordHeight" ] != null )
				this.GetImportOptions().MeshChordHeightInMm = (float)optionSettings [ "Selmevex.Core.CadAdapter.Import.ChordHeight" ];

			// One tolerance value feeds both the angle tolerance and the angle control. The
			// unprefixed AngleTolerance key below overwrites both.
			if ( optionSettings [ "Selmevex.Core.CadAdapter.Import.AngleTolerance" ] != null )
				{
				this.GetImportOptions().MeshAngleTolerance = (float)optionSettings [ "Selmevex.Core.CadAdapter.Import.AngleTolerance" ];
				this.GetImportOptions().MeshAngleControl = (float)optionSettings [ "Selmevex.Core.CadAdapter.Import.AngleTolerance" ];
				}
			
			// The unprefixed ChordHeight key sets the chord height ratio, not the millimetre value
			// that the prefixed key sets.
			if ( optionSettings [ "ChordHeight" ] != null )
				this.GetImportOptions().MeshChordHeightRatio = (float)optionSettings [ "ChordHeight" ];

			if ( optionSettings [ "AngleTolerance" ] != null )
				{
				this.GetImportOptions().MeshAngleTolerance = (float)optionSettings [ "AngleTolerance" ];
				this.GetImportOptions().MeshAngleControl = (float)optionSettings [ "AngleTolerance" ];
				}

			if ( optionSettings [ "UseExactChordHeight" ] != null )
				this.GetImportOptions().UseExactChordHeight = (Boolean)optionSettings [ "UseExactChordHeight" ];

			if ( optionSettings [ "MaxChordHeight" ] != null )
				this.GetImportOptions().MeshChordHeightInMm = (float)optionSettings [ "MaxChordHeight" ];

			// Accepts either a HoopsLOD name as a string or a boxed HoopsLOD. Any other value, or
			// a string Enum.TryParse rejects, falls back to Custom. For example, "Foo" or a boxed
			// int both give Custom. A numeric string such as "3" is accepted by TryParse.
			if ( optionSettings [ "LevelOfDetail" ] != null )
                {
			    HoopsLOD lod = HoopsLOD.Custom;
			    Boolean success = false;

			    String lodAsString = optionSettings [ "LevelOfDetail" ] as String;
			    if ( lodAsString != null )
                    success = Enum.TryParse ( lodAsString, out lod );
                else
                    {
					Object value = optionSettings [ "LevelOfDetail" ];
					if ( value is HoopsLOD )
                        {
                        lod = (HoopsLOD)value;
                        success = true;
                        }
                    }

                this.GetImportOptions().HoopsLevelOfDetail = success ? (int)lod : (int)HoopsLOD.Custom;
                }

			if ( optionSettings [ "PMIRepair" ] != null )
				this.GetImportOptions().Repair3dxStepPMI = (Boolean)optionSettings [ "PMIRepair" ];

			if ( optionSettings["AnalyticalTessellation"] != null)
				this.GetImportOptions().AnalyticalTessellation = (Boolean)optionSettings["AnalyticalTessellation"];

			// EXPORT
			if ( optionSettings [ "Selmevex.Core.CadAdapter.Export.ConcealNames" ] != null )
                GetExportOptions().ConcealNames = (bool)optionSettings["Selmevex.Core.CadAdapter.Export.ConcealNames"];

			if ( optionSettings [ "Selmevex.Core.CadAdapter.Export.ConcealColors" ] != null )
                GetExportOptions().ConcealColors = (bool)optionSettings["Selmevex.Core.CadAdapter.Export.ConcealColors"];

			if ( optionSettings [ "Selmevex.Core.CadAdapter.Export.DivideDisconnectedParts" ] != null )
                GetExportOptions().DivideDisconnectedParts = (bool)optionSettings["Selmevex.Core.CadAdapter.Export.DivideDisconnectedParts"];

            // The version is given as an EParasolidSaveVersion member name and stored as that
            // member's integer value.
            if ( optionSettings [ "Selmevex.Core.CadAdapter.Export.Parasolid.SaveVersion" ] != null )
                GetExportOptions().PSKernelVersionNumber = (int)Enum.Parse ( typeof ( EParasolidSaveVersion ), (String)optionSettings [ "Selmevex.Core.CadAdapter.Export.Parasolid.SaveVersion" ] );

			return ( result );
			}

		/// <summary>
		/// Order matters: the named options are mapped onto the import preferences before the
		/// derived reader runs, and the report is written after it. An exception from any step,
		/// including report writing, is caught and returned as a failed result. cadDocument is
		/// passed by reference so the reader can create or replace it.
		/// </summary>
		public	IOutputArgs ReadDocument ( String fileName, ref ICadDocument cadDocument, Int32 importActionId, ProgressTracker progressTracker )
			{
			//Read options pass from commandArgs and set importPreferences properties.
			try
				{
				ICoreApplicationSettings importOptions = this.ImportPreferences;
				PreferenceOptionMapper.SetPreferencesFromOptions ( this.namedOptions, importOptions );
				IOutputArgs outputArgs = this.OnReadDocument(fileName, ref cadDocument, importActionId, importOptions, progressTracker);
				this.AppendReportDetails ( importOptions, fileName, cadDocument, importActionId, outputArgs );
				return ( outputArgs );
				}
			catch ( Exception e )
				{
				// Inner messages of an AggregateException are appended, giving for example
				// "Unhandled exception when reading 'a.step':  One or more errors occurred.  Error
				// detail:  X".
				var message = "Unhandled exception when reading '" + fileName + "':  " + e.Message;

				//Check if this is an AggregateException:
				var aggregateException = e as AggregateException;
				if ( aggregateException != null )
					{
					foreach ( Exception inner in aggregateException.InnerExceptions )
						message += "  Error detail:  " + inner.Message;
					}

				LoggingDocument.LogError ( message );
				return (new CoreOutputArgs ( ) { ErrorMessage = message, Success = false });
				}
			}

		/// <summary>
		/// The base version throws, and ReadDocument turns that into a failed result whose message
		/// includes "Must be implemented by derived class".
		/// </summary>
		protected virtual IOutputArgs OnReadDocument(String fileName, ref ICadDocument cadDocument,
			Int32 importActionId, ICoreApplicationSettings importPreferences, ProgressTracker progressTracker)
		{
			throw new Exception ("Must be implemented by derived class");
		}

		/// <summary>
		/// Does nothing when there is no document. Otherwise it reuses the report already stored
		/// for this action id or adds a new one, so several files read under one action share a
		/// single report and the Description shows the latest file.
		/// </summary>
		void AppendReportDetails ( ICoreApplicationSettings preferences, String fileName, ICadDocument cadDocument, Int32 importActionId, IOutputArgs outputArgs )
			{
			if ( cadDocument == null )
				return;
			
            //Report
			ImportExportReport report = cadDocument.GetImportExportReport ( importActionId );
            if ( report == null )
                {
                report = new ImportExportReport ( ) { ActionId = importActionId };
                cadDocument.AddImportExportReport ( report );
                }

            String textToPresentUserIn = MultiFilenameHelpers.GetFilenameTextForUserPresentation ( fileName );

            report.Description = "Import (" + this.GetPopularName ( ) + "):  " + textToPresentUserIn;

			IEnumerable<KeyValuePair<String, Object>> namedValues = PreferenceOptionMapper.GetUserVisiblePreferenceValues ( preferences );
			foreach ( KeyValuePair<String, Object> namedValue in namedValues )
				{
				Object value = namedValue.Value;
				// A null preference value is recorded as an empty string.
				report.AddSetting ( namedValue.Key, value != null ? value.ToString ( ) : "" );
				}

            //Log
            report.AddLogLine ( "" );
            // Both lines can appear together. A failed read with a message logs "Import failure."
            // and then the message under "Warning:", and a successful read that carries a message
            // logs only the warning.
            if ( outputArgs.Success == false )
                report.AddLogLine ( "Import failure." );
            if ( String.IsNullOrEmpty ( outputArgs.ErrorMessage ) == false )
                report.AddLogLine ( "Warning:  " + outputArgs.ErrorMessage );
			}

		public IOutputArgs WriteDocument ( String inFileName, ICadDocument cadDocument, Int32 exportActionId, ProgressTracker progressTracker )
			{
			// Forwards to the overload and discards the document id.
			return ( WriteDocument ( inFileName, cadDocument, exportActionId, progressTracker, out _ ) );
			}

		public virtual IOutputArgs WriteDocument ( String fileName, ICadDocument cadDocument, Int32 exportActionId, ProgressTracker progressTracker, out String documentId )
			{
			try
				{
				ICoreApplicationSettings exportOptions = this.ExportPreferences;
				PreferenceOptionMapper.SetPreferencesFromOptions ( this.namedOptions, exportOptions );
				// A collapsed copy is forced only when this format cannot handle part bodies, the
				// document is its own original and not already a copy, and the product has part
				// bodies. Documents with collapsed assemblies are always copied. Only the local
				// reference is replaced, so the caller's document is not changed by the collapse.
				Boolean mustMakeACollapsedCopy =
					( this.CanHandlePartBodies ( ) == false && cadDocument.OriginalCadDocument.Id == cadDocument.Id && cadDocument.GetProduct ( ).HasPartBodies );
				if ( cadDocument.GetProduct ( ).HasCollapsedAssemblies || mustMakeACollapsedCopy )
					{
					progressTracker.SetStatus ( "Collapsing assemblies..." );
					cadDocument = FormatHelpers.CopyAndCollapseAssemblies ( cadDocument );
					}

				progressTracker.SetStatus ( "Writing " + fileName );

				return ( OnWriteDocument ( fileName, cadDocument, exportOptions, exportActionId, progressTracker, out documentId ) );
				}
			catch ( Exception e )
				{
				var message = "Unhandled exception when publishing to '" + fileName + "':  " + e.Message;

				//Check if this is an AggregateException:
				var aggregateException = e as AggregateException;
				if ( aggregateException != null )
					{
					foreach ( Exception inner in aggregateException.InnerExceptions )
						message += "  Error detail:  " + inner.Message;
					}

				LoggingDocument.LogError ( message );
				// The out parameter must be assigned on this path as well, so a failed write
				// reports a null document id.
				documentId = null;
				return ( new CoreOutputArgs
					{
						ErrorMessage = message,
						Success = false
					} );
				}
			}
		protected virtual Boolean MustHaveBrep
			{
			get { return ( false ); }
			}

		/// <summary>
		/// Like OnReadDocument, the base version throws and the caller turns that into a failed
		/// result.
		/// </summary>
		protected virtual IOutputArgs OnWriteDocument(String fileName, ICadDocument cadDocument,
			ICoreApplicationSettings exportPreferences, Int32 exportActionId, ProgressTracker progressTracker, out String documentId)
		{
			throw new Exception ("Must be implemented by derived class");
		}

		public virtual Boolean IsReadyForUse()
			{
			return ( true );
			}

		/// <summary>
		/// By default no extensions are advertised for import or export.
		/// </summary>
		public override String[] GetImportSupportedFileExtensions ( )
			{
			return ( Array.Empty<String> ( ) );
			}
		public override String[] GetExportSupportedFileExtensions ( )
			{
			return ( Array.Empty<String> ( ) );
			}

		/// <summary>
		/// Picks the PRC model from the format and file name. Catia files not ending in .cgr
		/// (checked case-insensitively) use CatiaPrcModel, StepAff uses STEPPrcModel, and all
		/// others use CPrcModel. For example, Catia with "part.CGR" uses CPrcModel. A non-zero
		/// StartUp code is returned as the error message text, without reading.
		/// </summary>
		static IOutputArgs ImportFileUsingHoopsTranslator(String inFilePath, EInteropFormats inFormatType, ImportOptions inImportOptions, ref ICadDocument cadDocument, ImportExportReport report, Int32 importActionId)
        {
            IOutputArgs Args = new CoreOutputArgs ( );

            Boolean catiaNonUgsFormat	=  (inFormatType == EInteropFormats.Catia && inFilePath.EndsWith(".cgr", StringComparison.OrdinalIgnoreCase) == false);
			Boolean stepFormat			=  (inFormatType == EInteropFormats.StepAff);

			CPrcModel prcModel = catiaNonUgsFormat ? new CatiaPrcModel ( ) : stepFormat ? new STEPPrcModel ( ) : new CPrcModel();
			Int32 initOK = prcModel.StartUp ( );

			if ( initOK != 0 )
				{
				Args.ErrorMessage = initOK.ToString();
				return ( Args );
				}

			// The cache name is the temp directory path followed directly by "Cache_" and the
			// current process id, with no separator added here, so each process gets its own name.
			var cacheFromExternalTranslators = String.Format(
					CultureInfo.InvariantCulture,
					"{0}{1}{2}",
					ApplicationInfo.GetSelmevexCoreTempDirectoryPath(),
					@"Cache_",
					Process.GetCurrentProcess ( ).Id
					);
			try
                {
				// If ReadCadFile throws, Args is still the object created at the top, and it is
				// marked failed with the exception message. ShutDown runs after both a normal
				// return and a caught exception.
				Args = prcModel.ReadCadFile ( inFilePath, inImportOptions, inFormatType, ref cadDocument, importActionId, cacheFromExternalTranslators, report );
                }
			catch (Exception exc)
                {
				Args.Success = false;
				Args.ErrorMessage = exc.Message ?? "";
				}

			prcModel.ShutDown ( );
			return ( Args );
			}

		/// <summary>
		/// Reads with the options returned by GetImportOptions, so values set through
		/// SetNamedOptions apply. No report object is passed to the translator.
		/// </summary>
		protected IOutputArgs ReadHoopsFile ( String fileName, EInteropFormats translator, ref ICadDocument cadDocument, Int32 importActionId )
			{
            ImportExportReport report = null;
		    ImportOptions SelectedImportOptions = GetImportOptions();

            return ImportFileUsingHoopsTranslator(fileName, translator, SelectedImportOptions, ref cadDocument, report, importActionId);

			}

		protected IOutputArgs ReadInteropFile(String fileName, EInteropFormats translator, ref ICadDocument cadDocument, Int32 importActionId)
			{
			IOutputArgs returnArgs = new CoreOutputArgs ( );
            // Emptiness is checked before a document is created, so a null input counts as empty.
            // The default view is assigned only when a read succeeds into a document that started
            // empty.
            bool isEmptyCadDoc = (cadDocument == null || cadDocument.GetProduct ().AssemblyCount == 0);
			if ( this.ReadLicensed )
				{
                //format types

                if (translator == EInteropFormats.Parasolid)
                {
					if ( cadDocument == null )
						cadDocument = new CadDocument ();
                    
                    var options = new Dictionary<EInteropFormats, ImportOptions>() { { translator, GetImportOptions() } };
                    remoteTranslationService = new RemoteTranslationProcessService(options, null);
                    returnArgs = remoteTranslationService.StartNewProcessForImport(fileName, translator, cadDocument, importActionId);
                }
                else
                {
                    if (cadDocument == null)
                        cadDocument = new CadDocument();
                    returnArgs = ReadHoopsFile(fileName, translator, ref cadDocument, importActionId);
                }
                // The occurrence tree is refreshed whether or not the read succeeded.
                cadDocument.GetProduct().RefreshOccurrenceTree();

                if (returnArgs.Success && isEmptyCadDoc)
                    cadDocument.GetProduct().AutoAssignDefaultView();
            }
			else
				{
				returnArgs.Success = false;
				returnArgs.ErrorMessage = "Required license to read " + this.GetPopularName() + " files could not be obtained";
				}
			return ( returnArgs );
			}

		protected IOutputArgs WriteInteropFile(String fileName, ICadDocument cadDocument, EInteropFormats translator, ProgressTracker progressTracker)
			{
			IOutputArgs returnArgs = new CoreOutputArgs ( );

			if ( this.WriteLicensed )
                {
                // Every export format goes through a separate translation process, given only the
                // export options.
                remoteTranslationService = new RemoteTranslationProcessService(null, GetExportOptions());
                returnArgs = remoteTranslationService.StartNewProcessForExport(fileName, translator, cadDocument, progressTracker);
				}
			else
				{
				returnArgs.Success = false;
				returnArgs.ErrorMessage = "Required license to write " + this.GetPopularName() + " files could not be obtained.";
				}

			return ( returnArgs );
			}

		public override UInt32 GetFormatGroupType()
			{
            return ( 24 );
			}
		/// <summary>
		/// SetNamedOptions and ReadHoopsFile both reach the options through this virtual method, so
		/// an override redirects all of those reads and writes.
		/// </summary>
		public virtual ImportOptions GetImportOptions()
			{
			return ( this.importOptions );
			}
		public virtual ExportOptions GetExportOptions()
			{
			return ( this.exportOptions );
			}

		/// <summary>
		/// Maps preference values into the argument options, the opposite direction from the
		/// mapping done in ReadDocument and WriteDocument.
		/// </summary>
		public void SetImportOptionsFromApplicationSettings ( IArgsWithOptions importArgs, ICoreApplicationSettings applicationSettings )
			{
			PreferenceOptionMapper.SetOptionsFromPreferences ( importArgs, applicationSettings );
			}
		public void SetExportOptionsFromApplicationSettings ( IArgsWithOptions exportArgs, ICoreApplicationSettings applicationSettings )
			{
			PreferenceOptionMapper.SetOptionsFromPreferences ( exportArgs, applicationSettings );
			}
		
		/// <summary>
		/// Fills a fresh preference object from CreateImportPreferences with the argument options
		/// and leaves the format's own preferences untouched.
		/// </summary>
		public ICoreApplicationSettings GetApplicationSettingsFromImportOptions(IArgsWithOptions importArgs)
        {
            ICoreApplicationSettings appSettings = CreateImportPreferences ( );
 			PreferenceOptionMapper.SetPreferencesFromOptions ( importArgs, appSettings );
            return ( appSettings );
        }


		public ICoreApplicationSettings GetApplicationSettingsFromExportOptions(IArgsWithOptions exportArgs)
        {
            ICoreApplicationSettings appSettings = CreateExportPreferences( );
			PreferenceOptionMapper.SetPreferencesFromOptions ( exportArgs, appSettings );
            return ( appSettings );
        }

        /// <summary>
        /// With the default false, WriteDocument collapses original documents that have part bodies
        /// into a copy before writing.
        /// </summary>
        public virtual Boolean CanHandlePartBodies ( )
            {
            return ( false );
            }
		}
	}
