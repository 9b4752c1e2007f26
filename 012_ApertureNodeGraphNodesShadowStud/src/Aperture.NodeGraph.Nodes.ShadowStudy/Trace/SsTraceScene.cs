namespace Aperture.NodeGraph.Nodes.ShadowStudy.Trace;

/// <summary>
/// Flat triangle soup the CPU tracer builds its BVH over.
///
/// Each triangle carries
/// <list type="bullet">
/// <item>a tag that retags a hit back to the caster that owns it, or
/// <see cref="NonCasterTag"/>;</item>
/// <item>two independent filters, receives and occludes;</item>
/// <item>a visibility class: normal, cutaway or ghost.</item>
/// </list>
/// Arrays over objects, and plain doubles for the vertices.
/// </summary>
public sealed class SsTraceScene
{
    /// <summary>Tag for geometry that must occlude but never own a mask, such as ground.</summary>
    public const short NonCasterTag = -1;

    /// <summary>
    /// Triangle i occupies [9i, 9i+9): A, B, then C as xyz.
    /// </summary>
    private double[] _verts;      // 9 * TriangleCount, Vertex3 layout
    private short[] _tags;        // caster ordinal, or NonCasterTag
    private byte[] _receives;
    private byte[] _occludes;
    /// <summary>
    /// Holds the visibility class (0, 1 or 2), not a boolean.
    /// </summary>
    private byte[] _ghost;        // per-tri visibility class 0=normal 1=cutaway 2=ghost
    /// <summary>
    /// Both flags only ever turn on; nothing in this class clears them.
    /// </summary>
    private bool _anyGhost;       // true once any ghost tri is appended
    private bool _anyCutaway;     // true once any cutaway or ghost tri is appended
    private int _count;

    /// <summary>True once any ghost triangle has been appended.</summary>
    public bool AnyGhost { get => _anyGhost; }

    /// <summary>True once any cutaway or ghost triangle has been appended.</summary>
    public bool AnyCutaway { get => _anyCutaway; }

    // Scene AABB accumulated during AppendRaw/AddTriangle.
    private double _minX = double.PositiveInfinity;
    private double _minY = double.PositiveInfinity;
    private double _minZ = double.PositiveInfinity;
    private double _maxX = double.NegativeInfinity;
    private double _maxY = double.NegativeInfinity;
    private double _maxZ = double.NegativeInfinity;
    /// <summary>
    /// A frozen diagonal is never negative, so any value &gt;= 0 means MarkContentBounds has run.
    /// </summary>
    private double _contentDiagonal = -1.0;    // negative = unset
    /// <summary>
    /// Ghost wins when both ghost and cutaway are set.
    /// </summary>
    private static byte VisibilityClass(bool ghost, bool cutaway) =>
        ghost ? (byte)2 : (cutaway ? (byte)1 : (byte)0);

    public SsTraceScene(int capacityTriangles = 1024)
    {
        // Zero or negative capacity becomes 1, so the arrays are never empty.
        int cap = Math.Max(1, capacityTriangles);
        _verts = new double[cap * 9];
        _tags = new short[cap];
        _receives = new byte[cap];
        _occludes = new byte[cap];
        _ghost = new byte[cap];
    }

    public int TriangleCount => _count;

    /// <summary>
    /// Returns the backing array: its length is capacity * 9, so callers must stop at
    /// TriangleCount. Grow replaces the array, so a reference taken before an append can go stale.
    /// </summary>
    public double[] Vertices => _verts;  // 9 * TriangleCount, Vertex3 layout
    public short[] Tags => _tags;       // caster ordinal, or NonCasterTag

    public byte[] Receives => _receives;
    public byte[] Occludes => _occludes;
    public byte[] Ghost => _ghost;   // per-tri visibility class 0=normal 1=cutaway 2=ghost

