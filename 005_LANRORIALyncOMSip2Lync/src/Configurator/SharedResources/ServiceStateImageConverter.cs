using System;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources
{
    /// <summary>
    /// Maps an integer service state to an image path. Only StateRunning shows the running image,
    /// StateStopped and StatePending show the stopped image, and any other integer shows the
    /// not-installed image.
    /// </summary>
    class ServiceStateImageConverter : System.Windows.Data.IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object o, Type type, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null state gives no image at all, not the not-installed image.
            if (o == null)
            {
                return null;
            }
            if (o is int)
            {
                switch ((int)o)
                {
                    case ViewModel.Service.StateRunning:
                        return "/SharedResources/images/servicerunning.png";
                    case ViewModel.Service.StateStopped:
                        return "/SharedResources/images/servicestop.png";
                    case ViewModel.Service.StatePending:
                        return "/SharedResources/images/servicestop.png";
                    default:
                        return "/SharedResources/images/servicenotinstalled.png";
                }
            }
            // Any non-integer value, such as a string or a long, falls back to the not-installed
            // image.
            return "/SharedResources/images/servicenotinstalled.png";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
