// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// A part's solid bodies, answered from its feature tree with no geometry kernel: each unsuppressed extrusion is a
// prism of its sketch profile (the area its closed loops enclose) over its depth along the sketch's normal. A boss
// that merges joins the first body, a cut takes its prism's volume from the first body it reaches; faces and edges are
// counted as a prism has them. Overlaps are not subtracted: volumes add as the features were made.
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks.StandIn;

public sealed class Body(Document doc, string name) : StandInObject
{
    /// <summary>kg/m³ when no material density is known.</summary>
    internal const double Density = 1000;

    protected override string[] Kinds => ["IBody2", "Body2"];

    public Document Doc => doc;

    public string Name { get; set; } = name;

    public double Volume { get; internal set; }

    public double Area { get; internal set; }

    public int Faces { get; internal set; }

    public int Edges { get; internal set; }

    /// <summary>Model box in metres: x, y, z minimum then maximum.</summary>
    public double[] Box { get; internal set; } = new double[6];

    public bool Select2(bool append, SelectData? data) => doc.SelectionManager.Select(this, append, data?.Mark ?? 0);

    public int GetFaceCount() => Faces;

    public int GetEdgeCount() => Edges;

    public double[] GetBodyBox() => (double[])Box.Clone();

    /// <summary>The box corner furthest along the direction.</summary>
    public bool GetExtremePoint(double dx, double dy, double dz, out double x, out double y, out double z)
    {
        x = dx < 0 ? Box[0] : Box[3];
        y = dy < 0 ? Box[1] : Box[4];
        z = dz < 0 ? Box[2] : Box[5];
        return true;
    }

    /// <summary>Centre of mass x, y, z, volume, surface area, mass (system units).</summary>
    public double[] GetMassProperties(int accuracy) =>
        [(Box[0] + Box[3]) / 2, (Box[1] + Box[4]) / 2, (Box[2] + Box[5]) / 2, Volume, Area, Volume * Density];

    internal bool Overlaps(double[] box) =>
        box[0] <= Box[3] && box[3] >= Box[0] && box[1] <= Box[4] && box[4] >= Box[1] && box[2] <= Box[5] && box[5] >= Box[2];

    internal double DistanceTo(Body other)
    {
        double Gap(int i) => Math.Max(0, Math.Max(other.Box[i] - Box[i + 3], Box[i] - other.Box[i + 3]));
        return Math.Sqrt(Gap(0) * Gap(0) + Gap(1) * Gap(1) + Gap(2) * Gap(2));
    }

    /// <summary>The solid bodies the document's unsuppressed features make, in tree order.</summary>
    internal static List<Body> Of(Document doc)
    {
        var bodies = new List<Body>();
        foreach (var feature in doc.Features)
        {
            if (feature.TypeName is not ("Extrusion" or "Cut") || feature.IsSuppressed()) continue;
            if (feature.SubFeatures.OfType<Sketch>().FirstOrDefault() is not { } sketch || Prism.Of(feature, sketch) is not { } prism) continue;
            if (feature.TypeName == "Cut")
            {
                if (bodies.FirstOrDefault(b => b.Overlaps(prism.Box)) is not { } cut) continue;
                cut.Volume = Math.Max(0, cut.Volume - prism.Volume);
                cut.Faces += prism.SideFaces + 1;
                cut.Edges += 2 * prism.SideFaces;
                continue;
            }
            var merge = !feature.Data.TryGetValue("Merge", out var m) || m is not false;
            if (merge && bodies.Count > 0)
            {
                var body = bodies[0];
                body.Volume += prism.Volume;
                body.Area += prism.Area;
                body.Faces += prism.SideFaces + 1;
                body.Edges += 2 * prism.SideFaces;
                for (var i = 0; i < 3; i++)
                {
                    body.Box[i] = Math.Min(body.Box[i], prism.Box[i]);
                    body.Box[i + 3] = Math.Max(body.Box[i + 3], prism.Box[i + 3]);
                }
                continue;
            }
            bodies.Add(new Body(doc, feature.Name)
            {
                Volume = prism.Volume, Area = prism.Area, Faces = prism.SideFaces + 2, Edges = prism.Edges, Box = prism.Box,
            });
        }
        return bodies;
    }