    public double MinX => _minX;
    public double MinY => _minY;
    public double MinZ => _minZ;
    public double MaxX => _maxX;
    public double MaxY => _maxY;
    public double MaxZ => _maxZ;
    // Diagonal of this scene's AABB; 0 if the scene is empty.
    public double Diagonal
    {
        get
        {
            // Empty bounds are inverted infinities whose difference squares to infinity; 0 is
            // returned instead.
            if (_count == 0) return 0.0;
            double dx = _maxX - _minX;
            double dy = _maxY - _minY;
            double dz = _maxZ - _minZ;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    public double ContentDiagonal => _contentDiagonal >= 0.0 ? _contentDiagonal : Diagonal;   // = Diagonal before MarkContentBounds

    /// <summary>Freezes the content diagonal at the current scene bounds.</summary>
    public void MarkContentBounds() => _contentDiagonal = Diagonal;

    /// <summary>Append one triangle.
    /// <paramref name="receives"/>/<paramref name="occludes"/> are copied verbatim.</summary>
    public void AddTriangle(
        double ax, double ay, double az,
        double bx, double by, double bz,
        double cx, double cy, double cz,
        short tag,
        bool receives = true,
        bool occludes = true,
        bool ghost = false,
        bool cutaway = false)
    {
        // _tags.Length is the shared capacity of all five per-triangle arrays.
        if (_count == _tags.Length) Grow();

        int b = _count * 9;
        _verts[b + 0] = ax; _verts[b + 1] = ay; _verts[b + 2] = az;
        _verts[b + 3] = bx; _verts[b + 4] = by; _verts[b + 5] = bz;
        _verts[b + 6] = cx; _verts[b + 7] = cy; _verts[b + 8] = cz;

        _tags[_count] = tag;
        _receives[_count] = (byte)(receives ? 1 : 0);
        _occludes[_count] = (byte)(occludes ? 1 : 0);
        _ghost[_count] = VisibilityClass(ghost, cutaway);
        if (ghost) _anyGhost = true;                  // any ghost tri appended
        if (ghost || cutaway) _anyCutaway = true;     // cutaway or ghost

        _count++;
        Extend(ax, ay, az);
        Extend(bx, by, bz);
        Extend(cx, cy, cz);
    }

    /// <summary>
    /// Bulk-copy an already-triangulated 9-doubles-per-tri block.
    ///
    /// One tag, receives/occludes pair and visibility class is shared by the whole block.
    /// </summary>
    public void AppendRaw(double[] verts, int triangleCount, short tag, bool receives, bool occludes, bool ghost = false, bool cutaway = false)
    {
        // An empty block changes nothing, not even the ghost and cutaway flags.
        if (triangleCount <= 0) return;

        while (_count + triangleCount > _tags.Length) Grow();

        // Copies from index 0 of verts, which must hold at least triangleCount * 9 doubles.
        Array.Copy(verts, 0, _verts, _count * 9, triangleCount * 9);

        byte recv = (byte)(receives ? 1 : 0);
        byte occ = (byte)(occludes ? 1 : 0);
        byte vis = VisibilityClass(ghost, cutaway);
        if (ghost) _anyGhost = true;
        if (ghost || cutaway) _anyCutaway = true;
        for (int i = 0; i < triangleCount; i++)
        {
            _tags[_count + i] = tag;
            _receives[_count + i] = recv;
            _occludes[_count + i] = occ;
            _ghost[_count + i] = vis;
        }

        // Grow the scene bounds by every copied vertex.
        int end = (_count + triangleCount) * 9;
        // Reads the copied range from the scene's own array, not from the source.
        for (int i = _count * 9; i < end; i += 3)
        {
            Extend(_verts[i], _verts[i + 1], _verts[i + 2]);
        }
        _count += triangleCount;
    }

    /// <summary>
    /// <see cref="AppendRaw(double[], int, short, bool, bool, bool, bool)"/> minus the per-
    /// vertex Extend loop, for callers that already know the block's bounds, such as
    /// <see cref="SsTracePartCache"/>.
    ///
    /// The caller's bounds must be exact, not conservative: <see cref="MaxX"/> and friends
    /// would otherwise differ from what the per-vertex loop produces.
    /// </summary>
    public void AppendRaw(
        double[] verts, int triangleCount, short tag, bool receives, bool occludes,
        double minX, double minY, double minZ, double maxX, double maxY, double maxZ,
        bool ghost = false, bool cutaway = false)
    {
        // An empty block changes nothing, including the flags and the bounds.
        if (triangleCount <= 0) return;

        while (_count + triangleCount > _tags.Length) Grow();

        Array.Copy(verts, 0, _verts, _count * 9, triangleCount * 9);

        byte recv = (byte)(receives ? 1 : 0);
        byte occ = (byte)(occludes ? 1 : 0);
        byte vis = VisibilityClass(ghost, cutaway);
        if (ghost) _anyGhost = true;
        if (ghost || cutaway) _anyCutaway = true;
        for (int i = 0; i < triangleCount; i++)
        {
            _tags[_count + i] = tag;
            _receives[_count + i] = recv;
            _occludes[_count + i] = occ;
            _ghost[_count + i] = vis;
        }

        _count += triangleCount;

        // Extending by the two corners gives the same scene bounds as the per-vertex loop.
        Extend(minX, minY, minZ);
        // Extend tests each coordinate against both min and max, so the two corners widen every
        // axis correctly.
        Extend(maxX, maxY, maxZ);
    }

    /// <summary>Face normal of triangle <paramref name="tri"/> (unnormalized,
    /// right-hand: `cross(B - A, C - A)`).</summary>
    public void GetNormal(int tri, out double nx, out double ny, out double nz)
    {
        // tri is not checked against TriangleCount; slots past it hold stale or zero data.
        int b = tri * 9;
        double e1x = _verts[b + 3] - _verts[b + 0];
        double e1y = _verts[b + 4] - _verts[b + 1];
        double e1z = _verts[b + 5] - _verts[b + 2];
        double e2x = _verts[b + 6] - _verts[b + 0];
        double e2y = _verts[b + 7] - _verts[b + 1];
        double e2z = _verts[b + 8] - _verts[b + 2];

        // The length is twice the triangle's area and zero for a degenerate one. Example:
        // A(0,0,0), B(1,0,0), C(0,1,0) gives (0,0,1).
        nx = e1y * e2z - e1z * e2y;
        ny = e1z * e2x - e1x * e2z;
        nz = e1x * e2y - e1y * e2x;
    }

    private void Extend(double x, double y, double z)
    {
        // A NaN coordinate never extends the bounds, since every comparison with it is false.
        if (x < _minX) _minX = x;
        if (x > _maxX) _maxX = x;
        if (y < _minY) _minY = y;
        if (y > _maxY) _maxY = y;
        if (z < _minZ) _minZ = z;
        if (z > _maxZ) _maxZ = z;
    }

    private void Grow()
    {
        // Doubling keeps appends amortized constant. Example: 4096 triangles grow to 8192, that is
        // 73,728 doubles.
        int next = Math.Max(1, _tags.Length) * 2;
        // All five arrays are resized together so that one capacity holds for all of them.
        Array.Resize(ref _verts, next * 9);
        Array.Resize(ref _tags, next);
        Array.Resize(ref _receives, next);
        Array.Resize(ref _occludes, next);
        Array.Resize(ref _ghost, next);
    }
}
