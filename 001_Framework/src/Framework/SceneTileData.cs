/*
 * Stores a scene's walkability grid as row-major bit-flag tiles with optional per-tile heights,
 * converts between world and tile coordinates, and finds tile paths with A*. For long routes it
 * works in two levels: the map is cut into 11×11-tile cells, each cell with a reachable free tile
 * gets one representative guide tile, and neighbouring guide tiles store the walked distance
 * between them. SearchPath walks from start and end to their nearest guide tiles, searches the
 * coarse guide grid, stitches tile-level segments between consecutive guide tiles, then trims the
 * result. Guide data must exist, either built by GenerateGuidePoints or already held in the public
 * guide fields, before the two-level branch runs. The search configurations, scratch path lists
 * and path-cost rules are static, so all instances share them.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

namespace Framework
{
    public class SceneTileData : MonoBehaviour
    {
        /// <summary>
        /// Set to the component by Awake, so the last component to wake is the one held here.
        /// </summary>
        public static SceneTileData instance;

        public const float MAX_HEIGHT = 300.0f;
        public const float MIN_HEIGHT = -300.0f;
        public const float DEFAULT_HEIGHT = 0.0f;
        /// <summary>
        /// Stored heights are shorts in hundredths of a unit: a stored 150 reads back as 1.5
        /// through GetTileHeightInternal.
        /// </summary>
        public const float HEIGHT_PRECISION = 0.01f;
        public const float VERTEXHEIGHT_PRECISION = 0.0001f;

        /// <summary>
        /// Edge length of one guide cell in tiles; tile (x, y) belongs to cell (x / 11, y / 11), so
        /// a cell covers offsets 0 to 10 on each axis.
        /// </summary>
        public const int GUIDE_POINT_SIZE = 11;
        /// <summary>
        /// Manhattan tile distance below which SearchPath first tries a plain tile search before
        /// using the guide grid.
        /// </summary>
        public static int useGuidePointDistance = 100;
        /// <summary>
        /// Step limit passed to AStar.Search for the short-range search and the start/end shortcut
        /// searches in SearchPath.
        /// </summary>
        public static int maxSearchTileStep = 1000;
        /// <summary>
        /// Scratch lists for SearchPath: m_TempPath holds each freshly searched segment,
        /// m_BestStartPath the walk from start to its nearest guide tile, m_BestEndPath the walk
        /// from end to its nearest guide tile. Being static, every search on any instance
        /// overwrites them.
        /// </summary>
        static List<Vector2Int> m_TempPath = new List<Vector2Int>();
        static List<Vector2Int> m_BestStartPath = new List<Vector2Int>();
        static List<Vector2Int> m_BestEndPath = new List<Vector2Int>();
        /// <summary>
        /// Tiles holding a valid guide point, keyed as y * 10000 + x; keys stay distinct while x is
        /// below 10000. Built lazily by InitGuidePointTiles.
        /// </summary>
        HashSet<int> m_GuidePointTiles;

        /// <summary>
        /// Flag mask treated as blocking; IsBlock is true when either of the two low bits is set.
        /// </summary>
        public static int blockType = 0x3;
        /// <summary>
        /// Flag mask of preferred guide tiles; when it is 0, CalcBestTile skips the preferred-tile
        /// scan and picks a tile by region size.
        /// </summary>
        public static int guidePointType = 0x0;
        public static int maxSearchPathStep = 800;
        /// <summary>
        /// When false, SearchPath straightens its result with OptimizeTurnPoint.
        /// </summary>
        public static bool direction8Move = true;

        public Dictionary<int, List<GameObject>> SceneObjectByMapPos;    //key:y*width+x  Value:Model

        /// <summary>
        /// World units per tile edge; SetTileSize only accepts values above 0.1.
        /// </summary>
        public float tileSize;
        public int width;
        public int height;
        /// <summary>
        /// Bit flags per tile in row-major order, index width * y + x, so its length must equal
        /// width * height.
        /// </summary>
        public int[] tiles;
        /// <summary>
        /// Optional per-tile heights in HEIGHT_PRECISION units, laid out like tiles; ignored
        /// whenever its length does not match width * height.
        /// </summary>
        public short[] heights;
        public float minHeight;
        public float maxHeight;

        public short[] verticesHeights;

        [System.Serializable]
        public class GuidePoint
        {
            /// <summary>
            /// Marks an unlinked direction; SearchGuidePathMethod rejects any distance of 9999 or
            /// more, so this value blocks movement.
            /// </summary>
            public const float INVALID_DISTANCE = 10000.0f;
            /// <summary>
            /// Tile coordinates of the chosen representative tile, not cell coordinates.
            /// </summary>
            public int x;
            public int y;            
            /// <summary>
            /// Walked distance to the neighbouring cell's guide tile, indexed by Direction8; a null
            /// or empty array makes GetGuidePoint treat the point as absent.
            /// </summary>
            public float[] distances;
        }
        public int guideWidth;
        public int guideHeight;
        /// <summary>
        /// Row-major with index guideWidth * gy + gx; an entry is null where CalcBestTile found no
        /// free tile for that cell.
        /// </summary>
        public GuidePoint[] guidePoints;

        /// <summary>
        /// Static scratch lists used by LinkGuideNeighbors and by the public SearchPath and
        /// SearchTilePath wrappers, shared across instances.
        /// </summary>
        public static List<Vector2Int> tempPath = new List<Vector2Int>();   //中途用到的路径记录
        public static List<Vector2Int> tempGuidePath = new List<Vector2Int>();   //中途用到的路径记录

        /// <summary>
        /// Replaceable loader used by TileDataCallBack; it takes an asset path, the requested type
        /// and a float (passed as -1 there) and returns a request whose res holds the asset.
        /// </summary>
        public static System.Func<string, System.Type, float, BaseRequest> loadAsset = ResourceManager.LoadAsset;
        /// <summary>
        /// One multiplier rule for GetPathCost, applied when the entered tile's flags masked by
        /// type equal subType.
        /// </summary>
        private struct PathCost
        {
            public int type;
            public int subType;
            public float cost;
        }

        /// <summary>
        /// Static, so rules added by SetPathCost apply to every instance and accumulate from then
        /// on.
        /// </summary>
        static List<PathCost> pathCosts = new List<PathCost>();

        /// <summary>
        /// One shared A* configuration per search kind; each entry point overwrites data and target
        /// before calling AStar.Search.
        /// </summary>
        private static SearchTilePathMethod m_SearchTilePathMethod = new SearchTilePathMethod();
        private static SearchGuidePathMethod m_SearchGuidePathMethod = new SearchGuidePathMethod();
        private static SearchNearestGuidePointMethod m_SearchNearestGuidePointMethod = new SearchNearestGuidePointMethod();

        /// <summary>
        /// Tile-level A* rules: 10 per straight step and 14 per diagonal, scaled by GetPathCost,
        /// with a Manhattan heuristic toward target.
        /// </summary>
        class SearchTilePathMethod : AStarMethod
        {
            public SceneTileData data;
            public Vector2Int target;

            public override int GetG(Vector2Int point, Direction8 direction)
            {
                // Rounded after scaling; a diagonal step into a tile whose cost multiplier is 1.5
                // gives 14 × 1.5 = 21.
                return Mathf.RoundToInt((Direction8Utility.IsDiagonal(direction) ? 14 : 10) * data.GetPathCost(point, direction));
            }

            public override int GetH(Vector2Int point)
            {
                // Manhattan distance times 10; from (2,3) to (7,1) it is (5 + 2) × 10 = 70.
                return (System.Math.Abs(target.x - point.x) + System.Math.Abs(target.y - point.y)) * 10;
            }

            public override int GetGOnTurn()
            {
                // Extra cost reported to AStar through GetGOnTurn; 5 for tile searches.
                return 5;
            }

            public override bool CanMove(Vector2Int point, Vector2Int next)
            {
                // Bounds are checked here because IsBlock reports off-map tiles as free.
                if (next.x < 0 || next.y < 0 || next.x >= data.width || next.y >= data.height)
                {
                    return false;
                }
                return !data.IsBlock(next.x, next.y);
            }

            public override bool IsArrive(Vector2Int point)
            {
                return point == target;
            }
        }

        /// <summary>
        /// Coarse A* over guide cells: point and next are cell coordinates, and step costs come
        /// from the stored distances between guide tiles.
        /// </summary>
        class SearchGuidePathMethod : AStarMethod
        {
            public SceneTileData data;
            public Vector2Int target;

            public override int GetG(Vector2Int point, Direction8 direction)
            {
                GuidePoint gp = data.GetGuidePoint(point.x, point.y);
                if (gp == null)
                {
                    return 0;
                }
                // Stored distance scaled by 10 and truncated by ToInt, so 12.5 becomes 125. A cell
                // with no guide point costs 0.
                return ToInt(gp.distances[(int)direction] * 10);
            }

            public override int GetH(Vector2Int point)
            {
                GuidePoint gp = data.GetGuidePoint(point.x, point.y);
                GuidePoint gp2 = data.GetGuidePoint(target.x, target.y);
                if (gp == null || gp2 == null)
                {
                    // A large constant when either cell lacks a guide point, so such cells rank
                    // after any real candidate.
                    return 100000000;
                }
                // Manhattan distance between the two guide tiles in tile units, times 10 to match
                // the scale of GetG.
                return (System.Math.Abs(gp2.x - gp.x) + System.Math.Abs(gp2.y - gp.y)) * 10;
            }

            public override int GetGOnTurn()
            {
                return 0;
            }

            public override bool CanMove(Vector2Int point, Vector2Int next)
            {
                GuidePoint gp = data.GetGuidePoint(point.x, point.y);
                if (gp == null)
                {
                    return false;
                }
                // Direction8.Max means next is not a single-step neighbour of point.
                Direction8 dir = Direction8Utility.GetDirectionByOffset(next.x - point.x, next.y - point.y);
                if (dir == Direction8.Max)
                {
                    return false;
                }
                float dis = gp.distances[(int)dir];
                // Zero or INVALID_DISTANCE (10000) marks an unlinked pair, so movement follows
                // only links that LinkGuideNeighbors found.
                return dis != 0.0f && dis < 9999.0f;
            }

            public override bool IsArrive(Vector2Int point)
            {
                return point == target;
            }
        }
        
        /// <summary>
        /// Tile-level search that stops on the first tile holding a guide point; with a zero
        /// heuristic it is not steered toward any particular guide tile.
        /// </summary>
        class SearchNearestGuidePointMethod : AStarMethod
        {
            public SceneTileData data;

            public override int GetG(Vector2Int point, Direction8 direction)
            {
                return Direction8Utility.IsDiagonal(direction) ? 14 : 10;
            }

            public override int GetH(Vector2Int point)
            {
                return 0;
            }

            public override int GetGOnTurn()
            {
                // Extra cost reported through GetGOnTurn; 50 here.
                return 50;
            }

            public override bool CanMove(Vector2Int point, Vector2Int next)
            {
                if (next.x < 0 || next.y < 0 || next.x >= data.width || next.y >= data.height)
                {
                    return false;
                }
                return !data.IsBlock(next.x, next.y);
            }

            public override bool IsArrive(Vector2Int point)
            {
                // Needs m_GuidePointTiles built, which SearchNearstGuidePoint does before
                // searching.
                return data.IsGuidePointTile(point);
            }
        }

        public SceneTileData()
        {
            // Default of one world unit per tile.
            tileSize = 1.0f;
        }

        private void Awake()
        {
             instance = this;
             // AddSceneObjectByMapPos uses this map, so Awake must have run before it.
             SceneObjectByMapPos = new Dictionary<int, List<GameObject>>();
        }

        internal void InvokeAwake()
        {
            // Lets code outside Unity's lifecycle run the same initialisation as Awake.
            Awake();
        }

        public void TileDataCallBack(string id)
        {
            // Asset path of the form Scene/bytes/<id>.bytes.
            string path = string.Format("{0}/bytes/{1}.bytes", "Scene", id);
            BaseRequest request = loadAsset(path, typeof(TextAsset), -1f);
            TextAsset asset = request == null ? null : request.res as TextAsset;
            // A missing request or a result that is not a TextAsset both end here with an
            // exception naming the path.
            if (asset == null)
            {
                throw new System.NullReferenceException("SceneTileData.TileDataCallBack: asset ausente " + path);
            }
            LoadAssets(asset.bytes);
        }

        public void TileDataLocalLoadCallBack(string mapPath)
        {
            using System.IO.Stream stream = new System.IO.FileStream(mapPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.None);
            // The buffer is sized to the whole file and passed to LoadAssets in one piece.
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            stream.Close();
            LoadAssets(bytes);
        }

        public void InitTileData()
        {
            // Resets to a 1×1 grid with one zero tile; heights and guide data stay as they are.
            width = 1;
            height = 1;
            tiles = new int[1];
        }

        public void RecordObject(string name)
        {
        }

        /// <summary>
        /// Changes the grid size while keeping tile values in the overlapping rectangle; new tiles
        /// start at 0. Resizing 4×3 to 2×5 copies columns 0–1 of rows 0–2 and leaves rows 3–4 zero.
        /// heights is not resized here, so GetTileHeightInternal returns its default until heights
        /// matches the new size.
        /// </summary>
        public void Resize(int w, int h)
        {
            // Negative or unchanged sizes leave the grid as it is.
            if (w < 0 || h < 0)
            {
                return;
            }
            if (width == w && height == h)
            {
                return;
            }
            int[] nt = new int[w * h];
            if (tiles != null)
            {
                int wm = Mathf.Min(width, w);
                int hm = Mathf.Min(height, h);
                for (int y = 0; y < hm; ++y)
                {
                    for (int x = 0; x < wm; ++x)
                    {
                        // The source index uses the old width and the destination the new one,
                        // since the row stride changes.
                        nt[y * w + x] = tiles[y * width + x];
                    }
                }
            }
            width = w;
            height = h;
            tiles = nt;
        }

        public void SetTileSize(float ts)
        {
            // Values of 0.1 or less are ignored.
            if (ts > 0.1 && tileSize != ts)
            {
                tileSize = ts;
            }
        }

        public bool CheckRange(int tx, int ty)
        {
            if (tx < 0 || ty < 0 || tx >= width || ty >= height)
            {
                return false;
            }
            return true;
        }

        public int GetTileType(int tx, int ty)
        {
            // Outside the map the type reads as 0, so off-map tiles are never blocked and never
            // match any flag.
            if (tx < 0 || ty < 0 || tx >= width || ty >= height)
            {
                return 0;
            }
            return tiles[width * ty + tx];
        }

        public void SetTileType(int tx, int ty, int type)
        {
            if (tx < 0 || ty < 0 || tx >= width || ty >= height)
            {
                return;
            }
            tiles[width * ty + tx] = type;
        }

        public void AddTileType(int tx, int ty, int type)
        {
            if (tx < 0 || ty < 0 || tx >= width || ty >= height)
            {
                return;
            }
            // Sets the given flag bits without clearing others.
            tiles[width * ty + tx] |= type;
        }

        public void RemoveTileType(int tx, int ty, int type)
        {
            if (tx < 0 || ty < 0 || tx >= width || ty >= height)
            {
                return;
            }
            // Clears only the given flag bits.
            tiles[width * ty + tx] &= ~type;
        }

        public bool IsTileType(int tx, int ty, int type)
        {
            // True when any bit of type is set, not necessarily all of them.
            return (GetTileType(tx, ty) & type) != 0;
        }

        //阻挡
        public bool IsBlock(int tx, int ty)
        {
            return IsTileType(tx, ty, blockType);
        }

        public void WorldToTile(float x, float z, out int tx, out int ty)
        {
            // Floor rather than truncation, so negative coordinates map to negative tiles: with
            // tileSize 1, x = -0.2 gives tile -1.
            tx = Mathf.FloorToInt(x / tileSize);
            ty = Mathf.FloorToInt(z / tileSize);
        }

        public Vector2Int WorldToTile(Vector3 pos)
        {
            int x, y;
            WorldToTile(pos.x, pos.z, out x, out y);
            return new Vector2Int(x, y);
        }

        public void TileToWorld(int tx, int ty, out float x, out float y, out float z)
        {
            // Tile centre; with tileSize 2, tile (3, 0) maps to x = 7, z = 1.
            x = (tx + 0.5f) * tileSize;
            z = (ty + 0.5f) * tileSize;
            y = GetTileHeightInternal(tx, ty, DEFAULT_HEIGHT);
        }
        public void TileToWorld(Vector2Int tile, out float x, out float y, out float z)
        {
            int tx = tile.x;
            int ty = tile.y;
            x = (tx + 0.5f) * tileSize;
            z = (ty + 0.5f) * tileSize;
            y = GetTileHeightInternal(tx, ty, DEFAULT_HEIGHT);
        }

        /// <summary>
        /// Returns defaultHeight for off-map tiles, or when heights is missing or its length
        /// differs from width * height; otherwise scales the stored short by HEIGHT_PRECISION.
        /// </summary>
        float GetTileHeightInternal(int tx, int ty, float defaultHeight)
        {
            if (heights == null || tx < 0)
            {
                return defaultHeight;
            }
            if (heights.Length != width * height)
            {
                return defaultHeight;
            }
            if (ty < 0 || tx >= width || ty >= height)
            {
                return defaultHeight;
            }
            return heights[width * ty + tx] * HEIGHT_PRECISION;
        }

        public float GetTileHeight(int tx, int ty)
        {
            return GetTileHeightInternal(tx, ty, DEFAULT_HEIGHT);
        }

        /// <summary>
        /// Interpolates height inside a tile from its own height and the neighbours on the side the
        /// point lies toward; ox and oy are the offsets from the tile centre in tiles, in [-0.5,
        /// 0.5).
        /// </summary>
        public float GetHeight(float x, float z)
        {
            int tx, ty;
            WorldToTile(x, z, out tx, out ty);
            float ox = x / tileSize - tx - 0.5f;
            float oy = z / tileSize - ty - 0.5f;
            float hx = System.Math.Abs(ox), hy = System.Math.Abs(oy);
            float th = GetTileHeightInternal(tx, ty, DEFAULT_HEIGHT);
            // Exactly at the centre only the tile's own height counts.
            if (hx < Mathf.Epsilon && hy < Mathf.Epsilon)
            {
                return th;
            }
            // Neighbour column and row on the side of the centre the point lies toward.
            int txv = tx + (ox > 0.0f ? 1 : -1);
            int tyv = ty + (oy > 0.0f ? 1 : -1);

            float ah;
            float ratio;
            // Along the dominant axis, blend the side neighbour and the diagonal neighbour by
            // small offset / large offset, then blend from the tile's own height toward that by
            // the dominant offset. With tileSize 1 at (2.9, 5.6): tile (2,5), ox about 0.4, oy
            // about 0.1, so ah = Lerp(h(3,5), h(3,6), 0.25) and the result is Lerp(h(2,5), ah,
            // 0.4). The offset stays below 0.5, so the neighbour height is never fully reached;
            // off-map neighbours use the tile's own height.
            if (hx > hy)
            {
                float lef = GetTileHeightInternal(txv, ty, th);
                float rig = GetTileHeightInternal(txv, tyv, th);
                ah = Mathf.Lerp(lef, rig, hy / hx);
                ratio = hx;
            }
            else
            {
                float top = GetTileHeightInternal(tx, tyv, th);
                float bot = GetTileHeightInternal(txv, tyv, th);
                ah = Mathf.Lerp(top, bot, hx / hy);
                ratio = hy;
            }
            return Mathf.Lerp(th, ah, ratio);
        }

        /// <summary>
        /// Parses little-endian 32-bit ints: width, height, then one tile value per cell in
        /// row-major order.
        /// </summary>
        public void LoadAssets(byte[] byteData)
        {
            if (byteData == null || byteData.Length == 0)
            {
                return;
            }
            int[] ints = bytesToInt(byteData, 0);
            if (ints == null || ints.Length < 2)
            {
                return;
            }
            width = ints[0];
            height = ints[1];
            for (int i = 0; i + 2 < ints.Length; ++i)
            {
                // tiles is reallocated to the new size before the first copy whenever its length
                // does not match.
                if (tiles.Length != width * height)
                {
                    tiles = new int[width * height];
                }
                if (tiles[i] != ints[i + 2])
                {
                    tiles[i] = ints[i + 2];
                }
            }
        }

        /// <summary>
        /// Reads consecutive 4-byte little-endian ints from offset; trailing 1 to 3 bytes are
        /// dropped. Bytes 2, 1, 0, 0 give 2 + 1 × 256 = 258.
        /// </summary>
        private static int[] bytesToInt(byte[] src, int offset)
        {
            int d = src.Length / 4;
            int[] dst = new int[d];
            if (src.Length < 4)
            {
                return dst;
            }
            for (int i = 0; i < d; ++i)
            {
                if (offset + 3 >= src.Length)
                {
                    throw new System.IndexOutOfRangeException();
                }

                dst[i] = src[offset] | (src[offset + 1] << 8) | (src[offset + 2] << 16) | (src[offset + 3] << 24);
                offset += 4;
            }
            return dst;
        }

        /// <summary>
        /// Packs x into the high 16 bits and z into the low 16: (3, 5) gives 3 × 65536 + 5 =
        /// 196613. z must lie in 0..65535 for x to stay separable.
        /// </summary>
        public static int ToComplexCoord(int coordx, int coordz)
        {
            return (coordx << 16) | coordz;
        }

        /// <summary>
        /// Guide data counts as present whenever the guide grid has a positive width.
        /// </summary>
        public bool IsGuideDataEnabled()
        {
            return guideWidth > 0;
        }

        /// <summary>
        /// Takes guide-cell coordinates. Returns null for cells outside the grid, indexes past the
        /// array, empty cells and points without distances, so callers need only a null check.
        /// </summary>
        public GuidePoint GetGuidePoint(int gx, int gy)
        {
            if (gx < 0 || gy < 0 || gx >= guideWidth || gy >= guideHeight)
            {
                return null;
            }
            int index = guideWidth * gy + gx;
            if (index >= guidePoints.Length)
            {
                return null;
            }
            GuidePoint gp = guidePoints[index];
            if (gp == null || gp.distances == null || gp.distances.Length == 0)
            {
                return null;
            }
            return gp;
        }

        public GuidePoint GetGuidePoint(Vector2Int p)
        {
            return GetGuidePoint(p.x, p.y);
        }

        public bool IsValidGuidePoint(GuidePoint gp)
        {
            return gp != null && gp.distances != null && gp.distances.Length != 0;
        }

        public GuidePoint GetGuidePointByTile(Vector2Int tile)
        {
            // Integer division truncates toward zero, so tile -1 maps to cell 0 rather than -1.
            return GetGuidePoint(tile.x / GUIDE_POINT_SIZE, tile.y / GUIDE_POINT_SIZE);
        }

        public GuidePoint GetGuidePointByTile(int tilex, int tiley)
        {
            return GetGuidePoint(tilex / GUIDE_POINT_SIZE, tiley / GUIDE_POINT_SIZE);
        }

        /// <summary>
        /// Rebuilds only when the set is missing or empty; code that moves or regenerates guide
        /// points sets it to null first to force a rebuild.
        /// </summary>
        void InitGuidePointTiles()
        {
            if (m_GuidePointTiles != null && m_GuidePointTiles.Count > 0)
            {
                return;
            }
            m_GuidePointTiles = new HashSet<int>();
            foreach (var p in guidePoints)
            {
                if (IsValidGuidePoint(p))
                {
                    m_GuidePointTiles.Add(p.y * 10000 + p.x);
                }
            }
        }

        public bool IsGuidePointTile(Vector2Int tile)
        {
            return m_GuidePointTiles.Contains(tile.y * 10000 + tile.x);
        }

        /// <summary>
        /// Appends a rule matching tiles with every bit of type set; rules are never replaced, so
        /// repeated calls stack their multipliers.
        /// </summary>
        public static void SetPathCost(int type, float cost)
        {
            pathCosts.Add(new PathCost { type = type, subType = type, cost = cost });
        }

        /// <summary>
        /// Appends a rule matching tiles whose bits under the type mask equal subType; subType 0
        /// matches tiles where none of those bits is set.
        /// </summary>
        public static void SetPathCost(int type, int subType, float cost)
        {
            pathCosts.Add(new PathCost { type = type, subType = subType, cost = cost });
        }

        /// <summary>
        /// Cost multiplier for a step from tile in direction: the tile entered is looked up and
        /// every matching rule multiplies the cost. With rules (0x4 → 2.0) and (mask 0x8, subType 0
        /// → 1.5), entering a tile of type 0x4 costs 2.0 × 1.5 = 3.0. With no rules the multiplier
        /// is 1.
        /// </summary>
        public float GetPathCost(Vector2Int tile, Direction8 direction)
        {
            if (pathCosts.Count < 1)
            {
                return 1.0f;
            }
            Vector2Int dirOffset = Direction8Utility.GetDirectionOffset(direction);
            int tileType = GetTileType(tile.x + dirOffset.x, tile.y + dirOffset.y);
            float cost = 1.0f;
            for (int i = 0; i < pathCosts.Count; i++)
            {
                if ((tileType & pathCosts[i].type) != pathCosts[i].subType)
                {
                    continue;
                }
                cost *= pathCosts[i].cost;
            }

            return cost;
        }
        internal void AddSceneObjectByMapPos(int x, int y, GameObject model)
        {
            // Same row-major index as tiles; several models can share one tile's list.
            int index = width * y + x;
            if (SceneObjectByMapPos.ContainsKey(index))
            {
                SceneObjectByMapPos[index].Add(model);
            }
            else
            {
                List<GameObject> tmp = new List<GameObject>();
                tmp.Add(model);
                SceneObjectByMapPos.Add(index, tmp);
            }
        }

        /// <summary>
        /// Builds the guide grid with ceil(width / 11) by ceil(height / 11) cells, so a 100×30 map
        /// gives 10×3. Each cell where CalcBestTile succeeds gets a point with every direction set
        /// to INVALID_DISTANCE; cells without one stay null.
        /// </summary>
        public void GenerateGuidePoints()
        {
            int gw = width / GUIDE_POINT_SIZE;
            int gh = height / GUIDE_POINT_SIZE;
            if (width % GUIDE_POINT_SIZE != 0)
            {
                ++gw;
            }
            if (height % GUIDE_POINT_SIZE != 0)
            {
                ++gh;
            }
            guideWidth = gw;
            guideHeight = gh;
            guidePoints = new GuidePoint[gh * gw];
            for (int y = 0; y < guideHeight; ++y)
            {
                for (int x = 0; x < guideWidth; ++x)
                {
                    GuidePoint gp = null;
                    int gpx, gpy;
                    if (CalcBestTile(x, y, out gpx, out gpy))
                    {
                        gp = new GuidePoint
                        {
                            x = gpx,
                            y = gpy,
                            distances = new float[(int)Direction8.Max],
                        };
                        for (int i = 0; i < gp.distances.Length; ++i)
                        {
                            gp.distances[i] = GuidePoint.INVALID_DISTANCE;
                        }
                    }
                    guidePoints[guideWidth * y + x] = gp;
                }
            }
            // Linking runs only after every cell exists, because each link writes distances into
            // both of its points.
            for (int y = 0; y < guideHeight; ++y)
            {
                for (int x = 0; x < guideWidth; ++x)
                {
                    GuidePoint gp = guidePoints[guideWidth * y + x];
                    if (gp != null)
                    {
                        LinkGuideNeighbors(gp, x, y);
                    }
                }
            }
            // Cleared first so InitGuidePointTiles does not keep the previous set.
            m_GuidePointTiles = null;
            InitGuidePointTiles();
        }

        /// <summary>
        /// Searches a tile path from this guide tile to the neighbour's guide tile in each
        /// direction whose offset has positive x, or zero x and positive y, and stores the walked
        /// distance at both ends under opposite directions. Calling it for every cell therefore
        /// covers each neighbouring pair once. A pair with no path found keeps its previous value.
        /// </summary>
        void LinkGuideNeighbors(GuidePoint gp, int gx, int gy)    //gx,gy:引导点坐标
        {
            for (int i = 0; i < (int)Direction8.Max; ++i)
            {
                Vector2Int dir = Direction8Utility.GetDirectionOffset((Direction8)i);
                // Skips directions with negative x, and those with zero x and non-positive y.
                if (dir.x <= 0 && dir.x != 0 || dir.x == 0 && dir.y <= 0)
                {
                    continue;
                }
                GuidePoint gpOther = GetGuidePoint(dir.x + gx, dir.y + gy);
                if (gpOther != null)
                {
                    // The result goes to the static tempPath; 484 is passed to AStar.Search as the
                    // step limit.
                    if (SearchTilePath(new Vector2Int(gp.x, gp.y), new Vector2Int(gpOther.x, gpOther.y), tempPath, 484))
                    {
                        // Walked length: 1 per straight step and about 1.414 per diagonal.
                        float dis = CalcPathDistance(tempPath);
                        gp.distances[i] = dis;
                        gpOther.distances[(int)Direction8Utility.GetOppositeDirection((Direction8)i)] = dis;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the representative tile for guide cell (gx, gy). An unblocked tile carrying
        /// guidePointType wins outright, lowest row first. Otherwise the cell's free tiles are
        /// split into 8-connected regions; the first region larger than 59 tiles, or else the
        /// largest, is used, and the tile chosen is the region tile nearest the region's rounded
        /// mean. Returns false when the cell has no free in-map tile.
        /// </summary>
        bool CalcBestTile(int gx, int gy, out int tx, out int ty)   //gx,gy:引导点坐标  tx,ty：找到的tile坐标
        {
            int tilex = gx * GUIDE_POINT_SIZE, tiley = gy * GUIDE_POINT_SIZE;
            if (guidePointType != 0)
            {
                for (int y = 0; y <= GUIDE_POINT_SIZE - 1; ++y)
                {
                    for (int x = 0; x < GUIDE_POINT_SIZE; ++x)
                    {
                        int tmpx = tilex + x, tmpy = tiley + y;
                        int t = GetTileType(tmpx, tmpy);
                        if ((t & guidePointType) != 0 && !IsBlock(tmpx, tmpy))
                        {
                            tx = tmpx;
                            ty = tmpy;
                            return true;
                        }
                    }
                }
            }

            // Tiles already absorbed by a region are skipped, so each region is filled once.
            List<Vector2Int> tilesTested = new List<Vector2Int>();
            List<Vector2Int> bestTiles = null;
            List<Vector2Int> tmpTiles = null;
            for (int y = 0; y <= GUIDE_POINT_SIZE - 1 && bestTiles == null; ++y)
            {
                for (int x = 0; x < GUIDE_POINT_SIZE; ++x)
                {
                    Vector2Int tmpPos = new Vector2Int(tilex + x, tiley + y);
                    if (tmpPos.x < 0 || tmpPos.y < 0 || tmpPos.x >= width || tmpPos.y >= height)
                    {
                        continue;
                    }
                    if (tilesTested.Contains(tmpPos))
                    {
                        continue;
                    }
                    List<Vector2Int> tiles = new List<Vector2Int>();
                    if (GetArrivableTiles(gx, gy, tmpPos, tiles))
                    {
                        // More than 59 of the cell's 121 tiles is taken at once; the outer loop
                        // condition then stops as well.
                        if (tiles.Count > 59)
                        {
                            bestTiles = tiles;
                            break;
                        }
                        tilesTested.AddRange(tiles);
                        if (tmpTiles == null || tiles.Count > tmpTiles.Count)
                        {
                            tmpTiles = tiles;
                        }
                    }
                }
            }

            if (bestTiles == null)
            {
                bestTiles = tmpTiles;
            }

            // The rounded mean may fall outside an irregular region, hence the nearest-tile
            // search. For region (0,0),(1,0),(2,0),(2,1),(2,2) the sum is (7,3) and the mean
            // rounds to (1,1), which is not in the region; (1,0) or (2,1), whichever comes first
            // in the list, is chosen at distance 1.
            if (bestTiles != null && bestTiles.Count >= 1)
            {
                Vector2Int sum = new Vector2Int(0, 0);
                foreach (var a in bestTiles)
                {
                    sum += a;
                }
                sum.x = Mathf.RoundToInt((float)sum.x / (float)bestTiles.Count);
                sum.y = Mathf.RoundToInt((float)sum.y / (float)bestTiles.Count);
                Vector2Int tile = FindNearstTile(bestTiles, sum);
                tx = tile.x;
                ty = tile.y;
                return true;
            }
            else
            {
                tx = 0;
                ty = 0;
                return false;
            }
        }

        /// <summary>
        /// Collects into tiles the free tiles 8-connected to tile inside guide cell (gx, gy).
        /// Returns false when the tile itself is rejected; true means it was added.
        /// </summary>
        bool GetArrivableTiles(int gx, int gy, Vector2Int tile, List<Vector2Int> tiles) //gx,gy:引导点坐标
        {
            // The unsigned cast folds two checks into one: a negative offset wraps to a huge
            // value, so only offsets 0 to 10 pass.
            if ((uint)(tile.y - gy * GUIDE_POINT_SIZE) > 10u)
            {
                return false;
            }
            if ((uint)(tile.x - gx * GUIDE_POINT_SIZE) > 10u)
            {
                return false;
            }
            // CheckRange is still needed because IsBlock reports off-map tiles as free.
            if (IsBlock(tile.x, tile.y) || !CheckRange(tile.x, tile.y))
            {
                return false;
            }
            if (tiles.Contains(tile))
            {
                return false;
            }
            tiles.Add(tile);
            for (int i = 0; i < (int)Direction8.Max; ++i)
            {
                // This is a recursive 8-way flood fill. A neighbour that is blocked, outside the
                // cell or the map, or already collected adds nothing. Depth can reach the 121
                // tiles of one cell.
                GetArrivableTiles(gx, gy, tile + Direction8Utility.GetDirectionOffset((Direction8)i), tiles);
            }
            return true;
        }

        /// <summary>
        /// Linear scan for the tile nearest the given point by Euclidean distance; on ties the
        /// earliest is kept. tiles must not be empty.
        /// </summary>
        Vector2Int FindNearstTile(List<Vector2Int> tiles, Vector2Int tile)
        {
            Vector2Int best = tiles[0];
            float d = Distance(tiles[0], tile);
            for (int i = 1; i < tiles.Count; ++i)
            {
                float nd = Distance(tiles[i], tile);
                if (d > nd)
                {
                    d = nd;
                    best = tiles[i];
                }
            }
            return best;
        }

        /// <summary>
        /// Re-chooses the guide tile of the cell containing tile (tx, ty), but only when that cell
        /// already has a valid point. The guide tile set is rebuilt and the four forward links are
        /// searched again; distances toward the other four neighbours are not recomputed here.
        /// </summary>
        public void AdjustGuidePointPos(int tx, int ty)
        {
            int gx = tx / GUIDE_POINT_SIZE;
            int gy = ty / GUIDE_POINT_SIZE;
            GuidePoint gp = GetGuidePoint(gx, gy);
            if (gp == null)
            {
                return;
            }
            int gpx, gpy;
            if (!CalcBestTile(gx, gy, out gpx, out gpy))
            {
                return;
            }
            gp.x = gpx;
            gp.y = gpy;
            m_GuidePointTiles = null;
            InitGuidePointTiles();
            LinkGuideNeighbors(gp, gx, gy);
        }

        /// <summary>
        /// Points the shared tile configuration at this map and end, then runs A* from start into
        /// path.
        /// </summary>
        bool SearchTilePath(Vector2Int start, Vector2Int end, List<Vector2Int> path, int maxStep = 3000)
        {
            m_SearchTilePathMethod.data = this;
            m_SearchTilePathMethod.target = end;
            return AStar.Search(start, path, m_SearchTilePathMethod, maxStep);
        }

        bool SearchGuidePath(Vector2Int start, Vector2Int end, List<Vector2Int> path)
        {
            m_SearchGuidePathMethod.data = this;
            m_SearchGuidePathMethod.target = end;
            // 0 is passed as the step limit for guide searches.
            return AStar.Search(start, path, m_SearchGuidePathMethod, 0);
        }
        
        /// <summary>
        /// Builds the guide tile set if needed, then searches from start until any guide tile is
        /// reached.
        /// </summary>
        bool SearchNearstGuidePoint(Vector2Int start, List<Vector2Int> path)
        {
            InitGuidePointTiles();
            m_SearchNearestGuidePointMethod.data = this;
            return AStar.Search(start, path, m_SearchNearestGuidePointMethod, 0);
        }

        /// <summary>
        /// Finds a tile path from start to end into path, with the coarse cell route in guidePath.
        /// stopRange ≥ 1 accepts arriving within that Chebyshev distance of end, 0 needs the exact
        /// tile. Returns true with an empty path when no movement is needed.
        /// </summary>
        public bool SearchPath(Vector2Int start, Vector2Int end, int stopRange, List<Vector2Int> path, List<Vector2Int> guidePath)
        {
            path.Clear();
            guidePath.Clear();
            // Only end is clamped into the map; start is used as given.
            end.x = Mathf.Clamp(end.x, 0, width - 1);
            end.y = Mathf.Clamp(end.y, 0, height - 1);
            if (start == end)
            {
                return true;
            }

            bool addStep = false;
            if (stopRange >= 1)
            {
                // Chebyshev distance: start (3,4) and end (5,5) with stopRange 2 give max(2,1) =
                // 2, already in range.
                if (TileDistance(start, end) <= stopRange)
                {
                    return true;
                }
            }
            else if (stopRange == 0 && IsBlock(end.x, end.y))
            {
                // Blocked end with an exact-arrival request: end is replaced by a reachable
                // substitute. end.x / GUIDE_POINT_SIZE is already integer division, so Floor and
                // ToInt just carry that cell index.
                int gx = ToInt(Mathf.Floor(end.x / GUIDE_POINT_SIZE));
                int gy = ToInt(Mathf.Floor(end.y / GUIDE_POINT_SIZE));
                GuidePoint gp = GetGuidePoint(gx, gy);
                if (gp != null)
                {
                    // Find a free tile near end, step one tile from it back toward end, and accept
                    // arriving within 1 tile.
                    end = StepTowards(end, FindAroundCanMovePos(end, SearchPathFreeTile));
                    stopRange = 1;
                }
                else if (guideWidth >= 1)
                {
                    // The end's cell has no guide point: search the guide grid around it for a
                    // cell that has one and aim exactly at that cell's guide tile.
                    Vector2Int endPos = FindAroundCanMovePos(new Vector2Int(gx, gy), HasGuidePoint);
                    GuidePoint gp2 = GetGuidePoint(endPos.x, endPos.y);
                    end = new Vector2Int(gp2.x, gp2.y);
                    stopRange = 0;
                }
                else
                {
                    end = StepTowards(end, FindAroundCanMovePos(end, SearchPathFreeTile));
                    stopRange = 1;
                }
                
                // Makes a later failure to reach a guide tile from end still report true.
                addStep = true;
            }

            // No guide data: one tile search, with success decided by TrimPath rather than by the
            // search result.
            if (guideWidth <= 0)
            {
                SearchTilePath(start, end, path, 3000);
                bool r = TrimPath(path, end, stopRange);
                if (!direction8Move)
                {
                    OptimizeTurnPoint(path);
                }
                return r;
            }
            // Short trips by Manhattan distance try a plain tile search first; if TrimPath rejects
            // it, the guide route below is used.
            if (Math.Abs(end.x - start.x) + Math.Abs(end.y - start.y) < useGuidePointDistance)
            {
                SearchTilePath(start, end, path, maxSearchTileStep);
                if (TrimPath(path, end, stopRange))
                {
                    if (!direction8Move)
                    {
                        OptimizeTurnPoint(path);
                    }
                    return true;
                }
            }

            // From here path is assembled in three parts: start to its nearest guide tile, guide
            // tile to guide tile along the coarse route, and end's nearest guide tile back to end.
            if (!SearchNearstGuidePoint(start, m_BestStartPath))
            {
                return false;
            }
            if (!SearchNearstGuidePoint(end, m_BestEndPath))
            {
                return addStep;
            }

            // The last tile of each walk is the guide tile reached, and an empty walk falls back
            // to the original point; dividing by 11 gives the cells for the coarse search.
            Vector2Int realStart = m_BestStartPath.Count == 0 ? start : m_BestStartPath[m_BestStartPath.Count - 1];
            Vector2Int realEnd = m_BestEndPath.Count == 0 ? end : m_BestEndPath[m_BestEndPath.Count - 1];
            var startGuidePoint = new Vector2Int(realStart.x / GUIDE_POINT_SIZE, realStart.y / GUIDE_POINT_SIZE);
            var endGuidePoint = new Vector2Int(realEnd.x / GUIDE_POINT_SIZE, realEnd.y / GUIDE_POINT_SIZE);
            if (!SearchGuidePath(startGuidePoint, endGuidePoint, guidePath))
            {
                return false;
            }

            int guideLen = guidePath.Count;
            int guideIdxStart = 0;
            // With four or more cells, try to skip the first and last cells: a direct path from
            // start to the second cell's guide tile replaces the start walk, and one from end to
            // the second-to-last cell's guide tile replaces the end walk. With 5 cells and both
            // shortcuts, stitching runs over cells 1→2→3.
            if (guideLen >= 4)
            {
                if (m_BestStartPath.Count != 0)
                {
                    GuidePoint gpx = GetGuidePoint(guidePath[1]);
                    if (SearchTilePath(start, new Vector2Int(gpx.x, gpx.y), m_TempPath, maxSearchTileStep))
                    {
                        m_BestStartPath.Clear();
                        m_BestStartPath.AddRange(m_TempPath);
                        guideIdxStart = 1;
                    }
                }
                if (m_BestEndPath.Count != 0)
                {
                    GuidePoint gpx = GetGuidePoint(guidePath[guideLen - 2]);
                    if (SearchTilePath(end, new Vector2Int(gpx.x, gpx.y), m_TempPath, maxSearchTileStep))
                    {
                        m_BestEndPath.Clear();
                        m_BestEndPath.AddRange(m_TempPath);
                        guideLen--;
                    }
                }
            }

            path.Clear();
            if (m_BestStartPath.Count != 0)
            {
                path.AddRange(m_BestStartPath);
                // The walk's last tile is the first guide tile, which the next segment starts
                // with, so it is dropped to avoid a duplicate.
                path.RemoveAt(path.Count - 1);
            }
            if (guidePath.Count != 0)
            {
                // When a segment's target guide tile is blocked, the cell's best tile is
                // recomputed; delayStart carries it so the next segment starts from that same
                // tile.
                Vector2Int delayStart = new Vector2Int(-1, -1);
                for (int i = guideIdxStart; i < guideLen - 1; ++i)
                {
                    GuidePoint gp1 = GetGuidePoint(guidePath[i]);
                    GuidePoint gp2 = GetGuidePoint(guidePath[i + 1]);
                    if (gp1 != null && gp2 != null)
                    {
                        var gpStart = new Vector2Int(gp1.x, gp1.y);
                        if (delayStart.x >= 1)
                        {
                            gpStart = delayStart;
                            delayStart = new Vector2Int(-1, -1);
                        }
                        var gpEnd = new Vector2Int(gp2.x, gp2.y);
                        if (IsBlock(gpEnd.x, gpEnd.y))
                        {
                            int gpEndX, gpEndY;
                            if (CalcBestTile(guidePath[i + 1].x, guidePath[i + 1].y, out gpEndX, out gpEndY))
                            {
                                gpEnd = new Vector2Int(gpEndX, gpEndY);
                                delayStart = new Vector2Int(gpEndX, gpEndY);
                            }
                        }
                        // A blocked segment start falls back to a tile already on the path.
                        if (IsBlock(gpStart.x, gpStart.y) && path.Count >= 2)
                        {
                            gpStart = path[path.Count - 2];
                        }
                        // Any segment that cannot be found, or comes back empty, fails the whole
                        // search.
                        if (!SearchTilePath(gpStart, gpEnd, m_TempPath, 0))
                        {
                            return false;
                        }
                        if (m_TempPath.Count == 0)
                        {
                            return false;
                        }
                        path.AddRange(m_TempPath);
                        // Each segment's last tile is dropped because the next segment, or the end
                        // part, begins with it.
                        path.RemoveAt(path.Count - 1);
                    }
                }
            }
            // The end walk was searched outward from end, so it is appended in reverse to run
            // toward end; with no walk, end itself is appended.
            if (m_BestEndPath.Count == 0)
            {
                path.Add(end);
            }
            else
            {
                for (int i = m_BestEndPath.Count - 1; i >= 0; --i)
                {
                    path.Add(m_BestEndPath[i]);
                }
            }

            // The final answer comes from TrimPath, which may also cut the path at the first tile
            // within stopRange.
            bool result = TrimPath(path, end, stopRange);
            if (!direction8Move)
            {
                OptimizeTurnPoint(path);
            }
            return result;
        }

        /// <summary>
        /// Moves one unit from near toward end and truncates with ToInt. From (5,5) toward (5,9)
        /// this gives (5,6); toward (8,9) the step (0.6, 0.8) truncates back to (5,5).
        /// </summary>
        static Vector2Int StepTowards(Vector2Int end, Vector2Int near)
        {
            Vector2 v = Normalized(new Vector2(end.x - near.x, end.y - near.y));
            return new Vector2Int(ToInt(near.x + v.x), ToInt(near.y + v.y));
        }

        /// <summary>
        /// Takes guide-cell coordinates; used as the test when searching around a cell in the guide
        /// grid.
        /// </summary>
        bool HasGuidePoint(Vector2Int pos)
        {
            return GetGuidePoint(pos.x, pos.y) != null;
        }
        
        /// <summary>
        /// Accepts unblocked tiles with both x and y at least 1.
        /// </summary>
        bool SearchPathFreeTile(Vector2Int pos)
        {
            if (IsBlock(pos.x, pos.y))
            {
                return false;
            }
            return pos.x >= 1 && pos.y > 0;
        }

        /// <summary>
        /// Chebyshev distance, so a diagonal step counts as 1: (0,0) to (3,5) is 5.
        /// </summary>
        static float TileDistance(Vector2Int start, Vector2Int end)
        {
            return Mathf.Max(System.Math.Abs(start.x - end.x), System.Math.Abs(start.y - end.y));
        }

        bool IsNotBlock(int x, int y)
        {
            return (!IsBlock(x, y));
        }

        private delegate bool BresenhamTestFunc(int x, int y);

        /// <summary>
        /// Clamps tile into the map, then walks a Bresenham line from it toward start and moves
        /// tile to the first unblocked tile found. Returns false when none is found before start or
        /// the two tiles coincide.
        /// </summary>
        bool FindNearestLine(ref Vector2Int tile, Vector2Int start)
        {
            tile.x = Mathf.Clamp(tile.x, 0, width - 1);
            tile.y = Mathf.Clamp(tile.y, 0, height - 1);

            int xx, yy;
            if (BresenhamTest(tile.x, tile.y, start.x, start.y, IsNotBlock, out xx, out yy))
            {
                tile = new Vector2Int(xx, yy);
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Scans sideways from AxisPos up to r - 1 tiles, along x when dir is true and along y
        /// otherwise, testing the plus side before the minus side at each distance. Returns (-1,
        /// -1) when nothing matches.
        /// </summary>
        Vector2Int CheckBorderTileType(Vector2Int AxisPos, bool dir, int r, Func<Vector2Int, bool> condition)
        {
            for (int i = 1; i < r; ++i)
            {
                Vector2Int endPosA;
                Vector2Int endPosB;
                endPosA = dir ? new Vector2Int(AxisPos.x + i, AxisPos.y) : new Vector2Int(AxisPos.x, AxisPos.y + i);
                endPosB = dir ? new Vector2Int(AxisPos.x - i, AxisPos.y) : new Vector2Int(AxisPos.x, AxisPos.y - i);
                if (condition(endPosA))
                {
                    return endPosA;
                }

                if (condition(endPosB))
                {
                    return endPosB;
                }
            }

            return new Vector2Int(-1, -1);
        }
        
        /// <summary>
        /// Searches outward from endPos in square rings up to distance 255. For each radius the
        /// four axis tiles are tested first; then the radius is raised and each of those four is
        /// scanned sideways, reaching the rest of the ring. At r = 1 this tests (x±1, y) and (x,
        /// y±1), then the four diagonals. Sideways hits count only with x ≥ 1. Returns endPos when
        /// nothing qualifies.
        /// </summary>
        Vector2Int FindAroundCanMovePos(Vector2Int endPos, Func<Vector2Int, bool> condition)
        {
            Vector2Int nextStart = new Vector2Int(-1, -1);
            for (int r = 1; r < 0x100; )
                {
                    Vector2Int[] arr =
                    {
                       new Vector2Int(endPos.x + r, endPos.y),
                       new Vector2Int(endPos.x - r, endPos.y),
                       new Vector2Int(endPos.x, endPos.y + r),
                       new Vector2Int(endPos.x, endPos.y - r),
                    };
                    for (int i = 0; i < arr.Length; ++i)
                    {
                        if (condition(arr[i]))
                        {
                            return arr[i];
                        }
                    }
                    ++r;
                    for (int i = 0; i < arr.Length; ++i)
                    {
                        // i > 1 picks the tiles above and below, which are scanned along x; the
                        // left and right tiles are scanned along y.
                        nextStart = CheckBorderTileType(arr[i], (i > 1), r, condition);
                        if (nextStart.x >= 1)
                        {
                            return nextStart;
                        }
                    }
                }

            if (nextStart.x < 0)
            {
                return endPos;
            }
            
            return nextStart;
        }

        /// <summary>
        /// Walks an integer line from (x0, y0) toward (x1, y1) and returns true at the first point
        /// where func passes, with that point in x and y. The start is tested, the end point is
        /// not, and a zero-length line returns false. From (0,0) to (4,2) the tested points are
        /// (0,0), (1,1), (2,1), (3,2).
        /// </summary>
        static bool BresenhamTest(int x0, int y0, int x1, int y1, BresenhamTestFunc func, out int x, out int y)
        {
            x = x0;
            y = y0;
            int stepX = x1.CompareTo(x0);
            int stepY = y1.CompareTo(y0);
            int dx = stepX * (x1 - x0);
            int dy = stepY * (y1 - y0);
            // Ties go to the y-major branch, where y steps every time and x only when the error
            // overflows.
            bool xMajor = dx > dy;
            int minor = xMajor ? dy : dx;
            int major = xMajor ? dx : dy;
            int plainStepX = xMajor ? stepX : 0;

            if (major < 1)
            {
                return false;
            }
            // The error starts at half the major length so minor steps are centred along the line.
            int error = major >> 1;
            for (int i = 0; i < major; ++i)
            {
                if (func.Invoke(x, y))
                {
                    return true;
                }
                int nextError = error + minor;
                bool noMinorStep = nextError < major;
                x += noMinorStep ? plainStepX : stepX;
                y += xMajor ? (noMinorStep ? 0 : stepY) : stepY;
                error = noMinorStep ? nextError : nextError - major;
            }
            return false;
        }

        /// <summary>
        /// Cuts path after the first tile within Chebyshev distance of end and reports success.
        /// Fewer than 2 tiles fail; with distance 0 nothing is cut and success means the last tile
        /// is end; a negative distance never succeeds. For (0,0)…(4,0) with end (4,0) and distance
        /// 2, index 2 matches and the path becomes (0,0),(1,0),(2,0).
        /// </summary>
        static bool TrimPath(List<Vector2Int> path, Vector2Int end, int distance)
        {
            if (path == null || path.Count < 2)
            {
                return false;
            }
            if (distance == 0)
            {
                return path[path.Count - 1] == end;
            }
            float fd = distance;
            for (int i = 0; i < path.Count; ++i)
            {
                if (TileDistance(path[i], end) <= fd)
                {
                    if (i > 0)
                    {
                        path.RemoveRange(i + 1, path.Count - 1 - i);
                    }
                    else
                    {
                        // Already in range at the first tile: the path is emptied, still a
                        // success.
                        path.Clear();
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when each consecutive pair differs by at most 1 on each axis; empty and one-point
        /// arrays pass.
        /// </summary>
        bool CheckPahtConnect(Vector2Int[] path)
        {
            for (int i = 0; i < path.Length; ++i)
            {
                if (i != 0)
                {
                    if (Math.Abs(path[i].x - path[i - 1].x) > 1)
                    {
                        return false;
                    }
                    if (Math.Abs(path[i].y - path[i - 1].y) > 1)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the cell of tile p plus the three cells on the side p lies toward within its
        /// cell, an offset of 6 or more counting as the upper half. Tile (30,14) is in cell (2,1)
        /// at offsets (8,3), giving (2,1), (3,1), (2,0), (3,0).
        /// </summary>
        static Vector2Int[] GetAroundGuidePoints(Vector2Int p)
        {
            Vector2Int center = new Vector2Int(p.x / GUIDE_POINT_SIZE, p.y / GUIDE_POINT_SIZE);
            int kx = p.x - center.x * GUIDE_POINT_SIZE >= 6 ? 1 : -1;
            int ky = p.y - center.y * GUIDE_POINT_SIZE >= 6 ? 1 : -1;
            Vector2Int[] ret = new Vector2Int[4]
            {
                center,
                new Vector2Int(center.x + kx, center.y),
                new Vector2Int(center.x, center.y + ky),
                new Vector2Int(center.x + kx, center.y + ky),
            };
            return ret;
        }

        /// <summary>
        /// Sums stored guide distances along a cell path, choosing each by the direction of the
        /// offset between the two guide tiles; missing points and offsets with no Direction8 add
        /// nothing.
        /// </summary>
        float CalcGuidePathDistance(Vector2Int[] path)
        {
            float ret = 0.0f;
            if (path == null || path.Length < 2)
            {
                return ret;
            }
            for (int i = 0; i < path.Length - 1; ++i)
            {
                GuidePoint gp1 = GetGuidePoint(path[i]);
                GuidePoint gp2 = GetGuidePoint(path[i + 1]);
                if (gp1 != null && gp2 != null)
                {
                    Direction8 dir = Direction8Utility.GetDirectionByOffset(gp2.x - gp1.x, gp2.y - gp1.y);
                    if (dir != Direction8.Max)
                    {
                        ret += gp1.distances[(int)dir];
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Euclidean length: (0,0),(1,1),(2,1) gives about 1.414 + 1 = 2.414.
        /// </summary>
        static float CalcPathDistance(List<Vector2Int> path)
        {
            float ret = 0.0f;
            if (path == null || path.Count < 2)
            {
                return ret;
            }
            for (int i = 0; i < path.Count - 1; ++i)
            {
                ret += Magnitude(path[i + 1] - path[i]);
            }
            return ret;
        }

        /// <summary>
        /// For each tile i, tries the farthest later tile first and moves inward; at the first one
        /// reachable by a clear straight line, the tiles between are removed. n stays above i + 1,
        /// so direct neighbours are never removed. A five-tile path with a clear line from first to
        /// last shrinks to those two tiles.
        /// </summary>
        void OptimizeTurnPoint(List<Vector2Int> path)
        {
            if (path.Count < 3)
            {
                return;
            }
            for (int i = 0; i < path.Count - 2; ++i)
            {
                // Re-read each round because removals shorten the list.
                int n = path.Count - 1;
                for (int j = i + 1; j < n; --n)
                {
                    if (CheckLineMove(path[i], path[n]))
                    {
                        path.RemoveRange(j, n - j);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Samples the line from the centre of start, one step per Chebyshev unit, and tests the
        /// tile under each sample; start itself is never tested. From (0,0) to (3,1) the increments
        /// are (1, 0.333) and the tested tiles are (1,0), (2,1), (3,1).
        /// </summary>
        public bool CheckLineMove(Vector2Int start, Vector2Int end)    //path contains end
        {

            int steps = Math.Max(Math.Abs(end.x - start.x), Math.Abs(end.y - start.y));
            if (steps == 0)
            {
                return true;
            }
            float x = (float)(end.x - start.x) / (float)steps;
            float z = (float)(end.y - start.y) / (float)steps;
            float fx = start.x + 0.5f;
            float fz = start.y + 0.5f;
            for (int i = 0; i < steps; ++i)
            {
                fx += x;
                fz += z;
                if (IsBlock(ToInt(fx), ToInt(fz)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Truncates toward zero, clamped to the int range; NaN gives 0. Positive infinity is
        /// negated first, so both infinities give int.MinValue.
        /// </summary>
        internal static int ToInt(float f)
        {
            double d = f;
            if (f == float.PositiveInfinity)
            {
                d = -d;
            }
            if (double.IsNaN(d))
            {
                return 0;
            }
            if (d >= int.MaxValue)
            {
                return int.MaxValue;
            }
            if (d <= int.MinValue)
            {
                return int.MinValue;
            }
            return (int)d;
        }

        internal static float Magnitude(Vector2Int v)
        {
            return (float)System.Math.Sqrt(v.x * v.x + v.y * v.y);
        }

        internal static float Distance(Vector2Int a, Vector2Int b)
        {
            float dx = a.x - b.x;
            float dy = a.y - b.y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Vectors shorter than 0.00001 return zero instead of dividing.
        /// </summary>
        internal static Vector2 Normalized(Vector2 v)
        {
            float m = (float)System.Math.Sqrt(v.x * v.x + v.y * v.y);
            if (m > 0.00001f)
            {
                return new Vector2(v.x / m, v.y / m);
            }
            return Vector2.zero;
        }

        /// <summary>
        /// World-space wrapper: converts both points to tiles, scales stopRange by tileSize with
        /// rounding (1.6 with tileSize 0.5 becomes 3 tiles), and flattens the tile path into x, y,
        /// z triples at tile centres with y from heights. path stays empty unless the tile path has
        /// at least 2 tiles.
        /// </summary>
        public bool SearchPath(float x1, float z1, float x2, float z2, float stopRange, List<float> path)
        {
            int tx1, ty1;
            WorldToTile(x1, z1, out tx1, out ty1);
            int tx2, ty2;
            WorldToTile(x2, z2, out tx2, out ty2);
            int tileStopRange = Mathf.RoundToInt(stopRange / tileSize);
            bool r = SearchPath(new Vector2Int(tx1, ty1), new Vector2Int(tx2, ty2), tileStopRange, tempPath, tempGuidePath);
            path.Clear();
            if (tempPath.Count >= 2)
            {
                for (int i = 0; i < tempPath.Count; ++i)
                {
                    float wx, wy, wz;
                    TileToWorld(tempPath[i], out wx, out wy, out wz);
                    path.Add(wx);
                    path.Add(wy);
                    path.Add(wz);
                }
            }
            return r;
        }

        /// <summary>
        /// Tile-space wrapper that flattens the tile path and the guide-cell path into x, y pairs;
        /// each list stays empty when its source has fewer than 2 entries.
        /// </summary>
        public bool SearchTilePath(int x1, int y1, int x2, int y2, int stopRange, List<int> path, List<int> guidePath)
        {
            bool r = SearchPath(new Vector2Int(x1, y1), new Vector2Int(x2, y2), stopRange, tempPath, tempGuidePath);
            path.Clear();
            if (tempPath.Count >= 2)
            {
                foreach (Vector2Int p in tempPath)
                {
                    path.Add(p.x);
                    path.Add(p.y);
                }
            }
            guidePath.Clear();
            if (tempGuidePath.Count >= 2)
            {
                foreach (Vector2Int p in tempGuidePath)
                {
                    guidePath.Add(p.x);
                    guidePath.Add(p.y);
                }
            }
            return r;
        }
    }
}