    /// <summary>An extrusion's prism: its profile's area, perimeter, loops and box carried over its depth.</summary>
    private sealed record Prism(double Volume, double Area, int SideFaces, int Edges, double[] Box)
    {
        public static Prism? Of(FeatureNode feature, Sketch sketch)
        {
            var profile = sketch.Segments.Where(s => !s.ConstructionGeometry).ToList();
            var loops = Loops(profile);
            if (loops.Count == 0) return null;
            var depth1 = feature.DimensionNamed("D1")?.SystemValue ?? 0;
            var both = feature.Data.TryGetValue("BothDirections", out var b) && b is true;
            var depth2 = both ? feature.DimensionNamed("D2")?.SystemValue ?? 0 : 0;
            var reverse = feature.Data.TryGetValue("ReverseDirection", out var r) && r is true;
            var (low, high) = reverse ? (-depth1, depth2) : (-depth2, depth1);
            var depth = high - low;
            if (depth <= 0) return null;

            // Loops inside another loop's box are holes.
            var area = loops.Sum(l => loops.Any(o => o != l && Inside(l.Box, o.Box)) ? -l.Area : l.Area);
            var sideFaces = loops.Sum(l => l.Segments);
            var edges = loops.Sum(l => l.Circle ? 2 : 3 * l.Segments);
            var perimeter = loops.Sum(l => l.Perimeter);

            var rows = sketch.SketchToModel();
            var box = new[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
            foreach (var l in loops)
                foreach (var (sx, sy) in new[] { (l.Box[0], l.Box[1]), (l.Box[2], l.Box[1]), (l.Box[0], l.Box[3]), (l.Box[2], l.Box[3]) })
                    foreach (var sz in new[] { low, high })
                        for (var i = 0; i < 3; i++)
                        {
                            var v = sx * rows[i] + sy * rows[3 + i] + sz * rows[6 + i];
                            box[i] = Math.Min(box[i], v);
                            box[i + 3] = Math.Max(box[i + 3], v);
                        }
            return new Prism(Math.Abs(area) * depth, 2 * Math.Abs(area) + perimeter * depth, sideFaces, edges, box);
        }

        private static bool Inside(double[] inner, double[] outer) =>
            inner[0] >= outer[0] && inner[1] >= outer[1] && inner[2] <= outer[2] && inner[3] <= outer[3]
            && (inner[0] > outer[0] || inner[1] > outer[1] || inner[2] < outer[2] || inner[3] < outer[3]);

        /// <summary>Closed loops: each full circle, and each chain of segments whose ends meet back at its start (arcs by their chords).</summary>
        private static List<Loop> Loops(List<SketchSegment> profile)
        {
            const double tolerance = 1e-7;
            bool Same(SketchPoint p, SketchPoint q) => Math.Abs(p.X - q.X) < tolerance && Math.Abs(p.Y - q.Y) < tolerance;
            var loops = new List<Loop>();
            foreach (var circle in profile.Where(s => s.Circle == 1))
            {
                var c = circle.GetCenterPoint2();
                var radius = circle.Radius;
                loops.Add(new Loop(Math.PI * radius * radius, 2 * Math.PI * radius, 1, true, [c.X - radius, c.Y - radius, c.X + radius, c.Y + radius]));
            }
            var open = profile.Where(s => s.Circle != 1 && s.EndPoints.Count >= 2).ToList();
            while (open.Count > 0)
            {
                var first = open[0];
                open.RemoveAt(0);
                var points = new List<SketchPoint> { first.GetStartPoint2(), first.GetEndPoint2() };
                var count = 1;
                while (!Same(points[^1], points[0]) && open.FirstOrDefault(s => Same(s.GetStartPoint2(), points[^1]) || Same(s.GetEndPoint2(), points[^1])) is { } next)
                {
                    open.Remove(next);
                    points.Add(Same(next.GetStartPoint2(), points[^1]) ? next.GetEndPoint2() : next.GetStartPoint2());
                    count++;
                }
                if (!Same(points[^1], points[0]) || count < 2) continue;
                double shoelace = 0, perimeter = 0;
                for (var i = 0; i + 1 < points.Count; i++)
                {
                    shoelace += points[i].X * points[i + 1].Y - points[i + 1].X * points[i].Y;
                    perimeter += Math.Sqrt(Math.Pow(points[i + 1].X - points[i].X, 2) + Math.Pow(points[i + 1].Y - points[i].Y, 2));
                }
                loops.Add(new Loop(Math.Abs(shoelace) / 2, perimeter, count, false,
                    [points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y)]));
            }
            return loops;
        }

        private sealed record Loop(double Area, double Perimeter, int Segments, bool Circle, double[] Box);
    }
}

/// <summary>Mass properties of a part's solid bodies (system units: cubic metres, kilograms).</summary>
public sealed class MassProperty(Document doc) : StandInObject
{
    private List<Body> _bodies = Body.Of(doc);

    protected override string[] Kinds => ["IMassProperty2", "MassProperty2"];

    public bool UseSystemUnits { get; set; }

    public bool IncludeHiddenBodiesOrComponents { get; set; }

    public bool Recalculate()
    {
        _bodies = Body.Of(doc);
        return true;
    }

    public double Volume => _bodies.Sum(b => b.Volume);

    public double Mass => Volume * Body.Density;

    public double SurfaceArea => _bodies.Sum(b => b.Area);
}

public sealed partial class Document
{
    /// <summary>A part's solid bodies (swSolidBody); it has no other kind.</summary>
    public List<Body> GetBodies2(int bodyType, bool visibleOnly) =>
        _type == swDocumentTypes_e.swDocPART && bodyType == (int)swBodyType_e.swSolidBody ? Body.Of(this) : new List<Body>();

    /// <summary>Between two bodies: the gap between their boxes.</summary>
    public double ClosestDistance(object first, object second, out object point1, out object point2)
    {
        point1 = point2 = Array.Empty<double>();
        return RecordOf(first) is Body a && RecordOf(second) is Body b ? a.DistanceTo(b) : -1;
    }
}
