using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace LocoSim.Rendering;

/// <summary>A triangle mesh under construction, with box / wall / post helpers.</summary>
public sealed class MeshBuilder
{
    /// <summary>
    /// World up (+Y); the "Up" helpers below test winding against it.
    /// </summary>
    public static readonly Vector3D Up = new(0, 1, 0);

    private readonly Point3DCollection _pos = new();
    private readonly Int32Collection _idx = new();

    public bool IsEmpty => _idx.Count == 0;

    public IList<Point3D> Positions => _pos;

    /// <summary>
    /// Every triangle gets three vertices of its own, none shared, so neighbouring faces never
    /// blend normals and each face shades flat.
    /// </summary>
    public void Tri(Point3D a, Point3D b, Point3D c)
    {
        // The new indices start at the current vertex count, so triangles can be appended in any
        // order.
        int i = _pos.Count;
        _pos.Add(a);
        _pos.Add(b);
        _pos.Add(c);
        _idx.Add(i);
        _idx.Add(i + 1);
        _idx.Add(i + 2);
    }

    public void Quad(Point3D a, Point3D b, Point3D c, Point3D d)
    {
        Tri(a, b, c);
        Tri(a, c, d);
    }

    /// <summary>
    /// One uv per vertex, in the same order as _pos. It is used only if every vertex has one, so a
    /// builder that mixes Tri and TexTri loses its texture coordinates.
    /// </summary>
    private readonly PointCollection _tex = new();

    /// <summary>A triangle together with its texture coordinates (uv matching each vertex).</summary>
    public void TexTri(Point3D a, Point3D b, Point3D c, Point ta, Point tb, Point tc)
    {
        Tri(a, b, c);
        _tex.Add(ta);
        _tex.Add(tb);
        _tex.Add(tc);
    }

    /// <summary>A textured triangle with normal points UP (+Y), whichever way it is wound.</summary>
    public void TexTriUp(Point3D a, Point3D b, Point3D c, Point ta, Point tb, Point tc)
    {
        // If the triangle would face down, swap b and c and swap their uvs with them, so each uv
        // stays on its own vertex.
        if (Vector3D.CrossProduct(b - a, c - a).Y >= 0)
        {
            TexTri(a, b, c, ta, tb, tc);
        }
        else
        {
            TexTri(a, c, b, ta, tc, tb);
        }
    }

    /// <summary>A textured quad whose both triangles share the same winding (and so the same normal).</summary>
    public void TexQuadUp(Point3D a, Point3D b, Point3D c, Point3D d, Point ta, Point tb, Point tc, Point td)
    {
        // Each half is tested on its own, so a quad given in either winding still ends up with
        // both halves facing +Y.
        foreach ((Point3D p1, Point3D p2, Point3D p3, Point t1, Point t2, Point t3) in new[]
        {
            (a, b, c, ta, tb, tc),
            (a, c, d, ta, tc, td),
        })
        {
            if (Vector3D.CrossProduct(p2 - p1, p3 - p1).Y >= 0)
            {
                TexTri(p1, p2, p3, t1, t2, t3);
            }
            else
            {
                TexTri(p1, p3, p2, t1, t3, t2);
            }
        }
    }

    /// <summary>A triangle facing UP (+Y), whichever way it is wound.</summary>
    public void TriUp(Point3D a, Point3D b, Point3D c)
    {
        // A normal with Y exactly 0 (a vertical triangle) keeps the given winding.
        Vector3D n = Vector3D.CrossProduct(b - a, c - a);
        if (n.Y >= 0)
        {
            Tri(a, b, c);
        }
        else
        {
            Tri(a, c, b);
        }
    }

    /// <summary>A quad facing UP (+Y), whichever way it is wound.</summary>
    public void QuadUp(Point3D a, Point3D b, Point3D c, Point3D d)
    {
        TriUp(a, b, c);
        TriUp(a, c, d);
    }

