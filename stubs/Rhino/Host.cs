// Part of the stand-in for the Rhino host program (see Program.cs): the document, the plug-in and
// its commands, one window with a right dock bar, and the command-line words that work the panel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Eto;
using Eto.Forms;
using Rhino;
using Command = Rhino.Commands.Command;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.UI;

namespace RhinoHost
{
    public class Host
    {
        /// <summary>The right dock bar of Rhino's window on Windows.</summary>
        public static readonly Guid RightDockBarId = new Guid("4BA1B51F-1671-4347-947C-EFEDB62DCD36");

        readonly UiThread _ui = new UiThread();
        readonly Dictionary<string, Command> _commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
        Form _window;

        public Host(string plugInPath)
        {
            _ui.Run(() =>
            {
                // Rhino's window is not made here: an empty form with a headless platform stands
                // in for it, and toolkit calls are answered by HandlerCalled.
                new Application(new HeadlessPlatform());
                HeadlessHandler.Called = HandlerCalled;
                _window = new Form { Title = "Rhino" };
                _window.AttachNative();
                NewDocument();
                Panels.DockBars.Add(RightDockBarId);
                LoadPlugIn(Assembly.LoadFrom(plugInPath));
            });
        }

        public LoadReturnCode LoadResult { get; private set; }

        /// <summary>The open panel, docked in the window; null until a command opens it.</summary>
        public Control Panel => Panels.Registered.Select(r => r.Instance).OfType<Control>().FirstOrDefault();

        /// <summary>Starts an empty document: the open panels close, as they belong to the old one.</summary>
        public void NewDocument()
        {
            _ui.Run(() =>
            {
                RhinoDoc.ActiveDoc = new RhinoDoc();
                foreach (var registration in Panels.Registered)
                    registration.Instance = null;
                _window.Content = null;
            });
        }

