// Stand-in for RhinoCommon's plug-in, command and panel types (see RhinoDoc.cs). The host program
// (stubs/Rhino) loads plug-ins and runs commands through the internal members.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.PlugIns
{
    /// <summary>
    /// Stub: the real RhinoCommon Result enum has more members than these four.
    /// </summary>
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>
        /// This stub always passes RunMode.Interactive, while Rhino passes Scripted when a command
        /// runs from a script or macro.
        /// </summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.UI
{
    public enum ShowPanelReason { Show = 0, ShowOnDeactivate = 1, Hide = 2 }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        internal class Registration
        {
            public Type PanelType;
            public string Caption;
            public Icon Icon;
            public object Instance;
            public Guid DockBarId;
        }

        internal static readonly List<Registration> Registered = new List<Registration>();

        /// <summary>The dock bars of the host's window.</summary>
        internal static readonly HashSet<Guid> DockBars = new HashSet<Guid>();

        public static void RegisterPanel(Rhino.PlugIns.PlugIn plugIn, Type panelType, string caption, Icon icon)
        {
            // Stub: the plugIn argument is ignored and the panel is recorded only by type, while
            // RhinoCommon ties the panel to that plug-in.
            Registered.Add(new Registration { PanelType = panelType, Caption = caption, Icon = icon });
        }

        internal static Registration Find(Guid panelId) => Registered.FirstOrDefault(r => r.PanelType.GUID == panelId);

        /// <summary>
        /// Stub: a panel counts as visible once it has been created and stays so, while Rhino
        /// reports whether it is shown now.
        /// </summary>
        public static bool IsPanelVisible(Guid panelId) => Find(panelId)?.Instance != null;

        public static bool DockBarIdInUse(Guid dockBarId) => DockBars.Contains(dockBarId);

        /// <summary>
        /// Shows the panel in that dock bar, creating it for the active document the first time;
        /// returns the dock bar's id, or an empty id when the bar or the panel is unknown.
        /// </summary>
        public static Guid OpenPanel(Guid dockBarId, Guid panelId, bool makeSelectedPanel)
        {
            var registration = Find(panelId);
            if (!DockBarIdInUse(dockBarId) || registration == null)
                return Guid.Empty;
            Show(registration, dockBarId);
            return dockBarId;
        }

        public static void OpenPanel(Guid panelId)
        {
            var registration = Find(panelId);
            if (registration != null)
                Show(registration, Guid.Empty);
        }

        static void Show(Registration registration, Guid dockBarId)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (registration.Instance == null)
                registration.Instance = Activator.CreateInstance(registration.PanelType, doc);
            registration.DockBarId = dockBarId;
            (registration.Instance as IPanel)?.PanelShown(doc.RuntimeSerialNumber, ShowPanelReason.Show);
        }
    }
}
