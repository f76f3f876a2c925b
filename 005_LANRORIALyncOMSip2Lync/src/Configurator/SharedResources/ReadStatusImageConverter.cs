using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources
{
    /// <summary>
    /// To convert a boolean value into either the email icon or no icon.
    /// </summary>
    class ReadStatusImageConverter: IValueConverter
    {
        /// <summary>
        /// Only a bool false gives the icon path. True, null and any other type give no icon.
        /// </summary>
        public object Convert(object o, Type type, object parameter, CultureInfo culture)
        {
            if (o == null) return null;
            // should contain boolean value
            if (o is bool)
            {
                // and this boolean stands for READ or UNREAD
                if ((bool)o == false)
                {
                    // if unread, display the "email" icon
                    return "/SharedResources/images/22/mail.png";
                }
                else
                {
                    // if read, display no icon
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// One-way only: a constant false is returned whatever the input.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter,
           System.Globalization.CultureInfo culture)
        {
            // we can only read
            // no way back ;)
            return false;


        }
    }
}
