using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Atria.UI;
using Rhino;
using Rhino.DocObjects;
using RhinoHost;
using WebServices;
using Xunit;

namespace Atria.Tests
{
    /// <summary>Every test class is in this collection, so the plug-in starts before any test runs.</summary>
    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginCollection.Started>
    {
        public class Started
        {
            /// <summary>
            /// RunClassConstructor runs the static constructor at most once, so every later test
            /// sees the same server, host and captured output.
            /// </summary>
            public Started() => RuntimeHelpers.RunClassConstructor(typeof(Plugin).TypeHandle);
        }
    }

    /// <summary>
    /// Starts the web services stand-in and the Rhino host stand-in once, with the plug-in's settings
    /// pointed at them before its classes are first touched, and keeps what the host prints.
    /// </summary>
    static class Plugin
    {
        /// <summary>
        /// A fresh directory per run keeps the key file and settings from mixing with other runs or
        /// with a real user's config.
        /// </summary>
        public static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "atria-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string KeyFile = Path.Combine(ConfigHome, "GalraZo", "Atria", "apikeys.config");
        public const string Address = "1300 Perdido St, New Orleans, LA 70112";
        public const string AddressWithoutParcel = "1400 Poydras St, New Orleans, LA 70112";
        public static Server Services;
        public static readonly Host Host;
        static readonly StringWriter Output = new StringWriter();

        static Plugin()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            // Binding to port 0 makes the OS choose a free port; the probe is stopped so the
            // Server can bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Services = new Server(port);
            foreach (var url in Services.Urls)
                Environment.SetEnvironmentVariable(url.Key, url.Value);
            // The host prints from the UI thread and other threads while tests read, so the writer
            // is synchronized.
            Console.SetOut(TextWriter.Synchronized(Output));
            Host = new Host(typeof(AtriaPlugin).Assembly.Location);
        }

        public static string Printed
        {
            get { lock (Console.Out) return Output.ToString(); }
        }

        public static AtriaSidebarPanel Panel => (AtriaSidebarPanel)Host.Panel;

        public static void Run(string line) => Host.Execute(line);

        public static string Show() => Host.Describe();

        /// <summary>What the host prints from now on, once it holds the text.</summary>
        public static string PrintedAfter(Action act, string expected)
        {
            // Only text after the mark counts: with 120 characters already printed, the search
            // starts at index 120, so an earlier identical line cannot satisfy the wait.
            int mark = Printed.Length;
            act();
            Eventually(() => Printed.Substring(mark).Contains(expected), expected);
            return Printed.Substring(mark);
        }

        public static void Eventually(Func<bool> condition, string what)
        {
            // Polls every 100 ms for at most 150 tries, about 15 seconds, then checks once more
            // and fails with the current panel description.
            for (int i = 0; i < 150 && !condition(); i++)
                Thread.Sleep(100);
            Assert.True(condition(), $"timed out waiting for: {what}\n{Show()}");
        }

        /// <summary>A new document and the panel opened in it, built after its licence check.</summary>
        public static void OpenPanel()
        {
            Host.NewDocument();
            Run("Atria");
            // The address screen is recognised by its Project button, which stays disabled until
            // an address is chosen.
            Eventually(() => Show().Contains("Button: Project (disabled)"), "the address screen");
        }

        public static void PickAddress(string address)
        {
            Run("type " + address);
            // Selection waits until the suggestion is listed at index 0, because "select 0" before
            // that would pick nothing.
            Eventually(() => Show().Contains("ListBox item 0: " + address), "the suggestion " + address);
            Run("select 0");
            // Either text is accepted, so this also works for AddressWithoutParcel.
            Eventually(() => Show().Contains("Parcel Information:") || Show().Contains("No parcel information available."), "the parcel text");
        }

        /// <summary>Marks the panel verified and rebuilds the Research screen, as a verified licence does.</summary>
        public static void Unlock()
        {
            // Runs on the UI thread, where the panel's fields and controls are used.
            Host.Invoke(() =>
            {
                var panel = Panel;
                Set(panel, "_isLicenseVerified", true);
                // The flag is set first, so CreateChatScreen builds the screen as verified.
                Set(panel, "_chatScreen", Call(panel, "CreateChatScreen"));
            });
        }

        public static void Set(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);

        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

        /// <summary>Runs the call under a culture that writes "," as the decimal separator.</summary>
        public static T UnderCommaCulture<T>(Func<T> call)
        {
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes 1.5 as "1,5"; the finally block restores the old culture even when the
            // call throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                return call();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>The URL the system's opener (xdg-open) is given while the action runs.</summary>
        public static string Opened(Action act)
        {
            var bin = Path.Combine(ConfigHome, "bin");
            var opened = Path.Combine(bin, "opened");
            Directory.CreateDirectory(bin);
            File.Delete(opened);
            // The fake opener writes its first argument, the URL, into the file "opened".
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
            System.Diagnostics.Process.Start("chmod", $"+x '{bin}/xdg-open'").WaitForExit();
            var path = Environment.GetEnvironmentVariable("PATH");
            // Putting bin first makes this script win over any system xdg-open for processes
            // started while PATH is changed.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                act();
                // The opener may run after act returns, so this polls until the file has content.
                Eventually(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0, "the opener to run");
                return File.ReadAllText(opened).Trim();
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        /// <summary>The document's objects by layer name.</summary>
        public static ILookup<string, RhinoObject> ObjectsByLayer()
        {
            var doc = RhinoDoc.ActiveDoc;
            // Each object's layer index is mapped to its layer name, so objects on one layer share
            // a key.
            return doc.Objects.GetObjectList(ObjectType.AnyObject).ToLookup(o => doc.Layers[o.Attributes.LayerIndex].Name);
        }
    }
}
