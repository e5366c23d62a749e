/*
 * Describes how one table column is shown (name, title, position and visibility) and wraps a list
 * of these in a collection; both classes are marked for XML serialization in application settings.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

using System.Runtime.Serialization;

namespace GalneNo.Utilites
{
	[ SettingsSerializeAs( SettingsSerializeAs.Xml ) ]
	public class ColumnSettings
	{
		public ColumnSettings()
		{
			Name = "";
			Title = "";
			Index = 0;
			Visibility = true;
		}

		/// <summary>
		/// An omitted title leaves Title null, not "". An omitted index leaves Index 0, and an omitted visibility
		/// keeps Visibility true.
		/// </summary>
		public ColumnSettings( string name, string? title = null, int? index = null, bool? visibility = null)
		{
			Name = name;
			if ( title != null ) Title = title;
			if( index != null ) Index = ( int )index;
			if ( visibility != null ) Visibility = ( bool )visibility;
		}

		public string Name { get; set; }
		public string Title { get; set; }
		public int Index { get; set; }
		public bool Visibility { get; set; } = true;

	}

	[ SettingsSerializeAs( SettingsSerializeAs.Xml ) ]
	public class ColumnSettingsCollection
	{
		public ColumnSettingsCollection()
		{
			Columns = new List<ColumnSettings>();
		}
		/// <summary>
		/// Rebuilds the collection from serialization data by reading the list stored under the key
		/// "ColumnSettings" and casting it back to a list of column settings.
		/// </summary>
		public ColumnSettingsCollection( SerializationInfo info, StreamingContext ctxt ) => 
			Columns = (List<ColumnSettings>)info.GetValue( "ColumnSettings", typeof(List<ColumnSettings>) );

		public List<ColumnSettings> Columns { get; set; }
	}
}
