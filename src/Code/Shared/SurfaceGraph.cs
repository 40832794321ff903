/*
 * Finds paths for crawling bodies over level geometry. SurfaceGraph splits space into 0.5-unit
 * cells grouped in 8×8×8 chunks. The first lookup of any cell builds its chunk with physics
 * queries, shifted by a root offset, and then caches it; ChunkBuildsThisTick counts those builds
 * for the owner. SurfacePathfinder runs A* over the 26 neighbours of each cell and asks the graph
 * whether two cells are linked, so a search can build chunks as it goes. A found path comes back
 * as points in the graph's offset-free frame, each cell centre pushed off its surface by the body
 * radius.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Code.Shared
{
    // Sparse voxel grid of surface cells for crawlers. A cell is a surface cell when its center
    // is empty, solid geometry lies within reach, and a probe ray finds a normal. Chunks are
    // built on first use and cached.
    public sealed class SurfaceGraph
    {
        public const float CellSize = 0.5f;
        public const int ChunkCells = 8;
        private const int CellsPerChunk = ChunkCells * ChunkCells * ChunkCells;
        /// <summary>
        /// In world units, EmptyRadius is 0.15 and SolidRadius is 0.375, so a surface cell has
        /// clear space at its centre and geometry between those two distances.
        /// </summary>
        private const float EmptyRadius = CellSize * 0.3f;
        private const float SolidRadius = CellSize * 0.75f;
        /// <summary>
        /// A dot of -0.2 is an angle of about 101.5 degrees between normals.
        /// </summary>
        private const float OpposedNormalDot = -0.2f;

        // Faces and edges. Fixed for the whole process, built once.
        private static readonly Vector3[] ProbeDirections = BuildProbeDirections();
        private readonly int _layerMask;

        /// <summary>
        /// Keyed by Pack of the chunk coordinate; entries are never evicted.
        /// </summary>
        private readonly Dictionary<long, Chunk> _chunks = new Dictionary<long, Chunk>();

        /// <summary>
        /// Incremented for each chunk built and never reset in this class, so the owner must zero
        /// it to read it as a per-tick count.
        /// </summary>
        public int ChunkBuildsThisTick;
        /// <summary>
        /// Added to cell centres only for physics queries; cell coordinates and returned positions
        /// stay in the offset-free frame.
        /// </summary>
        private readonly Vector3 _rootOffset;

        private readonly PhysicsScene _scene;
        /// <summary>
        /// Only the overlap count is used, so four slots are enough to tell zero hits from some.
        /// </summary>
        private readonly Collider[] _overlaps = new Collider[4];

        public SurfaceGraph(PhysicsScene scene, Vector3 rootOffset, int layerMask)
        {
            _scene = scene;
            _rootOffset = rootOffset;
            _layerMask = layerMask;
        }

        /// <summary>
        /// Floors, so negative positions round down: x = -0.1 falls in cell -1, whose centre is
        /// -0.25.
        /// </summary>
        public static Vector3Int CellOf(Vector3 local) => new Vector3Int(
            Mathf.FloorToInt(local.x / CellSize),
            Mathf.FloorToInt(local.y / CellSize),
            Mathf.FloorToInt(local.z / CellSize));

        public static Vector3 CenterOf(Vector3Int cell) => new Vector3(
            (cell.x + 0.5f) * CellSize, (cell.y + 0.5f) * CellSize, (cell.z + 0.5f) * CellSize);

        /// <summary>
        /// Any lookup may build the cell's chunk first; a non-surface cell reports false with a
        /// zero normal.
        /// </summary>
        public bool TryGetCell(Vector3Int cell, out Vector3 normal)
        {
            var chunk = ChunkFor(cell);
            int i = IndexIn(cell);
            normal = chunk.Normal[i];
            return chunk.Surface[i];
        }

        /// <summary>
        /// Only the two cells' flags and normals are compared; nothing tests the space between
        /// them.
        /// </summary>
        public bool Linked(Vector3Int a, Vector3Int b)
        {
            if (!TryGetCell(a, out Vector3 na) || !TryGetCell(b, out Vector3 nb))
                return false;
            // Two surface cells link unless their normals point clearly opposite ways.
            return Vector3.Dot(na, nb) >= OpposedNormalDot;
        }

        // The closest surface cell to the body in its own frame, within a cube.
        public bool TryNearestSurfaceCell(Vector3 local, int searchRadius, out Vector3Int cell)
        {
            // Scans (2r+1)^3 cells, for example 125 for a radius of 2, and each lookup may build a
            // chunk; on equal distances the first candidate found is kept, and when none is found
            // the cell stays at start.
            var start = CellOf(local);
            cell = start;
            float best = float.MaxValue;
            for (int x = -searchRadius; x <= searchRadius; x++)
            for (int y = -searchRadius; y <= searchRadius; y++)
            for (int z = -searchRadius; z <= searchRadius; z++)
            {
                var candidate = start + new Vector3Int(x, y, z);
                if (!TryGetCell(candidate, out _))
                    continue;
                float d = (CenterOf(candidate) - local).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    cell = candidate;
                }
            }

            return best < float.MaxValue;
        }

        // Floor division, because (-1) / 8 is 0 and (-1) % 8 is -1.
        private static int FloorDiv(int value) => value < 0
            ? -(((-value) - 1) / ChunkCells) - 1
            : value / ChunkCells;

        // Index of a cell inside its chunk; x is the most significant axis.
        private static int IndexIn(Vector3Int cell)
        {
            // Subtracting the chunk origin keeps each axis in 0..7 for negative cells too: cell -1
            // has FloorDiv -1, so its local x is -1 + 8 = 7.
            int x = cell.x - FloorDiv(cell.x) * ChunkCells;
            int y = cell.y - FloorDiv(cell.y) * ChunkCells;
            int z = cell.z - FloorDiv(cell.z) * ChunkCells;
            // Same layout as the index computed in Build, so lookups and builds address the same
            // array slot.
            return (x * ChunkCells + y) * ChunkCells + z;
        }

        // Chunk coordinates are the cell coordinates divided by the chunk size. 21 bits per axis
        // is plus or minus a million chunks.
        private static long Pack(Vector3Int chunk) =>
            ((long)(chunk.x & 0x1FFFFF) << 42) | ((long)(chunk.y & 0x1FFFFF) << 21) | (chunk.z & 0x1FFFFF);

        private Chunk ChunkFor(Vector3Int cell)
        {
            // Example: cell x = 9 lies in chunk 1 at local 1, and cell x = -9 lies in chunk -2 at
            // local 7.
            var chunkCoord = new Vector3Int(FloorDiv(cell.x), FloorDiv(cell.y), FloorDiv(cell.z));
            long key = Pack(chunkCoord);
            if (_chunks.TryGetValue(key, out var chunk))
                return chunk;
            // The build is synchronous: up to two overlap tests for each of the 512 cells, plus 18
            // rays for every cell that passes both.
            chunk = Build(chunkCoord);
            _chunks[key] = chunk;
            ChunkBuildsThisTick++;
            return chunk;
        }

        private Chunk Build(Vector3Int chunkCoord)
        {
            var chunk = new Chunk();
            // The first cell of the chunk is the chunk coordinate times 8 on each axis.
            var origin = chunkCoord * ChunkCells;
            for (int x = 0; x < ChunkCells; x++)
            for (int y = 0; y < ChunkCells; y++)
            for (int z = 0; z < ChunkCells; z++)
            {
                var center = CenterOf(origin + new Vector3Int(x, y, z)) + _rootOffset;
                // The cell center must be empty, geometry must lie within the larger sphere,
                // and a probe ray must find a normal.
                if (_scene.OverlapSphere(center, EmptyRadius, _overlaps, _layerMask, QueryTriggerInteraction.Ignore) > 0)
                    continue;
                if (_scene.OverlapSphere(center, SolidRadius, _overlaps, _layerMask, QueryTriggerInteraction.Ignore) == 0)
                    continue;
                if (!TryNormal(center, out var normal))
                    continue;
                int i = (x * ChunkCells + y) * ChunkCells + z;
                chunk.Surface[i] = true;
                chunk.Normal[i] = normal;
            }

            return chunk;
        }

        // The nearest hit along the probe directions gives the normal.
        private bool TryNormal(Vector3 center, out Vector3 normal)
        {
            // The normal stays zero if no ray hits within SolidRadius; only the closest hit is
            // kept, and on equal distances the earlier direction wins.
            normal = Vector3.zero;
            float closest = float.MaxValue;
            foreach (var dir in ProbeDirections)
            {
                if (!_scene.Raycast(center, dir, out var hit, SolidRadius, _layerMask,
                        QueryTriggerInteraction.Ignore))
                    continue;
                if (hit.distance >= closest)
                    continue;
                closest = hit.distance;
                normal = hit.normal;
            }

            return closest < float.MaxValue;
        }

        // Face and edge directions: 18, corners left out.
        private static Vector3[] BuildProbeDirections()
        {
            var list = new System.Collections.Generic.List<Vector3>(18);
            for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++)
            for (int z = -1; z <= 1; z++)
            {
                int nonZero = (x != 0 ? 1 : 0) + (y != 0 ? 1 : 0) + (z != 0 ? 1 : 0);
                // The centre offset, with no non-zero axis, is skipped along with the corners,
                // leaving 6 face and 12 edge directions.
                if (nonZero == 1 || nonZero == 2)
                    list.Add(new Vector3(x, y, z).normalized);
            }

            return list.ToArray();
        }

        private sealed class Chunk
        {
            /// <summary>
            /// Flat arrays indexed like IndexIn; the defaults, false and a zero vector, mean the
            /// cell is not a surface cell.
            /// </summary>
            public readonly bool[] Surface = new bool[CellsPerChunk];
            public readonly Vector3[] Normal = new Vector3[CellsPerChunk];
        }
    }

    // Surface-grid A*: linked cells only, Euclidean heuristic. Returns false past a node budget.
    public static class SurfacePathfinder
    {
        // 26 neighbours, built once at class init.
        private static readonly Vector3Int[] Neighbours = BuildNeighbours();

        /// <summary>
        /// Diagonals are included, so a step has length 1, about 1.414 or about 1.732 cells.
        /// </summary>
        private static Vector3Int[] BuildNeighbours()
        {
            var list = new System.Collections.Generic.List<Vector3Int>(26);
            for (int x = -1; x <= 1; x++)
            for (int y = -1; y <= 1; y++)
            for (int z = -1; z <= 1; z++)
            {
                if (x == 0 && y == 0 && z == 0)
                    continue;
                list.Add(new Vector3Int(x, y, z));
            }

            return list.ToArray();
        }

        // Cells are packed into longs, 21 bits per axis, for the dictionaries and the heap.
        private static long Key(Vector3Int cell) =>
            ((long)(cell.x & 0x1FFFFF) << 42) | ((long)(cell.y & 0x1FFFFF) << 21) | (cell.z & 0x1FFFFF);

        /// <summary>
        /// Inverse of Key for coordinates from -1048576 to 1048575; Sign21 restores the sign, so -1
        /// masks to 2097151, which is at least 2^20, and becomes 2097151 - 2097152 = -1.
        /// </summary>
        private static Vector3Int Unkey(long key) => new Vector3Int(
            Sign21((int)((key >> 42) & 0x1FFFFF)),
            Sign21((int)((key >> 21) & 0x1FFFFF)),
            Sign21((int)(key & 0x1FFFFF)));

        private static int Sign21(int value) => value >= (1 << 20) ? value - (1 << 21) : value;

        public static bool TryFindPath(SurfaceGraph graph, Vector3Int from, Vector3Int to,
            int nodeBudget, float bodyRadius, System.Collections.Generic.List<Vector3> path)
        {
            // Cleared first, so every false return leaves the list empty.
            path.Clear();
            // Both ends must be surface cells; these lookups may build their chunks.
            if (!graph.TryGetCell(from, out _) || !graph.TryGetCell(to, out _))
                return false;
            var open = new MinHeap();
            var cameFrom = new System.Collections.Generic.Dictionary<long, long>();
            var g = new System.Collections.Generic.Dictionary<long, float>();
            var closed = new System.Collections.Generic.HashSet<long>();
            long start = Key(from);
            long goal = Key(to);
            g[start] = 0f;
            // The start's priority is just its straight-line distance to the goal, since its cost
            // so far is zero.
            open.Push(start, Heuristic(from, to));
            int expanded = 0;
            while (open.Count > 0)
            {
                long current = open.Pop();
                // The goal is tested when popped, not when pushed, so the path found is the
                // cheapest, because the heuristic never exceeds the true cost.
                if (current == goal)
                {
                    Reconstruct(graph, cameFrom, current, bodyRadius, path);
                    return true;
                }

                // A cell can sit in the heap more than once after its cost improves; later stale
                // copies are dropped here.
                if (!closed.Add(current))
                    continue;
                // The budget counts distinct expanded cells: a budget of 500 fails when the 501st
                // cell is expanded.
                if (++expanded > nodeBudget)
                    return false;
                var currentCell = Unkey(current);
                float gCurrent = g[current];
                foreach (var delta in Neighbours)
                {
                    var next = currentCell + delta;
                    long nextKey = Key(next);
                    // Linked also rejects non-surface neighbours, and it builds chunks as the
                    // search reaches them.
                    if (closed.Contains(nextKey) || !graph.Linked(currentCell, next))
                        continue;
                    float step = delta.magnitude;
                    float tentative = gCurrent + step;
                    // Only a strictly cheaper route updates the parent and pushes again; on a tie
                    // the first parent is kept.
                    if (g.TryGetValue(nextKey, out float best) && tentative >= best)
                        continue;
                    g[nextKey] = tentative;
                    cameFrom[nextKey] = current;
                    open.Push(nextKey, tentative + Heuristic(next, to));
                }
            }

            // The open set is exhausted, so no chain of linked cells reaches the goal.
            return false;
        }

        /// <summary>
        /// Measured in cells like the step costs, so it never overestimates the remaining cost.
        /// </summary>
        private static float Heuristic(Vector3Int a, Vector3Int b) =>
            (a - b).magnitude;

        private static void Reconstruct(SurfaceGraph graph, System.Collections.Generic.Dictionary<long, long> cameFrom,
            long key, float bodyRadius, System.Collections.Generic.List<Vector3> path)
        {
            // Walk back from the goal, offsetting each cell center along its surface normal by
            // the body radius, then reverse.
            while (true)
            {
                var cell = Unkey(key);
                // Every cell on the path passed a surface check during the search, so this reads
                // its stored normal.
                graph.TryGetCell(cell, out var normal);
                path.Add(SurfaceGraph.CenterOf(cell) + normal * bodyRadius);
                // The out argument replaces key with the parent; the start has no entry, which
                // ends the walk.
                if (!cameFrom.TryGetValue(key, out key))
                    break;
            }

            // After the reversal the path runs from the start cell to the goal cell, both
            // included.
            path.Reverse();
        }

        // Binary min-heap ordered by priority.
        private sealed class MinHeap
        {
            private readonly System.Collections.Generic.List<(float priority, long key)> _items = new System.Collections.Generic.List<(float, long)>();
            public int Count => _items.Count;

            /// <summary>
            /// Sift up: for example, pushing priority 1 under a root of priority 3 swaps it up to
            /// index 0.
            /// </summary>
            public void Push(long key, float priority)
            {
                _items.Add((priority, key));
                int i = _items.Count - 1;
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    if (_items[parent].priority <= _items[i].priority)
                        break;
                    (_items[parent], _items[i]) = (_items[i], _items[parent]);
                    i = parent;
                }
            }

            /// <summary>
            /// The caller must check Count first, because an empty heap throws on index 0; items
            /// with equal priorities come out in no set order.
            /// </summary>
            public long Pop()
            {
                long key = _items[0].key;
                int last = _items.Count - 1;
                // The last item moves to the root and sifts down; if it was the only item, the
                // heap is now empty and the loop stops at once.
                _items[0] = _items[last];
                _items.RemoveAt(last);
                int i = 0;
                while (true)
                {
                    int left = i * 2 + 1;
                    int right = left + 1;
                    int smallest = i;
                    if (left < _items.Count && _items[left].priority < _items[smallest].priority)
                        smallest = left;
                    if (right < _items.Count && _items[right].priority < _items[smallest].priority)
                        smallest = right;
                    if (smallest == i)
                        break;
                    (_items[i], _items[smallest]) = (_items[smallest], _items[i]);
                    i = smallest;
                }

                return key;
            }
        }
    }
}