    /// <summary>A solid box centred on <paramref name="center"/>: length along fwd, height up, width across.</summary>
    public void Box(Point3D center, Vector3D fwd, Vector3D up, Vector3D right,
                    double length, double height, double width)
    {
        // Half-extents: P(±1, ±1, ±1) picks a corner by the sign along fwd, up and right.
        Vector3D f = fwd * (length / 2), u = up * (height / 2), r = right * (width / 2);
        Point3D P(int a, int b, int c) => center + f * a + u * b + r * c;

        Point3D[] p =
        {
            P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1),
            P(-1, -1, 1), P(1, -1, 1), P(1, 1, 1), P(-1, 1, 1),
        };
        // Corner index bit 0 is fwd, bit 1 is up, bit 2 is right. Each face is wound so that it
        // faces outward.
        Quad(p[0], p[1], p[2], p[3]); // -right
        Quad(p[5], p[4], p[7], p[6]); // +right
        Quad(p[4], p[0], p[3], p[7]); // -fwd
        Quad(p[1], p[5], p[6], p[2]); // +fwd
        Quad(p[3], p[2], p[6], p[7]); // +up
        Quad(p[4], p[5], p[1], p[0]); // -up
    }

    /// <summary>An axis-aligned block between two corners: the building-block for tracks, stations, bridges.</summary>
    public void Block(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Abs lets the two corners come in any order.
        Box(new Point3D((x0 + x1) / 2, (y0 + y1) / 2, (z0 + z1) / 2),
            new Vector3D(1, 0, 0), Up, new Vector3D(0, 0, 1),
            Math.Abs(x1 - x0), Math.Abs(y1 - y0), Math.Abs(z1 - z0));
    }

    /// <summary>A box along the direction <paramref name="a"/>→<paramref name="b"/>.</summary>
    public void Beam(Point3D a, Point3D b, double width, double height)
    {
        Vector3D along = b - a;
        double length = along.Length;
        // A zero-length beam has no direction, so nothing is added.
        if (length < 1e-6)
        {
            return;
        }
        along /= length;
        Vector3D right = Vector3D.CrossProduct(along, Up);
        // A vertical beam is parallel to Up, which makes the cross product zero, so +Z is used as
        // its sideways axis instead.
        if (right.Length < 1e-6)
        {
            right = new Vector3D(0, 0, 1);
        }
        right.Normalize();
        Vector3D up = Vector3D.CrossProduct(right, along);
        // The box is lifted by half its height, so its bottom face lies on the line a→b rather
        // than being centred on it.
        Box(a + (b - a) / 2 + up * (height / 2), along, up, right, length, height, width);
    }

    /// <summary>A thin square post from <paramref name="bottom"/> up to height <paramref name="top"/>.</summary>
    public void Post(Point3D bottom, double top, double size)
    {
        // top is an absolute Y, not a length. A post with no height, or one that would hang
        // downward, is skipped.
        if (top <= bottom.Y)
        {
            return;
        }
        Box(new Point3D(bottom.X, (bottom.Y + top) / 2, bottom.Z), new Vector3D(1, 0, 0), Up,
            new Vector3D(0, 0, 1), size, top - bottom.Y, size);
    }

    /// <summary>A round tube from <paramref name="a"/> to <paramref name="b"/>, with end caps if wanted.</summary>
    public void Cylinder(Point3D a, Point3D b, double radius, int sides = 12, bool cap = true)
    {
        Vector3D axis = b - a;
        if (axis.Length < 1e-6)
        {
            return;
        }
        (Vector3D u, Vector3D v) = Perpendiculars(axis);
        Point3D Ring(Point3D c, int k)
        {
            // At k = sides the angle is 2π, so the last segment closes onto the first vertex.
            double angle = Math.PI * 2 * k / sides;
            return c + u * (Math.Cos(angle) * radius) + v * (Math.Sin(angle) * radius);
        }
        for (int k = 0; k < sides; k++)
        {
            Point3D a0 = Ring(a, k), a1 = Ring(a, k + 1), b0 = Ring(b, k), b1 = Ring(b, k + 1);
            Quad(a0, a1, b1, b0);
            if (cap)
            {
                // Cap fans from each end centre, wound opposite to each other so both caps face
                // outward.
                Tri(a, a1, a0);
                Tri(b, b0, b1);
            }
        }
    }

    /// <summary>A cone standing on <paramref name="baseCenter"/>, narrowing up to its apex.</summary>
    public void Cone(Point3D baseCenter, double radius, double height, int sides = 10)
    {
        Point3D apex = baseCenter + Up * height;
        for (int k = 0; k < sides; k++)
        {
            double angle0 = Math.PI * 2 * k / sides;
            double angle1 = Math.PI * 2 * (k + 1) / sides;
            Point3D p0 = baseCenter + new Vector3D(Math.Cos(angle0) * radius, 0, Math.Sin(angle0) * radius);
            Point3D p1 = baseCenter + new Vector3D(Math.Cos(angle1) * radius, 0, Math.Sin(angle1) * radius);
            // The side triangle and the base triangle together close the cone, so it is solid from
            // below as well.
            Tri(p0, apex, p1);
            Tri(p0, p1, baseCenter);
        }
    }

    /// <summary>A rounded cap: a small ball half buried in the deck, so tower tops are not slabs.</summary>
    public void Ball(Point3D center, double radius, double height, int sides = 8)
    {
        // With 5 rings the latitudes run from -90° to +90° in 36° steps. Rings 0 and 5 are the
        // poles, where the quads shrink to triangles.
        int rings = 5;
        Point3D P(int ring, int i)
        {
            // radius scales the sideways extent and height scales Y, so the result is an ellipsoid
            // rather than a true sphere.
            double lat = Math.PI * ring / rings - Math.PI / 2;
            double lon = Math.PI * 2 * i / sides;
            return center + new Vector3D(
                Math.Cos(lat) * Math.Cos(lon) * radius,
                Math.Sin(lat) * height,
                Math.Cos(lat) * Math.Sin(lon) * radius);
        }
        for (int ring = 0; ring < rings; ring++)
        {
            for (int i = 0; i < sides; i++)
            {
                Quad(P(ring, i), P(ring + 1, i), P(ring + 1, i + 1), P(ring, i + 1));
            }
        }
    }

    /// <summary>A pitched roof over a footprint: ridge running <paramref name="fwd"/>.</summary>
    public void Roof(Point3D baseCenter, Vector3D fwd, Vector3D right, double length, double width,
                     double rise, double overhang = 1.5)
    {
        // The overhang is added on all four sides, so the eaves stick out beyond the footprint.
        Vector3D f = fwd * (length / 2 + overhang);
        Vector3D r = right * (width / 2 + overhang);
        // The ridge runs the full length, including the overhang, so the ends are vertical gable
        // triangles.
        Point3D ridgeL = baseCenter + Up * rise - f, ridgeR = baseCenter + Up * rise + f;
        Point3D c0 = baseCenter - f - r, c1 = baseCenter + f - r, c2 = baseCenter + f + r, c3 = baseCenter - f + r;
        Quad(c0, c1, ridgeR, ridgeL);
        Quad(c3, ridgeL, ridgeR, c2);
        Tri(c0, ridgeL, c3);
        Tri(c1, c2, ridgeR);
    }

    /// <summary>A hipped roof: the ridge is shorter than the building, so every end slopes too.</summary>
    public void Hip(Point3D baseCenter, Vector3D fwd, Vector3D right, double length, double width,
                    double rise, double overhang = 1.5)
    {
        Vector3D f = fwd * (length / 2 + overhang);
        Vector3D r = right * (width / 2 + overhang);
        // Example: length 20 and width 8 give a setIn of 6, so the ridge runs from -6 to +6 along
        // fwd. If width ≥ length, setIn is 0 and the roof meets at a single point.
        double setIn = Math.Max(0, length / 2 - width / 2);
        Point3D apex = baseCenter + Up * rise;
        Point3D c0 = baseCenter - f - r, c1 = baseCenter + f - r, c2 = baseCenter + f + r, c3 = baseCenter - f + r;
        // The ridge is not extended by the overhang, unlike the corners, so the end triangles
        // slope.
        Point3D ridgeL = apex - fwd * setIn, ridgeR = apex + fwd * setIn;
        Quad(c0, c1, ridgeR, ridgeL);   // -right slope
        Quad(c3, ridgeL, ridgeR, c2);   // +right slope
        Tri(c0, ridgeL, c3);            // -fwd end
        Tri(c1, c2, ridgeR);            // +fwd end
    }

    /// <summary>A four-sided spire: a roof tapering to a point.</summary>
    public void Spire(Point3D baseCenter, double half, double height)
    {
        Point3D apex = baseCenter + Up * height;
        Point3D[] corner =
        {
            baseCenter + new Vector3D(-half, 0, -half),
            baseCenter + new Vector3D(half, 0, -half),
            baseCenter + new Vector3D(half, 0, half),
            baseCenter + new Vector3D(-half, 0, half),
        };
        for (int k = 0; k < 4; k++)
        {
            // Only the four sides are built. The spire has no base face.
            Tri(corner[k], apex, corner[(k + 1) % 4]);
        }
    }

    private static (Vector3D U, Vector3D V) Perpendiculars(Vector3D axis)
    {
        axis.Normalize();
        // Seeding with Up fails when the axis is near vertical, because the cross product tends to
        // zero. Past |Y| 0.9, X is used instead.
        Vector3D seed = Math.Abs(axis.Y) < 0.9 ? Up : new Vector3D(1, 0, 0);
        Vector3D u = Vector3D.CrossProduct(axis, seed);
        u.Normalize();
        Vector3D v = Vector3D.CrossProduct(axis, u);
        v.Normalize();
        return (u, v);
    }

    /// <summary>
    /// The mesh uses this builder's own collections, and freezing it freezes them too, so call this
    /// only after every shape has been added.
    /// </summary>
    public MeshGeometry3D Mesh()
    {
        var m = new MeshGeometry3D { Positions = _pos, TriangleIndices = _idx };
        if (_tex.Count == _pos.Count)
        {
            m.TextureCoordinates = _tex;
        }
        m.Freeze();
        return m;
    }

    /// <summary>
    /// Same as Mesh. twoSided puts the material on the back faces too, for thin walls that can be
    /// seen from both sides.
    /// </summary>
    public GeometryModel3D Build(Material material, bool twoSided)
    {
        var m = new MeshGeometry3D { Positions = _pos, TriangleIndices = _idx };
        if (_tex.Count == _pos.Count)
        {
            m.TextureCoordinates = _tex;
        }
        m.Freeze();
        var gm = new GeometryModel3D(m, material);
        if (twoSided)
        {
            gm.BackMaterial = material;
        }
        gm.Freeze();
        return gm;
    }
}

