using System;
using System.Collections.Generic;
using System.Configuration;

using System.Runtime.Serialization;

namespace GalneNo.Utilites
{
	[ SettingsSerializeAs( SettingsSerializeAs.Xml ) ]
	public class ColumnSettings
	{
		/// <summary>
		/// The parameterless constructor is required for XML settings serialization.
		/// </summary>
		public ColumnSettings()
		{
			Name = "";
			Title = "";
			Index = 0;
			Visibility = true;
		}

		/// <summary>
		/// An omitted t leaves Title null, not "". An omitted i leaves Index 0, and an omitted v
		/// keeps Visibility true.
		/// </summary>
		public ColumnSettings( string n, string? t = null, int? i = null, bool? v = null)
		{
			Name = n;
			if ( t != null ) Title = t;
			if( i != null ) Index = ( int )i;
			if ( v != null ) Visibility = ( bool )v;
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
		/// Reads the list stored under the key "ColumnSettings".
		/// </summary>
		public ColumnSettingsCollection( SerializationInfo info, StreamingContext ctxt ) => 
			Columns = (List<ColumnSettings>)info.GetValue( "ColumnSettings", typeof(List<ColumnSettings>) );

		public List<ColumnSettings> Columns { get; set; }
	}
}
