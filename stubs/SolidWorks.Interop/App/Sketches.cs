// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// Sketches: the sketch manager that opens and closes a sketch on the selected plane, the sketch feature with its
// segments and points, and the segments the Create* calls draw (sketch coordinates in metres, as given).
using System.Text.Json.Nodes;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks.StandIn;

/// <summary>A sketch: a feature of type ProfileFeature (a 3D sketch: 3DProfileFeature) that is also the sketch object.</summary>
public sealed class Sketch : FeatureNode
{
    public const string SketchTypeName = "ProfileFeature";

    public const string Sketch3DTypeName = "3DProfileFeature";

    public Sketch(Document doc, string name, string typeName = SketchTypeName) : base(doc, name, typeName)
    {
    }

    protected override string[] Kinds => ["IFeature", "Feature", "ISketch", "Sketch"];

    /// <summary>The plane or face feature the sketch lies on, when one was selected.</summary>
    public FeatureNode? Plane { get; set; }

    public List<SketchSegment> Segments { get; } = new();

    public List<SketchPoint> Points { get; } = new();

    public override object GetSpecificFeature2() => this;

    /// <summary>Whether the profile segments close: full circles and ellipses close themselves; every other end point
    /// must be shared by an even number of segment ends.</summary>
    public bool HasClosedProfile()
    {
        var profile = Segments.Where(s => !s.ConstructionGeometry).ToList();
        if (profile.Count == 0) return false;
        var ends = new List<SketchPoint>();
        foreach (var segment in profile)
        {
            if (segment.Circle == 1) continue;
            ends.Add(segment.GetStartPoint2());
            ends.Add(segment.GetEndPoint2());
        }
        const double tolerance = 1e-7;
        return ends.All(p => ends.Count(q => Math.Abs(q.X - p.X) < tolerance && Math.Abs(q.Y - p.Y) < tolerance && Math.Abs(q.Z - p.Z) < tolerance) % 2 == 0);
    }

    internal override JsonObject ToJson()
    {
        var json = base.ToJson();
        json["plane"] = Plane?.Name;
        json["segments"] = new JsonArray(Segments.Select(segment => (JsonNode)new JsonObject
        {
            ["kind"] = (int)segment.Kind,
            ["name"] = segment.KindName,
            ["construction"] = segment.ConstructionGeometry,
            ["radius"] = segment.Radius,
            ["circle"] = segment.Circle,
            ["points"] = new JsonArray(segment.EndPoints.Select(p => (JsonNode)new JsonArray(p.X, p.Y, p.Z)).ToArray()),
        }).ToArray());
        return json;
    }

    internal void ReadSegments(JsonObject json)
    {
        Plane = Doc.FeatureByName((string?)json["plane"] ?? "");
        foreach (var s in json["segments"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            var points = (s["points"]?.AsArray().OfType<JsonArray>() ?? []).Select(p => new SketchPoint(this, (double?)p[0] ?? 0, (double?)p[1] ?? 0, (double?)p[2] ?? 0)).ToArray();
            Segments.Add(new SketchSegment(this, (swSketchSegments_e)((int?)s["kind"] ?? 0), (string?)s["name"] ?? "Line", points)
            {
                ConstructionGeometry = (bool?)s["construction"] ?? false,
                Radius = (double?)s["radius"] ?? 0,
                Circle = (int?)s["circle"] ?? 0,
            });
        }
    }

    internal string NextDimensionName() => "D" + (Dimensions.Count + 1);

    /// <summary>From model to sketch coordinates: the sketch's axes are its plane's (Front: x, y; Top: x, -z; Right: -z, y).</summary>
    public Transform ModelToSketchTransform => new Transform(SketchToModel()).Inverse();

    internal double[] SketchToModel() => (Plane?.Name ?? "Front Plane") switch
    {
        "Top Plane" => [1, 0, 0, 0, 0, -1, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0],
        "Right Plane" => [0, 0, -1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0],
        _ => [1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0],
    };

    public List<SketchSegment> GetSketchSegments() => Segments.ToList();

    public List<SketchPoint> GetSketchPoints2() => Points.Concat(Segments.SelectMany(s => s.EndPoints)).Distinct().ToList();

    public int GetLineCount() => Segments.Count(s => s.Kind == swSketchSegments_e.swSketchLINE && !s.ConstructionGeometry);

    public int GetArcCount() => Segments.Count(s => s.Kind == swSketchSegments_e.swSketchARC);

    public int GetEllipseCount() => Segments.Count(s => s.Kind == swSketchSegments_e.swSketchELLIPSE);

    /// <summary>A 3D sketch lies on no plane: its coordinates are the model's.</summary>
    public bool Is3D() => TypeName == Sketch3DTypeName;

    /// <summary>Nothing solves the sketch: a drawn sketch answers "under defined" (swConstrainedStatus 2), an empty one 1.</summary>
    public int GetConstrainedStatus() => Segments.Count == 0 ? 1 : 2;

    internal SketchSegment Add(SketchSegment segment)
    {
        Segments.Add(segment);
        Doc.Changed();
        return segment;
    }

    private readonly Dictionary<string, int> _segmentCounters = new();

    /// <summary>"Line1", "Line2", ...: numbers are not reused after a segment is deleted.</summary>
    internal string NextSegmentName(string kind)
    {
        _segmentCounters.TryGetValue(kind, out var n);
        _segmentCounters[kind] = ++n;
        return kind + n;
    }
}

/// <summary>A point of a sketch (sketch coordinates, metres).</summary>
public sealed class SketchPoint(Sketch sketch, double x, double y, double z) : StandInObject
{
    private static int _ids;

