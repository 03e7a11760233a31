/*
 * Holds static brushes shared by the whole UI. Each field is created once, when the class is first
 * used, so every control that references a field such as Primary gets the same brush instance.
 */
using System.Windows.Media;

namespace DllFix.Ui
{
    internal static class Theme
    {
        /// <summary>
        /// Builds a two-stop gradient running diagonally from the top-left to the bottom-right
        /// corner. The points are fractions of the painted element's bounds, so (1,1) is always the
        /// far corner whatever the element's size.
        /// </summary>
        public static Brush Grad(Color a, Color b)
        {
            return new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops = { new GradientStop(a, 0), new GradientStop(b, 1) }
            };
        }

        /// <summary>
        /// The gradient fields can call Grad during static initialization because Grad is a method,
        /// not a field waiting for its own initializer.
        /// </summary>
        public static readonly Brush PageBg = Grad(Color.FromRgb(243, 247, 254), Color.FromRgb(233, 241, 252));
        public static readonly Brush Card = Brushes.White;
        public static readonly Brush CardLine = new SolidColorBrush(Color.FromRgb(226, 234, 247));
        public static readonly Brush Primary = new SolidColorBrush(Color.FromRgb(31, 111, 224));
        public static readonly Brush PrimarySoft = Grad(Color.FromRgb(59, 138, 247), Color.FromRgb(27, 98, 214));
        public static readonly Brush TextStrong = new SolidColorBrush(Color.FromRgb(16, 34, 58));
        public static readonly Brush TextBody = new SolidColorBrush(Color.FromRgb(51, 70, 92));
        public static readonly Brush TextMuted = new SolidColorBrush(Color.FromRgb(110, 128, 152));
        /// <summary>
        /// Ok and Warn each have a pale background brush of matching hue in OkBg and WarnBg.
        /// </summary>
        public static readonly Brush Ok = new SolidColorBrush(Color.FromRgb(24, 150, 82));
        public static readonly Brush OkBg = new SolidColorBrush(Color.FromRgb(233, 248, 240));
        public static readonly Brush Warn = new SolidColorBrush(Color.FromRgb(209, 59, 59));
        public static readonly Brush WarnBg = new SolidColorBrush(Color.FromRgb(253, 236, 236));
        public static readonly Brush ArchBg = new SolidColorBrush(Color.FromRgb(236, 243, 255));
        public static readonly Brush ArchFg = new SolidColorBrush(Color.FromRgb(42, 108, 216));
    }
}
