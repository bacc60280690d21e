// Stand-in for Inventor's transient geometry and B-rep: points, vectors, a camera looking down the Z axis, and
// box-shaped bodies whose faces answer ray queries. Lengths are in centimetres, as in Inventor.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Inventor.StandIn
{
    public sealed class StandInPoint : Point
    {
        public StandInPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public Point Copy() => new StandInPoint(X, Y, Z);

        public double DistanceTo(Point point) => Math.Sqrt(Square(point.X - X) + Square(point.Y - Y) + Square(point.Z - Z));

        public void TranslateBy(Vector vector)
        {
            var v = (StandInVector)vector;
            X += v.X;
            Y += v.Y;
            Z += v.Z;
        }

        public Vector VectorTo(Point toPoint) => new StandInVector(toPoint.X - X, toPoint.Y - Y, toPoint.Z - Z);

        public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";

        private static double Square(double value) => value * value;
    }

    public sealed class StandInPoint2d : Point2d
    {
        public StandInPoint2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }

    public sealed class StandInVector : Vector
    {
        public StandInVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public UnitVector AsUnitVector() => new StandInUnitVector(X / Length, Y / Length, Z / Length);

        public Vector Copy() => new StandInVector(X, Y, Z);

        public void ScaleBy(double scaleFactor)
        {
            X *= scaleFactor;
            Y *= scaleFactor;
            Z *= scaleFactor;
        }
    }

    public sealed class StandInUnitVector : UnitVector
    {
        public StandInUnitVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector AsVector() => new StandInVector(X, Y, Z);
    }

    public sealed class StandInTransientGeometry : TransientGeometry
    {
        public Vector CreateVector(double XCoord = 0, double YCoord = 0, double ZCoord = 0) => new StandInVector(XCoord, YCoord, ZCoord);

        public Point2d CreatePoint2d(double XCoord = 0, double YCoord = 0) => new StandInPoint2d(XCoord, YCoord);
    }

    /// <summary>
    /// The graphics view: a camera above the XY plane; a view pixel is <see cref="PixelsPerCentimetre"/> of a centimetre.
    /// </summary>
    public sealed class StandInView : View, ViewFrame, Camera
    {
        public const double PixelsPerCentimetre = 10;
        private const double EyeHeight = 1000;

        public Camera Camera => this;
        public ViewFrame ViewFrame => this;
        public int Left { get; set; }
        public int Top { get; set; }
        public int HeightPixels { get; set; } = 400;
        public bool Perspective => false;
        public Point Eye => new StandInPoint(0, 0, EyeHeight);
        public Point Target => new StandInPoint(0, 0, 0);

        public void Update()
        {
        }

        public Point ViewToModelSpace(Point2d viewPoint)
        {
            return new StandInPoint(viewPoint.X / PixelsPerCentimetre, (HeightPixels - viewPoint.Y) / PixelsPerCentimetre, 0);
        }

        public Point2d ModelToViewSpace(Point modelPoint)
        {
            return new StandInPoint2d(modelPoint.X * PixelsPerCentimetre, HeightPixels - modelPoint.Y * PixelsPerCentimetre);
        }
    }

    public sealed class StandInObjectsEnumerator : ObjectsEnumerator
    {
        private readonly List<object> m_items;

        public StandInObjectsEnumerator(IEnumerable<object> items)
        {
            m_items = new List<object>(items);
        }

        public int Count => m_items.Count;
        public object this[int Index] => m_items[Index - 1];
        public IEnumerator GetEnumerator() => m_items.GetEnumerator();
    }

    /// <summary>
    /// A box from the origin to <see cref="Size"/>, moved by an offset when it stands in an assembly: the solid
    /// of a part, or its proxy in an assembly (then <see cref="Parent"/> is the occurrence).
    /// </summary>
    public sealed class StandInBody : SurfaceBody
    {
        private readonly StandInFace[] m_faces;

        internal StandInBody(StandInPartDefinition definition, object parent, double[] offset, StandInBody nativeBody)
        {
            ComponentDefinition = definition;
            Parent = parent;
            Offset = offset;
            NativeObject = nativeBody;
            m_faces = new StandInFace[6];
            for (int axis = 0; axis < 3; axis++)
            {
                m_faces[axis * 2] = new StandInFace(this, axis, false, nativeBody?.m_faces[axis * 2]);
                m_faces[axis * 2 + 1] = new StandInFace(this, axis, true, nativeBody?.m_faces[axis * 2 + 1]);
            }
        }

        public object Parent { get; }
        public StandInPartDefinition ComponentDefinition { get; }
        public StandInBody NativeObject { get; }
        public ComponentOccurrence ContainingOccurrence => Parent as ComponentOccurrence;
        public double[] Offset { get; }
        public double[] Size => ComponentDefinition.Size;
        public OrientedBox OrientedMinimumRangeBox => new StandInOrientedBox(Size);

        /// <summary>
        /// Radius is ignored and only faces are found where the ray enters and leaves the box,
        /// whereas Inventor also reports edges and vertices lying within the radius of the ray.
        /// </summary>
        public void FindUsingRay(Point RayStartPoint, UnitVector RayDirection, double Radius, out ObjectsEnumerator FoundEntities, out ObjectsEnumerator LocationPoints, bool FindFirstOnly = false)
        {
            var hits = new List<(double Distance, object Entity, Point Point)>();
            AddRayHits(RayStartPoint, RayDirection, hits);
            RayHits.Sort(hits, FindFirstOnly, out FoundEntities, out LocationPoints);
        }

        internal StandInFace Face(int axis, bool high) => m_faces[axis * 2 + (high ? 1 : 0)];

        // Where the ray enters and leaves the box (slab method); the faces it crosses there.
        internal void AddRayHits(Point start, UnitVector direction, List<(double Distance, object Entity, Point Point)> hits)
        {
            double[] origin = { start.X, start.Y, start.Z };
            double[] dir = { direction.X(), direction.Y(), direction.Z() };
            double tMin = double.NegativeInfinity, tMax = double.PositiveInfinity;
            int axisMin = -1, axisMax = -1;
            for (int axis = 0; axis < 3; axis++)
            {
                double low = Offset[axis], high = Offset[axis] + Size[axis];
                if (Math.Abs(dir[axis]) < 1e-12)
                {
                    if (origin[axis] < low || origin[axis] > high)
                    {
                        return;
                    }

                    continue;
                }

                double t1 = (low - origin[axis]) / dir[axis], t2 = (high - origin[axis]) / dir[axis];
                if (Math.Min(t1, t2) > tMin)
                {
                    tMin = Math.Min(t1, t2);
                    axisMin = axis;
                }

                if (Math.Max(t1, t2) < tMax)
                {
                    tMax = Math.Max(t1, t2);
                    axisMax = axis;
                }
            }

            if (axisMin < 0 || tMax < Math.Max(tMin, 0))
            {
                return;
            }

            if (tMin >= 0)
            {
                hits.Add((tMin, Face(axisMin, dir[axisMin] < 0), PointAt(origin, dir, tMin)));
            }

            hits.Add((tMax, Face(axisMax, dir[axisMax] > 0), PointAt(origin, dir, tMax)));
        }

        private static Point PointAt(double[] origin, double[] dir, double t) => new StandInPoint(origin[0] + dir[0] * t, origin[1] + dir[1] * t, origin[2] + dir[2] * t);
    }

    /// <summary>A planar face of a box, normal to one axis.</summary>
    public sealed class StandInFace : Face, SurfaceEvaluator
    {
        internal StandInFace(StandInBody body, int axis, bool high, StandInFace nativeFace)
        {
            Body = body;
            Axis = axis;
            High = high;
            m_nativeFace = nativeFace;
        }

        private readonly StandInFace m_nativeFace;

        public SurfaceBody Parent => Body;
        public SurfaceEvaluator Evaluator => this;

        /// <summary>The part's own face behind a proxy; a plain face, as in Inventor, has no such member to read.</summary>
        public StandInFace NativeObject => m_nativeFace ?? throw new MissingMemberException(nameof(Face), nameof(NativeObject));
        public ComponentOccurrence ContainingOccurrence => Body.ContainingOccurrence;
        internal StandInBody Body { get; }
        internal int Axis { get; }
        internal bool High { get; }

        /// <summary>
        /// Returns one normal whatever number of points is passed, whereas Inventor fills three
        /// values for each point given.
        /// </summary>
        public void GetNormalAtPoint(ref double[] Points, ref double[] Normals) => Normals = Normal();

        /// <summary>
        /// Handles only the first point, ignoring GuessParams and MaxDeviations and leaving
        /// SolutionNatures unset, whereas Inventor gives two parameters and a solution nature for
        /// each point.
        /// </summary>
        public void GetParamAtPoint(ref double[] Points, ref double[] GuessParams, ref double[] MaxDeviations, ref double[] Params, ref SolutionNatureEnum[] SolutionNatures)
        {
            Params = new[] { Points[(Axis + 1) % 3], Points[(Axis + 2) % 3] };
        }

        public void GetNormal(ref double[] Params, ref double[] Normals) => Normals = Normal();

        private double[] Normal()
        {
            var normal = new double[3];
            normal[Axis] = High ? 1 : -1;
            return normal;
        }
    }

    internal static class RayHits
    {
        internal static void Sort(List<(double Distance, object Entity, Point Point)> hits, bool firstOnly, out ObjectsEnumerator entities, out ObjectsEnumerator points)
        {
            hits.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            if (firstOnly && hits.Count > 1)
            {
                hits.RemoveRange(1, hits.Count - 1);
            }

            entities = new StandInObjectsEnumerator(hits.ConvertAll(h => h.Entity));
            points = new StandInObjectsEnumerator(hits.ConvertAll(h => (object)h.Point));
        }

        internal static double X(this UnitVector vector) => ((StandInUnitVector)vector).X;
        internal static double Y(this UnitVector vector) => ((StandInUnitVector)vector).Y;
        internal static double Z(this UnitVector vector) => ((StandInUnitVector)vector).Z;
    }
}
