using Celeste;
using Celeste.Mod.evmeTor.EfficientRendering;
using Celeste.Mod.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using static Celeste.Mod.evmeTor.EfficientRendering.RenderTargets;

namespace Celeste.Mod.evmeTor.Backdrops
{
    /// <summary>
    /// Non-generic base, so hooks can call OnPlayerSpawn and OnTransitionEnd without knowing TNode.
    /// </summary>
    public abstract class ColorFieldBackdrop : Backdrop
    {
        internal abstract void OnPlayerSpawn(Player player);
        internal abstract void OnTransitionEnd(Level level, LevelData next, Vector2 direction);
    }

    public class ColorFieldBackdrop<TNode> : ColorFieldBackdrop
        where TNode : IColorFieldBackdropNode, new()
    {
        private static readonly Vector2 screenDimensions = new(320f, 180f);

        /// <summary>
        /// 320 / 80 = 4 pixels per node, so 80x45 nodes cover one 320x180 screen.
        /// </summary>
        protected float CellSize { get => screenDimensions.X / granularityX; }
        protected BoundlessMap nodes { get; private set; }

        /// <summary>
        /// In a completely static backdrop, this is how many Nodes there are in the X direction.
        /// Determines the size of the nodes.
        /// </summary>
        private readonly int granularityX = 80;
        /// <summary>
        /// In a completely static backdrop, this is how many Nodes there are in the Y direction.
        /// Determines the size of the nodes.
        /// </summary>
        private readonly int granularityY = 45;
        /// <summary>
        /// Determines whether this backdrop is reset when the player respawns.
        /// </summary>
        private bool resetOnDeath = true;

        public ColorFieldBackdrop()
        {
            // Field initializers run before this body, so CellSize is already 4 here.
            nodes = new BoundlessMap(granularityX, granularityY, CellSize);
        }

        public override void Render(Scene scene)
        {
            base.Render(scene);
            if (scene is Level level)
            {
                nodes?.Render(level);
            }
        }

        internal override void OnPlayerSpawn(Player player)
        {
            if (resetOnDeath)
                nodes.Clear();
        }

        internal override void OnTransitionEnd(Level level, LevelData next, Vector2 direction)
        {
            // Room bounds in pixels become node indices. For example, Left 640 / 4 = 160. The int
            // cast truncates toward zero for negative bounds. The chunk array is rebuilt around
            // the room, and chunks outside it are not kept.
            nodes.SetRange((int)(next.Bounds.Left / CellSize), (int)(next.Bounds.Top / CellSize), (int)(next.Bounds.Right / CellSize), (int)(next.Bounds.Bottom / CellSize));
        }

        public Vector3 GetNodeBasePosition(int x, int y)
        {
            return new Vector3(x * CellSize, y * CellSize, 0);
        }

        public class BoundlessMap
        {
            /// <summary>
            /// Max is exclusive, so the count is max minus min.
            /// </summary>
            private int numChunksX => maxChunkXAbsolute - minChunkXAbsolute;
            private int numChunksY => maxChunkYAbsolute - minChunkYAbsolute;

            private readonly float cellSize;
            private int minChunkXAbsolute;
            private int minChunkYAbsolute;
            private int maxChunkXAbsolute;
            private int maxChunkYAbsolute;
            /// <summary>
            /// Measured in nodes: 100x100 nodes per chunk, which is 400 pixels at a cell size of 4.
            /// </summary>
            private readonly int chunkSize = 100;

            // When the user moves beyond the bounds of the current set chunks, add this many chunks in respective directions
            private readonly int deadChunksOnResize = 1;
            Chunk[,] chunks;

            public BoundlessMap(int initialWidth, int initialHeight, float cellSize, int resizeBuffer = 2)
            {
                this.cellSize = cellSize;
                this.deadChunksOnResize = resizeBuffer;
                // With 80x45 nodes and a buffer of 2, each axis gets ceil(0.8) + 4 = 5 chunks. Min
                // is -2 and the exclusive max is 3. The constructor argument replaces the field's
                // initial value of 1.
                int numX = (int)Math.Ceiling((double)initialWidth / chunkSize) + 2 * deadChunksOnResize;
                int numY = (int)Math.Ceiling((double)initialHeight / chunkSize) + 2 * deadChunksOnResize;
                minChunkXAbsolute = -deadChunksOnResize;
                minChunkYAbsolute = -deadChunksOnResize;
                maxChunkXAbsolute = numX + minChunkXAbsolute;
                maxChunkYAbsolute = numY + minChunkYAbsolute;
                chunks = new Chunk[numX, numY];
            }

            /// <summary>
            /// Reads never grow the map. An out-of-range position or missing chunk yields a fresh
            /// default TNode that is not stored. The null check only matters when TNode is a class.
            /// </summary>
            public TNode this[int x, int y]
            {
                get
                {
                    GetChunkXY(x, y, out int chunkX, out int chunkY);
                    if (chunkX < 0 || chunkX >= numChunksX || chunkY < 0 || chunkY >= numChunksY)
                        return new TNode();
                    Chunk chunk = chunks[chunkX, chunkY];
                    if (chunk == null)
                        return new TNode();
                    TNode node = chunk[x, y];
                    return (node == null) ? new TNode() : node;
                }
                set
                {
                    GetChunkXY(x, y, out int chunkX, out int chunkY);
                    if (chunkX < 0 || chunkX >= numChunksX || chunkY < 0 || chunkY >= numChunksY)
                    {
                        Resize(x, y);
                        // Growing changes minChunk*Absolute, so the array-relative indices must be
                        // recomputed.
                        GetChunkXY(x, y, out chunkX, out chunkY); // Recalculate chunk coordinates after resizing
                    }
                    Chunk chunk = chunks[chunkX, chunkY] ?? AddChunk(chunkX, chunkY);
                    chunk[x, y] = value;
                }
            }

            private void GetChunkXY(int x, int y, out int chunkX, out int chunkY)
            {
                // Floor sends negative nodes to the lower chunk: x=-1 gives chunk -1, where
                // integer division would give 0. The result is relative to the array, not
                // absolute.
                chunkX = (int)Math.Floor((double)x / chunkSize) - minChunkXAbsolute;
                chunkY = (int)Math.Floor((double)y / chunkSize) - minChunkYAbsolute;
            }

            /// <summary>
            /// Keeps every chunk that lies in both the old and the new range, at its new array
            /// index. Chunks outside the new range are disposed.
            /// </summary>
            private void ResizeInternal(int newMinChunkXAbsolute, int newMinChunkYAbsolute, int newMaxChunkXAbsolute, int newMaxChunkYAbsolute)
            {
                int numX = newMaxChunkXAbsolute - newMinChunkXAbsolute;
                int numY = newMaxChunkYAbsolute - newMinChunkYAbsolute;
                Chunk[,] newChunks = new Chunk[numX, numY];
                for (int i = 0; i < numX; i++)
                {
                    // New index i is absolute chunk i + newMin, so its old index is that absolute
                    // value minus the old min.
                    int oldChunkX = i + newMinChunkXAbsolute - minChunkXAbsolute;
                    if (oldChunkX < 0 || oldChunkX >= numChunksX)
                        continue;
                    for (int j = 0; j < numY; j++)
                    {
                        int oldChunkY = j + newMinChunkYAbsolute - minChunkYAbsolute;
                        if (oldChunkY < 0 || oldChunkY >= numChunksY)
                            continue;
                        newChunks[i, j] = chunks[oldChunkX, oldChunkY];
                        chunks[oldChunkX, oldChunkY] = null;
                    }
                }
                // What is left in the old array lies outside the new range.
                foreach (Chunk c in chunks)
                    c?.Dispose();
                // Bounds are updated only after copying, because the old offsets and numChunksX/Y
                // must still describe the old array during the loop.
                minChunkXAbsolute = newMinChunkXAbsolute;
                minChunkYAbsolute = newMinChunkYAbsolute;
                maxChunkXAbsolute = newMaxChunkXAbsolute;
                maxChunkYAbsolute = newMaxChunkYAbsolute;
                chunks = newChunks;
            }

            /// <summary>
            /// Only grows: bounds are combined with the current ones via Min/Max and padded by
            /// deadChunksOnResize. The +1 is there because max is exclusive. For example, target
            /// x=-250 gives chunk -3 and a new min of min(-5, -2) = -5.
            /// </summary>
            private void Resize(int targetX, int targetY)
            {
                int chunkX = (int)Math.Floor((double)targetX / chunkSize);
                int chunkY = (int)Math.Floor((double)targetY / chunkSize);
                int newMinChunkX = Math.Min(chunkX - deadChunksOnResize, minChunkXAbsolute);
                int newMinChunkY = Math.Min(chunkY - deadChunksOnResize, minChunkYAbsolute);
                int newMaxChunkX = Math.Max(chunkX + deadChunksOnResize + 1, maxChunkXAbsolute);
                int newMaxChunkY = Math.Max(chunkY + deadChunksOnResize + 1, maxChunkYAbsolute);
                ResizeInternal(newMinChunkX, newMinChunkY, newMaxChunkX, newMaxChunkY);
            }

            /// <summary>
            /// Takes array-relative chunk indices, as returned by GetChunkXY, and adds
            /// minChunk*Absolute to make them absolute. Like the other overload, it only grows.
            /// </summary>
            private void Resize(int newMinXChunkCoord, int newMinYChunkCoord, int newMaxXChunkCoord, int newMaxYChunkCoord)
            {
                int newMinChunkX = Math.Min(newMinXChunkCoord + minChunkXAbsolute - deadChunksOnResize, minChunkXAbsolute);
                int newMinChunkY = Math.Min(newMinYChunkCoord + minChunkYAbsolute - deadChunksOnResize, minChunkYAbsolute);
                int newMaxChunkX = Math.Max(newMaxXChunkCoord + minChunkXAbsolute + deadChunksOnResize + 1, maxChunkXAbsolute);
                int newMaxChunkY = Math.Max(newMaxYChunkCoord + minChunkYAbsolute + deadChunksOnResize + 1, maxChunkYAbsolute);
                ResizeInternal(newMinChunkX, newMinChunkY, newMaxChunkX, newMaxChunkY);
            }

            private Chunk AddChunk(int chunkX, int chunkY)
            {
                // Base in node units is the absolute chunk times chunkSize. For example, index 0
                // with a min of -2 gives -200.
                return chunks[chunkX, chunkY] =
                    new((chunkX + minChunkXAbsolute) * chunkSize, (chunkY + minChunkYAbsolute) * chunkSize, chunkSize, cellSize);
            }

            /// <summary>
            /// Adjusts the internal chunk array to ensure that the passed coordinates are valid.
            /// </summary>
            public void SetRange(int xMin, int yMin, int xMax, int yMax)
            {
                GetChunkXY(xMin, yMin, out int chunkXMin, out int chunkYMin);
                GetChunkXY(xMax, yMax, out int chunkXMax, out int chunkYMax);
                int newMinChunkX = minChunkXAbsolute + chunkXMin - deadChunksOnResize;
                int newMinChunkY = minChunkYAbsolute + chunkYMin - deadChunksOnResize;
                int newMaxChunkX = minChunkXAbsolute + chunkXMax + deadChunksOnResize + 1;
                int newMaxChunkY = minChunkYAbsolute + chunkYMax + deadChunksOnResize + 1;
                ResizeInternal(newMinChunkX, newMinChunkY, newMaxChunkX, newMaxChunkY);
            }

            /// <summary>
            /// Applies the given range of nodes to the internal set of chunks.
            /// Assumes that a call to SetRange(...) has been called first, ensures that the new range is fully contained within the internal chunk array.
            /// </summary>
            public void Apply(TNode[,] newNodes, int xMin, int yMin)
            {
                // Inclusive last node covered by newNodes.
                int xMax = xMin + newNodes.GetLength(0) - 1;
                int yMax = yMin + newNodes.GetLength(1) - 1;

                GetChunkXY(xMin, yMin, out int chunkXMin, out int chunkYMin);
                GetChunkXY(xMax, yMax, out int chunkXMax, out int chunkYMax);
                if (chunkXMin < 0 || chunkXMax >= numChunksX || chunkYMin < 0 || chunkYMax >= numChunksY)
                {
                    // This must never happen! Resize again with the EXACT passed bounds instead of padding. Nothing will work if this is reached.
                    Resize(chunkXMin, chunkYMin, chunkXMax, chunkYMax);
                    GetChunkXY(xMin, yMin, out chunkXMin, out chunkYMin);
                    GetChunkXY(xMax, yMax, out chunkXMax, out chunkYMax);
                }

                // Each chunk touching the rectangle receives the whole array and clips it to its
                // own area.
                for (int x = chunkXMin; x <= chunkXMax; x++)
                {
                    for (int y = chunkYMin; y <= chunkYMax; y++)
                    {
                        Chunk chunk = chunks[x, y] ?? AddChunk(x, y);
                        chunk.Apply(newNodes, xMin, yMin);
                    }
                }
            }

            /// <summary>
            /// Renders the appropriate portion of chunks based on the camera.
            /// </summary>
            public void Render(Level level)
            {
                // Camera bounds become node indices, padded by one node per side so partly visible
                // cells are drawn.
                int minX = (int)(level.Camera.Left / cellSize) - 1;
                int maxX = (int)(level.Camera.Right / cellSize) + 1;
                int minY = (int)(level.Camera.Top / cellSize) - 1;
                int maxY = (int)(level.Camera.Bottom / cellSize) + 1;
                GetChunkXY(minX, minY, out int minChunkX, out int minChunkY);
                GetChunkXY(maxX, maxY, out int maxChunkX, out int maxChunkY);
                // Clamped to the array. Positions outside it have no chunks.
                for (int x = Math.Max(minChunkX, 0); x < numChunksX && x <= maxChunkX; x++)
                {
                    for (int y = Math.Max(minChunkY, 0); y < numChunksY && y <= maxChunkY; y++)
                    {
                        Chunk chunk = chunks[x, y];
                        if (chunk == null)
                            continue;
                        // The last column and row have no neighbour in the array, so their seam
                        // vertices are not copied.
                        bool right = x < numChunksX - 1;
                        bool below = y < numChunksY - 1;
                        bool diag = right && below;
                        if (right || below) // if any connections exist to the chunk, update connection verts
                        {
                            // Reads the neighbours' dirty flags, which each neighbour clears in
                            // its own Render. Neighbours at higher x or y are rendered later in
                            // this loop, so their colours are taken from their nodes.
                            chunk.UpdateConnectionVerts(
                                right ? chunks[x + 1, y] : null,
                                below ? chunks[x, y + 1] : null,
                                diag ? chunks[x + 1, y + 1] : null
                            );
                        }
                        
                        chunk.Render(level);
                    }
                }
            }

            public void Clear()
            {
                // Keeps the current size and bounds. Chunks are disposed and later recreated on
                // demand by the indexer setter or Apply.
                int width = chunks.GetLength(0);
                int height = chunks.GetLength(1);
                foreach (Chunk c in chunks)
                {
                    if (c == null)
                        continue;
                    c.Dispose();
                }
                chunks = new Chunk[width, height];
            }
        }

        /// <summary>
        /// Holds a size x size block of nodes. Its mesh has one extra vertex row and column so it
        /// can meet the next chunk.
        /// </summary>
        public class Chunk
        {
            private readonly int basePosX;
            private readonly int basePosY;
            private readonly int size;
            private readonly TNode[,] data;
            private bool dirty = true;
            private readonly float cellSize;

            private Mesh<VertexPositionColor> mesh;

            public Chunk(int posX, int posY, int size, float cellSize)
            {
                this.size = size;
                this.cellSize = cellSize;
                basePosX = posX;
                basePosY = posY;
                data = new TNode[size, size];

                // Initialize rendering data
                int numVerts = (size + 1) * (size + 1);
                // Two triangles per cell: 100 x 100 x 6 = 60000 indices for 101 x 101 = 10201
                // vertices.
                int numIndices = size * size * 6;
                mesh = new Mesh<VertexPositionColor>(numVerts, numIndices);
                VertexPositionColor[] verts = mesh.Vertices;
                int[] indices = mesh.Indices;

                // Set vertex positions and triangle indices
                int triIdx = -1;
                for (int i = 0; i <= size; i++)
                {
                    for (int j = 0; j <= size; j++)
                    {
                        int vIdx = IdxNode2Vert(i, j);
                        // Pixel position from the absolute node index. For example, base -200 at
                        // i=0 gives -800.
                        verts[vIdx].Position = GetNodeBasePosition(i + basePosX, j + basePosY);
                        if (i < size && j < size)
                        {
                            int vIdxUp = IdxNode2Vert(i, j + 1);
                            int vIdxUpRight = IdxNode2Vert(i + 1, j + 1);
                            int vIdxRight = IdxNode2Vert(i + 1, j);
                            // The split diagonal alternates with each j. Culling is off in
                            // Mesh.Draw, so winding order does not matter.
                            bool flip = (j & 1) == 0;
                            indices[++triIdx] = vIdxUpRight;
                            indices[++triIdx] = vIdxUp;
                            indices[++triIdx] = flip ? vIdxRight : vIdx;
                            indices[++triIdx] = flip ? vIdxRight : vIdxUpRight;
                            indices[++triIdx] = flip ? vIdxUp : vIdx;
                            indices[++triIdx] = flip ? vIdx : vIdxRight;
                        }
                    }
                }
                // The initial upload happens on the first Draw.
                mesh.NotifyVerticesUpdated();
                mesh.NotifyIndicesUpdated();
            }

            public TNode this[int x, int y]
            {
                get
                {
                    // Takes absolute node indices, which must lie in [base, base + size). Anything
                    // else is outside the data array.
                    return data[x - basePosX, y - basePosY];
                }
                set
                {
                    data[x - basePosX, y - basePosY] = value;
                    dirty = true;
                }
            }

            /// <summary>
            /// Layout is x * (size + 1) + y; for example, (1, 0) gives 101. Out-of-range input is
            /// logged and maps to vertex 0 instead of throwing.
            /// </summary>
            private int IdxNode2Vert(int x, int y)
            {
                if (x < 0 || x > size || y < 0 || y > size)
                {
                    Engine.Commands.Log($"Bad XY passed to IdxNode2Vert! {x}, {y}");
                    return 0;
                }
                return x * (size + 1) + y;
            }

            public Vector3 GetNodeBasePosition(int x, int y)
            {
                return new Vector3(x * cellSize, y * cellSize, 0);
            }

            internal void Apply(TNode[,] newNodes, int xMin, int yMin)
            {
                // Exclusive ends, clipped to this chunk. newNodes is indexed relative to xMin and
                // yMin.
                int newMaxX = Math.Min(xMin + newNodes.GetLength(0), basePosX + size);
                int newMaxY = Math.Min(yMin + newNodes.GetLength(1), basePosY + size);
                for (int x = Math.Max(xMin, basePosX); x < newMaxX; x++)
                {
                    for (int y = Math.Max(yMin, basePosY); y < newMaxY; y++)
                    {
                        data[x - basePosX, y - basePosY] = newNodes[x - xMin, y - yMin];
                    }
                }
                dirty = true;
            }

            /// <summary>
            /// Copies the colours of the neighbour's first column or row of nodes into this chunk's
            /// last column or row of vertices, so the seams meet. The positions are set once.
            /// </summary>
            internal void UpdateConnectionVerts(Chunk right, Chunk below, Chunk diagonal)
            {
                VertexPositionColor[] verts = mesh.Vertices;
                if (right != null && right.dirty)
                {
                    // Update any vertices in our mesh that would be shared with the right chunk
                    for (int y = 0; y < size; y++)
                    {
                        verts[IdxNode2Vert(size, y)].Color = right.data[0, y].Color;
                    }
                    mesh.NotifyVerticesUpdated();
                }
                if (below != null && below.dirty)
                {
                    // Update any vertices in our mesh that would be shared with the chunk below (higher Y)
                    for (int x = 0; x < size; x++)
                    {
                        verts[IdxNode2Vert(x, size)].Color = below.data[x, 0].Color;
                    }
                    mesh.NotifyVerticesUpdated();
                }
                if (diagonal != null && diagonal.dirty)
                {
                    // Update any vertices in our mesh that would be shared with the chunk below-right
                    verts[IdxNode2Vert(size, size)].Color = diagonal.data[0, 0].Color;
                    mesh.NotifyVerticesUpdated();
                }
            }

            public void Render(Level level)
            {
                // Recalculate Vertex Data
                if (dirty)
                {
                    VertexPositionColor[] verts = mesh.Vertices;

                    // Don't update edge nodes - they're updated by adjoining chunks
                    for (int x = 0; x < size; x++)
                    {
                        for (int y = 0; y < size; y++)
                        {
                            int vIdx = IdxNode2Vert(x, y);
                            TNode node = data[x, y];
                            // Position is rewritten along with colour.
                            verts[vIdx].Position = GetNodeBasePosition(x + basePosX, y + basePosY);
                            verts[vIdx].Color = node.Color;
                        }
                    }
                    mesh.NotifyVerticesUpdated();
                    dirty = false;
                }

                // Draw
                mesh.Draw(level.Camera.Matrix);
            }

            /// <summary>
            /// Frees the mesh buffers. Drawing this chunk afterwards throws.
            /// </summary>
            public void Dispose()
            {
                mesh.Dispose();
            }
        }
    }

    /// <summary>
    /// Very simple node. Doesn't do anything by itself - used for testing with permanently-static backdrops.
    /// Has no logic in the Step(). Will have no color unless you modify the field.
    /// </summary>
    public struct SimulationNode : IColorFieldBackdropNode
    {
        public Color color;
        public float opacity;
        public Color Color
        {
            // XNA's Color * float scales all four channels. A default node has opacity 0, so it is
            // transparent black.
            get { return color * opacity; }
        }
    }
}