    protected override string[] Kinds => ["ISketchPoint", "SketchPoint"];

    public Sketch Sketch => sketch;

    public double X { get; set; } = x;

    public double Y { get; set; } = y;

    public double Z { get; set; } = z;

    public int[] Id { get; } = [1, ++_ids];

    public int[] GetID() => Id;

    public bool Select4(bool append, object data) => sketch.Doc.SelectionManager.Select(this, append, 0);

    public bool SelectByMark(bool append, int mark) => sketch.Doc.SelectionManager.Select(this, append, mark);
}

/// <summary>A segment of a sketch: a line, arc (or circle), ellipse, spline or centre line.</summary>
public sealed class SketchSegment : StandInObject
{
    private static int _ids;

    public SketchSegment(Sketch sketch, swSketchSegments_e kind, string kindName, params SketchPoint[] points)
    {
        Sketch = sketch;
        Kind = kind;
        KindName = kindName;
        _localName = sketch.NextSegmentName(kindName);
        EndPoints = points.ToList();
        Id = [2, ++_ids];
    }

    protected override string[] Kinds => Kind switch
    {
        swSketchSegments_e.swSketchLINE => ["ISketchSegment", "SketchSegment", "ISketchLine", "SketchLine"],
        swSketchSegments_e.swSketchARC => ["ISketchSegment", "SketchSegment", "ISketchArc", "SketchArc"],
        swSketchSegments_e.swSketchELLIPSE => ["ISketchSegment", "SketchSegment", "ISketchEllipse", "SketchEllipse"],
        swSketchSegments_e.swSketchSPLINE => ["ISketchSegment", "SketchSegment", "ISketchSpline", "SketchSpline"],
        swSketchSegments_e.swSketchPARABOLA => ["ISketchSegment", "SketchSegment", "ISketchParabola", "SketchParabola"],
        _ => ["ISketchSegment", "SketchSegment"],
    };

    public Sketch Sketch { get; }

    public swSketchSegments_e Kind { get; }

    public string KindName { get; }

    private readonly string _localName;

    /// <summary>"Line1@Sketch1": the segment's own name at its sketch's current name.</summary>
    public string Name => _localName + "@" + Sketch.Name;

    /// <summary>Start, end (and for arcs the centre; for ellipses the major and minor points; for splines every point).</summary>
    public List<SketchPoint> EndPoints { get; }

    public int[] Id { get; }

    public double Radius { get; set; }

    /// <summary>1 for a full circle, 0 for an arc.</summary>
    public int Circle { get; set; }

    public bool ConstructionGeometry { get; set; }

    public Sketch GetSketch() => Sketch;

    public int KindCode() => (int)Kind;

    public string GetName() => Name;

    public int[] GetID() => Id;

    public SketchPoint GetStartPoint2() => EndPoints[0];

    public SketchPoint GetEndPoint2() => EndPoints[Math.Min(1, EndPoints.Count - 1)];

    public SketchPoint GetCenterPoint2() => EndPoints[Math.Min(2, EndPoints.Count - 1)];

    public SketchPoint GetMajorPoint2() => EndPoints[Math.Min(3, EndPoints.Count - 1)];

    public SketchPoint GetMinorPoint2() => EndPoints[Math.Min(4, EndPoints.Count - 1)];

