/*
 * Android renderer for CustomButton that replaces the native button background with a rectangle
 * drawable. The drawable uses the element's custom background colour, border width, border colour
 * and corner radius. It is built when an element is attached and rebuilt when one of the three
 * border properties changes; changing CustomBackgroundColor alone does not repaint.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using MobileKasseReports.Droid;
using MobileKasseReports;

[assembly: ExportRenderer(typeof(CustomButton), typeof(CurvedCornersButtonRenderer))]
namespace MobileKasseReports.Droid
{
    public class CurvedCornersButtonRenderer : ButtonRenderer
    {
        /// <summary>
        /// Each Paint call replaces this; it only keeps the latest background.
        /// </summary>
        private global::Android.Graphics.Drawables.GradientDrawable _gradientBackground;

        public CurvedCornersButtonRenderer(global::Android.Content.Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);

            var view = (CustomButton)Element;

            // Element is null when the renderer is being detached, so there is nothing to paint.
            if (view == null) return;

            Paint(view);
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == CustomButton.CustomBorderColorProperty.PropertyName ||
                e.PropertyName == CustomButton.CustomBorderRadiusProperty.PropertyName ||
                e.PropertyName == CustomButton.CustomBorderWidthProperty.PropertyName)
            {
                if (Element != null)
                {
                    Paint((CustomButton)Element);
                }
            }
        }

        void Paint(CustomButton view)
        {
            _gradientBackground = new global::Android.Graphics.Drawables.GradientDrawable();
            _gradientBackground.SetShape(global::Android.Graphics.Drawables.ShapeType.Rectangle);
            _gradientBackground.SetColor(view.CustomBackgroundColor.ToAndroid());
            // Border width goes in as raw pixels, truncated to int, while the radius below is
            // converted from dp. A width of 2 is therefore 2 physical pixels on every screen.
            _gradientBackground.SetStroke((int)view.CustomBorderWidth, view.CustomBorderColor.ToAndroid());
            _gradientBackground.SetCornerRadius(DpToPixels(this.Context, Convert.ToSingle(view.CustomBorderRadius)));

            Control.SetBackground(_gradientBackground);
        }

        /// <summary>
        /// Converts device-independent pixels using the screen density: 10 dp on a density 2.0
        /// screen gives 20 px.
        /// </summary>
        public static float DpToPixels(global::Android.Content.Context context, float valueInDp)
        {
            global::Android.Util.DisplayMetrics metrics = context.Resources.DisplayMetrics;

            return global::Android.Util.TypedValue.ApplyDimension(global::Android.Util.ComplexUnitType.Dip, valueInDp, metrics);
        }
    }
}
