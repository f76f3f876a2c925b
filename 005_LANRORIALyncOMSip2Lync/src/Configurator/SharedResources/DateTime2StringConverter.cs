/*
 * WPF value converter that shows a DateTime as German relative text for today, yesterday or
 * tomorrow plus the time, or as a full date otherwise, and parses text back with
 * DateTime.TryParse.
 */
using System;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources
{
    class DateTime2StringConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            if (o == null)
            {
                return null;
            }
            if (o is DateTime)
            {
                // Only the date part is compared with the local clock, so yesterday at 14:05:00
                // yields "gestern 14:05:00", and a date two days back falls through to "dd.MM.yyyy
                // HH:mm:ss".
                var now = DateTime.Now; return ((DateTime)o).Date == now.Date ? "heute " + ((DateTime)o).ToString("HH:mm:ss") : ((DateTime)o).Date == now.Date.AddDays(-1) ? "gestern " + ((DateTime)o).ToString("HH:mm:ss") : ((DateTime)o).Date == now.Date.AddDays(1) ? "morgen " + ((DateTime)o).ToString("HH:mm:ss") : ((DateTime)o).ToString("dd.MM.yyyy HH:mm:ss");
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            DateTime d;
            // A null or unparsable string yields null instead of an exception.
            return DateTime.TryParse((String)value, out d) ? d : (object)(null);
        }

        #endregion
    }
}
