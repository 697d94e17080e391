/*
 * Plugin entry point that keeps a static reference to itself, seeds the API key store and
 * registers the Atria sidebar panel when Rhino loads it. Any exception during that setup aborts
 * loading with a message shown to the user. A missing or unreadable icon only logs, and the panel
 * is registered with a null icon.
 */
using System;
using System.Drawing;
using System.Reflection;
using Rhino.PlugIns;
using Rhino.UI;
using Atria.UI;

namespace Atria
{
    public class AtriaPlugin : PlugIn
    {
        public AtriaPlugin()
        {
            Instance = this;
        }

        /// <summary>
        /// Null until Rhino constructs the plugin, then the single loaded instance.
        /// </summary>
        public static AtriaPlugin Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                // Runs before the panel is registered so the key file exists afterwards, since
                // GetApiKey and SetKey throw when it is missing.
                SecureApiKeyManager.InitializeApiKeys();
                Icon panelIcon = GetPanelIcon();
                Panels.RegisterPanel(this, typeof(AtriaSidebarPanel), "Atria", panelIcon);
                return LoadReturnCode.Success;
            }
            catch (Exception ex)
            {
                errorMessage = $"Failed to initialize Atria plugin: {ex.Message}";
                return LoadReturnCode.ErrorShowDialog;
            }
        }

        private Icon GetPanelIcon()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                using (var stream = assembly.GetManifestResourceStream("Atria.EmbeddedResources.Atria.ico"))
                {
                    if (stream != null)
                        return new Icon(stream);
                }
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine($"Error loading panel icon: {ex.Message}");
            }
            return null;
        }
    }
}
