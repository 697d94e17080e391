/*
 * Covers plugin loading, panel registration, the Atria command and the navbar. The command's open
 * and already-open messages are checked through printed output. Panel state is read through the
 * text dump returned by Plugin.Show.
 */
using System.IO;
using System.Linq;
using Atria.UI;
using Rhino.PlugIns;
using Rhino.UI;
using RhinoHost;
using Xunit;

namespace Atria.Tests
{
    [Collection("Plugin")]
    public class PanelTests
    {
        [Fact]
        public void LoadingWritesTheEncryptedKeyFileAndRegistersThePanelWithItsIcon()
        {
            Assert.Equal(LoadReturnCode.Success, Plugin.Host.LoadResult);
            var keyFile = File.ReadAllText(Plugin.KeyFile);
            // The key file must not hold the key name in readable form, yet the manager still
            // returns the stored value when asked for it.
            Assert.DoesNotContain("SIDKey", keyFile);
            Assert.Equal("<SID_API_KEY>", SecureApiKeyManager.GetApiKey("SIDKey"));
            var panel = Panels.Registered.Single();
            Assert.Equal(("Atria", typeof(AtriaSidebarPanel)), (panel.Caption, panel.PanelType));
            Assert.NotNull(panel.Icon);
        }

        [Fact]
        public void TheCommandOpensThePanelDockedOnTheRightThenSaysItIsOpen()
        {
            Plugin.Host.NewDocument();
            // PrintedAfter runs the command and waits for the given line. The second run below
            // proves the command notices the panel is already open instead of reopening it.
            Plugin.PrintedAfter(() => Plugin.Run("Atria"), "Atria panel opened in the right dockbar.");
            Assert.Equal(Host.RightDockBarId, Panels.Registered.Single().DockBarId);
            Plugin.PrintedAfter(() => Plugin.Run("Atria"), "Atria panel is already open.");
        }

        [Fact]
        public void TheNavbarSwitchesScreensAndDisablesTheShownScreensButton()
        {
            Plugin.OpenPanel();
            Assert.Contains("Label: Enter your project location:", Plugin.Show());

            Plugin.Run("click Research");
            var research = Plugin.Show();
            Assert.Contains("Label: Enter License Key to Access Research Features", research);
            Assert.Contains("Button: Research (disabled)", research);
            // Carriage returns are stripped so the newline match works on any line ending; the
            // newline right after "Project" means that button is not marked disabled.
            Assert.Contains("Button: Project\n", research.Replace("\r", ""));
            Assert.DoesNotContain("Enter your project location", research);

            Plugin.Run("click Project");
            var project = Plugin.Show();
            Assert.Contains("Label: Enter your project location:", project);
            Assert.Contains("Button: Project (disabled)", project);
        }
    }
}
