using System.Windows;
using System.Windows.Media;

namespace QUARENEX {
    public partial class DisplayImage : Window {

        public DisplayImage() {
            InitializeComponent();
        }

        public void Display(ImageSource source) {
            Rect wa = SystemParameters.WorkArea;
            double w1 = source.Width + BorderThickness.Left + BorderThickness.Right +
                SystemParameters.VerticalScrollBarWidth + 15;
            double h1 = source.Height + BorderThickness.Top + BorderThickness.Bottom +
                SystemParameters.HorizontalScrollBarHeight + SystemParameters.WindowCaptionHeight + 15;
            double w2 = wa.Width - BorderThickness.Left - BorderThickness.Right - 40;
            double h2 = wa.Height - BorderThickness.Top - BorderThickness.Bottom - 40;
            if (w1 > w2 || h1 > h2) {
                Left = 20;
                Top = 20;
                Width = w2;
                Height = h2;
            }
            else {
                Width = w1;
                Height = h1;
                Left = (wa.Width - w1) / 2;
                Top = (wa.Height - h1) / 2;
            }
            image.Source = source;
            ShowDialog();
        }
    }
}