    /// <summary>A spline's points, in order.</summary>
    public List<SketchPoint> GetPoints2() => Kind == swSketchSegments_e.swSketchSPLINE ? EndPoints.Skip(2).ToList() : EndPoints.ToList();

    public double GetRadius() => Radius;

    public void SetRadius(double radius)
    {
        Radius = radius;
        Sketch.Doc.Changed();
    }

    public int IsCircle() => Circle;

    public bool Select2(bool append, int mark) => Sketch.Doc.SelectionManager.Select(this, append, mark);

    public bool Select4(bool append, object data) => Sketch.Doc.SelectionManager.Select(this, append, (RecordOf(data) as SelectData)?.Mark ?? 0);
}

/// <summary>Opens a sketch on what is selected, closes it again, and draws into the open one.</summary>
public sealed class SketchManager(Document doc) : StandInObject
{
    protected override string[] Kinds => ["ISketchManager", "SketchManager"];

    public Sketch? ActiveSketch { get; private set; }

    public Document Document => doc;

    public bool AddToDB { get; set; }

    public bool DisplayWhenAdded { get; set; } = true;

    /// <summary>Toggles sketch editing: closes the open sketch, or opens a new one on the selected plane or planar face.</summary>
    public void InsertSketch(bool rebuild)
    {
        if (ActiveSketch != null)
        {
            ActiveSketch = null;
            doc.SelectionManager.Clear();
            if (rebuild) doc.EditRebuild3();
            return;
        }
        var selected = doc.SelectionManager.Items.Select(i => i.Item).ToList();
        var on = selected.OfType<FeatureNode>().FirstOrDefault(f => f.TypeName == "RefPlane");
        var sketch = selected.OfType<Sketch>().FirstOrDefault();
        if (sketch != null && sketch.Owner == null && on == null)
        {
            ActiveSketch = sketch;
            return;
        }
        if (on == null) return;
        ActiveSketch = doc.Add(new Sketch(doc, doc.NextName("Sketch")) { Plane = on });
        doc.SelectionManager.Clear();
    }

    /// <summary>Toggles 3D sketch editing: closes the open sketch, or opens a new 3D sketch (no plane needed).</summary>
    public void Insert3DSketch(bool rebuild)
    {
        if (ActiveSketch != null)
        {
            InsertSketch(rebuild);
            return;
        }
        ActiveSketch = doc.Add(new Sketch(doc, doc.NextName("3DSketch"), Sketch.Sketch3DTypeName));
        doc.SelectionManager.Clear();
    }

    /// <summary>Opens the selected sketch for editing.</summary>
    internal void EditSketch()
    {
        var sketch = doc.SelectionManager.Items.Select(i => i.Item).OfType<Sketch>().FirstOrDefault();
        if (sketch != null) ActiveSketch = sketch;
    }

    private SketchPoint Point(double x, double y, double z) => new(ActiveSketch!, x, y, z);

    public SketchSegment? CreateLine(double x1, double y1, double z1, double x2, double y2, double z2) =>
        ActiveSketch?.Add(new SketchSegment(ActiveSketch, swSketchSegments_e.swSketchLINE, "Line", Point(x1, y1, z1), Point(x2, y2, z2)));

    public SketchSegment? CreateCenterLine(double x1, double y1, double z1, double x2, double y2, double z2)
    {
        var line = CreateLine(x1, y1, z1, x2, y2, z2);
        if (line != null) line.ConstructionGeometry = true;
        return line;
    }

    /// <summary>A circle from its centre and a point on it.</summary>
    public SketchSegment? CreateCircle(double xc, double yc, double zc, double xp, double yp, double zp)
    {
        if (ActiveSketch == null) return null;
        var radius = Math.Sqrt((xp - xc) * (xp - xc) + (yp - yc) * (yp - yc) + (zp - zc) * (zp - zc));
        if (radius <= 0) return null;
        var rim = Point(xp, yp, zp);
        return ActiveSketch.Add(new SketchSegment(ActiveSketch, swSketchSegments_e.swSketchARC, "Arc", rim, rim, Point(xc, yc, zc)) { Radius = radius, Circle = 1 });
    }

    public SketchSegment? CreateCircleByRadius(double xc, double yc, double zc, double radius) => CreateCircle(xc, yc, zc, xc + radius, yc, zc);

