/*
 * Implements a Rhino command that opens the Atria sidebar panel. It docks the panel in the right
 * dock bar when one of the known right dock bar ids is in use. Otherwise it opens the panel
 * wherever Rhino places it by default. If the panel is already visible it reports that and stops.
 * Any exception from the panel calls is printed and returned as a failure.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using Atria.UI;

namespace Atria
{
    public class AtriaCommand : Command
    {
        public AtriaCommand() { }

        public override string EnglishName => "Atria";

        // These are the possible GUIDs for the right dockbar
        private static readonly Guid[] PossibleRightDockBarIds = new Guid[] {
            new Guid("DA720420-CE53-4989-B2BA-7C62D3A7FC1C"), // macOS
            new Guid("4BA1B51F-1671-4347-947C-EFEDB62DCD36")  // Windows
        };

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The type's GUID is the id Rhino uses for the panel type that AtriaPlugin.OnLoad
            // registers, so every panel call below uses it.
            Guid panelId = typeof(AtriaSidebarPanel).GUID;

            if (panelId == Guid.Empty)
            {
                RhinoApp.WriteLine("Error: Could not find the Atria panel.");
                return Result.Failure;
            }

            try
            {
                if (Panels.IsPanelVisible(panelId))
                {
                    RhinoApp.WriteLine("Atria panel is already open.");
                    return Result.Success;
                }

                Guid rightDockBarId = Guid.Empty;
                // The first id in use wins, so the array order only matters if both ids were in
                // use at once.
                foreach (Guid availableDockBarId in PossibleRightDockBarIds)
                {
                    if (Panels.DockBarIdInUse(availableDockBarId))
                    {
                        rightDockBarId = availableDockBarId;
                        break;
                    }
                }

                if (rightDockBarId != Guid.Empty)
                {
                    // An empty result means the panel could not be docked there, so the else
                    // branch falls back to the default placement instead of failing.
                    Guid result = Panels.OpenPanel(rightDockBarId, panelId, true);
                    if (result != Guid.Empty)
                    {
                        RhinoApp.WriteLine("Atria panel opened in the right dockbar.");
                    }
                    else
                    {
                        Panels.OpenPanel(panelId);
                        RhinoApp.WriteLine("Atria panel opened.");
                    }
                }
                else
                {
                    Panels.OpenPanel(panelId);
                    RhinoApp.WriteLine("Atria panel opened.");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error opening Atria panel: {ex.Message}");
                return Result.Failure;
            }

            // Reached after either open path; the result of the plain OpenPanel calls is not
            // inspected.
            return Result.Success;
        }
    }
}
