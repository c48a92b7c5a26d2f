/*
 * Forms the base of every file format: a subclass supplies the popular name, the import and export
 * extensions, and factories for the two preference sets. Each preference set is created on first
 * access and kept from then on. The read and write licence checks build a feature name from the
 * popular name on every access. The empty interfaces and the class-only, non-inherited attribute
 * serve as markers.
 */
using System;
using Selmevex.Core.Framework.Licensing;
using Selmevex.Core.Framework.Preferences;

namespace Selmevex.Core.Framework.Formats
{
	public interface ICadFileFormat
	{
	}

	public interface ICommandOptions
	{
	}

	// A file format: its names, extensions and preferences; reading and writing it are licensed features
	public abstract class CoreFormat
	{
		ICoreApplicationSettings importPreferences;
		ICoreApplicationSettings exportPreferences;

		public abstract String GetPopularName ( );
		public abstract String [ ] GetImportSupportedFileExtensions ( );
		public abstract String [ ] GetExportSupportedFileExtensions ( );
		public abstract ICoreApplicationSettings CreateImportPreferences ( );
		public abstract ICoreApplicationSettings CreateExportPreferences ( );

		public virtual UInt32 GetFormatGroupType ( )
			{
			// Group type 0 unless a subclass overrides it.
			return ( 0 );
			}

		public ICoreApplicationSettings ImportPreferences
			{
			// The first access calls CreateImportPreferences and stores its result, and later
			// accesses get that same object. A null result is not stored, so the factory runs
			// again next time.
			get { return ( this.importPreferences ?? ( this.importPreferences = this.CreateImportPreferences ( ) ) ); }
			}

		public ICoreApplicationSettings ExportPreferences
			{
			get { return ( this.exportPreferences ?? ( this.exportPreferences = this.CreateExportPreferences ( ) ) ); }
			}

		public Boolean ReadLicensed
			{
			// The feature name is built from the popular name on each access, without caching. For
			// example, a popular name Obj asks about Selmevex.Core.CadAdapter.Obj.Read.
			get { return ( LicenseServer.IsFeatureLicensed ( "Selmevex.Core.CadAdapter." + this.GetPopularName ( ) + ".Read" ) ); }
			}

		public Boolean WriteLicensed
			{
			get { return ( LicenseServer.IsFeatureLicensed ( "Selmevex.Core.CadAdapter." + this.GetPopularName ( ) + ".Write" ) ); }
			}
	}
}

namespace Selmevex.Core.Framework.Factory
{
	// Marks a format class that is not to be loaded by itself
	[AttributeUsage ( AttributeTargets.Class, Inherited = false )]
	public sealed class NoAutoLoadAttribute : Attribute
	{
	}
}
