/*
 * Two independent checks on collision data. Analyze walks a collision mesh and returns findings:
 * bad indices, duplicate or degenerate faces, small or steep faces, and open edges. Given a visual
 * mesh, it also flags collision vertices far from visible geometry, using a median-split box tree
 * over the visual triangles and an exact point-to-triangle distance. Validate reads the COL_ and
 * SPECIAL_OBJECT calls in source order as a state machine from COL_INIT to COL_END. It throws
 * InvalidDataException on the first count, width, index or range mismatch, then hands off to
 * SpecialObjectFormats.Validate.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using OpenTK.Mathematics;
using Sm64DecompLevelViewer.Models;
namespace Sm64DecompLevelViewer.Services
{
// Source validation is intentionally separate: diagnostics help artists inspect
// imported collision, while validation protects the write transaction.
public static class CollisionDiagnostics
{
    /// <summary>
    /// Findings are appended in a fixed order: per-triangle checks in triangle order, then boundary
    /// edges, then visual distance per vertex. The second index is a vertex index, or -1 when the
    /// finding is about a whole triangle.
    /// </summary>
    public static List<CollisionFinding> Analyze(CollisionMesh mesh, VisualMesh? visual, CollisionDiagnosticSettings settings, System.Threading.CancellationToken cancel = default)
    {
        if (!double.IsFinite(settings.SmallArea) || settings.SmallArea < 0 || !double.IsFinite(settings.SteepDegrees) || settings.SteepDegrees < 0 || settings.SteepDegrees > 90 || !double.IsFinite(settings.VisualDistance) || settings.VisualDistance < 0)
            throw new ArgumentException("Diagnostic thresholds must be finite and nonnegative; slope must be 0 to 90 degrees.");
        var findings = new List<CollisionFinding>();
        // Holds each triangle's vertex ids sorted and joined, so (5,9,2) and (2,5,9) both become
        // "2,5,9" and count as duplicates regardless of winding.
        var seen = new HashSet<string>();
        // Maps each undirected edge, keyed with the smaller index first, to every triangle that
        // uses it.
        var edges = new Dictionary<(int,int), List<int>>();
        Vector3 P(int i) { var v = mesh.Vertices[i]; return new((float)v.X, (float)v.Y, (float)v.Z); }
        for (int i = 0; i < mesh.Triangles.Count; i++)
        {
            cancel.ThrowIfCancellationRequested();
            var t = mesh.Triangles[i]; var ids = new[] { t.V1, t.V2, t.V3 };
            // A triangle with an out-of-range index skips every later check, including edge
            // counting, because P would throw on it.
            if (ids.Any(v => v < 0 || v >= mesh.Vertices.Count)) { findings.Add(new("invalid index", i, -1, "Triangle references a missing vertex")); continue; }
            var key = string.Join(",", ids.OrderBy(v => v)); if (!seen.Add(key)) findings.Add(new("duplicate", i, -1, "Same vertex set as an earlier triangle; winding and surface may differ"));
            // The cross product's length is twice the triangle's area, and its direction is the
            // face normal from the V1, V2, V3 winding.
            var n = Vector3.Cross(P(t.V2) - P(t.V1), P(t.V3) - P(t.V1)); double area = n.Length / 2f;
            if (area < 1e-08) findings.Add(new("degenerate", i, -1, "Triangle has zero area")); else {
                if (area < settings.SmallArea) findings.Add(new("small triangle", i, -1, $"Area {area:0.###} square world units"));
                // Angle between the normal and +Y; for example a normal (0,1,1) gives 1/√2, so 45
                // degrees.
                double slope = Math.Acos(Math.Clamp(n.Y / n.Length, -1f, 1f)) * 180 / Math.PI;
                // Only faces whose normal points upward are tested, so walls (n.Y of 0) and
                // ceilings are never reported as steep.
                if (n.Y > 0 && slope > settings.SteepDegrees) findings.Add(new("steep surface", i, -1, $"Upward-facing slope {slope:0.##} degrees"));
            }
            // Edges with equal endpoints are skipped, but degenerate triangles with distinct ids
            // still register their edges.
            for (int e = 0; e < 3; e++) { int a = ids[e], b = ids[(e + 1) % 3]; if (a == b) continue; var k = (Math.Min(a, b), Math.Max(a, b)); if (!edges.TryGetValue(k, out var list)) edges[k] = list = new(); list.Add(i); }
        }
        // An edge used by exactly one triangle is open. Duplicate triangles share all their edges,
        // so they never produce gaps here.
        foreach (var edge in edges.Where(e => e.Value.Count == 1)) findings.Add(new("possible gap", edge.Value[0], -1, $"Boundary edge {edge.Key.Item1} to {edge.Key.Item2}; open boundaries can be intentional"));
        if (visual is not null)
        {
            var visualTris = new List<(Vector3 A, Vector3 B, Vector3 C)>();
            // Visual triangles with out-of-range indices are dropped silently rather than
            // reported.
            void Add(List<ModelVertex> v, List<ModelTriangle> t) { foreach (var tri in t) { var ids = new[] { tri.V1, tri.V2, tri.V3 }; if (ids.All(i => i >= 0 && i < v.Count)) visualTris.Add((new((float)v[tri.V1].X, (float)v[tri.V1].Y, (float)v[tri.V1].Z), new((float)v[tri.V2].X, (float)v[tri.V2].Y, (float)v[tri.V2].Z), new((float)v[tri.V3].X, (float)v[tri.V3].Y, (float)v[tri.V3].Z))); } }
            // When submeshes exist, only visible ones are used and the top-level vertex lists are
            // ignored.
            if (visual.SubMeshes.Count > 0) foreach (var s in visual.SubMeshes.Where(s => s.IsVisible)) Add(s.Vertices, s.Triangles); else Add(visual.Vertices, visual.Triangles);
            if (visualTris.Count > 0)
            {
                var tree = new SurfaceTree(visualTris.ToArray());
                // The reported triangle is the first one using the vertex, or -1 when no triangle
                // references it.
                for (int i = 0; i < mesh.Vertices.Count; i++) { cancel.ThrowIfCancellationRequested(); if (!tree.Near(P(i), (float)settings.VisualDistance)) findings.Add(new("possible visual mismatch", mesh.Triangles.FindIndex(t => t.V1 == i || t.V2 == i || t.V3 == i), i, $"Vertex farther than {settings.VisualDistance} units from visible geometry; intentional invisible collision is possible")); }
            }
        }
        return findings;
    }
    // High-triangle imports can contain tens of thousands of faces. Keeping
    // diagnostics in a spatial tree prevents one stale generation or visual mesh
    // from blocking the WPF UI on a quadratic vertex-triangle search.
    sealed class SurfaceTree
    {
        readonly Vector3 min, max; readonly SurfaceTree? left, right;
        readonly (Vector3 A, Vector3 B, Vector3 C)[]? leaves;
        /// <summary>
        /// Bounds cover every face. A node with 16 or fewer faces becomes a leaf; otherwise faces
        /// are sorted by centroid along the longest box axis and split at the median. Range slices
        /// copy the array, so each child sorts its own copy.
        /// </summary>
        public SurfaceTree((Vector3 A, Vector3 B, Vector3 C)[] faces)
        {
            // Only built with at least one face, so the inverted start bounds are always replaced.
            min = new(float.MaxValue); max = new(float.MinValue);
            foreach (var f in faces) { min = Vector3.ComponentMin(min, Vector3.ComponentMin(f.A, Vector3.ComponentMin(f.B, f.C))); max = Vector3.ComponentMax(max, Vector3.ComponentMax(f.A, Vector3.ComponentMax(f.B, f.C))); }
            if (faces.Length <= 16) { leaves = faces; return; }
            var size = max - min; int axis = size.X >= size.Y && size.X >= size.Z ? 0 : size.Y >= size.Z ? 1 : 2;
            // Summing the three corners is three times the centroid, which gives the same ordering
            // without dividing.
            Array.Sort(faces, (a, b) => { var pa = a.A + a.B + a.C; var pb = b.A + b.B + b.C; return pa[axis].CompareTo(pb[axis]); });
            left = new(faces[..(faces.Length / 2)]); right = new(faces[(faces.Length / 2)..]);
        }
        public bool Near(Vector3 p, float distance)
        {
            // Distance from p to the node's box is a lower bound for every face inside, so a box
            // beyond the limit prunes the whole subtree.
            if ((p - Vector3.Clamp(p, min, max)).LengthSquared > distance * distance) return false;
            return leaves is null ? left!.Near(p, distance) || right!.Near(p, distance)
                : leaves.Any(f => DistanceSquared(p, f.A, f.B, f.C) <= distance * distance);
        }
    }
    /// <summary>
    /// Returns the squared distance from p to the filled triangle, so callers compare it against a
    /// squared limit.
    /// </summary>
    public static float DistanceSquared(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        // Projects p onto segment x–y, clamping the parameter to the ends; a zero-length segment
        // uses x.
        float Segment(Vector3 x, Vector3 y){var d=y-x;float t=d.LengthSquared==0?0:Math.Clamp(Vector3.Dot(p-x,d)/d.LengthSquared,0f,1f);return (p-(x+t*d)).LengthSquared;}
        // Use the true triangular surface distance, not only its boundary. A
        // visual vertex above the middle of a collision face is still nearby.
        var n = Vector3.Cross(b-a,c-a); if(n.LengthSquared<1e-12f) return Math.Min(Segment(a,b),Math.Min(Segment(b,c),Segment(c,a)));
        // q is p projected onto the triangle's plane. Each c value is positive when q lies on the
        // inner side of one edge for this winding, so all three nonnegative means q is inside or
        // on the boundary.
        var q=p-n*(Vector3.Dot(p-a,n)/n.LengthSquared); float c0=Vector3.Dot(Vector3.Cross(b-a,q-a),n),c1=Vector3.Dot(Vector3.Cross(c-b,q-b),n),c2=Vector3.Dot(Vector3.Cross(a-c,q-c),n);
        return (c0>=0&&c1>=0&&c2>=0)?(p-q).LengthSquared:Math.Min(Segment(a,b),Math.Min(Segment(b,c),Segment(c,a)));
    }
}
public static class CollisionSourceValidation
{
    // Surfaces whose triangles carry a fourth force argument and therefore
    // must be written with COL_TRI_SPECIAL.
    public static bool HasForce(string name) => name is "SURFACE_0004" or "SURFACE_FLOWING_WATER" or "SURFACE_DEEP_MOVING_QUICKSAND" or "SURFACE_SHALLOW_MOVING_QUICKSAND" or "SURFACE_INSTANT_MOVING_QUICKSAND" or "SURFACE_MOVING_QUICKSAND" or "SURFACE_HORIZONTAL_WIND";
    /// <summary>
    /// Accepts invariant decimal or 0x-prefixed hex; anything else, such as a macro or arithmetic,
    /// throws rather than guessing a value.
    /// </summary>
    static int Number(string text)
    {
        if (int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int number)) return number;
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && int.TryParse(text[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out number)) return number;
        throw new InvalidDataException($"Unsupported collision expression: {text}. Keep the original source until this expression can be evaluated safely.");
    }
    public static void Validate(string source, string path)
    {
        var calls = CSourceCalls.Read(source, n => n.StartsWith("COL_", StringComparison.Ordinal) || n.StartsWith("SPECIAL_OBJECT", StringComparison.Ordinal));
        // Declared vertex, water and special counts start at -1, so a record arriving before its
        // INIT fails the later count checks.
        bool active = false; int declaredVertices = -1, vertices = 0, remaining = 0, water = -1, special = -1; string? surface = null;
        // Runs whenever a surface group ends; the previous group must have consumed exactly its
        // declared triangle count.
        void FinishSurfaces() { if (surface is not null && remaining != 0) throw new InvalidDataException($"{surface} triangle count is incorrect ({remaining} records missing). Saving this collision would corrupt the terrain stream."); surface = null; }
        void FinishSpecial() { if (special > 0) throw new InvalidDataException("COL_SPECIAL_INIT count does not match its object records."); }
        // N parses argument text via Number, so any unparseable argument aborts validation.
        foreach (var call in calls) { string A(int index) => call.Argument(source, index); int N(int index) => Number(A(index));
            switch (call.Name)
            {
                // A second COL_INIT before COL_END is rejected; otherwise all counters reset for
                // the new block.
                case "COL_INIT": if (active) throw new InvalidDataException("Collision block has no COL_END."); active = true; declaredVertices = -1; vertices = remaining = 0; water = special = -1; surface = null; break;
                // Commands outside an active block are ignored here and in the cases below.
                case "COL_VERTEX_INIT": if (!active) break; declaredVertices = N(0); if (declaredVertices < 0 || declaredVertices > 32767) throw new InvalidDataException("Invalid collision vertex count."); break;
                // Allows -32767 to 32767; the widening to long keeps Math.Abs of int.MinValue from
                // overflowing.
                case "COL_VERTEX": if (!active) break; if (call.Arguments.Count != 3) throw new InvalidDataException("Invalid collision vertex."); for (int i = 0; i < 3; i++) { if (Math.Abs((long)N(i)) > 32767) throw new InvalidDataException("Collision vertex exceeds the signed 16-bit coordinate range."); } vertices++; break;
                // Every declared vertex must already be listed before the first triangle group
                // opens.
                case "COL_TRI_INIT": if (!active) break; FinishSurfaces(); if (declaredVertices != vertices) throw new InvalidDataException("COL_VERTEX_INIT count does not match its vertices."); surface = A(0); remaining = N(1); if (remaining < 0) throw new InvalidDataException("Negative collision triangle count."); break;
                // Post-decrement: with a count of 2, the first two triangles pass (2→1, 1→0) and a
                // third fails at 0. Force surfaces must use COL_TRI_SPECIAL with four arguments;
                // all other surfaces must use COL_TRI with three.
                case "COL_TRI_SPECIAL" or "COL_TRI": if (!active) break; if (surface is null || remaining-- <= 0) throw new InvalidDataException("Collision has more triangles than declared."); int requiredArgs = HasForce(surface) ? 4 : 3; if (call.Arguments.Count != requiredArgs || (call.Name == "COL_TRI_SPECIAL") != HasForce(surface)) throw new InvalidDataException($"Wrong collision command width for {surface}; the game would read subsequent commands as triangle data."); for (int i = 0; i < 3; i++) { if (N(i) < 0 || N(i) >= vertices) throw new InvalidDataException("Collision triangle references a missing vertex."); } break;
                case "COL_TRI_STOP": if (!active) break; FinishSurfaces(); if (vertices != declaredVertices) throw new InvalidDataException("Collision vertex count mismatch."); break;
                // Closes any earlier special list before starting a new count.
                case "COL_SPECIAL_INIT": if (!active) break; FinishSurfaces(); FinishSpecial(); special = N(0); break;
                case "SPECIAL_OBJECT" or "SPECIAL_OBJECT_WITH_YAW" or "SPECIAL_OBJECT_WITH_YAW_AND_PARAM": if (!active) break; if (special-- <= 0) throw new InvalidDataException("More special objects than COL_SPECIAL_INIT declares."); break;
                case "COL_WATER_BOX_INIT": if (!active) break; FinishSpecial(); water = N(0); break;
                // Without COL_WATER_BOX_INIT, water is -1 and the first box throws.
                case "COL_WATER_BOX": if (!active) break; if (water-- <= 0 || call.Arguments.Count != 6) throw new InvalidDataException("Water box count or record is invalid."); break;
                case "COL_END": if (active) { FinishSurfaces(); FinishSpecial(); if (water > 0) throw new InvalidDataException("Water box count mismatch."); active = false; } break;
            }
        }
        if (active) throw new InvalidDataException("Collision block has no COL_END.");
        // Runs only after the whole collision structure has passed.
        SpecialObjectFormats.Validate(source, path);
    }
}
}
