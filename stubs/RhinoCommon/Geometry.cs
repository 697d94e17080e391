// Stand-in for RhinoCommon's Rhino.Geometry (see RhinoDoc.cs): points, boxes and the degree-1 curves
// and flat-profile extrusions the plug-in makes, with their closedness, validity, orientation and
// bounding boxes computed from their points.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Rhino.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }

        public double DistanceTo(Point3d other) => (this - other).Length;

        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

        public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:0.###},{1:0.###},{2:0.###}", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    }

    public struct BoundingBox
    {
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 1, 1), new Point3d(-1, -1, -1));

        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        public BoundingBox(IEnumerable<Point3d> points)
        {
            var list = points?.ToList() ?? new List<Point3d>();
            if (list.Count == 0)
            {
                this = Empty;
                return;
            }
            Min = new Point3d(list.Min(p => p.X), list.Min(p => p.Y), list.Min(p => p.Z));
            Max = new Point3d(list.Max(p => p.X), list.Max(p => p.Y), list.Max(p => p.Z));
        }

        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Vector3d Diagonal => Max - Min;

        public void Inflate(double amount)
        {
            Min = new Point3d(Min.X - amount, Min.Y - amount, Min.Z - amount);
            Max = new Point3d(Max.X + amount, Max.Y + amount, Max.Z + amount);
        }

        public Point3d[] GetCorners()
        {
            var corners = new List<Point3d>();
            foreach (var z in new[] { Min.Z, Max.Z })
            {
                corners.Add(new Point3d(Min.X, Min.Y, z));
                corners.Add(new Point3d(Max.X, Min.Y, z));
                corners.Add(new Point3d(Max.X, Max.Y, z));
                corners.Add(new Point3d(Min.X, Max.Y, z));
            }
            return corners.ToArray();
        }

        public override string ToString() => $"{Min} to {Max}";
    }

    public class Polyline : List<Point3d>
    {
        public Polyline(IEnumerable<Point3d> points) : base(points) { }

        /// <summary>At least four points with the last on the first.</summary>
        public bool IsClosed => Count >= 4 && this[0] == this[Count - 1];
        public BoundingBox BoundingBox => new BoundingBox(this);

        public NurbsCurve ToNurbsCurve() => Count < 2 ? null : new NurbsCurve(this);
    }

    public abstract class GeometryBase
    {
        public virtual bool IsValid => true;
        public abstract BoundingBox GetBoundingBox(bool accurate);
    }

    /// <summary>A curve through its points in order, straight between them (degree 1).</summary>
    public abstract class Curve : GeometryBase
    {
        protected readonly List<Point3d> Points;

        protected Curve(IEnumerable<Point3d> points)
        {
            Points = points.ToList();
        }

        public Point3d PointAtStart => Points[0];
        public Point3d PointAtEnd => Points[Points.Count - 1];

        /// <summary>Two or more points and no segment of zero length.</summary>
        public override bool IsValid
        {
            get
            {
                if (Points.Count < 2) return false;
                for (int i = 1; i < Points.Count; i++)
                    if (Points[i] == Points[i - 1]) return false;
                return true;
            }
        }

        public bool IsClosed => Points.Count >= 4 && PointAtStart == PointAtEnd;

        public bool Reverse()
        {
            Points.Reverse();
            return true;
        }

        /// <summary>
        /// A closed curve stays as it is; an end within tolerance of the start is moved onto it,
        /// otherwise a segment back to the start is added.
        /// </summary>
        public bool MakeClosed(double tolerance)
        {
            if (IsClosed) return true;
            if (Points.Count < 3) return false;
            if (PointAtStart.DistanceTo(PointAtEnd) <= tolerance)
                Points[Points.Count - 1] = PointAtStart;
            else
                Points.Add(PointAtStart);
            return IsClosed;
        }

        /// <summary>Twice the signed area of the closed outline seen from +Z: positive when counter-clockwise.</summary>
        internal double SignedArea2()
        {
            double sum = 0;
            for (int i = 0; i < Points.Count - 1; i++)
                sum += Points[i].X * Points[i + 1].Y - Points[i + 1].X * Points[i].Y;
            return sum;
        }

        internal bool IsFlat => Points.All(p => p.Z == Points[0].Z);
        internal IReadOnlyList<Point3d> Vertices => Points;

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points);
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> controlPoints) : base(controlPoints) { }
    }

    /// <summary>
    /// A closed flat profile swept along the normal of its plane. The plane's normal follows the
    /// profile's turning: +Z for a counter-clockwise outline seen from above, -Z for a clockwise one.
    /// </summary>
    public class Extrusion : GeometryBase
    {
        readonly List<Point3d> _profile;
        readonly double _height;

        Extrusion(IReadOnlyList<Point3d> profile, double height, Vector3d pathTangent)
        {
            _profile = profile.ToList();
            _height = height;
            PathTangent = pathTangent;
        }

        public Vector3d PathTangent { get; }

        /// <summary>
        /// A positive height puts the bottom on the profile's plane and the top height along its
        /// normal; a negative one goes the other way. Null for an open, bent or degenerate profile.
        /// </summary>
        public static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.IsValid || !planarCurve.IsClosed || !planarCurve.IsFlat || height == 0)
                return null;
            double area2 = planarCurve.SignedArea2();
            if (area2 == 0)
                return null;
            var normal = new Vector3d(0, 0, area2 > 0 ? 1 : -1);
            return new Extrusion(planarCurve.Vertices, height, normal);
        }

        public Brep ToBrep()
        {
            var top = new Vector3d(0, 0, PathTangent.Z * _height);
            return new Brep(_profile.Concat(_profile.Select(p => p + top)));
        }

        public override BoundingBox GetBoundingBox(bool accurate) => ToBrep().GetBoundingBox(accurate);
    }

    public class Brep : GeometryBase
    {
        readonly List<Point3d> _vertices;

        internal Brep(IEnumerable<Point3d> vertices)
        {
            _vertices = vertices.ToList();
        }

        public override BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(_vertices);
    }
}
