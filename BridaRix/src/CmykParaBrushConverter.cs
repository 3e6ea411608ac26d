/*
 * WPF value converter that turns a CMYK string into a solid brush through
 * OffsetsService.TentarConverterCmykParaRgb. When that parse reports failure the brush is
 * transparent; a value that is not a string is passed as null. Converting back throws
 * NotSupportedException.
 */
using BridaRix.Domain.Consumo;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BridaRix
{
    public class CmykParaBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (OffsetsService.TentarConverterCmykParaRgb(value as string, out byte r, out byte g, out byte b))
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            return Brushes.Transparent;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
