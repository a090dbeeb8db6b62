using System.IO;
using UnityEngine;
using UnityEngine.AI;

namespace Personify.Editor.World;

/// <summary>Ground truth for the editor's terrain clicks.</summary>
/// <remarks><para>The grid is sampled from the live world. For each cell a ray is cast down from far above,
/// and the highest hit that lies on the NavMesh gives the cell's height.</para><para>File format: int magic,
/// float minX, minZ, cell, int w, h, then w*h floats row by row with NaN for non-walkable cells.</para></remarks>
public sealed class NavGround {
    /// <summary>
    /// Load rejects files whose first int differs from this.
    /// </summary>
    private const int Magic = 0x4E415648;
    public const float DefaultCell = 2f;
    private const float RayTop = 150f;
    private const float RayLength = 300f;
    private const float SnapTolerance = 1.2f;
    // how far TryNearest will look for walkable ground when the clicked cell has none
    private const int SearchCells = 6;

    private readonly float _minX, _minZ, _cell;
    private readonly int _w, _h;
    private readonly float[] _y;
    public int Width => _w;
    public int Height => _h;
    public int WalkableCells { get; }

    private NavGround(float minX, float minZ, float cell, int w, int h, float[] y) {
        _minX = minX;
        _minZ = minZ;
        _cell = cell;
        _w = w;
        _h = h;
        _y = y;
        var n = 0;
        foreach (var v in y) {
            if (!float.IsNaN(v)) {
                n++;
            }
        }
        WalkableCells = n;
    }