    /// <summary>An arc from its centre, start and end points.</summary>
    public SketchSegment? CreateArc(double xc, double yc, double zc, double x1, double y1, double z1, double x2, double y2, double z2, short direction)
    {
        if (ActiveSketch == null) return null;
        var radius = Math.Sqrt((x1 - xc) * (x1 - xc) + (y1 - yc) * (y1 - yc));
        return ActiveSketch.Add(new SketchSegment(ActiveSketch, swSketchSegments_e.swSketchARC, "Arc", Point(x1, y1, z1), Point(x2, y2, z2), Point(xc, yc, zc)) { Radius = radius });
    }

    /// <summary>An arc through its start, end and one more point: the centre is where the chords' bisectors meet.</summary>
    public SketchSegment? Create3PointArc(double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3)
    {
        var d = 2 * (x1 * (y2 - y3) + x2 * (y3 - y1) + x3 * (y1 - y2));
        if (Math.Abs(d) < 1e-15) return null;
        var s1 = x1 * x1 + y1 * y1;
        var s2 = x2 * x2 + y2 * y2;
        var s3 = x3 * x3 + y3 * y3;
        var xc = (s1 * (y2 - y3) + s2 * (y3 - y1) + s3 * (y1 - y2)) / d;
        var yc = (s1 * (x3 - x2) + s2 * (x1 - x3) + s3 * (x2 - x1)) / d;
        return CreateArc(xc, yc, z1, x1, y1, z1, x2, y2, z2, 1);
    }

    public SketchSegment? CreateTangentArc(double x2, double y2, double z2, double x3, double y3, double z3, int direction)
    {
        var last = ActiveSketch?.Segments.LastOrDefault();
        if (last == null) return null;
        var start = last.GetEndPoint2();
        return Create3PointArc(start.X, start.Y, start.Z, x3, y3, z3, (start.X + x3) / 2 + (y3 - start.Y) * 0.01, (start.Y + y3) / 2 - (x3 - start.X) * 0.01, z3);
    }

    public SketchSegment? CreateEllipse(double xc, double yc, double zc, double xMajor, double yMajor, double zMajor, double xMinor, double yMinor, double zMinor)
    {
        if (ActiveSketch == null) return null;
        var major = Point(xMajor, yMajor, zMajor);
        return ActiveSketch.Add(new SketchSegment(ActiveSketch, swSketchSegments_e.swSketchELLIPSE, "Ellipse",
            major, major, Point(xc, yc, zc), major, Point(xMinor, yMinor, zMinor)) { Circle = 1 });
    }

    public SketchSegment? CreateSpline2(double[] points, bool simulateNaturalEnds)
    {
        if (ActiveSketch == null || points.Length < 6) return null;
        var all = Enumerable.Range(0, points.Length / 3).Select(i => Point(points[3 * i], points[3 * i + 1], points[3 * i + 2])).ToList();
        // Start and end first (the segment's end points), then every point in order.
        var list = new[] { all[0], all[^1] }.Concat(all).ToList();
        return ActiveSketch.Add(new SketchSegment(ActiveSketch, swSketchSegments_e.swSketchSPLINE, "Spline", list.ToArray()));
    }

