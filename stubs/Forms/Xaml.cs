// Stand-in for Xamarin.Forms.Xaml: [XamlCompilation] and LoadFromXaml, which builds a page's element tree at run time
// from the .xaml embedded in its assembly (elements, attributes, property elements, content, event handlers, x:Name),
// and Xamarin.Forms.NameScopeExtensions.FindByName. The x:Name fields and InitializeComponent are generated at build
// time by Xaml.targets.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
    [Flags]
    public enum XamlCompilationOptions
    {
        Skip = 1,
        Compile = 2
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        /// <summary>
        /// Nothing in this stub reads this attribute, and pages are always parsed at run time,
        /// while with Compile Xamarin.Forms builds the page from its XAML at build time.
        /// </summary>
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions)
        {
            XamlCompilationOptions = xamlCompilationOptions;
        }

        public XamlCompilationOptions XamlCompilationOptions { get; set; }
    }

    public static class Extensions
    {
        static readonly XNamespace FormsNamespace = "http://xamarin.com/schemas/2014/forms";
        static readonly XNamespace XamlNamespace = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly ConcurrentDictionary<Type, XElement> documents = new ConcurrentDictionary<Type, XElement>();

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            var root = documents.GetOrAdd(callingType, FindXaml);
            var scope = new Dictionary<string, object>();
            var element = view as Element;
            if (element != null)
            {
                element.NameScope = scope;
            }
            Fill(view, root, view, scope);
            return view;
        }

        // The embedded .xaml whose x:Class is the type (resource names end with the file name).
        static XElement FindXaml(Type type)
        {
            var assembly = type.Assembly;
            var names = assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(n => n.EndsWith("." + type.Name + ".xaml", StringComparison.OrdinalIgnoreCase));
            foreach (var name in names)
            {
                using (var stream = assembly.GetManifestResourceStream(name))
                {
                    var document = XDocument.Load(stream, LoadOptions.SetLineInfo);
                    if ((string)document.Root.Attribute(XamlNamespace + "Class") == type.FullName)
                    {
                        return document.Root;
                    }
                }
            }
            throw new InvalidOperationException("No embedded .xaml with x:Class=\"" + type.FullName + "\" in " + assembly.GetName().Name + ".");
        }

        static void Fill(object target, XElement node, object root, Dictionary<string, object> scope)
        {
            foreach (var attribute in node.Attributes())
            {
                if (attribute.IsNamespaceDeclaration)
                {
                    continue;
                }
                if (attribute.Name.Namespace == XamlNamespace)
                {
                    if (attribute.Name.LocalName == "Name")
                    {
                        scope[attribute.Value] = target;
                    }
                    continue;
                }
                Set(target, attribute.Name.LocalName, attribute.Value, root, node);
            }
            foreach (var child in node.Elements())
            {
                var name = child.Name.LocalName;
                var dot = name.IndexOf('.');
                if (dot > 0)
                {
                    var values = child.Elements().Select(e => Create(e, root, scope)).ToList();
                    if (values.Count > 0)
                    {
                        SetProperty(target, name.Substring(dot + 1), values, child);
                    }
                }
                else
                {
                    // The content property is found by trying these three names in turn, while
                    // Xamarin.Forms takes the property named by the type's ContentProperty
                    // attribute.
                    var contentName = new[] { "Content", "Children", "Spans" }.FirstOrDefault(n => FindProperty(target.GetType(), n) != null);
                    if (contentName == null)
                    {
                        throw Error(child, target.GetType().Name + " takes no content.");
                    }
                    SetProperty(target, contentName, new List<object> { Create(child, root, scope) }, child);
                }
            }
        }

        static object Create(XElement node, object root, Dictionary<string, object> scope)
        {
            var type = ResolveType(node, root);
            var instance = Activator.CreateInstance(type);
            Fill(instance, node, root, scope);
            return instance;
        }

        static Type ResolveType(XElement node, object root)
        {
            var ns = node.Name.NamespaceName;
            Type type = null;
            if (node.Name.Namespace == FormsNamespace)
            {
                type = typeof(Element).Assembly.GetType("Xamarin.Forms." + node.Name.LocalName);
            }
            else if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                var parts = ns.Substring("clr-namespace:".Length).Split(';');
                var assemblyName = parts.Skip(1).Where(p => p.StartsWith("assembly=", StringComparison.Ordinal))
                    .Select(p => p.Substring("assembly=".Length)).FirstOrDefault();
                var assembly = assemblyName == null ? root.GetType().Assembly : Assembly.Load(assemblyName);
                type = assembly.GetType(parts[0] + "." + node.Name.LocalName);
            }
            if (type == null)
            {
                throw Error(node, "Unknown element " + node.Name + ".");
            }
            return type;
        }

        static void Set(object target, string name, string text, object root, XElement node)
        {
            var type = target.GetType();
            var eventInfo = type.GetEvent(name);
            if (eventInfo != null)
            {
                eventInfo.AddEventHandler(target, MakeHandler(eventInfo.EventHandlerType, root, text, node));
                return;
            }
            var property = FindProperty(type, name);
            if (property == null || !property.CanWrite)
            {
                throw Error(node, "No settable property " + type.Name + "." + name + ".");
            }
            // Attribute text is converted as it stands, so braces are not read as markup
            // extensions such as {Binding} or {StaticResource}, which Xamarin.Forms evaluates.
            property.SetValue(target, ConvertText(text, property.PropertyType, node));
        }

        static void SetProperty(object target, string name, List<object> values, XElement node)
        {
            var property = FindProperty(target.GetType(), name);
            if (property == null)
            {
                throw Error(node, "No property " + target.GetType().Name + "." + name + ".");
            }
            // A collection property (Children, Spans, GestureRecognizers) gets the values added.
            var list = property.CanRead ? property.GetValue(target) : null;
            var collection = list == null ? null : list.GetType().GetInterfaces()
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICollection<>));
            if (collection != null && (!property.CanWrite || values.Count > 1 || !property.PropertyType.IsInstanceOfType(values[0])))
            {
                foreach (var value in values)
                {
                    collection.GetMethod("Add").Invoke(list, new[] { value });
                }
            }
            else
            {
                property.SetValue(target, values[0]);
            }
        }

        // Handler="MethodName": the x:Class instance's method, whatever it returns.
        static Delegate MakeHandler(Type handlerType, object root, string methodName, XElement node)
        {
            MethodInfo method = null;
            for (var type = root.GetType(); type != null && method == null; type = type.BaseType)
            {
                method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == 2);
            }
            if (method == null)
            {
                throw Error(node, "No method " + methodName + "(sender, args) on " + root.GetType().Name + ".");
            }
            var parameters = handlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            var arguments = method.GetParameters().Select((p, i) => (Expression)Expression.Convert(parameters[i], p.ParameterType));
            var call = Expression.Call(Expression.Constant(root, method.DeclaringType), method, arguments);
            return Expression.Lambda(handlerType, Expression.Block(typeof(void), call), parameters).Compile();
        }

        static object ConvertText(string text, Type type, XElement node)
        {
            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }
            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                if (underlying.IsEnum)
                {
                    return Enum.Parse(underlying, text, true);
                }
                if (underlying == typeof(Thickness))
                {
                    var v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    return v.Length == 1 ? new Thickness(v[0]) : v.Length == 2 ? new Thickness(v[0], v[1], v[0], v[1]) : new Thickness(v[0], v[1], v[2], v[3]);
                }
                // Named values: Color.SteelBlue, LayoutOptions.CenterAndExpand, Keyboard.Chat...
                var field = underlying.GetField(text.Trim(), BindingFlags.Public | BindingFlags.Static);
                if (field != null && field.FieldType == underlying)
                {
                    return field.GetValue(null);
                }
                var named = underlying.GetProperty(text.Trim(), BindingFlags.Public | BindingFlags.Static);
                if (named != null && named.PropertyType == underlying)
                {
                    return named.GetValue(null);
                }
                var implicitFromString = underlying.GetMethods(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(m =>
                    m.Name == "op_Implicit" && m.ReturnType == underlying && m.GetParameters()[0].ParameterType == typeof(string));
                if (implicitFromString != null)
                {
                    return implicitFromString.Invoke(null, new object[] { text });
                }
                return Convert.ChangeType(text, underlying, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                throw Error(node, "Cannot convert \"" + text + "\" to " + underlying.Name + ".");
            }
        }

        static PropertyInfo FindProperty(Type type, string name)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// XAML errors come out as InvalidOperationException here, while Xamarin.Forms throws
        /// XamlParseException.
        /// </summary>
        static Exception Error(XElement node, string message)
        {
            var line = (IXmlLineInfo)node;
            return new InvalidOperationException("XAML line " + line.LineNumber + ": " + message);
        }
    }
}

namespace Xamarin.Forms
{
    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                object found;
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out found))
                {
                    return (T)found;
                }
            }
            // With no name scope anywhere up the parent chain, this gives default(T), while
            // Xamarin.Forms throws InvalidOperationException for an element that is in no name
            // scope.
            return default(T);
        }
    }
}
