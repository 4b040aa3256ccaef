/*
 * Loads a tile map from bytes and answers tile path queries on it, using a coarse grid of guide
 * points to route long searches. The bytes are little-endian 32-bit integers: width, height, then
 * one bit-flag value per tile in row-major order. GenerateGuidePoints gives each 11x11 cell one
 * reachable guide tile and stores the tile-path length to each of its eight neighbouring cells'
 * guide tiles. SearchPath tries a direct A* search for short or guide-less queries. Otherwise it
 * walks from start to the nearest guide tile, runs A* over guide cells, fills each hop with a tile
 * search, and ends with the path from end to its nearest guide tile reversed. The three
 * search-method objects and tempPath are static, so every instance shares them, and each search
 * overwrites their fields before calling AStar.Search.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    public class TileDataSearchPaht
    {
        private int width;
        private int height;
        
        /// <summary>
        /// Row-major tile flags, indexed width * ty + tx, tested against SceneTileData.blockType
        /// and SceneTileData.guidePointType.
        /// </summary>
        private int[] tiles;
        /// <summary>
        /// Number of guide cells across, ceil(width / GUIDE_POINT_SIZE). It stays 0 until
        /// GenerateGuidePoints runs, and SearchPath then uses plain tile search only.
        /// </summary>
        public int guideWidth;
        public int guideHeight;
        /// <summary>
        /// Row-major by guideWidth * gy + gx, in guide cell coordinates. An entry is null when
        /// CalcBestTile found no usable tile in that cell.
        /// </summary>
        public SceneTileData.GuidePoint[] guidePoints;
        /// <summary>
        /// Guide tile keys packed as y * 10000 + x, so tile (5, 3) is stored as 30005. It is filled
        /// by InitGuidePointTiles and read by IsGuidePointTile.
        /// </summary>
        HashSet<int> m_GuidePointTiles;
        /// <summary>
        /// Shared by all instances: SearchTilePath and the other wrappers set data and target on
        /// these objects right before each AStar.Search call, so the values from the previous
        /// search are simply overwritten.
        /// </summary>
        private static SearchTilePathMethod m_SearchTilePathMethod = new SearchTilePathMethod();
        private static SearchGuidePathMethod m_SearchGuidePathMethod = new SearchGuidePathMethod();
        private static SearchNearestGuidePointMethod m_SearchNearestGuidePointMethod = new SearchNearestGuidePointMethod();
         /// <summary>
        /// 配置参数
        /// </summary>
        public static int useGuidePointDistance = 100;
        /// <summary>
        /// Step cap passed to AStar for the short-range direct search and for the first/last-hop
        /// shortcuts in SearchPath.
        /// </summary>
        public static int maxSearchTileStep = 1000; // 最大搜索步
        /// <summary>
        /// The map starts as an empty 1x1 map. If the data is empty or too short it stays that way,
        /// and GenerateGuidePoints then gives it a single guide cell.
        /// </summary>
        public TileDataSearchPaht(string mapPath)
        {
            this.width = 1;
            this.height = 1;
            this.tiles = new int[1];
            // Throws when the asset can't be loaded, so guide generation is never reached in that
            // case.
            this.TileDataCallBack(mapPath);
            this.GenerateGuidePoints();
        }
        /// <summary>
        /// Builds from raw bytes without the asset loader. With generateGuides false, guideWidth
        /// stays 0, guidePoints stays null, and every SearchPath call takes the single direct
        /// tile-search branch.
        /// </summary>
        internal TileDataSearchPaht(byte[] bytesFile, bool generateGuides)
        {
            // 进入新的地图
            width = 1;
            height = 1;
            tiles = new int[1];
            LoadAssets(bytesFile);

            if (generateGuides)
                GenerateGuidePoints();
        }

        internal int Width => width;
        internal int Height => height;
        public void TileDataCallBack(string id)
        {
            // For id "7" this gives "Scene/bytes/7.bytes".
            string path = string.Format("{0}/bytes/{1}.bytes", "Scene", id);
            BaseRequest loadRequest = SceneTileData.loadAsset(path, typeof(TextAsset), -1f);
            TextAsset textAsset = (loadRequest == null) ? null : (loadRequest.res as TextAsset);
            if (textAsset == null)
            {
                throw new NullReferenceException("TileDataSearchPaht.TileDataCallBack: asset ausente " + path);
            }
            // Bytes are decoded and copied into tiles before the request is disposed on the next
            // line.
            this.LoadAssets(textAsset.bytes);

            loadRequest.Dispose();
        }

        private void LoadAssets(byte[] byteData)
        {
            // Null or empty data leaves the 1x1 map set up by the constructor.
            if (byteData == null || byteData.Length == 0)
            {
                return;
            }
            // Trailing bytes beyond a multiple of four are dropped by bytesToInt. For example, 10
            // bytes give 2 integers, which are only width and height.
            int[] ints = bytesToInt(byteData, 0);
            // Width and height are both required. With fewer than two integers, the map keeps its
            // previous size and tiles.
            if (ints.Length < 2)
            {
                return;
            }
            this.width = ints[0];
            this.height = ints[1];
            // Copies ints[2..] into tiles[0..]. The first iteration reallocates tiles to width *
            // height when the size differs, and the new array starts all zero.
            for (int i = 0; i + 2 < ints.Length; i++)
            {
                if (this.tiles.Length != this.width * this.height)
                {
                    this.tiles = new int[this.width * this.height];
                }
                if (this.tiles[i] != ints[i + 2])
                {
                    this.tiles[i] = ints[i + 2];
                }
            }
        }

        static int[] bytesToInt(byte[] src, int offset)
        {
            // Integer division: the integer count is floor(length / 4).
            int count = src.Length / 4;
            int[] dst = new int[count];
            // Fewer than 4 bytes gives an empty array, which LoadAssets treats as too short.
            if (src.Length < 4)
            {
                return dst;
            }
            for (int i = 0; i < count; i++)
            {
                // Proteger leitura para evitar Index overflow.
                if ((offset + 3) >= src.Length)
                {
                    throw new IndexOutOfRangeException();
                }
                
                // Little-endian assembly. Bytes 01 00 00 00 give 1. A high byte of 0x80 or more
                // sets the sign bit, so such values come out negative.
                dst[i] = (src[offset] | src[offset + 1] << 8 | src[offset + 2] << 16 | src[offset + 3] << 24);
                offset += 4;
            }
            return dst;
        }


        public bool CheckRange(int tx, int ty)
        {
            return tx >= 0 && ty >= 0 && tx < this.width && ty < this.height;
        }

        //获取地块类型
        public int GetTileType(int tx, int ty)
        {
            // Out-of-map coordinates return 0, which has no flag bits set. So IsBlock is false
            // outside the map, and callers that must stay inside also check range, as CanMove and
            // GetArrivableTiles do.
            if (tx >= 0 && ty >= 0 && tx < this.width && ty < this.height)
            {
                return this.tiles[this.width * ty + tx];
            }
            return 0;
        }

        //判断地块类型
        public bool IsTileType(int tx, int ty, int type)
        {
            // True when the tile has any bit of the type mask, not all of them.
            return (this.GetTileType(tx, ty) & type) != 0;
        }

        //判断是否可阻挡
        public bool IsBlock(int tx, int ty)
        {
            return (this.GetTileType(tx, ty) & SceneTileData.blockType) != 0;
        }
        public SceneTileData.GuidePoint GetGuidePoint(int gx, int gy)
        {
            // Returns null for cells outside the grid, cells with no guide tile, or points lacking
            // distances. When guideWidth is 0, this first test returns before guidePoints is
            // touched.
            if (gx < 0 || gy < 0 || gx >= this.guideWidth || gy >= this.guideHeight)
            {
                return null;
            }
            int index = this.guideWidth * gy + gx;
            if (index >= this.guidePoints.Length)
            {
                return null;
            }
            SceneTileData.GuidePoint guidePoint = this.guidePoints[index];
            if (guidePoint == null || guidePoint.distances == null || guidePoint.distances.Length == 0)
            {
                return null;
            }
            return guidePoint;
        }
        public SceneTileData.GuidePoint GetGuidePoint(Vector2Int p)
        {
            return this.GetGuidePoint(p.x, p.y);
        }
        /// <summary>
        /// Same validity rule GetGuidePoint applies, for callers that already hold a point.
        /// </summary>
        public bool IsValidGuidePoint(SceneTileData.GuidePoint gp)
        {
            return gp != null && gp.distances != null && gp.distances.Length != 0;
        }

        // 检查是否是导航点
        public bool IsGuidePointTile(Vector2Int tile)
        {
            // Requires m_GuidePointTiles to be built. GenerateGuidePoints and
            // SearchNearstGuidePoint both build it before this is reached.
            return m_GuidePointTiles.Contains(tile.y * 10000 + tile.x);
        }
        // 是否启用导航数据
        public  bool IsGuideDataEnabled()
        {
            // Stays 0 until GenerateGuidePoints runs.
            return guideWidth > 0;
        }
        // 初始化导航点
        void InitGuidePointTiles()
        {
            // The early return only triggers for a non-empty set. A null or empty set is rebuilt
            // from guidePoints.
            if (m_GuidePointTiles != null && m_GuidePointTiles.Count > 0)
            {
                return;
            }
            m_GuidePointTiles = new HashSet<int>();
            // Reached only after GenerateGuidePoints has filled guidePoints: SearchPath calls the
            // nearest-guide search only when guideWidth is positive.
            foreach (var guidePoint in guidePoints)
            {
                if (guidePoint == null || guidePoint.distances == null || guidePoint.distances.Length == 0)
                {
                    continue;
                }
                m_GuidePointTiles.Add(guidePoint.y * 10000 + guidePoint.x);
            }
        }

        public void GenerateGuidePoints()
        {
            // Ceiling division by cell size. The following two adjustments add the partial last
            // column and row.
            int columns = this.width / GUIDE_POINT_SIZE;
            int rows = this.height / GUIDE_POINT_SIZE;
            // The grid rounds up. Width 100 gives 9 and then 10 columns. Width 121 gives 11, which
            // gets no extra column.
            if (this.width % GUIDE_POINT_SIZE != 0)
            {
                columns++;
            }
            if (this.height % GUIDE_POINT_SIZE != 0)
            {
                rows++;
            }
            this.guideWidth = columns;
            this.guideHeight = rows;
            this.guidePoints = new SceneTileData.GuidePoint[rows * columns];
            // First pass: pick one tile per cell and give it eight distances, all
            // INVALID_DISTANCE. Linking has to wait until every cell's tile exists.
            for (int gy = 0; gy < this.guideHeight; gy++)
            {
                for (int gx = 0; gx < this.guideWidth; gx++)
                {
                    SceneTileData.GuidePoint guidePoint = null;
                    int x;
                    int y;
                    if (this.CalcBestTile(gx, gy, out x, out y))
                    {
                        guidePoint = new SceneTileData.GuidePoint
                        {
                            x = x,
                            y = y,
                            distances = new float[8]
                        };
                        for (int k = 0; k < 8; k++)
                        {
                            guidePoint.distances[k] = SceneTileData.GuidePoint.INVALID_DISTANCE;
                        }
                    }
                    this.guidePoints[this.guideWidth * gy + gx] = guidePoint;
                }
            }
            // Second pass: link each guide tile to its neighbouring cells' guide tiles with a
            // capped tile A* search.
            for (int gy = 0; gy < this.guideHeight; gy++)
            {
                for (int gx = 0; gx < this.guideWidth; gx++)
                {
                    SceneTileData.GuidePoint guidePoint = this.guidePoints[this.guideWidth * gy + gx];
                    if (guidePoint != null)
                    {
                        for (int dir = 0; dir < 8; dir++)
                        {
                            Vector2Int directionOffset = Direction8Utility.GetDirectionOffset((Direction8)dir);
                            // Keeps only the offsets with x > 0, or x == 0 and y >= 1, which is
                            // four of the eight directions. Each unordered neighbour pair is
                            // searched once, and the result is written to both ends, the neighbour
                            // getting it under the opposite direction.
                            if (directionOffset.x > 0 || (directionOffset.x == 0 && directionOffset.y >= 1))
                            {
                                SceneTileData.GuidePoint neighbour = this.GetGuidePoint(directionOffset.x + gx, directionOffset.y + gy);
                                if (neighbour != null)
                                {
                                    Vector2Int[] linkPath;
                                    // A failed or capped search leaves INVALID_DISTANCE on both
                                    // sides, which SearchGuidePathMethod.CanMove then refuses to
                                    // cross.
                                    if (this.SearchTilePath(new Vector2Int(guidePoint.x, guidePoint.y), new Vector2Int(neighbour.x, neighbour.y), out linkPath, 484))
                                    {
                                        float distance = TileDataSearchPaht.CalcPathDistance(linkPath);
                                        guidePoint.distances[dir] = distance;
                                        neighbour.distances[(int)Direction8Utility.GetOppositeDirection((Direction8)dir)] = distance;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Cleared so InitGuidePointTiles rebuilds the set from the new guide points, not a
            // previous map's.
            m_GuidePointTiles = null;
            InitGuidePointTiles();
        }

        private bool CalcBestTile(int gx, int gy, out int tx, out int ty)
        {
            // Tile origin of the cell. For example, cell (2, 1) covers x 22..32 and y 11..21.
            int originX = gx * GUIDE_POINT_SIZE;
            int originY = gy * GUIDE_POINT_SIZE;
            // When a guide flag is configured, the first unblocked flagged tile in row-by-row
            // order wins. The literal 10 in the loop is GUIDE_POINT_SIZE - 1, so all 11 rows are
            // scanned.
            if (SceneTileData.guidePointType != 0)
            {
                for (int i = 0; i <= 10; i++)
                {
                    for (int j = 0; j < GUIDE_POINT_SIZE; j++)
                    {
                        int candidateX = originX + j;
                        int candidateY = originY + i;
                        if ((this.GetTileType(candidateX, candidateY) & SceneTileData.guidePointType) != 0 && !this.IsBlock(candidateX, candidateY))
                        {
                            tx = candidateX;
                            ty = candidateY;
                            return true;
                        }
                    }
                }
            }
            // 连通块
            List<Vector2Int> tilesTested = new List<Vector2Int>();
            List<Vector2Int> largestTiles = null;
            List<Vector2Int> bestTiles = null;
            for (int i = 0; i <= 10; i++)
            {
                for (int j = 0; j < GUIDE_POINT_SIZE; j++)
                {
                    Vector2Int tile = new Vector2Int(originX + j, originY + i);
                    // Tiles already counted in an earlier region are skipped, so each region is
                    // flood-filled only once.
                    if (tile.x >= 0 && tile.y >= 0 && tile.x < this.width && tile.y < this.height && !tilesTested.Contains(tile))
                    {
                        List<Vector2Int> region = new List<Vector2Int>();
                        // Returns false without adding anything when the seed tile is blocked.
                        if (this.GetArrivableTiles(gx, gy, tile, region))
                        {
                            // A region of 60 or more tiles is taken at once, and the rest of the
                            // cell is not scanned.
                            if (region.Count > 59)
                            {
                                bestTiles = region;
                                break;
                            }
                            tilesTested.AddRange(region);
                            // Otherwise the largest region seen so far is kept. On a tie, the
                            // earlier region stays.
                            if (largestTiles == null || region.Count > largestTiles.Count)
                            {
                                largestTiles = region;
                            }
                        }
                    }
                }
                if (bestTiles != null)
                {
                    break;
                }
            }

             if (bestTiles == null)
            {
                bestTiles = largestTiles;
            }
            // Averages the region's tiles, rounds the result, then snaps to the nearest region
            // tile. The chosen tile is therefore always open and inside the region, even when the
            // rounded average falls outside it.
            if (bestTiles != null && bestTiles.Count >= 1)
            {
                Vector2Int sum = new Vector2Int(0, 0);
                foreach (Vector2Int t in bestTiles)
                {
                    sum += t;
                }
                sum.x = Mathf.RoundToInt((float)sum.x / (float)bestTiles.Count);
                sum.y = Mathf.RoundToInt((float)sum.y / (float)bestTiles.Count);
                Vector2Int nearest = this.FindNearstTile(bestTiles, sum);
                tx = nearest.x;
                ty = nearest.y;
                return true;
            }
            // No open tile in the cell, so the caller stores a null guide point for it.
            tx = 0;
            ty = 0;
            return false;
        }

         /// <summary>
         /// This is a recursive 8-way flood fill kept inside one 11x11 cell, so it collects at most
         /// 121 tiles. It returns false when the tile is blocked, outside the cell or the map, or
         /// already collected.
         /// </summary>
         private bool GetArrivableTiles(int gx, int gy, Vector2Int tile, List<Vector2Int> tiles)
        {
            // The unsigned cast turns a negative offset into a huge value, so one comparison
            // checks the range 0..10. An offset of -1 becomes 4294967295 and is rejected.
            if ((uint)(tile.y - gy * GUIDE_POINT_SIZE) > 10U)
            {
                return false;
            }
            if ((uint)(tile.x - gx * GUIDE_POINT_SIZE) > 10U)
            {
                return false;
            }
            // Out-of-map tiles pass IsBlock as type 0, so CheckRange is what rejects them.
            if (this.IsBlock(tile.x, tile.y) || !this.CheckRange(tile.x, tile.y))
            {
                return false;
            }
            if (tiles.Contains(tile))
            {
                return false;
            }
            tiles.Add(tile);
            for (int i = 0; i < 8; i++)
            {
                // Recursion depth can reach the cell's tile count, at most 121.
                this.GetArrivableTiles(gx, gy, tile + Direction8Utility.GetDirectionOffset((Direction8)i), tiles);
            }
            return true;
        }
 /// <summary>
 /// Linear scan by SceneTileData.Distance. The strict comparison keeps the earliest tile on ties.
 /// The list must be non-empty, which CalcBestTile guarantees.
 /// </summary>
 private Vector2Int FindNearstTile(List<Vector2Int> tiles, Vector2Int tile)
        {
            Vector2Int result = tiles[0];
            float bestDistance = SceneTileData.Distance(tiles[0], tile);
            for (int i = 1; i < tiles.Count; i++)
            {
                float distance = SceneTileData.Distance(tiles[i], tile);
                if (bestDistance > distance)
                {
                    bestDistance = distance;
                    result = tiles[i];
                }
            }
            return result;
        }

        /// <summary>
        /// maxStep goes straight to AStar.Search. Callers pass 484, 3000, maxSearchTileStep or 0.
        /// </summary>
        private bool SearchTilePath(Vector2Int start, Vector2Int end, out Vector2Int[] path, int maxStep = 3000)
        {
            m_SearchTilePathMethod.data = this;
            m_SearchTilePathMethod.target = end;
            return AStar.Search(start, out path, m_SearchTilePathMethod, maxStep);
        }

        /// <summary>
        /// Works in guide cell coordinates, not tile coordinates. Costs come from the stored guide
        /// distances.
        /// </summary>
        private bool SearchGuidePath(Vector2Int start, Vector2Int end, out Vector2Int[] path)
        {
            m_SearchGuidePathMethod.data = this;
            m_SearchGuidePathMethod.target = end;
            return AStar.Search(start, out path, m_SearchGuidePathMethod, 0);
        }

        /// <summary>
        /// Builds the guide tile set first, because the method's IsArrive depends on it. The
        /// returned path ends at the guide tile reached.
        /// </summary>
        private bool SearchNearstGuidePoint(Vector2Int start, out Vector2Int[] path)
        {
            this.InitGuidePointTiles();
            m_SearchNearestGuidePointMethod.data = this;
            return AStar.Search(start, out path, m_SearchNearestGuidePointMethod, 0);
        }

        public bool SearchPath(Vector2Int start, Vector2Int end, int stopRange, out Vector2Int[] path, out Vector2Int[] guidePath)
        {
            // Limpa o caminho.
            path = null;
            guidePath = null;

            // Deixa o ponto final dentro dos limites.
            // Nunca usa o tamanho completo, apenas width-1 e height-1.
            end.x = Mathf.Clamp(end.x, 0, width - 1);
            end.y = Mathf.Clamp(end.y, 0, height - 1);

            // Start equals end: success with path left null.
            if (start == end)
            {
                return true;
            }

            bool result = false;
            // Already within Chebyshev distance stopRange of end: success with no path.
            if (stopRange >= 1)
            {
                if (TileDistance(start, end) <= stopRange)
                {
                    return true;
                }
            }
            else
            {
                // A blocked end with exact arrival requested is replaced by a nearby reachable
                // target. result becomes true so that failing to reach a guide tile from the new
                // end is still reported as success.
                if (stopRange == 0 && IsBlock(end.x, end.y))
                {
                    result = true;
                    // The division is already integer, so Floor leaves it unchanged. End (25, 40)
                    // lies in cell (2, 3).
                    int guideX = SceneTileData.ToInt(Mathf.Floor(end.x / GUIDE_POINT_SIZE));
                    int guideY = SceneTileData.ToInt(Mathf.Floor(end.y / GUIDE_POINT_SIZE));
                    // The end's cell has a guide point: find the nearest free tile around end,
                    // step one tile from it toward end, and accept arriving within one tile.
                    if (GetGuidePoint(guideX, guideY) != null)
                    {
                        end = StepTowards(end, FindAroundCanMovePos(end, SearchPathFreeTile));
                        stopRange = 1;
                    }
                    else if (guideWidth >= 1)
                    {
                        Vector2Int vNearGuide = FindAroundCanMovePos(new Vector2Int(guideX, guideY), HasGuidePoint);
                        SceneTileData.GuidePoint guidePoint = GetGuidePoint(vNearGuide.x, vNearGuide.y);
                        end = new Vector2Int(guidePoint.x, guidePoint.y);
                        stopRange = 0;
                    }
                    else
                    {
                        end = StepTowards(end, FindAroundCanMovePos(end, SearchPathFreeTile));
                        stopRange = 1;
                    }
                }
            }
            // No guide grid: one tile search capped at 3000 steps. Its boolean is not used,
            // because TrimPath decides success.
            if (guideWidth <= 0)
            {
                SearchTilePath(start, end, out path, 3000);
                bool isSuccess = TrimPath(ref path, end, stopRange);
                // With eight-direction movement off, the path is reduced to straight-line turn
                // points.
                if (!SceneTileData.direction8Move)
                {
                    OptimizeTurnPoint(ref path);
                }
                return isSuccess;
            }
            // Manhattan distance below useGuidePointDistance (100 by default) tries a direct
            // search first. If that search fails TrimPath, execution falls through to the guide
            // route.
            if (Math.Abs(end.x - start.x) + Math.Abs(end.y - start.y) < TileDataSearchPaht.useGuidePointDistance)
            {
                SearchTilePath(start, end, out path, maxSearchTileStep);
                if (TrimPath(ref path, end, stopRange))
                {
                    if (!SceneTileData.direction8Move)
                    {
                        OptimizeTurnPoint(ref path);
                    }
                    return true;
                }
            }

            Vector2Int[] srcPath = null;
            Vector2Int[] dstPath = null;
            // 查找附近的导航点
            if (!SearchNearstGuidePoint(start, out srcPath))
            {
                // 不可到达
                return false;
            }
            if (!SearchNearstGuidePoint(end, out dstPath))
            {
                return result;
            }
            // The last element of each path is the guide tile reached. Dividing it by
            // GUIDE_POINT_SIZE gives its own cell, because CalcBestTile always picks a tile inside
            // the cell.
            var srcGuidePoint = srcPath == null ? start : srcPath[srcPath.Length - 1];
            var dstGuidePoint = dstPath == null ? end : dstPath[dstPath.Length - 1];
            //大地图 导航点寻路 生成的目标点
            Vector2Int[] guidePathResult; 
            if (!SearchGuidePath(
                new Vector2Int(srcGuidePoint.x / GUIDE_POINT_SIZE, srcGuidePoint.y / GUIDE_POINT_SIZE),
                new Vector2Int(dstGuidePoint.x / GUIDE_POINT_SIZE, dstGuidePoint.y / GUIDE_POINT_SIZE),
                out guidePathResult))
            {
                return false;
            }
            // guidePath is returned in guide cell coordinates.
            guidePath = guidePathResult;

            int count = guidePathResult == null ? 0 : guidePathResult.Length;
            int firstGuide = 0;
            // With four or more guide cells, the first and last hops are replaced by direct tile
            // searches. One runs from start to the second cell's guide tile, the other from end to
            // the second-to-last cell's guide tile. For cells a, b, c, d with both searches
            // succeeding, firstGuide becomes 1 and count becomes 3, so only the b-to-c segment
            // remains.
            if (count >= 4)
            {
                #region 这里是瓦片寻路 
                Vector2Int[] shortcut;
                if (srcPath != null)
                {
                   
                    SceneTileData.GuidePoint srcGuidePathPos = GetGuidePoint(guidePathResult[1]);//根据导航点对象 获取到目标瓦片索引坐标
                    if (SearchTilePath(start, new Vector2Int(srcGuidePathPos.x, srcGuidePathPos.y), out shortcut, maxSearchTileStep))
                    {
                        srcPath = shortcut;
                        firstGuide = 1;
                    }
                }
                if (dstPath != null)
                {
                    
                    SceneTileData.GuidePoint dstGuidePathPos = GetGuidePoint(guidePathResult[count - 2]);//根据导航点对象 获取到目标瓦片索引坐标
                    if (SearchTilePath(end, new Vector2Int(dstGuidePathPos.x, dstGuidePathPos.y), out shortcut, maxSearchTileStep))
                    {
                        dstPath = shortcut;
                        count--;
                    }
                }
                #endregion
            }
            // Assembled in the shared tempPath buffer. Each piece drops its last tile, because the
            // next piece starts on that same tile, so junctions are not duplicated.
            TileDataSearchPaht.tempPath.Clear();
			if (srcPath != null)
			{
				TileDataSearchPaht.tempPath.AddRange(srcPath);
				TileDataSearchPaht.tempPath.RemoveAt(TileDataSearchPaht.tempPath.Count - 1);
			}
			if (guidePathResult != null)
            {
                // (-1, -1) means no carried start. When a segment end is replaced, the same tile
                // becomes the next segment's start so the pieces stay joined.
                Vector2Int delayStart = new Vector2Int(-1, -1);
                for (int i = firstGuide; i < count - 1; i++)
                {
                    SceneTileData.GuidePoint guidePoint = this.GetGuidePoint(guidePathResult[i]);
                    SceneTileData.GuidePoint nextGuidePoint = this.GetGuidePoint(guidePathResult[i + 1]);
                    if (guidePoint != null && nextGuidePoint != null)
                    {
                        Vector2Int segmentStart = new Vector2Int(guidePoint.x, guidePoint.y);
                        if (delayStart.x >= 1)
                        {
                            segmentStart = delayStart;
                            delayStart = new Vector2Int(-1, -1);
                        }
                        Vector2Int segmentEnd = new Vector2Int(nextGuidePoint.x, nextGuidePoint.y);
                        int bestX;
                        int bestY;
                        // The next cell's guide tile is blocked: recompute a best tile for that
                        // cell and use it as this segment's end.
                        if (this.IsBlock(segmentEnd.x, segmentEnd.y) && this.CalcBestTile(guidePathResult[i + 1].x, guidePathResult[i + 1].y, out bestX, out bestY))
                        {
                            segmentEnd = new Vector2Int(bestX, bestY);
                            delayStart = new Vector2Int(bestX, bestY);
                        }
						// A blocked segment start falls back to the second-to-last tile already
						// assembled.
						if (this.IsBlock(segmentStart.x, segmentStart.y) && TileDataSearchPaht.tempPath.Count >= 2)
                        {
							segmentStart = TileDataSearchPaht.tempPath[TileDataSearchPaht.tempPath.Count - 2];
                        }
                        Vector2Int[] segment;
                        // Any unreachable segment makes the whole search return false.
                        bool found = this.SearchTilePath(segmentStart, segmentEnd, out segment, 0);
                        if (segment == null || !found)
                        {
                            return false;
                        }
                        TileDataSearchPaht.tempPath.AddRange(segment);
                        TileDataSearchPaht.tempPath.RemoveAt(TileDataSearchPaht.tempPath.Count - 1);
                    }
                }
            }
            if (dstPath != null)
            {
                // dstPath runs from end to its guide tile, so it is appended in reverse and the
                // full path finishes at end.
                for (int i = dstPath.Length - 1; i >= 0; i--)
                {
                    TileDataSearchPaht.tempPath.Add(dstPath[i]);
                }
            }
            else
            {
                TileDataSearchPaht.tempPath.Add(end);
            }
            // Copied out before OptimizeTurnPoint reuses tempPath.
            path = TileDataSearchPaht.tempPath.ToArray();
            bool reached = TrimPath(ref path, end, stopRange);
            if (!SceneTileData.direction8Move)
            {
                this.OptimizeTurnPoint(ref path);
            }
            return reached;
        }

        private static Vector2Int StepTowards(Vector2Int end, Vector2Int near)
        {
            // Adds the normalized direction from near toward end to near, then converts each axis
            // with SceneTileData.ToInt. The result is one step from the free tile toward the
            // original end.
            Vector2 step = SceneTileData.Normalized(new Vector2(end.x - near.x, end.y - near.y));
            return new Vector2Int(SceneTileData.ToInt(near.x + step.x), SceneTileData.ToInt(near.y + step.y));
        }

        private bool HasGuidePoint(Vector2Int pos)
        {
            return this.GetGuidePoint(pos.x, pos.y) != null;
        }

        /// <summary>
        /// Accepts unblocked tiles with x &gt;= 1 and y &gt;= 1, so column 0 and row 0 are never
        /// chosen.
        /// </summary>
        private bool SearchPathFreeTile(Vector2Int pos)
        {
            return !this.IsBlock(pos.x, pos.y) && pos.x >= 1 && pos.y > 0;
        }

        private static float TileDistance(Vector2Int start, Vector2Int end)
        {
            // Chebyshev distance, so a diagonal step counts as 1. From (0, 0) to (3, 1) the
            // distance is 3.
            return Mathf.Max(Math.Abs(start.x - end.x), Math.Abs(start.y - end.y));
        }

        private bool IsNotBlock(int x, int y)
        {
            return !this.IsBlock(x, y);
        }

        private bool FindNearestLine(ref Vector2Int tile, Vector2Int start)
        {
            // Clamps tile into the map, then walks from it toward start and replaces it with the
            // first unblocked tile on that line.
            tile.x = Mathf.Clamp(tile.x, 0, width - 1);
            tile.y = Mathf.Clamp(tile.y, 0, height - 1);
            int intX;
            int intY;
            if (BresenhamTest(tile.x, tile.y, start.x, start.y, IsNotBlock, out intX, out intY))
            {
                tile = new Vector2Int(intX, intY);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks offsets 1..r-1 on both sides of AxisPos, the positive side first. dir true varies
        /// x and dir false varies y. Returns (-1, -1) when nothing matches.
        /// </summary>
        private Vector2Int CheckBorderTileType(Vector2Int AxisPos, bool dir, int r, Func<Vector2Int, bool> condition)
        {
            for (int i = 1; i < r; i++)
            {
                Vector2Int endPosA = dir ? new Vector2Int(AxisPos.x + i, AxisPos.y) : new Vector2Int(AxisPos.x, AxisPos.y + i);
                Vector2Int endPosB = dir ? new Vector2Int(AxisPos.x - i, AxisPos.y) : new Vector2Int(AxisPos.x, AxisPos.y - i);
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
        /// Searches in growing rings around endPos. At radius r it checks the four axis points,
        /// then scans perpendicular from each one to reach the ring's off-axis tiles. With r = 1,
        /// after (x+1, y) fails, the scan at r = 2 tests (x+1, y+1) and (x+1, y-1).
        /// </summary>
        private Vector2Int FindAroundCanMovePos(Vector2Int endPos, Func<Vector2Int, bool> condition)
        {
            Vector2Int nextStart = new Vector2Int(-1, -1);
            int r = 1;
            do
            {
                Vector2Int[] axisPoints = new Vector2Int[]
                {
                    new Vector2Int(endPos.x + r, endPos.y),
                    new Vector2Int(endPos.x - r, endPos.y),
                    new Vector2Int(endPos.x, endPos.y + r),
                    new Vector2Int(endPos.x, endPos.y - r)
                };
                for (int i = 0; i < axisPoints.Length; i++)
                {
                    if (condition(axisPoints[i]))
                    {
                        return axisPoints[i];
                    }
                }
                r++;
                for (int j = 0; j < axisPoints.Length; j++)
                {
                    nextStart = this.CheckBorderTileType(axisPoints[j], j > 1, r, condition);
                    // Here a match only counts when its x is at least 1, the same test as the (-1,
                    // -1) sentinel.
                    if (nextStart.x >= 1)
                    {
                        return nextStart;
                    }
                }
            }
            while (r < 256);
            // After radius 255 with no match, endPos itself is returned unchanged.
            if (nextStart.x < 0)
            {
                return endPos;
            }
            return nextStart;
        }

        /// <summary>
        /// Walks the integer line from (x0, y0) toward (x1, y1) and returns the first point
        /// accepted by func. Start is tested, the endpoint is not, and coincident points return
        /// false.
        /// </summary>
        private static bool BresenhamTest(int x0, int y0, int x1, int y1, TileDataSearchPaht.BresenhamTestFunc func, out int x, out int y)
        {
            x = x0;
            y = y0;
            int stepX = x1.CompareTo(x0);
            int stepY = y1.CompareTo(y0);
            int dx = stepX * (x1 - x0);
            int dy = stepY * (y1 - y0);
            bool xMajor = dx > dy;
            int minor = xMajor ? dy : dx;
            int major = xMajor ? dx : dy;
            int plainStepX = xMajor ? stepX : 0;
            if (major < 1)
            {
                return false;
            }
            // The error starts at half the major span so minor steps fall centred. For (0, 0) to
            // (4, 2) the tested points are (0, 0), (1, 1), (2, 1) and (3, 2).
            int error = major >> 1;
            for (int i = 0; i < major; i++)
            {
                if (func(x, y))
                {
                    return true;
                }
                int nextError = error + minor;
                bool noMinorStep = nextError < major;
                x += (noMinorStep ? plainStepX : stepX);
                y += (xMajor ? (noMinorStep ? 0 : stepY) : stepY);
                error = (noMinorStep ? nextError : (nextError - major));
            }
            return false;
        }

        private static bool TrimPath(ref Vector2Int[] path, Vector2Int end, int distance)
        {
            // A path with fewer than two points counts as failure.
            if (path == null || path.Length < 2)
            {
                return false;
            }
            // distance 0 requires the path to end exactly on end.
            if (distance == 0)
            {
                return path[path.Length - 1] == end;
            }
            float range = distance;
            // Cuts the path at the first point within Chebyshev range and keeps that point. For
            // path (0,0), (1,0), (2,0), (3,0), end (4,0) and distance 2, three points remain. A
            // negative distance never matches, so the result is false.
            for (int i = 0; i < path.Length; i++)
            {
                if (TileDistance(path[i], end) <= range)
                {
                    if (i > 0)
                    {
                        Array.Resize<Vector2Int>(ref path, i + 1);
                    }
                    else
                    {
                        // The start already qualifies, so nothing needs walking: path becomes null
                        // but the result is true.
                        path = null;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when each consecutive pair differs by at most one on both axes, that is, by
        /// 8-neighbour steps.
        /// </summary>
        private bool CheckPahtConnect(Vector2Int[] path)
        {
            for (int i = 1; i < path.Length; i++)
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
            return true;
        }

        /// <summary>
        /// Returns p's cell plus the three neighbouring cells on the side p lies nearer to. An
        /// in-cell offset of 6 or more picks +1, otherwise -1. For p (30, 12) this gives cells
        /// (2,1), (3,1), (2,0) and (3,0). Cells can be negative near the map edge.
        /// </summary>
        private static Vector2Int[] GetAroundGuidePoints(Vector2Int p)
        {
            Vector2Int center = new Vector2Int(p.x / GUIDE_POINT_SIZE, p.y / GUIDE_POINT_SIZE);
            int kx = (p.x - center.x * GUIDE_POINT_SIZE >= 6) ? 1 : -1;
            int ky = (p.y - center.y * GUIDE_POINT_SIZE >= 6) ? 1 : -1;
            return new Vector2Int[]
            {
                center,
                new Vector2Int(center.x + kx, center.y),
                new Vector2Int(center.x, center.y + ky),
                new Vector2Int(center.x + kx, center.y + ky)
            };
        }


        /// <summary>
        /// Sums stored guide distances hop by hop. The direction comes from the difference of the
        /// two guide tiles' coordinates, and a hop resolving to Direction8.Max adds nothing.
        /// </summary>
        private float CalcGuidePathDistance(Vector2Int[] path)
        {
            float total = 0f;
            if (path == null || path.Length < 2)
            {
                return total;
            }
            for (int i = 0; i < path.Length - 1; i++)
            {
                SceneTileData.GuidePoint guidePoint = this.GetGuidePoint(path[i]);
                SceneTileData.GuidePoint nextGuidePoint = this.GetGuidePoint(path[i + 1]);
                if (guidePoint != null && nextGuidePoint != null)
                {
                    Direction8 dir = Direction8Utility.GetDirectionByOffset(nextGuidePoint.x - guidePoint.x, nextGuidePoint.y - guidePoint.y);
                    if (dir != Direction8.Max)
                    {
                        total += guidePoint.distances[(int)dir];
                    }
                }
            }
            return total;
        }
        /// <summary>
        /// Sums SceneTileData.Magnitude of every step vector. Paths shorter than two points give 0.
        /// </summary>
        private static float CalcPathDistance(Vector2Int[] path)
        {
            float total = 0f;
            if (path == null || path.Length < 2)
            {
                return total;
            }
            for (int i = 0; i < path.Length - 1; i++)
            {
                total += SceneTileData.Magnitude(path[i + 1] - path[i]);
            }
            return total;
        }
        private void OptimizeTurnPoint(ref Vector2Int[] path)
        {
            // This fills the shared tempPath buffer and overwrites whatever it held. A null path
            // (nothing to walk) stays null.
            if (path == null)
            {
                return;
            }
            TileDataSearchPaht.tempPath.Clear();
            TileDataSearchPaht.tempPath.AddRange(path);
            this.OptimizeTurnPoint(TileDataSearchPaht.tempPath);
            path = TileDataSearchPaht.tempPath.ToArray();
        }
        /// <summary>
        /// For each anchor i, finds the farthest later point reachable in a straight line and
        /// removes the points between them. For A, B, C, D with A to D clear, only A and D remain.
        /// The loop bound reads the current Count, so it follows the shrinking list.
        /// </summary>
        private void OptimizeTurnPoint(List<Vector2Int> path)
        {
            if (path.Count < 3)
            {
                return;
            }
            for (int i = 0; i < path.Count - 2; i++)
            {
                int j = i + 1;
                int far = path.Count - 1;
                while (j < far)
                {
                    if (this.CheckLineMove(path[i], path[far]))
                    {
                       path.RemoveRange(j, far - j);
                        break;
                    }
                    far--;
                }
            }
        }
        public bool CheckLineMove(Vector2Int start, Vector2Int end)
        {
            // The number of samples is the Chebyshev length, so each sample advances at most one
            // tile on either axis.
            int steps = Math.Max(Math.Abs(end.x - start.x), Math.Abs(end.y - start.y));
            if (steps == 0)
            {
                return true;
            }
            float stepX = (float)(end.x - start.x) / (float)steps;
            float stepY = (float)(end.y - start.y) / (float)steps;
            // Sampling starts from the tile centre. The start tile is never tested, and the last
            // sample lands on the end tile. For (0, 0) to (3, 1) the steps are 1 in x and 1/3 in
            // y.
            float x = start.x + 0.5f;
            float y = start.y + 0.5f;
            for (int i = 0; i < steps; i++)
            {
                x = stepX + x;
                y = stepY + y;
                if (this.IsBlock(SceneTileData.ToInt(x), SceneTileData.ToInt(y)))
                {
                    return false;
                }
            }
            return true;
        }
         /// <summary>
         /// Shared scratch buffer for SearchPath assembly and OptimizeTurnPoint. Its contents are
         /// only meaningful until the next call, which is why results are copied out with ToArray.
         /// </summary>
         public static List<Vector2Int> tempPath = new List<Vector2Int>();


        // serve para redefinir GetG GetH e outros.
        private class SearchTilePathMethod : AStarMethod
        {
           
            public TileDataSearchPaht data;

            
            public Vector2Int target;

            /// <summary>
            /// 10 for straight moves and 14 for diagonal ones, about 10 times the square root of 2,
            /// so distances stay in integers.
            /// </summary>
            public override int GetG(Vector2Int point, Direction8 direction)
            {
                if (!Direction8Utility.IsDiagonal(direction))
                {
                    return 10;
                }
                return 14;
            }

            public override int GetH(Vector2Int point)
            {
                // Manhattan distance to target, scaled by 10 to match GetG.
                return (Math.Abs(target.x - point.x) + Math.Abs(target.y - point.y)) * 10;
            }

          public override int GetGOnTurn()
            {
                return 5;
            }

            /// <summary>
            /// Only the destination tile is checked: it must be inside the map and unblocked.
            /// </summary>
            public override bool CanMove(Vector2Int point, Vector2Int next)
            {
                return next.x >= 0 
                && next.y >= 0 
                && next.x < data.width 
                && next.y < data.height 
                && !data.IsBlock(next.x, next.y);
            }

            public override bool IsArrive(Vector2Int point)
            {
                return point == target;
            }
        }
        private class SearchGuidePathMethod : AStarMethod
        {
            public TileDataSearchPaht data;
            public  Vector2Int target;

            /// <summary>
            /// Step cost is the stored guide distance to that neighbour, times 10 and converted
            /// with ToInt. A missing guide point costs 0.
            /// </summary>
            public override int GetG(Vector2Int point, Direction8 direction)
            {
                SceneTileData.GuidePoint guidePoint = data.GetGuidePoint(point.x, point.y);
                if (guidePoint == null)
                {
                    return 0;
                }
                return SceneTileData.ToInt(guidePoint.distances[(int)direction] * 10f);
            }

            public override int GetH(Vector2Int point)
            {
                // 100000000 when either guide point is missing. Otherwise it is the Manhattan
                // distance between the two guide tiles, times 10.
                SceneTileData.GuidePoint guidePoint = data.GetGuidePoint(point.x, point.y);
                SceneTileData.GuidePoint targetGuidePoint = data.GetGuidePoint(target.x, target.y);
                if (guidePoint == null || targetGuidePoint == null)
                {
                    return 100000000;
                }
                return (Math.Abs(targetGuidePoint.x - guidePoint.x) + Math.Abs(targetGuidePoint.y - guidePoint.y)) * 10;
            }

            public override int GetGOnTurn()
            {
                return 0;
            }

           
            /// <summary>
            /// A move is allowed only to an adjacent cell through a stored link whose distance is
            /// non-zero and below 9999. Offsets that are not one of the eight directions give
            /// Direction8.Max and are refused.
            /// </summary>
            public override bool CanMove(Vector2Int point, Vector2Int next)
            {
                SceneTileData.GuidePoint guidePoint = data.GetGuidePoint(point.x, point.y);
                if (guidePoint == null)
                {
                    return false;
                }

                Direction8 dest = Direction8Utility.GetDirectionByOffset(next.x - point.x, next.y - point.y);
                
                if (dest == Direction8.Max)
                {
                    return false;
                }

                float distance = guidePoint.distances[(int)dest];
                return distance != 0f && distance < 9999f;
            }

            public override bool IsArrive(Vector2Int point)
            {
                return point == target;
            }

        }
        // 面向导航网格上的最近点搜索方法
        private class SearchNearestGuidePointMethod : AStarMethod
        {
            public TileDataSearchPaht data;

            public override int GetG(Vector2Int point, Direction8 direction)
            {
                if (!Direction8Utility.IsDiagonal(direction))
                {
                    return 10;
                }
                return 14;
            }

            /// <summary>
            /// A zero heuristic turns the search into a uniform-cost expansion, so the first guide
            /// tile reached is the cheapest one.
            /// </summary>
            public override int GetH(Vector2Int point)
            {
                return 0;
            }

            public override int GetGOnTurn()
            {
                // A high turn cost, so among similar routes the one with fewer turns is preferred.
                return 50;
            }

            public override bool CanMove(Vector2Int point, Vector2Int next)
            {
                return next.x >= 0 
                && next.y >= 0 
                && next.x < data.width 
                && next.y < data.height 
                && !data.IsBlock(next.x, next.y);
            }

            public override bool IsArrive(Vector2Int point)
            {
                // Condição para chegar ao destino.
                return data.IsGuidePointTile(point);
            }
        }

        // delegate, serve como ponteiro de função.
        private delegate bool BresenhamTestFunc(int x, int y);
        
        /// <summary>
        /// Side length of a guide cell in tiles. CalcBestTile and GetArrivableTiles use the literal
        /// 10, which equals this value minus one.
        /// </summary>
        public const int GUIDE_POINT_SIZE = 11;
    }
}
