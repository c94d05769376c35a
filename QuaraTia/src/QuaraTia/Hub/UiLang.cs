/*
 * Translates the hub's Russian interface at run time into English, Chinese or Arabic by rewriting
 * text properties in place. Init loads the embedded dictionary, picks the language and registers
 * one Loaded handler for every window. That handler starts a shared timer that walks the visual
 * and logical trees of all windows again after layout changes. Each translated property keeps its
 * Russian original and the text it displayed, so AccountLanguage can later call Reapply to switch
 * languages or restore Russian. Arabic also flips the window's flow direction, keeps images and
 * "n/m" counters left to right, and swaps logos for language-specific files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace QuaraTia.Hub
{
    // Локализация хаба. Интерфейс пишется по-русски и остаётся русским, пока язык
    // не переключён: нет перевода - отображается исходный русский текст.
    //
    // Язык берётся из CurrentUICulture процесса; переменная окружения CALRARO_UI_LANG
    // задаёт его принудительно.
    internal static class UiLang
    {
        /// <summary>
        /// Ru is negative, and every path checks _lang &lt; 0 to mean "show the Russian text
        /// unchanged"; the other values are passed to the dictionary as the language to look up.
        /// </summary>
        public const int Ru = -1;
        public const int En = 0;
        public const int Zh = 1;
        public const int Ar = 2;

        private static int _lang = Ru;
        private static readonly UiDict Dict = new UiDict();

        // Свойства, текст которых переводится.
        private static readonly DependencyProperty[] Props = new DependencyProperty[]
        {
            TextBlock.TextProperty,
            Run.TextProperty,
            ContentControl.ContentProperty,
            HeaderedContentControl.HeaderProperty,
            HeaderedItemsControl.HeaderProperty,
            FrameworkElement.ToolTipProperty,
            Window.TitleProperty,
        };

        public static int Current { get { return _lang; } }

        /// <summary>
        /// Weak references to every element that has at least one Slot, so Reapply can find them
        /// without keeping closed windows alive.
        /// </summary>
        private static readonly List<WeakReference> Elements = new List<WeakReference>();
        /// <summary>
        /// Per element and per property, the Russian original and the text last displayed; the weak
        /// table lets the entry disappear together with its element.
        /// </summary>
        private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, Slot>> Slots =
            new ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, Slot>>();

        private static readonly DispatcherTimer Timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        /// <summary>
        /// Starts true so the first tick after the timer starts performs a walk.
        /// </summary>
        private static bool _dirty = true;

        /// <summary>
        /// Matches pack or file URIs that end in one of the three logo names; group 1 holds the
        /// bare name used to build the localized path.
        /// </summary>
        private static readonly Regex LogoFile = new Regex(@"/Images/(logo|logo_games|logo_solutions)\.png$", RegexOptions.IgnoreCase);
        /// <summary>
        /// The Russian source of each logo image, remembered so switching back to Russian restores
        /// it and a swapped source is not matched again.
        /// </summary>
        private static readonly ConditionalWeakTable<Image, ImageSource> LogoOriginal = new ConditionalWeakTable<Image, ImageSource>();
        private static readonly Dictionary<string, ImageSource> LogoCache = new Dictionary<string, ImageSource>();

        private static void Dbg(string s)
        {
            // Diagnostics are written only when this variable holds a file path; write errors are
            // ignored.
            string path = Environment.GetEnvironmentVariable("CALRARO_UI_LANG_LOG");
            if (string.IsNullOrEmpty(path)) return;
            try { File.AppendAllText(path, s + Environment.NewLine); } catch (Exception) { }
        }

        public static void Init()
        {
            try
            {
                // A missing resource leaves the dictionary empty, so every lookup misses and the
                // Russian text stays.
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.tsv"))
                    if (stream != null) Dict.Load(new StreamReader(stream, Encoding.UTF8));
            }
            catch (Exception) { }

            string forced = Environment.GetEnvironmentVariable("CALRARO_UI_LANG");
            if (!String.IsNullOrWhiteSpace(forced))
            {
                // A forced language is locked: AccountLanguage ignores later requests.
                _forced = true;
                _lang = Code(forced);
            }
            else
            {
                _lang = Code(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            }
            Dbg("init lang=" + _lang + " rows=" + Dict.Rows);

            // Один обработчик загрузки для всех окон.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded), true);
        }

        private static int Code(string code)
        {
            var c = (code ?? "").Trim().ToLowerInvariant();
            // Cuts the region or script part: "zh-Hans" becomes "zh", giving Zh, and "en_US"
            // becomes "en", giving En; a separator at position 0 is not cut.
            int cut = c.IndexOfAny(new char[] { '_', '-' });
            if (cut > 0) c = c.Substring(0, cut);
            // Empty input and this group of languages map to Russian; anything unrecognized, for
            // example "de", falls to English.
            if (c == "" || c == "ru" || c == "uk" || c == "be" || c == "kk" || c == "ky" ||
                c == "uz" || c == "tg" || c == "hy" || c == "az") return Ru;
            if (c == "zh") return Zh;
            if (c == "ar") return Ar;
            return En;
        }

        // Язык, заданный аккаунтом; принудительно выбранный язык не меняется.
        private static bool _forced;

        public static void AccountLanguage(string code)
        {
            if (_forced || string.IsNullOrWhiteSpace(code)) return;
            int lang = Code(code);
            // Passing the same language as the current one does nothing, so no walk is triggered.
            if (lang == _lang) return;
            _lang = lang;
            // Вызов может прийти не из UI-потока.
            var app = Application.Current;
            if (app == null) return;
            if (app.Dispatcher.CheckAccess()) Reapply();
            else app.Dispatcher.BeginInvoke(new Action(Reapply));
        }

        // Перевод строки из кода. Не найдено - русский текст как есть.
        public static string T(string ru)
        {
            // Also the place where text set from code is translated, since the tree walk leaves
            // strings that are not Russian alone.
            if (_lang < 0 || ru == null) return ru;
            return Dict.Translate(ru, _lang) ?? ru;
        }

        // FlowDirection окна наследуется всеми его элементами, переопределять не нужно.
        private static void OnLoaded(object sender, RoutedEventArgs e)
        {
            var w = sender as Window;
            if (w == null) return;
            Direction(w);
            // Any layout pass in any window marks the UI dirty so the next tick walks it again.
            w.LayoutUpdated += delegate { _dirty = true; };
            // Nothing here stops the timer, so only the first window loaded attaches the tick
            // handler.
            if (!Timer.IsEnabled)
            {
                int tick = 0;
                Timer.Tick += delegate
                {
                    // Walks on every tick after a layout change, and otherwise on every seventh
                    // quiet tick, about once per 1.05 seconds, to catch text changed without a
                    // layout pass.
                    if (!_dirty && ++tick % 7 != 0) return;
                    _dirty = false;
                    WalkAll();
                };
                Timer.Start();
            }
            WalkAll();
        }

        private static void WalkAll()
        {
            var app = Application.Current;
            if (app == null) return;
            try
            {
                // A fresh seen set for each window; an exception ends the rest of this pass, and
                // the next tick tries again.
                foreach (Window w in app.Windows)
                    Walk(w, new HashSet<DependencyObject>());
            }
            catch (Exception) { }
        }

        private static void Walk(DependencyObject d, HashSet<DependencyObject> seen)
        {
            // Visual and logical children overlap, so the seen set stops the same node from being
            // translated or descended into twice.
            if (d == null || !seen.Add(d)) return;
            foreach (var p in Props)
                if (Applies(d, p)) Translate(d, p);
            var img = d as Image;
            if (img != null)
            {
                // Картинки не зеркалятся вместе с окном.
                img.FlowDirection = System.Windows.FlowDirection.LeftToRight;
                // Only images whose source matches the logo pattern are changed.
                Logo(img);
            }
            // Визуальные потомки - только через VisualTreeHelper, логическое дерево их не отдаёт.
            if (d is Visual || d is Visual3D)
                for (int count = VisualTreeHelper.GetChildrenCount(d), i = 0; i < count; i++)
                    Walk(VisualTreeHelper.GetChild(d, i), seen);
            // Copied first: translating a Run changes the text container that is enumerated.
            foreach (object o in LogicalTreeHelper.GetChildren(d).Cast<object>().ToList())
            {
                // Logical children can be plain strings or other objects; only dependency objects
                // are walked.
                var child = o as DependencyObject;
                if (child != null) Walk(child, seen);
            }
        }

        // Логотип подменяется на версию для выбранного языка.
        private static void Logo(Image img)
        {
            ImageSource original;
            if (!LogoOriginal.TryGetValue(img, out original))
            {
                original = img.Source;
                if (original == null) return;
                if (!LogoFile.Match(original.ToString()).Success) return;
                LogoOriginal.Add(img, original);
            }
            ImageSource shown = original;
            if (_lang >= 0)
            {
                string file = LogoFile.Match(original.ToString()).Groups[1].Value.ToLowerInvariant();
                string key = (_lang == En ? "en" : _lang == Zh ? "zh" : "ar") + "/" + file;
                if (!LogoCache.TryGetValue(key, out shown))
                {
                    try
                    {
                        var bi = new BitmapImage();
                        bi.BeginInit();
                        bi.UriSource = new Uri("pack://application:,,,/Images/" + key + ".png");
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();
                        shown = bi;
                    }
                    catch (Exception) { shown = original; }
                    LogoCache[key] = shown;
                }
            }
            // SetCurrentValue changes the shown image and keeps any binding on Source.
            if (!ReferenceEquals(img.Source, shown)) img.SetCurrentValue(Image.SourceProperty, shown);
        }

        private static bool Applies(DependencyObject d, DependencyProperty p)
        {
            if (p == TextBlock.TextProperty)
            {
                var t = d as TextBlock;
                // A TextBlock with several inlines is handled through its individual Runs, so
                // formatting is kept.
                return t != null && t.Inlines.Count <= 1;
            }
            if (p == Run.TextProperty)
            {
                var r = d as Run;
                if (r == null) return false;
                // Одиночный Run переводится через TextBlock.Text.
                var host = r.Parent as TextBlock;
                // A Run that is the only inline of a TextBlock is skipped here because the
                // TextBlock's Text already covers it, so it is not translated twice.
                return host == null || host.Inlines.Count > 1;
            }
            if (p == ContentControl.ContentProperty) return d is ContentControl;
            if (p == HeaderedContentControl.HeaderProperty) return d is HeaderedContentControl;
            if (p == HeaderedItemsControl.HeaderProperty) return d is HeaderedItemsControl;
            if (p == Window.TitleProperty) return d is Window;
            // The only property left is ToolTip, which every FrameworkElement has.
            return d is FrameworkElement;
        }

        private static void Translate(DependencyObject d, DependencyProperty p)
        {
            // Non-string values such as nested elements in Content are skipped; the walk reaches
            // their own text later.
            string current = d.GetValue(p) as string;
            if (String.IsNullOrEmpty(current)) return;
            var slots = Slots.GetOrCreateValue(d);
            Slot slot;
            slots.TryGetValue(p, out slot);
            // Text that still equals what was last shown was already handled; different text means
            // the app changed it, and it is captured as a new original.
            if (slot != null && current == slot.Shown) return;
            // Не русская строка не переводится; у счётчиков только выправляется направление.
            if (!UiDict.Russian(current))
            {
                // The cast is valid because Applies allows TextProperty only on TextBlock.
                if (p == TextBlock.TextProperty) Numbers((TextBlock)d, current);
                return;
            }
            if (slot == null)
            {
                // A Slot is created even while the language is Russian, so a later switch through
                // Reapply can translate the element.
                slots[p] = slot = new Slot();
                // Each element is added to Elements once, when its first Slot is created; a second
                // property on the same element reuses the dictionary.
                lock (Elements) Elements.Add(new WeakReference(d));
            }
            slot.Original = current;
            // Строка не из словаря остаётся как есть.
            string t = _lang < 0 ? null : Dict.Translate(current, _lang);
            slot.Shown = t ?? current;
            if (t != null) d.SetCurrentValue(p, t);
            else if (_lang >= 0) Dbg("miss " + d.GetType().Name + "." + p.Name + ": " + current);
        }

        // Счётчик вида «3/25» в арабском интерфейсе показывается слева направо,
        // остальные строки не затрагиваются.
        private static readonly Regex Counter = new Regex(@"^\d+\s*/\s*\d+$");
        /// <summary>
        /// Marks TextBlocks whose FlowDirection was forced, so only those are cleared later.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBlock, object> Ltr = new ConditionalWeakTable<TextBlock, object>();
        private static void Numbers(TextBlock tb, string s)
        {
            object held;
            bool marked = Ltr.TryGetValue(tb, out held);
            if (_lang == Ar && Counter.IsMatch(s))
            {
                if (!marked) Ltr.Add(tb, null);
                if (tb.FlowDirection != System.Windows.FlowDirection.LeftToRight)
                    tb.FlowDirection = System.Windows.FlowDirection.LeftToRight;
            }
            else if (marked)
            {
                Ltr.Remove(tb);
                // ClearValue brings back the direction inherited from the window instead of
                // leaving the forced left-to-right value.
                tb.ClearValue(FrameworkElement.FlowDirectionProperty);
            }
        }

        private static void Reapply()
        {
            List<WeakReference> elements;
            lock (Elements)
            {
                // Dead references are removed under the lock, and the list is copied so the loop
                // runs without holding it.
                Elements.RemoveAll(delegate(WeakReference r) { return !r.IsAlive; });
                elements = Elements.ToList();
            }
            foreach (var r in elements)
            {
                var d = r.Target as DependencyObject;
                Dictionary<DependencyProperty, Slot> slots;
                if (d == null || !Slots.TryGetValue(d, out slots)) continue;
                foreach (var kv in slots.ToList())
                {
                    object cur = d.GetValue(kv.Key);
                    // Only properties that still show what this class set are rewritten; text the
                    // app replaced is left for the next walk to capture.
                    if (!(cur is string) || (string)cur != kv.Value.Shown) continue;
                    // Each Slot is translated from its Russian original, not from the text last
                    // shown, so switching between languages never translates a translation.
                    string t = _lang < 0 ? null : Dict.Translate(kv.Value.Original, _lang);
                    kv.Value.Shown = t ?? kv.Value.Original;
                    d.SetCurrentValue(kv.Key, kv.Value.Shown);
                }
            }
            foreach (Window w in Application.Current.Windows) Direction(w);
            // The final walk handles elements created since their last visit and fixes counter
            // direction for the new language.
            WalkAll();
        }

        // Переключение направления строки - только у окна; элементы наследуют его.
        private static void Direction(Window w)
        {
            // Every language except Arabic is left to right; elements inherit the window's
            // direction unless set otherwise, as images and counters are.
            w.FlowDirection = _lang == Ar ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Original is the Russian source text; Shown is the text this class last displayed for
        /// that property.
        /// </summary>
        private sealed class Slot { public string Original; public string Shown; }
    }
}