    /// <summary>Rounds the corner where the two selected lines meet: each line is cut back to where an arc of the radius
    /// touches it, and the arc joins the cut ends. Null when the lines share no end, are parallel, or are too short.</summary>
    public SketchSegment? CreateFillet(double radius, int cornerAction)
    {
        var lines = doc.SelectionManager.Items.Select(i => i.Item).OfType<SketchSegment>().Where(s => s.Kind == swSketchSegments_e.swSketchLINE).ToList();
        if (ActiveSketch == null || lines.Count != 2 || radius <= 0) return null;
        static double[] From(SketchPoint a, SketchPoint b) => [b.X - a.X, b.Y - a.Y, b.Z - a.Z];
        static double Length(double[] v) => Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        var corners = from a in lines[0].EndPoints from b in lines[1].EndPoints where Length(From(a, b)) < 1e-9 select (a, b);
        if (corners.FirstOrDefault() is not ({ } atFirst, { } atSecond)) return null;
        var farFirst = lines[0].EndPoints.First(p => p != atFirst);
        var farSecond = lines[1].EndPoints.First(p => p != atSecond);
        double[] u = From(atFirst, farFirst), v = From(atSecond, farSecond);
        double lu = Length(u), lv = Length(v);
        var angle = Math.Acos(Math.Max(-1, Math.Min(1, (u[0] * v[0] + u[1] * v[1] + u[2] * v[2]) / (lu * lv))));
        if (angle < 1e-6 || Math.PI - angle < 1e-6) return null;
        var back = radius / Math.Tan(angle / 2);
        if (back >= lu || back >= lv) return null;
        var corner = new[] { atFirst.X, atFirst.Y, atFirst.Z };
        var bisector = Enumerable.Range(0, 3).Select(i => u[i] / lu + v[i] / lv).ToArray();
        var toCentre = radius / Math.Sin(angle / 2) / Length(bisector);
        double At(double[] along, double length, double distance, int i) => corner[i] + along[i] / length * distance;
        (atFirst.X, atFirst.Y, atFirst.Z) = (At(u, lu, back, 0), At(u, lu, back, 1), At(u, lu, back, 2));
        (atSecond.X, atSecond.Y, atSecond.Z) = (At(v, lv, back, 0), At(v, lv, back, 1), At(v, lv, back, 2));
        return ActiveSketch.Add(new SketchSegment(ActiveSketch, swSketchSegments_e.swSketchARC, "Arc",
            Point(atFirst.X, atFirst.Y, atFirst.Z), Point(atSecond.X, atSecond.Y, atSecond.Z),
            Point(corner[0] + bisector[0] * toCentre, corner[1] + bisector[1] * toCentre, corner[2] + bisector[2] * toCentre)) { Radius = radius });
    }

    public SketchPoint? CreatePoint(double x, double y, double z)
    {
        if (ActiveSketch == null) return null;
        var point = Point(x, y, z);
        ActiveSketch.Points.Add(point);
        return point;
    }

    /// <summary>A rectangle from two opposite corners: four lines.</summary>
    public List<SketchSegment>? CreateCornerRectangle(double x1, double y1, double z1, double x2, double y2, double z2) =>
        Polyline((x1, y1), (x2, y1), (x2, y2), (x1, y2));

    public List<SketchSegment>? CreateCenterRectangle(double xc, double yc, double zc, double x1, double y1, double z1)
    {
        double dx = x1 - xc, dy = y1 - yc;
        return Polyline((xc - dx, yc - dy), (xc + dx, yc - dy), (xc + dx, yc + dy), (xc - dx, yc + dy));
    }

    public List<SketchSegment>? Create3PointCornerRectangle(double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3) =>
        Polyline((x1, y1), (x2, y2), (x3, y3), (x1 + x3 - x2, y1 + y3 - y2));

    public List<SketchSegment>? CreateParallelogram(double x1, double y1, double z1, double x2, double y2, double z2, double x3, double y3, double z3) =>
        Create3PointCornerRectangle(x1, y1, z1, x2, y2, z2, x3, y3, z3);

    public List<SketchSegment>? Create3PointCenterRectangle(double xc, double yc, double zc, double x2, double y2, double z2, double x3, double y3, double z3) =>
        Polyline((2 * xc - x3, 2 * yc - y3), (x2 * 2 - x3, y2 * 2 - y3), (x3, y3), (2 * xc - x2 * 2 + x3, 2 * yc - y2 * 2 + y3));

    /// <summary>A regular polygon from its centre and one vertex (inscribed) or the middle of one side.</summary>
    public List<SketchSegment>? CreatePolygon(double xc, double yc, double zc, double xv, double yv, double zv, int sides, bool inscribed)
    {
        if (sides < 3) return null;
        var r = Math.Sqrt((xv - xc) * (xv - xc) + (yv - yc) * (yv - yc));
        var a0 = Math.Atan2(yv - yc, xv - xc);
        if (!inscribed)
        {
            r /= Math.Cos(Math.PI / sides);
            a0 += Math.PI / sides;
        }
        return Polyline(Enumerable.Range(0, sides).Select(i => (xc + r * Math.Cos(a0 + 2 * Math.PI * i / sides), yc + r * Math.Sin(a0 + 2 * Math.PI * i / sides))).ToArray());
    }

    private List<SketchSegment>? Polyline(params (double X, double Y)[] corners)
    {
        if (ActiveSketch == null) return null;
        var z = 0.0;
        var lines = new List<SketchSegment>();
        for (var i = 0; i < corners.Length; i++)
        {
            var (ax, ay) = corners[i];
            var (bx, by) = corners[(i + 1) % corners.Length];
            lines.Add(CreateLine(ax, ay, z, bx, by, z)!);
        }
        return lines;
    }
}
