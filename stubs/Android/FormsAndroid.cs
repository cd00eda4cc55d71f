// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, the activity that loads the
// Application, and the renderers that the app derives from. The renderers keep what is set on
// their native controls, which the stand-in device (Geraet.cs) shows.
using System;
using System.ComponentModel;
using AndroidGeraet;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        public static bool IsInitialized { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            // Unlike the Xamarin.Forms Init, this also switches the culture to de-DE and points
            // HOME at the device folder, through Geraet.InitialisierePlattform.
            Context = activity;
            Geraet.InitialisierePlattform();
            IsInitialized = true;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        /// <summary>
        /// These ids are only stored: no tab layout or toolbar is inflated from them here.
        /// </summary>
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected override void OnCreate(global::Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        protected void LoadApplication(Application application)
        {
            if (application == null)
                throw new ArgumentNullException(nameof(application));
            Application.SetCurrentApplication(application);
            // Besides setting Application.Current, this only records the app for the device. No
            // page is shown until the UI thread's next piece of work.
            Geraet.LadeApplication(application);
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    /// <summary>What the device needs of any renderer.</summary>
    public interface IGeraetRenderer : IRegisterable
    {
        void SetElement(VisualElement element);
        global::Android.Views.View NativeView { get; }
    }

    public abstract class ViewRenderer<TView, TNativeView> : IGeraetRenderer
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(global::Android.Content.Context context) { Context = context; }

        public global::Android.Content.Context Context { get; }
        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }
        public global::Android.Views.View NativeView => Control;

        protected abstract TNativeView CreateNativeControl();

        public void SetElement(VisualElement element)
        {
            TView old = Element;
            if (old != null)
                old.PropertyChanged -= ElementPropertyChanged;
            Element = (TView)element;
            if (Control == null)
                Control = CreateNativeControl();
            Element.PropertyChanged += ElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TView>(old, Element));
        }

        void ElementPropertyChanged(object sender, PropertyChangedEventArgs e) => OnElementPropertyChanged(sender, e);

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
    {
        public ButtonRenderer(global::Android.Content.Context context) : base(context) { }

        protected override global::Android.Widget.Button CreateNativeControl() => new global::Android.Widget.Button();

        /// <summary>
        /// Copies only Text to the native button, whereas the Xamarin.Forms renderer also applies
        /// colours, font, border and other properties.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            if (e.NewElement != null)
                Control.Text = e.NewElement.Text;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == Button.TextProperty.PropertyName)
                Control.Text = Element.Text;
        }
    }

    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>
    {
        public WebViewRenderer(global::Android.Content.Context context) : base(context) { }

        protected override global::Android.Webkit.WebView CreateNativeControl() => new global::Android.Webkit.WebView();

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (e.NewElement != null)
                Lade();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == WebView.SourceProperty.PropertyName)
                Lade();
        }

        void Lade()
        {
            if (Element.Source is HtmlWebViewSource html)
                Control.LoadDataWithBaseURL(html.BaseUrl, html.Html, "text/html", "UTF-8", null);
            else if (Element.Source is UrlWebViewSource url)
                Control.LoadUrl(url.Url);
            else
                Control.LoadDataWithBaseURL(null, null, "text/html", "UTF-8", null);
        }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            if (self.IsDefault)
                return new global::Android.Graphics.Color(0);
            int a = (int)(self.A * 255), r = (int)(self.R * 255), g = (int)(self.G * 255), b = (int)(self.B * 255);
            return new global::Android.Graphics.Color((a << 24) | (r << 16) | (g << 8) | b);
        }
    }
}
