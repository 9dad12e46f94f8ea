// Stand-in for Silverlight's XAML parser (Application.LoadComponent): builds the element tree of
// an embedded .xaml into its x:Class instance. It creates elements, sets plain attribute values,
// wires event attributes to the root's handlers, registers x:Name names and fills property
// elements and content. Markup extensions ({StaticResource}, {Binding}) and templates are skipped,
// but an ItemTemplate is kept to make the elements of each item.
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace System.Windows
{
    internal static class XamlLoader
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        static readonly string[] Presentation = { "System.Windows.Controls", "System.Windows", "System.Windows.Shapes", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Media.Imaging", "System.Windows.Controls.Primitives" };
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static void Load(object root, Stream xaml)
        {
            var doc = XDocument.Load(xaml);
            var scope = new Collections.Generic.Dictionary<string, object>();
            var fe = root as FrameworkElement;
            if (fe != null) fe.NameScope = scope;
            Fill(root, doc.Root, root, scope);
        }

        static Type Resolve(XName name)
        {
            string ns = name.NamespaceName, local = name.LocalName;
            var asm = typeof(XamlLoader).Assembly;
            if (ns.StartsWith("clr-namespace:"))
                return asm.GetType(ns.Substring(14).Split(';')[0] + "." + local);
            if (ns == "http://schemas.microsoft.com/winfx/2006/xaml/presentation")
                return Presentation.Select(n => asm.GetType(n + "." + local) ?? typeof(object).Assembly.GetType(n + "." + local)).FirstOrDefault(t => t != null);
            return null;
        }

        static object Create(XElement e, object root, Collections.Generic.Dictionary<string, object> scope)
        {
            if (e.Name.LocalName.EndsWith("Template")) return null;
            // Any element in a clr-namespace:System namespace yields its inner text as a string,
            // whatever its type, whereas Silverlight's parser builds a value of that type, such as
            // a Double.
            if (e.Name.Namespace.NamespaceName.StartsWith("clr-namespace:System;")) return e.Value;
            var t = Resolve(e.Name);
            // An element whose type is not found is logged and dropped with its whole subtree,
            // where Silverlight's parser throws a XamlParseException.
            if (t == null) { Console.Error.WriteLine("XAML: no type " + e.Name); return null; }
            var o = Activator.CreateInstance(t);
            Fill(o, e, root, scope);
            return o;
        }

        static void Fill(object o, XElement e, object root, Collections.Generic.Dictionary<string, object> scope)
        {
            var t = o.GetType();
            foreach (var a in e.Attributes())
            {
                if (a.IsNamespaceDeclaration || a.Name == X + "Class" || a.Name == X + "Key") continue;
                if (a.Name == X + "Name" || (a.Name.LocalName == "Name" && a.Name.Namespace == XNamespace.None))
                {
                    scope[a.Value] = o;
                    var p = t.GetProperty("Name");
                    if (p != null && p.CanWrite) p.SetValue(o, a.Value);
                    continue;
                }
                string v = a.Value;
                if (v.StartsWith("{}")) v = v.Substring(2);
                else if (v.StartsWith("{")) continue;
                string pname = a.Name.LocalName;
                int dot = pname.IndexOf('.');
                if (dot > 0) { Attached(o, a.Name, pname.Substring(0, dot), pname.Substring(dot + 1), v); continue; }
                var ev = t.GetEvent(pname);
                if (ev != null)
                {
                    var m = FindMethod(root.GetType(), v);
                    // A missing handler throws InvalidOperationException here rather than the
                    // XamlParseException Silverlight raises.
                    if (m == null) throw new InvalidOperationException("XAML: no handler " + v + " on " + root.GetType());
                    ev.AddEventHandler(o, Delegate.CreateDelegate(ev.EventHandlerType, root, m));
                    continue;
                }
                var prop = t.GetProperty(pname);
                // An attribute naming no writable property, or a value Convert cannot turn into
                // the property's type, is silently skipped, where Silverlight reports both as
                // parse errors.
                if (prop == null || !prop.CanWrite) continue;
                object val;
                if (Convert(v, prop.PropertyType, out val)) prop.SetValue(o, val);
            }
            foreach (var c in e.Elements())
            {
                string local = c.Name.LocalName;
                int dot = local.IndexOf('.');
                if (dot > 0) { PropertyElement(o, c, local.Substring(dot + 1), root, scope); continue; }
                var child = Create(c, root, scope);
                if (child == null) continue;
                if (o is ResourceDictionary) { ((ResourceDictionary)o)[(string)c.Attribute(X + "Key") ?? (string)c.Attribute(X + "Name")] = child; continue; }
                AddContent(o, child);
            }
            if (!e.HasElements && !string.IsNullOrWhiteSpace(e.Value) && e.Parent != null)
            {
                // Plain text goes to a property found by the name Text or Content, not to the
                // property the type marks with ContentPropertyAttribute as the real parser does;
                // AddContent below likewise picks child collections by name.
                var cp = t.GetProperty("Text") ?? t.GetProperty("Content");
                if (cp != null && cp.CanWrite) cp.SetValue(o, e.Value.Trim());
            }
        }

        static MethodInfo FindMethod(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                var m = t.GetMethod(name, All | BindingFlags.DeclaredOnly);
                if (m != null) return m;
            }
            return null;
        }

        static void Attached(object o, XName name, string owner, string prop, string v)
        {
            var t = Resolve(XName.Get(owner, name.NamespaceName == "" ? "http://schemas.microsoft.com/winfx/2006/xaml/presentation" : name.NamespaceName));
            var set = t == null ? null : t.GetMethod("Set" + prop, BindingFlags.Public | BindingFlags.Static);
            if (set == null) return;
            object val;
            if (Convert(v, set.GetParameters()[1].ParameterType, out val)) set.Invoke(null, new[] { o, val });
        }

        static void PropertyElement(object o, XElement c, string pname, object root, Collections.Generic.Dictionary<string, object> scope)
        {
            var body = c.Elements().Elements().FirstOrDefault();
            if (pname == "ItemTemplate" && body != null) { o.GetType().GetProperty(pname).SetValue(o, new DataTemplate { Load = () => (DependencyObject)Create(body, root, new Collections.Generic.Dictionary<string, object>()) }); return; }
            if (pname.EndsWith("Template") || pname == "ItemsPanel") return;
            var t = o.GetType();
            var prop = t.GetProperty(pname);
            if (prop == null)
            {
                // attached property element, e.g. VisualStateManager.VisualStateGroups
                var owner = Resolve(XName.Get(c.Name.LocalName.Split('.')[0], c.Name.NamespaceName));
                var get = owner == null ? null : owner.GetMethod("Get" + pname, BindingFlags.Public | BindingFlags.Static);
                var list = get == null ? null : get.Invoke(null, new[] { o }) as IList;
                if (list != null) foreach (var x in c.Elements()) { var v = Create(x, root, scope); if (v != null) list.Add(v); }
                var set = owner == null ? null : owner.GetMethod("Set" + pname, BindingFlags.Public | BindingFlags.Static);
                if (list == null && set != null && c.HasElements) set.Invoke(null, new[] { o, Create(c.Elements().First(), root, scope) });
                return;
            }
            var current = prop.GetValue(o);
            if (current is ResourceDictionary)
            {
                foreach (var x in c.Elements())
                {
                    var v = Create(x, root, scope);
                    if (v != null) ((ResourceDictionary)current)[(string)x.Attribute(X + "Key") ?? (string)x.Attribute(X + "Name")] = v;
                }
                return;
            }
            if (current is IList && !(current is string))
            {
                foreach (var x in c.Elements()) { var v = Create(x, root, scope); if (v != null) ((IList)current).Add(v); }
                return;
            }
            var first = c.Elements().FirstOrDefault();
            if (first == null) { object val; if (Convert(c.Value, prop.PropertyType, out val)) prop.SetValue(o, val); return; }
            var value = Create(first, root, scope);
            if (value != null && prop.CanWrite) prop.SetValue(o, value);
        }

        static void AddContent(object o, object child)
        {
            var t = o.GetType();
            foreach (var n in new[] { "Children", "Items", "Buttons" })
            {
                var p = t.GetProperty(n);
                if (p != null && p.GetValue(o) is IList) { ((IList)p.GetValue(o)).Add(child); return; }
            }
            foreach (var n in new[] { "Content", "Child" })
            {
                var p = t.GetProperty(n);
                if (p != null && p.CanWrite && p.PropertyType.IsInstanceOfType(child)) { p.SetValue(o, child); return; }
            }
            var app = o as Application;
            if (app != null) { app.ApplicationLifetimeObjects.Add(child); return; }
            Console.Error.WriteLine("XAML: " + t.Name + " takes no content " + child.GetType().Name);
        }

        /// <summary>
        /// Only the types listed here are converted. Any other type, or text that fails to parse,
        /// gives false and the value is dropped, whereas Silverlight applies the type's
        /// TypeConverter and throws on bad text.
        /// </summary>
        internal static bool Convert(string v, Type type, out object val)
        {
            val = null;
            var inv = CultureInfo.InvariantCulture;
            try
            {
                var u = Nullable.GetUnderlyingType(type);
                if (u != null) type = u;
                if (type == typeof(string) || type == typeof(object)) val = v;
                else if (type.IsEnum) val = Enum.Parse(type, v, true);
                else if (type == typeof(bool)) val = bool.Parse(v);
                else if (type == typeof(double)) val = v == "Auto" ? double.NaN : double.Parse(v, inv);
                else if (type == typeof(int)) val = int.Parse(v, inv);
                else if (type == typeof(Uri)) val = new Uri(v, UriKind.RelativeOrAbsolute);
                else if (type == typeof(TimeSpan)) val = TimeSpan.Parse(v, inv);
                else if (type == typeof(Duration)) val = new Duration(TimeSpan.Parse(v, inv));
                else if (type == typeof(Thickness))
                {
                    var n = v.Split(',').Select(s => double.Parse(s, inv)).ToArray();
                    val = n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1], n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
                }
                else if (type == typeof(GridLength))
                    val = v == "Auto" ? new GridLength(0, GridUnitType.Auto) : v.EndsWith("*") ? new GridLength(v == "*" ? 1 : double.Parse(v.TrimEnd('*'), inv), GridUnitType.Star) : new GridLength(double.Parse(v, inv));
                else if (type == typeof(Brush) || type == typeof(SolidColorBrush)) val = new SolidColorBrush(ParseColor(v));
                else if (type == typeof(Color)) val = ParseColor(v);
                else if (type == typeof(FontFamily)) val = new FontFamily(v);
                else if (type == typeof(ImageSource)) val = new Media.Imaging.BitmapImage(new Uri(v, UriKind.RelativeOrAbsolute));
                else if (type == typeof(Point)) { var n = v.Split(','); val = new Point(double.Parse(n[0], inv), double.Parse(n[1], inv)); }
                else if (type == typeof(CornerRadius)) val = new CornerRadius(double.Parse(v, inv));
                else return false;
                return true;
            }
            catch (FormatException) { return false; }
            catch (ArgumentException) { return false; }
        }

        static Color ParseColor(string v)
        {
            if (v.StartsWith("#"))
            {
                var h = v.Substring(1);
                if (h.Length == 6) h = "FF" + h;
                uint n = uint.Parse(h, NumberStyles.HexNumber);
                return Color.FromArgb((byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n);
            }
            var p = typeof(Colors).GetProperty(v);
            if (p == null) throw new FormatException(v);
            return (Color)p.GetValue(null);
        }
    }
}
