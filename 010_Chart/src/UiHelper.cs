using System.Windows;
using System.Windows.Media;

namespace welsaLix.Chart
{
    /// <summary>
    /// Visual tree helpers of the chart.
    /// </summary>
    internal static class UiHelper
    {
        /// <summary>
        /// Gets the element or its nearest visual parent of the given type.
        /// </summary>
        internal static T VisualUpwardSearch<T>(DependencyObject source) where T : DependencyObject
        {
            while (source != null && !(source is T))
                source = source is Visual || source is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            return (T)source;
        }
    }
}
