// The stand-in Android device: the UI thread with its SynchronizationContext, Xamarin.Forms'
// platform services, page lifecycle, renderers for the registered elements, and a text screen
// that shows the current page and takes typed commands (tap, type, pick, toggle, date, answer,
// back, sleep, show, quit). Not the real Android platform: just enough to run the app here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidGeraet
{
    /// <summary>Package data read from the app's AndroidManifest.xml.</summary>
    public class cManifest
    {
        public string Paket;
        public string VersionName;
        public int VersionCode;
        public List<string> Provider = new List<string>();

        public static cManifest Lade(string pfad)
        {
            XNamespace a = "http://schemas.android.com/apk/res/android";
            XElement m = XDocument.Load(pfad).Root;
            var manifest = new cManifest
            {
                Paket = (string)m.Attribute("package"),
                VersionName = (string)m.Attribute(a + "versionName"),
                VersionCode = (int)m.Attribute(a + "versionCode")
            };
            foreach (XElement p in m.Descendants("provider"))
                manifest.Provider.AddRange(((string)p.Attribute(a + "authorities")).Split(';'));
            return manifest;
        }
    }

    /// <summary>
    /// The UI thread's work queue; "quiet" once nothing has run for a while and no async void
    /// handler is still under way, unless it waits for an alert's answer.
    /// </summary>
    sealed class UiKontext : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback, object)> _schlange = new BlockingCollection<(SendOrPostCallback, object)>();
        volatile bool _arbeitet;
        int _operationen;
        long _letzteArbeit = DateTime.UtcNow.Ticks;

        public Thread Thread { get; }

        public UiKontext()
        {
            Thread = new Thread(Lauf) { IsBackground = true, Name = "UI" };
            Thread.Start();
        }

        /// <summary>
        /// Queues the callback for the single UI thread, whereas the base SynchronizationContext
        /// hands it to the thread pool.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) => _schlange.Add((d, state));

        /// <summary>
        /// The base class runs the callback on the caller's thread. This runs it on the UI thread,
        /// inline when already there, blocks until it ends and rethrows its exception on the
        /// caller.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread == Thread)
            {
                d(state);
                return;
            }
            Exception fehler = null;
            using var fertig = new ManualResetEventSlim();
            Post(_ =>
            {
                try { d(state); }
                catch (Exception e) { fehler = e; }
                finally { fertig.Set(); }
            }, null);
            fertig.Wait();
            if (fehler != null)
                throw fehler;
        }

        /// <summary>
        /// The base methods do nothing. Here they count running async void handlers, so Ruhig can
        /// wait for them.
        /// </summary>
        public override void OperationStarted() => Interlocked.Increment(ref _operationen);

        public override void OperationCompleted() => Interlocked.Decrement(ref _operationen);

        public bool Ruhig(TimeSpan ruhe, bool alertOffen) =>
            _schlange.Count == 0 && !_arbeitet && (Volatile.Read(ref _operationen) == 0 || alertOffen)
            && DateTime.UtcNow.Ticks - Interlocked.Read(ref _letzteArbeit) > ruhe.Ticks;

        void Lauf()
        {
            SetSynchronizationContext(this);
            foreach (var (d, state) in _schlange.GetConsumingEnumerable())
            {
                _arbeitet = true;
                try
                {
                    d(state);
                    Geraet.NachArbeit();
                }
                catch (Exception e)
                {
                    // An exception from posted work is only recorded as a device message and the
                    // loop goes on, whereas on Android an unhandled exception on the main thread
                    // ends the app.
                    Geraet.Melde("Fehler: " + e.GetType().Name + ": " + e.Message);
                }
                finally
                {
                    Interlocked.Exchange(ref _letzteArbeit, DateTime.UtcNow.Ticks);
                    _arbeitet = false;
                }
            }
        }
    }

    sealed class Takt : Ticker
    {
        Timer _timer;

        /// <summary>
        /// Frames come from a 16 ms timer whose ticks are posted to the UI thread, not from
        /// Android's display frame callbacks.
        /// </summary>
        protected override void EnableTimer() =>
            _timer = new Timer(_ => Geraet.AufUi(() => SendSignals(-1)), null, 16, 16);

        protected override void DisableTimer() => _timer?.Dispose();
    }

    sealed class PlattformDienste : IPlatformServices
    {
        public bool IsInvokeRequired => Thread.CurrentThread != Geraet.Ui.Thread;
        /// <summary>
        /// Always Light, whatever the system theme, whereas Xamarin.Forms on Android follows the
        /// system's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Geraet.AufUi(action);
        public Ticker CreateTicker() => new Takt();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => GetMD5Hash(input);
        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 20;
                case NamedSize.Header: case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 18;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri, cancellationToken);
        /// <summary>
        /// Isolated storage always throws NotSupportedException here.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("no isolated storage on this device");
        /// <summary>
        /// The URI is only recorded as a message, whereas Xamarin.Forms on Android opens it with a
        /// view intent.
        /// </summary>
        public void OpenUriAction(Uri uri) => Geraet.Melde("Öffne " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Geraet.AufUi(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public void QuitApplication() => Geraet.Beende("QuitApplication");
        /// <summary>
        /// Every element measures 100 by 40 here, whatever its content or constraints, whereas
        /// Android measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
    }

    sealed class SystemRessourcen : ISystemResourcesProvider
    {
        /// <summary>
        /// An empty dictionary, so no system styles are provided.
        /// </summary>
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    public static class Geraet
    {
        static readonly object _sperre = new object();
        static readonly List<string> _meldungen = new List<string>();
        static readonly List<AlertArguments> _alerts = new List<AlertArguments>();
        static readonly Dictionary<VisualElement, IGeraetRenderer> _renderer = new Dictionary<VisualElement, IGeraetRenderer>();
        static readonly object _alertAbonnent = new object();
        static cManifest _manifest;
        static UiKontext _ui;
        static Application _app;
        static Page _blatt;
        static bool _plattformBereit;

        /// <summary>How long the UI must stay quiet before the screen is shown.</summary>
        public static TimeSpan Ruhezeit = TimeSpan.FromMilliseconds(500);

        public static cManifest Manifest => _manifest ??= cManifest.Lade(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"));

        /// <summary>The loading text on the screen (ProgressDialog), null when none shows.</summary>
        public static string Ladetext { get; set; }

        internal static UiKontext Ui => _ui ??= new UiKontext();

        public static Application App => _app;

        /// <summary>The device's folder on this machine: MOBILEREPORTS_GERAET, else one in /tmp.</summary>
        public static string Ordner(string name)
        {
            string basis = Environment.GetEnvironmentVariable("MOBILEREPORTS_GERAET")
                ?? Path.Combine(Path.GetTempPath(), "mobilereports-geraet");
            string pfad = Path.Combine(basis, name);
            Directory.CreateDirectory(pfad);
            return pfad;
        }

        static bool AlertOffen
        {
            get
            {
                lock (_sperre)
                    return _alerts.Count > 0;
            }
        }

        public static void Melde(string text)
        {
            lock (_sperre)
                _meldungen.Add(text);
        }

        public static void AufUi(Action aktion) => Ui.Post(_ => aktion(), null);

        public static void Beende(string grund)
        {
            Console.WriteLine(Bildschirm());
            Console.WriteLine("Gerät beendet (" + grund + ")");
            Console.Out.Flush();
            Environment.Exit(0);
        }

        internal static void InitialisierePlattform()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            // A German phone.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
            // The app's personal folders (its database in Documents) lie in the device's folder.
            Environment.SetEnvironmentVariable("HOME", Ordner("files"));
            Ordner("files/Documents");
            Device.PlatformServices = new PlattformDienste();
            Device.SetIdiom(TargetIdiom.Phone);
            if (_plattformBereit)
                return;
            DependencyService.Register<ISystemResourcesProvider, SystemRessourcen>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            string signal = (string)typeof(Page).GetField("AlertSignalName", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            MessagingCenter.Subscribe<Page, AlertArguments>(_alertAbonnent, signal, (page, args) =>
            {
                lock (_sperre)
                    _alerts.Add(args);
            });
            _plattformBereit = true;
        }

        internal static void LadeApplication(Application app)
        {
            _app = app;
            _blatt = null;
        }

        /// <summary>
        /// Starts the activity as Android's launcher does: creates it and calls OnCreate on the
        /// UI thread, then the Application's start. Returns once the UI is quiet.
        /// </summary>
        public static string Starte(Type activityTyp)
        {
            List<AlertArguments> offen;
            lock (_sperre)
            {
                offen = _alerts.ToList();
                _alerts.Clear();
                _meldungen.Clear();
            }
            // Dialogs left open by the app that ran before close, so its handlers end.
            foreach (AlertArguments alert in offen)
                alert.SetResult(false);
            Ladetext = null;
            Ui.Send(_ =>
            {
                var activity = (global::Android.App.Activity)Activator.CreateInstance(activityTyp);
                activity.PerformCreate(null);
                _app?.SendStart();
            }, null);
            return WarteUndZeige();
        }

        /// <summary>Reads commands from the reader, one a line, and shows the screen after each.</summary>
        public static void Lauf(Type activityTyp, TextReader ein, TextWriter aus)
        {
            aus.WriteLine(Starte(activityTyp));
            string zeile;
            while ((zeile = ein.ReadLine()) != null)
            {
                if (zeile.Trim().Length == 0 || zeile.TrimStart().StartsWith("#"))
                    continue;
                aus.WriteLine("> " + zeile.Trim());
                if (zeile.Trim() == "quit")
                    break;
                aus.WriteLine(Befehl(zeile));
                aus.Flush();
            }
        }

        /// <summary>Runs one typed command on the UI thread and returns the screen once it is quiet.</summary>
        public static string Befehl(string zeile)
        {
            string[] teile = zeile.Trim().Split(' ', 2);
            string befehl = teile[0];
            string rest = teile.Length > 1 ? teile[1].Trim() : "";
            Ui.Send(_ =>
            {
                try
                {
                    FuehreAus(befehl, rest);
                }
                catch (Exception e)
                {
                    Melde("Befehl nicht ausgeführt: " + e.Message);
                }
            }, null);
            return WarteUndZeige();
        }

        static string WarteUndZeige()
        {
            DateTime ende = DateTime.UtcNow.AddMinutes(2);
            while (!Ui.Ruhig(Ruhezeit, AlertOffen) && DateTime.UtcNow < ende)
                Thread.Sleep(50);
            string bild = null;
            Ui.Send(_ => bild = Bildschirm(), null);
            return bild;
        }

        static void FuehreAus(string befehl, string rest)
        {
            Page seite = AktuelleSeite();
            switch (befehl)
            {
                case "tap":
                    ToolbarItem item = seite.ToolbarItems.FirstOrDefault(t => t.Text == rest || t.ClassId == rest);
                    if (item != null)
                    {
                        ((IMenuItemController)item).Activate();
                        return;
                    }
                    Button knopf = Finde<Button>(seite, rest, b => b.Text == rest || b.ClassId == rest);
                    if (!knopf.IsEnabled)
                        throw new InvalidOperationException(rest + " ist gesperrt");
                    knopf.SendClicked();
                    return;
                case "type":
                    string[] t2 = rest.Split(' ', 2);
                    Finde<Entry>(seite, t2[0], e => e.Placeholder == t2[0]).Text = t2.Length > 1 ? t2[1] : "";
                    return;
                case "pick":
                    string[] p2 = rest.Split(' ', 2);
                    Picker picker = Finde<Picker>(seite, p2[0], p => p.Title == p2[0]);
                    int index = picker.Items.IndexOf(p2[1]);
                    picker.SelectedIndex = index >= 0 ? index : int.Parse(p2[1]);
                    return;
                case "toggle":
                    string[] s2 = rest.Split(' ', 2);
                    Switch schalter = Finde<Switch>(seite, s2[0], null);
                    schalter.IsToggled = s2.Length > 1 ? s2[1] == "an" : !schalter.IsToggled;
                    return;
                case "date":
                    string[] d2 = rest.Split(' ', 2);
                    Finde<DatePicker>(seite, d2[0], null).Date = LeseDatum(d2[1]);
                    return;
                case "answer":
                    AlertArguments alert;
                    lock (_sperre)
                        alert = _alerts.FirstOrDefault();
                    if (alert == null || (rest != alert.Accept && rest != alert.Cancel))
                        throw new InvalidOperationException("keine Meldung mit " + rest);
                    lock (_sperre)
                        _alerts.Remove(alert);
                    alert.SetResult(rest == alert.Accept);
                    return;
                case "back":
                    NavigationPage nav = NavigationsSeiten().LastOrDefault(n => n.StackDepth > 1);
                    if (nav == null)
                        Beende("back");
                    else
                        nav.PopAsync();
                    return;
                case "sleep":
                    _app.SendSleep();
                    return;
                case "show":
                    return;
                default:
                    throw new InvalidOperationException("unbekannter Befehl " + befehl);
            }
        }

        static DateTime LeseDatum(string text)
        {
            Match m = Regex.Match(text, @"^heute([+-]\d+)?$");
            if (m.Success)
                return DateTime.Today.AddDays(m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 0);
            return DateTime.Parse(text, System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
        }

        /// <summary>The visible element of type T whose x:Name is the key, or that the test accepts.</summary>
        static T Finde<T>(Page seite, string schluessel, Func<T, bool> passt) where T : VisualElement
        {
            Dictionary<Element, string> namen = Namen(seite);
            foreach (VisualElement e in Sichtbare(seite))
            {
                if (e is T t && ((namen.TryGetValue(e, out string n) && n == schluessel) || (passt != null && passt(t))))
                    return t;
            }
            throw new InvalidOperationException(typeof(T).Name + " " + schluessel + " nicht auf dem Bildschirm");
        }

        static Dictionary<Element, string> Namen(Page seite)
        {
            var namen = new Dictionary<Element, string>();
            foreach (FieldInfo f in seite.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(seite) is Element e && !namen.ContainsKey(e))
                    namen[e] = f.Name;
            }
            return namen;
        }

        static IEnumerable<VisualElement> Sichtbare(Element wurzel)
        {
            foreach (Element kind in ((IElementController)wurzel).LogicalChildren)
            {
                if (kind is VisualElement v && v.IsVisible)
                {
                    yield return v;
                    foreach (VisualElement enkel in Sichtbare(v))
                        yield return enkel;
                }
            }
        }

        static List<NavigationPage> NavigationsSeiten()
        {
            var liste = new List<NavigationPage>();
            Page p = _app?.MainPage;
            while (p is NavigationPage n)
            {
                liste.Add(n);
                p = n.CurrentPage;
            }
            return liste;
        }

        static Page AktuelleSeite()
        {
            Page p = _app?.MainPage;
            while (p is NavigationPage n && n.CurrentPage != null)
                p = n.CurrentPage;
            return p;
        }

        /// <summary>
        /// After each piece of UI work: the page that came to the front appears and the one it
        /// covers disappears, pages are attached to the platform and their renderers created.
        /// </summary>
        internal static void NachArbeit()
        {
            Page blatt = AktuelleSeite();
            if (blatt == null)
                return;
            foreach (Page p in AlleSeiten(_app.MainPage))
                typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(p, true);
            if (blatt != _blatt)
            {
                Page alt = _blatt;
                _blatt = blatt;
                alt?.SendDisappearing();
                blatt.SendAppearing();
            }
            foreach (VisualElement v in Sichtbare(blatt))
            {
                if (_renderer.ContainsKey(v))
                    continue;
                Type typ = Registrar.Registered.GetHandlerType(v.GetType());
                if (typ != null && typeof(IGeraetRenderer).IsAssignableFrom(typ))
                {
                    // Renderers are made only for registered handlers that implement
                    // IGeraetRenderer. Other elements get no native view at all, unlike on the
                    // Android platform.
                    var r = (IGeraetRenderer)Activator.CreateInstance(typ, Forms.Context);
                    _renderer[v] = r;
                    r.SetElement(v);
                }
            }
        }

        static IEnumerable<Page> AlleSeiten(Page p)
        {
            yield return p;
            if (p is NavigationPage n)
            {
                foreach (Page kind in n.Navigation.NavigationStack)
                    foreach (Page q in AlleSeiten(kind))
                        yield return q;
            }
        }

        /// <summary>The text screen: the current page and what lies over it.</summary>
        public static string Bildschirm()
        {
            var sb = new StringBuilder();
            sb.AppendLine("+------------------------------------------------------------");
            Page seite = AktuelleSeite();
            if (seite != null)
            {
                sb.AppendLine("| Seite " + seite.GetType().Name + (string.IsNullOrEmpty(seite.Title) ? "" : ": " + seite.Title));
                if (seite.ToolbarItems.Count > 0)
                    sb.AppendLine("| Symbolleiste: " + string.Join(" | ", seite.ToolbarItems.Select(t => (t.Text ?? t.IconImageSource?.ToString() ?? "") + " [" + t.ClassId + "]")));
                Dictionary<Element, string> namen = Namen(seite);
                foreach (VisualElement v in Sichtbare(seite))
                {
                    string zeile = Zeile(v, namen.TryGetValue(v, out string n) ? " " + n : "");
                    if (zeile != null)
                        sb.AppendLine("| " + zeile + (v.IsEnabled ? "" : " (gesperrt)"));
                }
            }
            if (Ladetext != null)
                sb.AppendLine("| [Laden] " + Ladetext);
            lock (_sperre)
            {
                foreach (string m in _meldungen)
                    sb.AppendLine("| [" + m + "]");
                _meldungen.Clear();
                foreach (AlertArguments a in _alerts.Take(1))
                    sb.AppendLine("| [Meldung] " + a.Title + ": " + a.Message + "  <" + string.Join("> <", new[] { a.Accept, a.Cancel }.Where(x => x != null)) + ">");
            }
            sb.Append("+------------------------------------------------------------");
            return sb.ToString();
        }

        static string Zeile(VisualElement v, string name)
        {
            _renderer.TryGetValue(v, out IGeraetRenderer r);
            switch (v)
            {
                case Label l:
                    return "Label" + name + ": " + l.Text + (l.TextColor.IsDefault ? "" : "  (Farbe " + l.TextColor.ToHex() + ")");
                case Entry e:
                    string text = e.IsPassword ? new string('*', (e.Text ?? "").Length) : e.Text;
                    return "Eingabe" + name + " (" + e.Placeholder + "): \"" + text + "\"";
                case Picker p:
                    return "Auswahl" + name + " (" + p.Title + "): " + string.Join(" | ", p.Items.Select((x, i) => i == p.SelectedIndex ? ">" + x + "<" : x));
                case Switch s:
                    return "Schalter" + name + ": " + (s.IsToggled ? "an" : "aus");
                case DatePicker d:
                    return "Datum" + name + ": " + d.Date.ToString("dd.MM.yyyy");
                case Button b:
                    string ecken = r?.NativeView?.Background is global::Android.Graphics.Drawables.GradientDrawable g ? "  (Ecken " + g.CornerRadius + " px)" : "";
                    return "Knopf" + name + " [" + b.ClassId + "]: " + b.Text + ecken;
                case Image i:
                    return "Bild" + name + ": " + i.Source;
                case WebView w:
                    var web = r?.NativeView as global::Android.Webkit.WebView;
                    string inhalt = web?.Html != null ? Regex.Replace(Regex.Replace(web.Html, "<[^>]+>", " "), @"\s+", " ").Trim() : web?.Url;
                    return "Web" + name + ": " + inhalt + (web != null ? "  (Zoom " + web.Settings.TextZoom + "%, JavaScript " + (web.Settings.JavaScriptEnabled ? "an" : "aus") + ")" : "");
                case Layout _:
                    return null;
                default:
                    string s2 = v.ToString();
                    return v.GetType().Name + name + (s2 == v.GetType().FullName ? "" : ": " + s2);
            }
        }
    }
}