        void LoadPlugIn(Assembly assembly)
        {
            var types = assembly.GetTypes().Where(t => !t.IsAbstract).ToList();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIn).IsAssignableFrom(t)));
            string error = null;
            LoadResult = plugIn.Load(ref error);
            if (LoadResult != LoadReturnCode.Success)
            {
                Console.WriteLine($"Unable to load {assembly.GetName().Name}: {error}");
                return;
            }
            foreach (var type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
            {
                var command = (Command)Activator.CreateInstance(type);
                _commands[command.EnglishName] = command;
            }
        }

        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public void Invoke(Action action) => _ui.Run(action);

        /// <summary>Runs one command line on the UI thread, as typed at Rhino's command prompt.</summary>
        public void Execute(string line)
        {
            line = line.Trim();
            int space = line.IndexOf(' ');
            string word = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1);
            _ui.Run(() =>
            {
                try
                {
                    Run(word, rest);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"{word}: {ex.Message}");
                }
            });
        }

        void Run(string word, string rest)
        {
            if (_commands.TryGetValue(word, out var command))
            {
                command.Run(RhinoDoc.ActiveDoc);
                DockOpenPanel();
                return;
            }
            // Rhino has no such words. Here they act as a user would on the docked panel: they
            // type into, pick from, click, tick or slide its first visible control of a kind, or
            // print the panel or the document.
            switch (word.ToLowerInvariant())
            {
                case "":
                    return;
                case "type":
                    var textBox = Find<TextBox>(_ => true);
                    textBox.Text = rest;
                    Raise(textBox, "OnTextChanged", EventArgs.Empty);
                    return;
                case "select":
                    var list = Find<ListBox>(_ => true);
                    list.SelectedIndex = int.Parse(rest, CultureInfo.InvariantCulture);
                    Raise(list, "OnSelectedIndexChanged", EventArgs.Empty);
                    return;
                case "click":
                    var button = Find<Button>(b => b.Text == rest);
                    // In Rhino a disabled button cannot be pressed at all. Here the attempt
                    // throws, and Execute prints the message.
                    if (!button.Enabled)
                        throw new InvalidOperationException($"the button {rest} is disabled");
                    Raise(button, "OnClick", EventArgs.Empty);
                    return;
                case "check":
                    var checkBox = Find<CheckBox>(c => c.Text == rest);
                    checkBox.Checked = checkBox.Checked != true;
                    Raise(checkBox, "OnCheckedChanged", EventArgs.Empty);
                    return;
                case "slide":
                    var slider = Find<Slider>(_ => true);
                    slider.Value = int.Parse(rest, CultureInfo.InvariantCulture);
                    Raise(slider, "OnValueChanged", EventArgs.Empty);
                    return;
                case "show":
                    Console.Write(Describe());
                    return;
                case "objects":
                    Console.Write(DescribeDocument());
                    return;
                default:
                    Console.WriteLine($"Unknown command: {word}");
                    return;
            }
        }

        /// <summary>
        /// Rhino shows a panel in a dock bar beside the viewports. Here, after each command, the
        /// open panel becomes the whole window's content.
        /// </summary>
        void DockOpenPanel()
        {
            var panel = Panel;
            if (panel != null && _window.Content != panel)
                _window.Content = panel;
        }

        /// <summary>The panel's controls that can be seen: each one and all its parents visible.</summary>
        public IEnumerable<Control> VisibleControls()
        {
            var found = new List<Control>();
            _ui.Run(() => Collect(Panel, found));
            return found;
        }

        static void Collect(Control control, List<Control> found)
        {
            if (control == null || !control.Visible) return;
            found.Add(control);
            if (control is Container container)
                foreach (var child in container.Controls)
                    Collect(child, found);
        }

        T Find<T>(Func<T, bool> match) where T : Control
        {
            var list = new List<Control>();
            Collect(Panel, list);
            return list.OfType<T>().FirstOrDefault(match)
                ?? throw new InvalidOperationException($"no visible {typeof(T).Name} to use");
        }

        /// <summary>Raises a widget's event as its toolkit does when the user acts on it.</summary>
        static void Raise(Widget widget, string onEvent, EventArgs args)
        {
            var method = widget.GetType().GetMethod(onEvent, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            method.Invoke(widget, new object[] { args });
        }

        /// <summary>The panel's visible controls, one a line.</summary>
        public string Describe()
        {
            var text = new StringBuilder();
            foreach (var control in VisibleControls())
            {
                switch (control)
                {
                    case Label label when !string.IsNullOrEmpty(label.Text):
                        text.AppendLine($"Label: {label.Text.TrimEnd()}");
                        break;
                    case TextBox box:
                        text.AppendLine($"TextBox: {box.Text} [{box.PlaceholderText}]");
                        break;
                    case ListBox list:
                        int index = 0;
                        foreach (var item in list.Items)
                            text.AppendLine($"ListBox item {index++}: {item.Text}");
                        break;
                    case CheckBox check:
                        text.AppendLine($"CheckBox: [{(check.Checked == true ? "x" : " ")}] {check.Text}");
                        break;
                    case Slider slider:
                        text.AppendLine($"Slider: {slider.Value} ({slider.MinValue} to {slider.MaxValue})");
                        break;
                    case Button button:
                        text.AppendLine($"Button: {button.Text}{(button.Enabled ? "" : " (disabled)")}");
                        break;
                }
            }
            return text.ToString();
        }

        /// <summary>Each object of the document: type, layer, name and bounding box; then the view's zoom box.</summary>
        public string DescribeDocument()
        {
            var doc = RhinoDoc.ActiveDoc;
            var text = new StringBuilder();
            foreach (var obj in doc.Objects)
            {
                var layer = obj.Attributes.LayerIndex >= 0 && obj.Attributes.LayerIndex < doc.Layers.Count()
                    ? doc.Layers[obj.Attributes.LayerIndex].Name : "Default";
                text.AppendLine($"{obj.Geometry.GetType().Name} on {layer}: {obj.Attributes.Name} [{obj.Geometry.GetBoundingBox(true)}]");
            }
            var zoom = doc.Views.First().ActiveViewport.ZoomBox;
            text.AppendLine(zoom.IsValid ? $"View zoomed to [{zoom}]" : "View not zoomed");
            return text.ToString();
        }

        /// <summary>The calls a toolkit answers: UI-thread work, message boxes and dialogs.</summary>
        object HandlerCalled(HeadlessHandler handler, MethodInfo method, object[] args)
        {
            switch (method.Name)
            {
                case "Invoke" when args.Length == 1 && args[0] is Action action:
                    _ui.Run(action);
                    return null;
                case "AsyncInvoke" when args.Length == 1 && args[0] is Action action:
                    _ui.Post(_ => action(), null);
                    return null;
                // Rhino's message box waits for the user. Here it prints its type, caption and
                // text and answers Ok at once.
                case "ShowDialog" when handler is MessageBox.IHandler box:
                    Console.WriteLine($"[{box.Type}] {box.Caption}: {box.Text}");
                    return DialogResult.Ok;
                // A real modal dialog blocks until it closes. Here the HTML of its web views is
                // printed and the call returns at once.
                case "ShowModal" when handler is Dialog.IHandler dialog:
                    var controls = new List<Control>();
                    Collect((dialog.Widget as Dialog)?.Content, controls);
                    var html = controls.OfType<WebView>().Select(v => ((object[])((HeadlessHandler)v.Handler).Get("LoadHtml"))?[0]);
                    Console.WriteLine($"Dialog: {((Window.IHandler)dialog).Title}\n{string.Join("\n", html)}");
                    return null;
            }
            return null;
        }
    }
}
