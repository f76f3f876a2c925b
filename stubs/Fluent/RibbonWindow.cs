// Stands in for Fluent.RibbonWindow (Fluent.Ribbon), which no registry here serves: the
// configurator's SimpleUserEdit derives from it and uses only what a Window has.
using System.Windows;

namespace Fluent
{
    public class RibbonWindow : Window
    {
    }
}
