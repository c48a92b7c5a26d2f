using System;
using Selmevex.Core.Framework.Preferences;
using System.ComponentModel;
using System.Configuration;

namespace Selmevex.Core.Component.Cad.Implementation.Formats
{
	// Preferences for any types of cad file definitions that allow setting non-parasolid level of detail.  These
	// are the controls that appear in the IO options dialog box.
	[SettingsGroupName("CadFileFormatNonParasolidPreferencesWithHoopsTessellation")]
	public abstract class CadFileFormatNonParasolidPreferencesWithHoopsTessellation : CadFileFormatImportPreferencesWithNonParasolidOptions
	{

		#region Hoops Tessellation Parameters

		/// <summary>
		/// Preset level of detail at which to tessellate the incoming geometric data
		/// </summary>
		[PreferenceKey("LevelOfDetail", "Selmevex.Core.CadAdapter.CATIA.LevelOfDetail")]
		[Category("Tessellation Preferences")]
		[DisplayName("Level Of Detail")]
		[Description("Preset level of detail at which to tessellate the incoming geometric data.\r\n" +
			"Extra Low:   Chord Height Ratio = 50,    Angle Tolerance = 40\r\n" +
			"Low:         Chord Height Ratio = 600,   Angle Tolerance = 40\r\n" +
			"Medium:      Chord Height Ratio = 2000,  Angle Tolerance = 40\r\n" +
			"High:        Chord Height Ratio = 5000,  Angle Tolerance = 30\r\n" +
			"Extra High:  Chord Height Ratio = 10000, Angle Tolerance = 20\r\n" +
			"Custom: No preset values, allows parameters to be set directly")]
		[DefaultSettingValue("Medium")]
		[UserScopedSetting]
		[RefreshProperties(RefreshProperties.All)]
		[TypeConverter(typeof(EnumDescriptionConverter))]
		[Browsable(true)]
		public HoopsLOD LevelOfDetail
		{
			get { return (HoopsLOD)this["LevelOfDetail"]; }
			set
			{
				// RefreshProperties.All on these properties makes a property grid re-query them
				// after an edit, so the browsable changes below show up at once.
				this["LevelOfDetail"] = value;

				// Only the Custom preset exposes the individual tessellation controls. Any other
				// preset hides them but does not clear their stored values.
				var enableControls = value == HoopsLOD.Custom;
				// Chord Height Ratio and the millimetre Max Chord Height are alternatives, and
				// UseExactChordHeight picks which one is shown. At most one is browsable at a
				// time.
				var enableChordHeight = enableControls && !UseExactChordHeight;
				ChangeBrowsableState("ChordHeight", enableChordHeight);
				ChangeBrowsableState("AngleTolerance", enableControls);
				ChangeBrowsableState("UseExactChordHeight", enableControls);
				ChangeBrowsableState("MaxChordHeight", enableControls && UseExactChordHeight);
			}
		}
		/// <summary>
		/// Ratio of the diagonal length of the bounding box to the tessellation chord height.  Higher numbers give a more detailed tessellation.
		/// </summary> 
		[PreferenceKey("ChordHeight", "Selmevex.Core.CadAdapter.CATIA.ChordHeight")]
		[Category("Tessellation Preferences")]
		[DisplayName("Chord Height Ratio")]
		[Description("Ratio of the diagonal length of the bounding box to the tessellation chord height.  Higher numbers give a more detailed tessellation.")]
		[DefaultSettingValue("2000")]
		[UserScopedSetting]
		[RefreshProperties(RefreshProperties.All)]
		[Browsable(false)]
		public float ChordHeight
		{
			get { return (float)this["ChordHeight"]; }
			// Clamped to the range the presets span, from 50 (Extra Low) to 10000 (Extra High).
			// For example, 20000 is stored as 10000 and 10 as 50.
			set { this["ChordHeight"] = Math.Min(Math.Max(value, 50), 10000); }
		}

		/// <summary>
		/// Maximum angle between two line segments in tessellation.  Lower numbers give a more detailed tessellation.
		/// </summary> 
		[PreferenceKey("AngleTolerance", "Selmevex.Core.CadAdapter.CATIA.AngleTolerance")]
		[Category("Tessellation Preferences")]
		[DisplayName("Angle Tolerance")]
		[Description("Maximum angle between two line segments in tessellation.  Lower numbers give a more detailed tessellation.")]
		[DefaultSettingValue("40")]
		[UserScopedSetting]
		[RefreshProperties(RefreshProperties.All)]
		[Browsable(false)]
		public float AngleTolerance
		{
			get { return (float)this["AngleTolerance"]; }
			// Clamped to 10..40. Since 40 is the coarsest preset value, 60 is stored as 40 and 5
			// as 10.
			set { this["AngleTolerance"] = Math.Min(Math.Max(value, 10), 40); }
		}
	
		/// <summary>
		/// Use Exact Chord Height (no less detailed than Chord Height number when false, allow precise setting of Chord Height with MaxChordHeight when true)
		/// </summary>
		[PreferenceKey("UseExactChordHeight")]
		[Category("Tessellation Preferences")]
		[DisplayName("Use Exact Chord Height")]
		[Description("Set to true to specify Max Chord Height instead of Chord Height Ratio")]
		[DefaultSettingValue("false")]
		[UserScopedSetting]
		[RefreshProperties(RefreshProperties.All)]
		[Browsable(false)]
		public bool UseExactChordHeight
		{
			get { return (bool)this["UseExactChordHeight"]; }
			set {
				this["UseExactChordHeight"] = value;

				// This reads the raw setting rather than the property. With the `as HoopsLOD?`
				// form, a missing or non-HoopsLOD value yields null and so false, instead of
				// throwing.
				var enableControls = this["LevelOfDetail"] as HoopsLOD? == HoopsLOD.Custom;
				// This mirrors the LevelOfDetail setter, so either editing order ends in the same
				// visibility. AngleTolerance and this property's own visibility stay as
				// LevelOfDetail last set them.
				var enableChordHeight = enableControls && !value;
				ChangeBrowsableState("ChordHeight", enableChordHeight);
				ChangeBrowsableState("MaxChordHeight", enableControls && value);
			}
		}
		/// <summary>
		/// Precise Maximum Chord Height
		/// </summary>
		[PreferenceKey("MaxChordHeight")]
		[Category("Tessellation Preferences")]
		[DisplayName("Chord Height In mm")]
		[Description("Precise Maximum Chord Height specified in millimeters, smaller values give finer tessellation.  Be careful, setting this value too small for your model could result in extremely large tessellation sizes.")]
		[DefaultSettingValue("0")]
		[UserScopedSetting]
		[RefreshProperties(RefreshProperties.All)]
		[Browsable(false)]
		public float MaxChordHeight
		{
			get { return (float)this["MaxChordHeight"]; }
			// Negative values are stored as 0, which is also the default.
			set { this["MaxChordHeight"] = value < 0 ? 0 : value; }
		}
		#endregion

	}
}
