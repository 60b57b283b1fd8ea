// Stand-in for WpfAppBar, which no package registry serves.
// Docks a window to an edge of its screen's work area over the full height; None releases it to where it was.
using System.Collections.Generic;
using System.Windows;

namespace WpfAppBar
{
    public enum ABEdge
    {
        Right,
        None
    }

    public static class AppBarFunctions
    {
        private static readonly Dictionary<Window, Rect> undockedBounds = new Dictionary<Window, Rect>();

        public static void SetAppBar(Window window, ABEdge edge, FrameworkElement childElement, bool topMost)
        {
            if (edge == ABEdge.None)
            {
                if (undockedBounds.TryGetValue(window, out Rect bounds))
                {
                    undockedBounds.Remove(window);
                    window.Left = bounds.Left;
                    window.Top = bounds.Top;
                    window.Height = bounds.Height;
                }
                return;
            }

            if (!undockedBounds.ContainsKey(window))
            {
                undockedBounds[window] = new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight);
            }

            Rect workArea = SystemParameters.WorkArea;
            window.Topmost = topMost;
            window.Top = workArea.Top;
            window.Height = workArea.Height;
            window.Left = workArea.Right - window.ActualWidth;
        }
    }
}
