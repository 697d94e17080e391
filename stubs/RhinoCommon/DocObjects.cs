// Stand-in for RhinoCommon's Rhino.DocObjects (see RhinoDoc.cs): plain data, as the plug-in sets it.
using System;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
    public enum ObjectPlotColorSource { PlotColorFromLayer = 0, PlotColorFromObject = 1, PlotColorFromDisplay = 2, PlotColorFromParent = 3 }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer = 0, PlotWeightFromObject = 1, PlotWeightFromParent = 3 }
    public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }

    /// <summary>
    /// Only three of the flags Rhino's ObjectType has are defined here; points, meshes and the
    /// other kinds are left out, though AnyObject still sets every bit.
    /// </summary>
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Curve = 4,
        Brep = 16,
        AnyObject = 0xFFFFFFFF
    }

    public class Layer
    {
        public string Name { get; set; }
        public Color Color { get; set; }
        public Color PlotColor { get; set; }
        public double PlotWeight { get; set; }
        public int Index { get; internal set; } = -1;
    }

    public class ObjectAttributes
    {
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; }
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public ObjectMaterialSource MaterialSource { get; set; }
        public int MaterialIndex { get; set; } = -1;
    }

    public class Material
    {
        public Color DiffuseColor { get; set; }
        public double Shine { get; set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes, ObjectType type)
        {
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
            ObjectType = type;
        }

        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; }
        public ObjectType ObjectType { get; }
    }
}
