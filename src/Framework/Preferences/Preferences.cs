/*
 * Attaches option keys and display rules to settings classes, and copies settings to and from a
 * named-option list by reflection. PreferenceOptionMapper touches only properties marked with
 * PreferenceKeyAttribute. Reading takes the first key present and parses strings through the
 * property's TypeConverter, while writing uses the first key and enum names. Whether a person sees
 * a setting comes from IsBrowsable, where a runtime override beats the declared
 * BrowsableAttribute.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Selmevex.Core.Framework.Preferences
{
	public interface ICoreApplicationSettings
	{
		void ChangeBrowsableState ( String propertyName, Boolean browsable );
		Boolean IsBrowsable ( String propertyName );
	}

	// Preferences whose defaults come from each one's DefaultSettingValue, and which a person sees while they are browsable
	public abstract class CoreApplicationSettings : ApplicationSettingsBase, ICoreApplicationSettings
	{
		/// <summary>
		/// Runtime overrides per property name, consulted before the declared attribute; an entry
		/// stays until it is changed again.
		/// </summary>
		readonly Dictionary<String, Boolean> browsableStates = new Dictionary<String, Boolean> ( );

		public void ChangeBrowsableState ( String propertyName, Boolean browsable )
			{
			this.browsableStates [ propertyName ] = browsable;
			}

		public Boolean IsBrowsable ( String propertyName )
			{
			Boolean browsable;
			if ( this.browsableStates.TryGetValue ( propertyName, out browsable ) )
				return ( browsable );
			// With no override, a missing BrowsableAttribute counts as browsable. propertyName
			// must name a public property of the concrete settings type, since GetProperty yields
			// null otherwise.
			BrowsableAttribute attribute = this.GetType ( ).GetProperty ( propertyName ).GetCustomAttribute<BrowsableAttribute> ( );
			return ( attribute == null || attribute.Browsable );
			}
	}

	// The option names a preference answers to; the first is the one it is written under
	[AttributeUsage ( AttributeTargets.Property )]
	public sealed class PreferenceKeyAttribute : Attribute
	{
		public PreferenceKeyAttribute ( params String [ ] keys )
			{
			this.Keys = keys;
			}

		public String [ ] Keys { get; private set; }
	}

	// Shows an enum value as its Description, else its name, and reads both back
	public class EnumDescriptionConverter : EnumConverter
	{
		public EnumDescriptionConverter ( Type type )
			: base ( type )
			{
			}

		public override Object ConvertTo ( ITypeDescriptorContext context, CultureInfo culture, Object value, Type destinationType )
			{
			if ( destinationType == typeof ( String ) && value != null && value.GetType ( ) == this.EnumType )
				{
				// A value with no matching field, such as (HoopsLOD)99, or a field without a
				// Description falls through to EnumConverter, which gives the name or throws.
				DescriptionAttribute description = this.EnumType.GetField ( value.ToString ( ) )?.GetCustomAttribute<DescriptionAttribute> ( );
				if ( description != null )
					return ( description.Description );
				}
			return ( base.ConvertTo ( context, culture, value, destinationType ) );
			}

		public override Object ConvertFrom ( ITypeDescriptorContext context, CultureInfo culture, Object value )
			{
			String text = value as String;
			// Descriptions are matched exactly. If none matches, the base converter parses the
			// text as a member name, so both the description and the name read back.
			FieldInfo field = this.EnumType.GetFields ( BindingFlags.Public | BindingFlags.Static )
				.FirstOrDefault ( f => f.GetCustomAttribute<DescriptionAttribute> ( ) != null && f.GetCustomAttribute<DescriptionAttribute> ( ).Description == text );
			return ( field != null ? field.GetValue ( null ) : base.ConvertFrom ( context, culture, value ) );
			}
	}

	// Args that carry named options
	public interface IArgsWithOptions
	{
		ListDictionary NamedOptions { get; }
	}

	public static class PreferenceOptionMapper
	{
		static IEnumerable<KeyValuePair<PropertyInfo, String [ ]>> KeyedPreferences ( ICoreApplicationSettings preferences )
			{
			return ( preferences.GetType ( ).GetProperties ( )
				.Where ( p => p.GetCustomAttribute<PreferenceKeyAttribute> ( ) != null )
				.Select ( p => new KeyValuePair<PropertyInfo, String [ ]> ( p, p.GetCustomAttribute<PreferenceKeyAttribute> ( ).Keys ) ) );
			}

		// Sets each preference whose key names a present option, through its setter
		public static void SetPreferencesFromOptions ( ListDictionary options, ICoreApplicationSettings preferences )
			{
			if ( options == null )
				return;
			foreach ( KeyValuePair<PropertyInfo, String [ ]> preference in KeyedPreferences ( preferences ) )
				{
				// Keys are tried in declared order, so an earlier alias wins when several are
				// present.
				String key = preference.Value.FirstOrDefault ( options.Contains );
				if ( key == null )
					continue;
				PropertyInfo property = preference.Key;
				Object value = options [ key ];
				// Strings go through the property's own converter with the invariant culture, so
				// an enum with a description converter accepts "Extra High". Other mismatched
				// values, such as a boxed Single for a Double property, use Convert.ChangeType.
				if ( value is String )
					value = TypeDescriptor.GetProperties ( preferences ) [ property.Name ].Converter.ConvertFromInvariantString ( (String)value );
				else if ( property.PropertyType.IsInstanceOfType ( value ) == false )
					value = Convert.ChangeType ( value, property.PropertyType, CultureInfo.InvariantCulture );
				property.SetValue ( preferences, value );
				}
			}

		public static void SetPreferencesFromOptions ( IArgsWithOptions args, ICoreApplicationSettings preferences )
			{
			SetPreferencesFromOptions ( args.NamedOptions, preferences );
			}

		// Writes each keyed preference under its first key, enums as their names
		public static void SetOptionsFromPreferences ( IArgsWithOptions args, ICoreApplicationSettings preferences )
			{
			foreach ( KeyValuePair<PropertyInfo, String [ ]> preference in KeyedPreferences ( preferences ) )
				{
				Object value = preference.Key.GetValue ( preferences );
				// Only the first key is written, and enums are written as names rather than
				// descriptions; both forms read back through SetPreferencesFromOptions.
				args.NamedOptions [ preference.Value [ 0 ] ] = value is Enum ? value.ToString ( ) : value;
				}
			}

		// The display name and value of each preference that is browsable now
		public static IEnumerable<KeyValuePair<String, Object>> GetUserVisiblePreferenceValues ( ICoreApplicationSettings preferences )
			{
			// Candidates are settings marked SettingAttribute or PreferenceKeyAttribute. Each is
			// shown under its DisplayName, else its property name, and ToList evaluates visibility
			// and values at call time.
			return ( preferences.GetType ( ).GetProperties ( )
				.Where ( p => ( p.GetCustomAttribute<SettingAttribute> ( ) != null || p.GetCustomAttribute<PreferenceKeyAttribute> ( ) != null ) && preferences.IsBrowsable ( p.Name ) )
				.Select ( p => new KeyValuePair<String, Object> ( p.GetCustomAttribute<DisplayNameAttribute> ( )?.DisplayName ?? p.Name, p.GetValue ( preferences ) ) )
				.ToList ( ) );
			}
	}
}
