// Stand-in for Xamarin.Forms (bindable properties, bindings and commands): BindableProperty, BindableObject,
// Binding with path, converter, string format and modes, SetBinding, inherited BindingContext, Command.
// Written from the app's callers; values are held, changes raised, bindings followed for real.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Xamarin.Forms
{
    /// <summary>
    /// Three modes only: Xamarin.Forms's BindingMode also has OneWayToSource and OneTime, which are
    /// absent here, so code naming them does not compile against this stub.
    /// </summary>
    public enum BindingMode
    {
        Default,
        TwoWay,
        OneWay
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }

    public sealed class BindableProperty
    {
        internal Action<BindableObject, object, object> Changed;

        BindableProperty()
        {
        }

        public string PropertyName { get; private set; }
        public Type ReturnType { get; private set; }
        public Type DeclaringType { get; private set; }
        public object DefaultValue { get; private set; }
        public BindingMode DefaultBindingMode { get; private set; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType,
            object defaultValue = null, BindingMode defaultBindingMode = BindingMode.OneWay,
            Action<BindableObject, object, object> propertyChanged = null)
        {
            if (defaultValue == null && returnType.IsValueType)
            {
                defaultValue = Activator.CreateInstance(returnType);
            }
            return new BindableProperty
            {
                PropertyName = propertyName,
                ReturnType = returnType,
                DeclaringType = declaringType,
                DefaultValue = defaultValue,
                DefaultBindingMode = defaultBindingMode,
                Changed = propertyChanged
            };
        }
    }

    public abstract class BindableObject : INotifyPropertyChanged
    {
        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();
        readonly Dictionary<BindableProperty, BindingExpression> bindings = new Dictionary<BindableProperty, BindingExpression>();
        object bindingContext;
        bool bindingContextSetExplicitly;

        public event PropertyChangedEventHandler PropertyChanged;

        public object BindingContext
        {
            get { return bindingContext; }
            set { SetBindingContext(value, false); }
        }

        public object GetValue(BindableProperty property)
        {
            lock (values)
            {
                object value;
                return values.TryGetValue(property, out value) ? value : property.DefaultValue;
            }
        }

        public void SetValue(BindableProperty property, object value)
        {
            SetValueCore(property, value, false);
        }

        public void SetBinding(BindableProperty targetProperty, BindingBase binding)
        {
            // Only a Binding can be applied here: any other BindingBase fails this cast with
            // InvalidCastException, while Xamarin.Forms accepts other binding kinds.
            var expression = new BindingExpression((Binding)binding, this, targetProperty);
            BindingExpression old;
            lock (bindings)
            {
                bindings.TryGetValue(targetProperty, out old);
                bindings[targetProperty] = expression;
            }
            if (old != null)
            {
                old.Detach();
            }
            expression.Apply(BindingContext);
        }

        /// <summary>
        /// Nothing is raised here, and this stub has no BindingContextChanged event; in
        /// Xamarin.Forms this method raises that event.
        /// </summary>
        protected virtual void OnBindingContextChanged()
        {
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal static void SetInheritedBindingContext(BindableObject bindable, object value)
        {
            if (bindable != null)
            {
                bindable.SetBindingContext(value, true);
            }
        }

        internal void SetValueCore(BindableProperty property, object value, bool fromBinding)
        {
            if (value == null && property.ReturnType.IsValueType)
            {
                value = property.DefaultValue;
            }
            object old;
            lock (values)
            {
                if (!values.TryGetValue(property, out old))
                {
                    old = property.DefaultValue;
                }
                if (Equals(old, value))
                {
                    return;
                }
                values[property] = value;
            }
            property.Changed?.Invoke(this, old, value);
            OnPropertyChanged(property.PropertyName);
            if (!fromBinding)
            {
                BindingExpression expression;
                lock (bindings)
                {
                    bindings.TryGetValue(property, out expression);
                }
                if (expression != null)
                {
                    expression.PushToSource(value);
                }
            }
        }

        void SetBindingContext(object value, bool inherited)
        {
            if (inherited && bindingContextSetExplicitly)
            {
                return;
            }
            bindingContextSetExplicitly = !inherited;
            if (ReferenceEquals(bindingContext, value))
            {
                return;
            }
            bindingContext = value;
            BindingExpression[] current;
            lock (bindings)
            {
                current = bindings.Values.ToArray();
            }
            foreach (var expression in current)
            {
                expression.Apply(value);
            }
            OnBindingContextChanged();
            OnPropertyChanged(nameof(BindingContext));
        }
    }

    public abstract class BindingBase
    {
        public BindingMode Mode { get; set; }
        public string StringFormat { get; set; }
    }

    public sealed class Binding : BindingBase
    {
        public Binding(string path, BindingMode mode = BindingMode.Default, IValueConverter converter = null,
            object converterParameter = null, string stringFormat = null)
        {
            Path = path;
            Mode = mode;
            Converter = converter;
            ConverterParameter = converterParameter;
            StringFormat = stringFormat;
        }

        /// <summary>
        /// This Binding has no Source, FallbackValue or TargetNullValue, unlike the library's. The
        /// value is therefore always read from the BindingContext, and an unresolved path gives the
        /// property's default.
        /// </summary>
        public string Path { get; set; }
        public IValueConverter Converter { get; set; }
        public object ConverterParameter { get; set; }
    }

    public static class BindableObjectExtensions
    {
        public static void SetBinding(this BindableObject self, BindableProperty targetProperty, string path,
            BindingMode mode = BindingMode.Default, IValueConverter converter = null, string stringFormat = null)
        {
            self.SetBinding(targetProperty, new Binding(path, mode, converter, stringFormat: stringFormat));
        }
    }

    // One applied binding: follows the source path (re-reading on INotifyPropertyChanged of every object on it),
    // writes the target, and for two-way bindings writes target changes back to the source.
    sealed class BindingExpression
    {
        readonly Binding binding;
        readonly BindableObject target;
        readonly BindableProperty property;
        readonly string[] parts;
        readonly BindingMode mode;
        readonly List<INotifyPropertyChanged> subscribed = new List<INotifyPropertyChanged>();
        readonly object gate = new object();
        object context;
        bool detached;

        public BindingExpression(Binding binding, BindableObject target, BindableProperty property)
        {
            this.binding = binding;
            this.target = target;
            this.property = property;
            // Here a null, blank or "." path binds to the context itself; Xamarin.Forms's Binding
            // constructor throws for a null or blank path.
            var path = (binding.Path ?? "").Trim();
            parts = path == "" || path == "." ? new string[0] : path.Split('.').Select(p => p.Trim()).ToArray();
            mode = binding.Mode == BindingMode.Default ? property.DefaultBindingMode : binding.Mode;
        }

        public void Apply(object bindingContext)
        {
            lock (gate)
            {
                context = bindingContext;
            }
            Update();
        }

        public void Detach()
        {
            lock (gate)
            {
                detached = true;
                Unsubscribe();
            }
        }

        public void PushToSource(object value)
        {
            if (mode != BindingMode.TwoWay || parts.Length == 0)
            {
                return;
            }
            object owner;
            lock (gate)
            {
                owner = context;
                for (int i = 0; i < parts.Length - 1 && owner != null; i++)
                {
                    var step = FindProperty(owner, parts[i]);
                    owner = step == null ? null : step.GetValue(owner);
                }
            }
            var info = owner == null ? null : FindProperty(owner, parts[parts.Length - 1]);
            if (info == null || !info.CanWrite)
            {
                return;
            }
            if (binding.Converter != null)
            {
                value = binding.Converter.ConvertBack(value, info.PropertyType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            }
            object converted;
            if (TryConvert(value, info.PropertyType, out converted))
            {
                info.SetValue(owner, converted);
            }
        }

        void Update()
        {
            object value;
            bool resolved;
            lock (gate)
            {
                if (detached)
                {
                    return;
                }
                Unsubscribe();
                value = context;
                resolved = value != null;
                for (int i = 0; i < parts.Length && resolved; i++)
                {
                    var notifier = value as INotifyPropertyChanged;
                    if (notifier != null)
                    {
                        notifier.PropertyChanged += OnSourceChanged;
                        subscribed.Add(notifier);
                    }
                    var info = FindProperty(value, parts[i]);
                    resolved = info != null && info.CanRead;
                    value = resolved ? info.GetValue(value) : null;
                    resolved = resolved && (value != null || i == parts.Length - 1);
                }
            }
            if (!resolved)
            {
                target.SetValueCore(property, property.DefaultValue, true);
                return;
            }
            if (binding.Converter != null)
            {
                value = binding.Converter.Convert(value, property.ReturnType, binding.ConverterParameter, CultureInfo.CurrentUICulture);
            }
            if (binding.StringFormat != null)
            {
                value = string.Format(binding.StringFormat, value);
            }
            object converted;
            target.SetValueCore(property, TryConvert(value, property.ReturnType, out converted) ? converted : property.DefaultValue, true);
        }

        void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (string.IsNullOrEmpty(e.PropertyName) || parts.Contains(e.PropertyName))
            {
                Update();
            }
        }

        void Unsubscribe()
        {
            foreach (var notifier in subscribed)
            {
                notifier.PropertyChanged -= OnSourceChanged;
            }
            subscribed.Clear();
        }

        /// <summary>
        /// Indexers are skipped and paths are split only on dots, so a step such as Items[0] never
        /// resolves here. Xamarin.Forms reads indexer steps.
        /// </summary>
        static PropertyInfo FindProperty(object owner, string name)
        {
            return owner.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
        }

        internal static bool TryConvert(object value, Type type, out object result)
        {
            result = value;
            if (value == null)
            {
                result = type.IsValueType ? Activator.CreateInstance(type) : null;
                return true;
            }
            if (type.IsInstanceOfType(value))
            {
                return true;
            }
            if (type == typeof(string))
            {
                result = value.ToString();
                return true;
            }
            try
            {
                var underlying = Nullable.GetUnderlyingType(type) ?? type;
                result = underlying.IsEnum ? Enum.ToObject(underlying, value) : System.Convert.ChangeType(value, underlying, CultureInfo.CurrentCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public sealed class Command : ICommand
    {
        readonly Action<object> execute;

        /// <summary>
        /// A null action is accepted and fails only when Execute runs; Xamarin.Forms's Command
        /// throws ArgumentNullException in the constructor.
        /// </summary>
        public Command(Action execute)
        {
            this.execute = o => execute();
        }

        public Command(Action<object> execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// Handlers are dropped and CanExecute below is always true. Xamarin.Forms's Command keeps
        /// the handlers, raises them from ChangeCanExecute and asks a canExecute delegate when one
        /// is given.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }

    static class Commands
    {
        // What tapping a control does with its command: run it when it can run.
        public static void Run(ICommand command, object parameter)
        {
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
