// Part of the stand-in for the Rhino host program (see Program.cs): an Eto platform with no
// screen. Eto's platform packages are not served here, so every Eto handler interface gets the
// same generic handler, which keeps the properties the widgets set and reads them back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto;

namespace RhinoHost
{
    public class HeadlessPlatform : Platform
    {
        public HeadlessPlatform()
        {
            var create = typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create));
            var handlerTypes = typeof(Widget).Assembly.GetExportedTypes()
                .Where(t => t.IsInterface && !t.IsGenericTypeDefinition && t.Name == "IHandler");
            foreach (var type in handlerTypes)
            {
                var factory = create.MakeGenericMethod(type, typeof(HeadlessHandler));
                Add(type, () => factory.Invoke(null, null));
            }
        }

        public override string ID => "Headless";
        public override bool IsDesktop => true;
    }

    /// <summary>
    /// One handler for every widget: property setters store, getters read back (Enabled and
    /// Visible start true, SelectedIndex -1, text ""), other calls are kept by name with their
    /// arguments and handed to <see cref="Called"/>, which may answer them.
    /// </summary>
    public class HeadlessHandler : DispatchProxy
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>Called for each method call that is not a property or event accessor.</summary>
        public static Func<HeadlessHandler, MethodInfo, object[], object> Called;

        public object Get(string name)
        {
            lock (_values) return _values.TryGetValue(name, out var value) ? value : null;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            if (name.StartsWith("set_") && args.Length == 1)
            {
                lock (_values) _values[name.Substring(4)] = args[0];
                return null;
            }
            if (name.StartsWith("get_") && args.Length == 0)
                return Get(name.Substring(4)) ?? DefaultFor(name.Substring(4), method.ReturnType);
            if (name.StartsWith("add_") || name.StartsWith("remove_") || name == "HandleEvent" || name == "Initialize")
                return null;
            lock (_values) _values[name] = args;
            var result = Called?.Invoke(this, method, args);
            return result ?? DefaultFor(name, method.ReturnType);
        }

        static object DefaultFor(string name, Type type)
        {
            if (type == typeof(bool))
                return name == "Enabled" || name == "Visible";
            if (name == "SelectedIndex")
                return -1;
            if (type == typeof(string))
                return "";
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }
}