/// <summary>One mesh per colour, so a whole layout stays a handful of models.</summary>
public sealed class MeshSet
{
    // glow = self-lit (an emissive material), so it blooms under any light the way the lights do
    private readonly Dictionary<(Color Color, bool TwoSided, bool Glow), MeshBuilder> _meshes = new();
    private readonly Dictionary<Brush, MeshBuilder> _textured = new();

    /// <summary>
    /// The key also holds the sided and glow flags, so one colour asked for with different flags
    /// gets separate meshes.
    /// </summary>
    public MeshBuilder this[Color color, bool twoSided = true, bool emissive = false]
    {
        get
        {
            var key = (color, twoSided, emissive);
            if (!_meshes.TryGetValue(key, out MeshBuilder? builder))
            {
                _meshes[key] = builder = new MeshBuilder();
            }
            return builder;
        }
    }

    public MeshBuilder this[uint rgb, bool twoSided = true, bool emissive = false] =>
        this[Paint.Rgb(rgb), twoSided, emissive];

    /// <summary>The amount of vertices each mesh has now, to diff against later.</summary>
    public Dictionary<MeshBuilder, int> Mark()
    {
        // A snapshot of the current vertex count for each builder that exists now.
        return _meshes.Values.Concat(_textured.Values).ToDictionary(m => m, m => m.Positions.Count);
    }

