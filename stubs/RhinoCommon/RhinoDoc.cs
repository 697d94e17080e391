// Stand-in for Rhino's RhinoCommon library (the Rhino host can't be had here): only the members the
// Atria plug-in calls. The command line prints to standard output; the document keeps its objects,
// layers, materials and one view in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None = 0, Millimeters = 2, Centimeters = 3, Meters = 4, Inches = 8, Feet = 9 }

    public static class RhinoApp
    {
        /// <summary>
        /// Prints to standard output, where Rhino writes the line to its command history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    public class RhinoDoc
    {
        static uint _serialNumbers;

        internal RhinoDoc()
        {
            RuntimeSerialNumber = ++_serialNumbers;
        }

        public static RhinoDoc ActiveDoc { get; internal set; }
        public uint RuntimeSerialNumber { get; }
        /// <summary>
        /// These are fixed defaults here; in Rhino the unit system and tolerance come from the
        /// document's template or file.
        /// </summary>
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public ObjectTable Objects { get; } = new ObjectTable();
        /// <summary>
        /// A new document here has no layers, unlike Rhino, where a document always holds at least
        /// one.
        /// </summary>
        public LayerTable Layers { get; } = new LayerTable();
        public MaterialTable Materials { get; } = new MaterialTable();
        public ViewTable Views { get; } = new ViewTable();
    }
}


namespace Rhino.DocObjects
{
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> _objects = new List<RhinoObject>();

        public Guid AddCurve(Curve curve, ObjectAttributes attributes) => Add(curve, attributes, ObjectType.Curve);

        public Guid AddBrep(Brep brep, ObjectAttributes attributes) => Add(brep, attributes, ObjectType.Brep);

        /// <summary>Invalid geometry is refused with an empty id, as Rhino does.</summary>
        Guid Add(GeometryBase geometry, ObjectAttributes attributes, ObjectType type)
        {
            if (geometry == null || !geometry.IsValid)
                return Guid.Empty;
            var obj = new RhinoObject(Guid.NewGuid(), geometry, attributes ?? new ObjectAttributes(), type);
            lock (_objects) _objects.Add(obj);
            return obj.Id;
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectType typeFilter)
        {
            lock (_objects) return _objects.Where(o => (o.ObjectType & typeFilter) != 0).ToList();
        }

        public IEnumerator<RhinoObject> GetEnumerator() => GetObjectList(ObjectType.AnyObject).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class LayerTable : IEnumerable<Layer>
    {
        readonly List<Layer> _layers = new List<Layer>();

        public Layer this[int index] => _layers[index];

        public Layer FindName(string layerName) => _layers.FirstOrDefault(l => l.Name == layerName);

        /// <summary>Returns the new layer's index, or -1 when the name is empty or taken.</summary>
        public int Add(Layer layer)
        {
            if (string.IsNullOrEmpty(layer.Name) || FindName(layer.Name) != null)
                return -1;
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MaterialTable
    {
        readonly List<Material> _materials = new List<Material>();

        public int Add(Material material)
        {
            lock (_materials)
            {
                _materials.Add(material);
                return _materials.Count - 1;
            }
        }
    }

    public class ViewTable : IEnumerable<RhinoView>
    {
        readonly List<RhinoView> _views = new List<RhinoView> { new RhinoView() };

        public void Redraw()
        {
            foreach (var view in _views) view.Redraw();
        }

        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.Display
{
    public class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new RhinoViewport();
        /// <summary>
        /// Does nothing here; Rhino's Redraw repaints the view.
        /// </summary>
        public void Redraw() { }
    }

    public class RhinoViewport
    {
        /// <summary>The box the view was last zoomed to; invalid until a zoom.</summary>
        internal BoundingBox ZoomBox { get; private set; } = BoundingBox.Empty;

        /// <summary>
        /// Only records the box so that the host can print it, where Rhino's moves the viewport's
        /// camera to frame the box.
        /// </summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            ZoomBox = box;
            return true;
        }
    }
}
