/*
 * Binding converter that picks an arrow resource from application resources for a
 * TopAudioChangeType value; ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using Meridian.Models;

namespace Meridian.BindingConverters
{
	public class TopAudioArrowConverter : IValueConverter
	{
		public object Convert( object value, Type targetType, object parameter, CultureInfo culture )
		{
			if( value != null ) {
				// Parsing the value's string form accepts both a string and the enum itself; a
				// name matching no member throws ArgumentException.
				switch( (TopAudioChangeType)Enum.Parse( typeof( TopAudioChangeType ), value.ToString() ) ) {
					case TopAudioChangeType.Down:
						return Application.Current.Resources[ "TopAudioArrowDown" ];
					case TopAudioChangeType.Up:
						return Application.Current.Resources[ "TopAudioArrowUp" ];
				}
			}

			// Reached for null input or any change type other than Down or Up.
			return null;
		}

		public object ConvertBack( object value, Type targetType, object parameter, CultureInfo culture )
		{
			throw new NotImplementedException();
		}
	}
}