    /// <summary>Builds the grid from the live world. A coroutine, because a full map is tens of thousands of rays.</summary>
    public static System.Collections.IEnumerator Sample(float minX, float minZ, float maxX, float maxZ, float cell, System.Action<NavGround> done) {
        // A 1001 m span with 2 m cells gives 501 columns. Max keeps at least one cell when the
        // span is empty or negative.
        var w = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / cell));
        var h = Mathf.Max(1, Mathf.CeilToInt((maxZ - minZ) / cell));
        var y = new float[w * h];
        var started = Time.realtimeSinceStartup;
        // Aims at about 4000 rays per frame. With w = 500 this gives 8 rows per frame; if w
        // exceeds 4000, it gives one row per frame.
        var rowsPerFrame = Mathf.Max(1, 4000 / w);
        for (var row = 0; row < h; row++) {
            var z = minZ + (row + 0.5f) * cell;
            for (var col = 0; col < w; col++) {
                y[row * w + col] = SampleAt(minX + (col + 0.5f) * cell, z);
            }
            // Yields after every full batch. A final partial batch finishes without yielding.
            if (row % rowsPerFrame == rowsPerFrame - 1) {
                yield return null;
            }
        }
        var grid = new NavGround(minX, minZ, cell, w, h, y);
        Core.Log?.Msg($"[world] ground sampled: {w}x{h} cells of {cell} m, {grid.WalkableCells} walkable, {Time.realtimeSinceStartup - started:0.0} s.");
        // The callback gets null when no cell is walkable.
        done(grid.WalkableCells > 0 ? grid : null);
    }

    private static float SampleAt(float x, float z) {
        var hits = Physics.RaycastAll(new Vector3(x, RayTop, z), Vector3.down, RayLength, ~0, QueryTriggerInteraction.Ignore);
        if (hits == null || hits.Length == 0) {
            return float.NaN;
        }
        // highest hit first
        var sorted = new RaycastHit[hits.Length];
        for (var i = 0; i < sorted.Length; i++) {
            sorted[i] = hits[i];
        }
        // Sorts by descending height, so the first accepted hit is the highest walkable one.
        System.Array.Sort(sorted, (a, b) => b.point.y.CompareTo(a.point.y));
        foreach (var hit in sorted) {
            // A hit counts only if NavMesh has a point within 1.5 m and that point lies within 1.2
            // m of the ray horizontally.
            if (NavMesh.SamplePosition(hit.point, out var nav, 1.5f, ~0) && (nav.position - new Vector3(x, nav.position.y, z)).sqrMagnitude <= SnapTolerance * SnapTolerance) {
                return nav.position.y;
            }
        }
        return float.NaN;
    }

    /// <summary>The height at a point, or the nearest walkable cell if this one is not on the mesh. False with nothing walkable within SearchCells.</summary>
    public bool TryNearest(float x, float z, out UnityEngine.Vector3 hit) {
        hit = default;
        var col = Mathf.FloorToInt((x - _minX) / _cell);
        var row = Mathf.FloorToInt((z - _minZ) / _cell);
        if (!float.IsNaN(At(col, row))) {
            hit = new UnityEngine.Vector3(x, At(col, row), z);
            return true;
        }
        var best = float.MaxValue;
        for (var radius = 1; radius <= SearchCells; radius++) {
            for (var c = col - radius; c <= col + radius; c++) {
                for (var r = row - radius; r <= row + radius; r++) {
                    // Visits only cells exactly on this ring's boundary, so inner rings are not
                    // checked twice.
                    if (System.Math.Max(System.Math.Abs(c - col), System.Math.Abs(r - row)) != radius) {
                        continue;
                    }
                    var y = At(c, r);
                    if (float.IsNaN(y)) {
                        continue;
                    }
                    var px = _minX + (c + 0.5f) * _cell;
                    var pz = _minZ + (r + 0.5f) * _cell;
                    var d = (px - x) * (px - x) + (pz - z) * (pz - z);
                    if (d < best) {
                        best = d;
                        hit = new UnityEngine.Vector3(px, y, pz);
                    }
                }
            }
            // Stops at the first ring holding any walkable cell and returns the closest cell
            // centre in it.
            if (best < float.MaxValue) {
                return true;
            }
        }
        return false;
    }

    /// <summary>Walkable at exactly that point.</summary>
    public bool IsWalkable(float x, float z) => !float.IsNaN(At(Mathf.FloorToInt((x - _minX) / _cell), Mathf.FloorToInt((z - _minZ) / _cell)));

    /// <summary>
    /// Outside the grid reads as NaN, so edge searches and clicks off the map count as
    /// non-walkable.
    /// </summary>
    private float At(int col, int row) => col >= 0 && row >= 0 && col < _w && row < _h ? _y[row * _w + col] : float.NaN;

    public void Save(string file) {
        using var fs = File.Create(file);
        using var bw = new BinaryWriter(fs);
        bw.Write(Magic);
        bw.Write(_minX);
        bw.Write(_minZ);
        bw.Write(_cell);
        bw.Write(_w);
        bw.Write(_h);
        // Row-major order must match Load and the row * w + col index in At.
        foreach (var v in _y) {
            bw.Write(v);
        }
    }

    public static NavGround? Load(string file) {
        if (!File.Exists(file)) {
            Core.Log?.Warning("[world] ground.bin is missing - map clicks keep a flat height.");
            return null;
        }
        try {
            using var fs = File.OpenRead(file);
            using var br = new BinaryReader(fs);
            if (br.ReadInt32() != Magic) {
                Core.Log?.Warning("[world] ground.bin has an unknown format.");
                return null;
            }
            var minX = br.ReadSingle();
            var minZ = br.ReadSingle();
            var cell = br.ReadSingle();
            var w = br.ReadInt32();
            var h = br.ReadInt32();
            // Rejects non-positive sizes, grids over 4,000,000 cells and a non-positive cell,
            // since every lookup divides by the cell.
            if (w <= 0 || h <= 0 || w * h > 4_000_000 || cell <= 0) {
                Core.Log?.Warning("[world] ground.bin is damaged.");
                return null;
            }
            var y = new float[w * h];
            for (var i = 0; i < y.Length; i++) {
                y[i] = br.ReadSingle();
            }
            return new NavGround(minX, minZ, cell, w, h, y);
        } catch (System.Exception e) {
            Core.Log?.Warning("[world] reading ground.bin failed: " + e.Message);
            return null;
        }
    }
}
