/*
 * WPF value converter between any value and its string form, with null shown as "0".
 */
using System;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources
{
    class Int2StringConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            if (o == null)
            {
                return "0";
            }
            return o.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            int i;
            // Parsing goes through ToString, so "42" yields 42, and null or "abc" yields 0.
            return (value != null && Int32.TryParse(value.ToString(), out i)) ? i : 0;
        }

        #endregion
    }
}
