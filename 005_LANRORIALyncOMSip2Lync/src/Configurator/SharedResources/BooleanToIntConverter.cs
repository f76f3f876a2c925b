/*
 * Maps a bool binding value to an output chosen by the converter parameter. With no parameter,
 * true gives 1 and false gives 0. An array parameter supplies the result for false at index 0 and
 * for true at index 1. Any other parameter object is returned unchanged. Non-bool values, null
 * included, are treated like true, except that a one-element array then yields its only element.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LANRORIA.Lync.OMSip2Lync.Configurator.SharedResources
{
    /// <summary>
    /// just to get better controls in repeater lists
    /// </summary>
    public class BooleanToIntConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                if ((bool)value)
                {
                    if (parameter == null)
                    {
                        return 1;
                    }
                    else
                    {
                        // Example: with the parameter {"Hidden","Visible"}, true gives "Visible".
                        // A one-element array has no index 1, so 1 is returned instead.
                        if (parameter is Array)
                        {
                            if ((parameter as Array).Length > 1)
                            {
                                return (parameter as Array).GetValue(1);
                            }
                            else
                            {
                                //wrong mapping
                                return 1;
                            }
                        }
                        return parameter;
                    }
                }
                else
                {
                    // false
                    if (parameter == null)
                    {
                        return 0;
                    }
                    else
                    {
                        // An empty array falls back to 0, the same result as false with no
                        // parameter.
                        if (parameter is Array)
                        {
                            if ((parameter as Array).Length > 0)
                            {
                                return (parameter as Array).GetValue(0);
                            }
                            else
                            {
                                //wrong mapping
                                return 0;
                            }
                        }
                        return parameter;
                    }


                }
            }
            else
            {
                // no value
                if (parameter == null)
                {
                    return 1;
                }
                else
                {
                    // Index 1 is tried first and index 0 second, so a one-element array serves as
                    // the single output for any non-bool value.
                    if (parameter is Array)
                    {
                        if ((parameter as Array).Length > 1)
                        {
                            return (parameter as Array).GetValue(1);
                        }
                        else if ((parameter as Array).Length > 0)
                        {
                            return (parameter as Array).GetValue(0);
                        }
                        else
                        {
                            //wrong mapping
                            return 1;
                        }
                    }
                    return parameter;
                }


            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Whatever the bound value, the parameter goes back to the source, or false when there
            // is none, so an array parameter is handed back whole.
            return parameter ?? false;
        }
    }
}
