/*
 * Shows an image in a modal window sized to fit it, allowing room for borders, scroll bars and
 * caption, or filling the work area when the image is too big.
 */
using System.Windows;
using System.Windows.Media;

namespace QUARENEX {
    public partial class DisplayImage : Window {

        public DisplayImage() {
            InitializeComponent();
        }

        public void Display(ImageSource source) {
            Rect wa = SystemParameters.WorkArea;
            double neededWidth = source.Width + BorderThickness.Left + BorderThickness.Right +
                SystemParameters.VerticalScrollBarWidth + 15;
            double neededHeight = source.Height + BorderThickness.Top + BorderThickness.Bottom +
                SystemParameters.HorizontalScrollBarHeight + SystemParameters.WindowCaptionHeight + 15;
            double availableWidth = wa.Width - BorderThickness.Left - BorderThickness.Right - 40;
            double availableHeight = wa.Height - BorderThickness.Top - BorderThickness.Bottom - 40;
            // If either side overflows, the window fills the work area inset by 20 on each side;
            // for example, a 3000-wide image on a 1920-wide work area gets width 1880 minus the
            // borders.
            if (neededWidth > availableWidth || neededHeight > availableHeight) {
                Left = 20;
                Top = 20;
                Width = availableWidth;
                Height = availableHeight;
            }
            else {
                Width = neededWidth;
                Height = neededHeight;
                Left = (wa.Width - neededWidth) / 2;
                Top = (wa.Height - neededHeight) / 2;
            }
            image.Source = source;
            // ShowDialog blocks, so Display returns only after the window closes.
            ShowDialog();
        }
    }
}