    /// <summary>Every vertex added since <see cref="Mark"/>: used to see how tall a car body is.</summary>
    public IEnumerable<Point3D> Since(Dictionary<MeshBuilder, int> mark)
    {
        foreach (MeshBuilder mesh in _meshes.Values.Concat(_textured.Values))
        {
            // A builder created after the mark is not in it, so all of its vertices count as new.
            int from = mark.TryGetValue(mesh, out int count) ? count : 0;
            for (int i = from; i < mesh.Positions.Count; i++)
            {
                yield return mesh.Positions[i];
            }
        }
    }

    /// <summary>A mesh drawn with a texture.</summary>
    public MeshBuilder Textured(Brush texture)
    {
        if (!_textured.TryGetValue(texture, out MeshBuilder? builder))
        {
            _textured[texture] = builder = new MeshBuilder();
        }
        return builder;
    }

    public Model3DGroup Build(bool freeze = true)
    {
        var group = new Model3DGroup();
        foreach ((var key, MeshBuilder mesh) in _meshes)
        {
            (Color color, bool twoSided, bool glow) = key;
            if (mesh.IsEmpty)
            {
                continue;
            }
            Material material;
            // Diffuse plus emissive: the surface still takes scene light but also shows its colour
            // with no light at all.
            if (glow)
            {
                var both = new MaterialGroup();
                both.Children.Add(new DiffuseMaterial(Paint.Brush(color)));
                both.Children.Add(new EmissiveMaterial(Paint.Brush(color)));
                material = both;
            }
            else
            {
                material = new DiffuseMaterial(Paint.Brush(color));
            }
            material.Freeze();
            group.Children.Add(mesh.Build(material, twoSided));
        }
        foreach ((Brush texture, MeshBuilder mesh) in _textured)
        {
            if (mesh.IsEmpty)
            {
                continue;
            }
            var material = new DiffuseMaterial(texture);
            material.Freeze();
            // Textured meshes are always one-sided.
            group.Children.Add(mesh.Build(material, twoSided: false));
        }
        // Pass false to keep the group changeable, for example to add children later.
        if (freeze)
        {
            group.Freeze();
        }
        return group;
    }
}
