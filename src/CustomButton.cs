/*
 * Xamarin.Forms Button that adds border colour, corner radius and border width as bindable
 * properties. XAML, styles and bindings can set them, and each change raises a property-change
 * notification through GetValue and SetValue. When unset they read as Color.Default and zero.
 */
using Xamarin.Forms;

namespace MobileKasseReports
{
    /// <summary>
    /// Button mit Rahmenfarbe, Eckenradius und Rahmenbreite; gezeichnet vom
    /// CurvedCornersButtonRenderer.
    /// </summary>
    public class CustomButton : Button
    {
        public static readonly BindableProperty CustomBorderColorProperty =
            BindableProperty.Create(nameof(CustomBorderColor), typeof(Color), typeof(CustomButton), Color.Default);

        public static readonly BindableProperty CustomBorderRadiusProperty =
            BindableProperty.Create(nameof(CustomBorderRadius), typeof(double), typeof(CustomButton), 0d);

        public static readonly BindableProperty CustomBorderWidthProperty =
            BindableProperty.Create(nameof(CustomBorderWidth), typeof(double), typeof(CustomButton), 0d);

        public Color CustomBorderColor
        {
            get { return (Color)GetValue(CustomBorderColorProperty); }
            set { SetValue(CustomBorderColorProperty, value); }
        }

        public double CustomBorderRadius
        {
            get { return (double)GetValue(CustomBorderRadiusProperty); }
            set { SetValue(CustomBorderRadiusProperty, value); }
        }

        public double CustomBorderWidth
        {
            get { return (double)GetValue(CustomBorderWidthProperty); }
            set { SetValue(CustomBorderWidthProperty, value); }
        }

        /// <summary>
        /// Unlike the three above, this is a plain auto-property: setting it raises no change
        /// notification and it cannot be the target of a binding.
        /// </summary>
        public Color CustomBackgroundColor { get; set; }
    }
}
