/*
 * Tests tile-grid path finding and the code built on it: a generic A* over a caller-supplied cost
 * method, the SceneTileData map component with its guide-point routes and heights, a standalone
 * searcher loaded by map id, a reader that pulls SceneTileData out of UnityFS bundles, and
 * components that sample tile heights each frame. MapBytes writes each map as a width, a height
 * and one int of type bits per tile. That map goes either straight to LoadAssets or through the
 * static SceneTileData.loadAsset hook, which ServeMap points at a zip on disk. Bundle tests build
 * their input byte by byte with the SerializedFile, UnityFS and LZ4 writers below, so the reader
 * sees exact, known layouts. Static state is shared between tests: the constructor and Dispose
 * reset PlayerLoop and restore loadAsset, and the four-direction tests put direction8Move back in
 * a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using Framework;
using Game.NavMesh;
using MinoNo.Engine.UnityFs;
using UnityEngine;
using Xunit;

namespace Tests;

// Issue 2 (tile parts) and issue 11: tile map, A* search, guide points, terrain height, the
// UnityFS scene reader and the components that read tile heights.
public class TileMapTests : IDisposable
{
    const int Wall = 0x1;      // a bit of SceneTileData.blockType (0x3)
    const int Marsh = 0x10;    // a tile type only SetPathCost's test gives a cost to

    // Rows are given from y = 0 upwards: '#' wall, 'm' marsh, anything else open.
    static byte[] MapBytes(params string[] rows)
    {
        // Width comes from row 0 and height from the row count, so every row must be as long as
        // the first. The bytes are two little-endian ints, then width × height ints row by row
        // from y = 0; MapBytes("..", "..") is 8 + 4 × 4 = 24 bytes.
        int w = rows[0].Length, h = rows.Length;
        var ms = new MemoryStream();
        var bw = new BinaryWriter(ms);
        bw.Write(w);
        bw.Write(h);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                bw.Write(rows[y][x] == '#' ? Wall : rows[y][x] == 'm' ? Marsh : 0);
        return ms.ToArray();
    }

    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets a fresh folder for the zip
    /// bundles that ServeMap and the shader test write; Dispose deletes it.
    /// </summary>
    readonly string m_Dir = Path.Combine(Path.GetTempPath(), "minono-tests", "tiles-" + Guid.NewGuid().ToString("N").Substring(0, 8));
    /// <summary>
    /// Saved at construction because ServeMap overwrites the static hook; Dispose puts it back so a
    /// later test never loads from this test's deleted bundle.
    /// </summary>
    readonly Func<string, Type, float, BaseRequest> m_LoadAsset = SceneTileData.loadAsset;

    public TileMapTests()
    {
        // PlayerLoop is static, so it is reset here and again in Dispose to keep what one test
        // registered out of the next test's frames.
        PlayerLoop.Reset();
        Directory.CreateDirectory(m_Dir);
    }

    public void Dispose()
    {
        SceneTileData.loadAsset = m_LoadAsset;
        PlayerLoop.Reset();
        // Recursive, so the bundle files inside go with the folder.
        Directory.Delete(m_Dir, true);
    }

    // The component as Lua sets it up: InitTileData, then the map bytes.
    static SceneTileData NewTiles(byte[] bytes)
    {
        var data = new GameObject("SceneTileData").AddComponent<SceneTileData>();
        data.InitTileData();
        data.LoadAssets(bytes);
        return data;
    }

    // Serves "Scene/bytes/<id>.bytes" from a stand-in asset bundle, as the resource manager
    // hands out a loaded asset: a finished task behind a request.
    void ServeMap(string id, byte[] bytes)
    {
        // Every map goes into one scene.u3d zip, and ZipArchiveMode.Create needs a file that does
        // not exist yet, so a test can call ServeMap only once.
        string file = Path.Combine(m_Dir, "scene.u3d");
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        using (var s = zip.CreateEntry("Scene/bytes/" + id + ".bytes").Open())
            s.Write(bytes, 0, bytes.Length);
        // The bundle is opened once here and kept reachable by the hook's closure.
        var bundle = AssetBundle.LoadFromFile(file);
        // cacheTime is ignored. A path the bundle lacks yields a task with an error instead of an
        // exception, which is how TileDataCallBack_MissingMapThrows reaches the loaders' own
        // failure.
        SceneTileData.loadAsset = (path, type, cacheTime) =>
        {
            var task = new BaseTask { path = path };
            var asset = bundle.LoadAsset(path, type);
            if (asset == null)
                task.SetError("missing " + path);
            else
                task.SetDone(asset);
            // The task is already done when the request is returned, so a load through this hook
            // completes within the same call, with no frame run.
            return new BaseRequest(task);
        };
    }

    static List<Vector2Int> Pairs(List<int> flat)
    {
        var r = new List<Vector2Int>();
        // Reads x, y pairs, so [0,0,1,1] becomes (0,0), (1,1); a trailing odd value is dropped by
        // the i + 1 < Count bound.
        for (int i = 0; i + 1 < flat.Count; i += 2)
            r.Add(new Vector2Int(flat[i], flat[i + 1]));
        return r;
    }

    // Each step moves one tile (8 ways) and never enters a blocked tile.
    static void AssertWalkable(Func<int, int, bool> isBlock, IList<Vector2Int> path)
    {
        // Checks only the tiles and the steps between them; where the path starts and ends is left
        // to each test.
        for (int i = 0; i < path.Count; i++)
        {
            Assert.False(isBlock(path[i].x, path[i].y), "blocked tile on path: " + path[i]);
            if (i > 0)
            {
                var d = path[i] - path[i - 1];
                // A zero offset would be a repeated tile, which also counts as a gap.
                Assert.True(Math.Abs(d.x) <= 1 && Math.Abs(d.y) <= 1 && d != new Vector2Int(0, 0), "gap at " + path[i]);
            }
        }
    }

    // A wall at x = 3 with one gap at the top (y = 4).
    static readonly string[] WallMap =
    {
        "...#...",
        "...#...",
        "...#...",
        "...#...",
        ".......",
    };

    // ---- issue 2: AStar and Direction8Utility ----

    // 8-way grid with octile costs and an exact octile estimate, so A*'s result is checkable.
    class GridMethod : AStarMethod
    {
        public string[] rows;
        public Vector2Int target;
        /// <summary>
        /// Anything off the rows counts as blocked, so the search cannot step outside the map.
        /// </summary>
        bool Open(Vector2Int p) => p.x >= 0 && p.y >= 0 && p.y < rows.Length && p.x < rows[0].Length && rows[p.y][p.x] != '#';
        /// <summary>
        /// 10 straight and 14 diagonal stand for 10 and 10√2 in whole numbers.
        /// </summary>
        public override int GetG(Vector2Int point, Direction8 direction) => Direction8Utility.IsDiagonal(direction) ? 14 : 10;
        public override int GetH(Vector2Int p)
        {
            int dx = Math.Abs(target.x - p.x), dy = Math.Abs(target.y - p.y);
            // Octile distance: with dx = 6 and dy = 4 it is 14 × 4 + 10 × 2 = 76. On an open grid
            // this equals the true remaining cost and is never above it, so A* must return a
            // cheapest route.
            return 14 * Math.Min(dx, dy) + 10 * Math.Abs(dx - dy);
        }
        /// <summary>
        /// No turn penalty, so Cost below, which counts steps only, measures the same total that A*
        /// minimises.
        /// </summary>
        public override int GetGOnTurn() => 0;
        /// <summary>
        /// Only the destination is checked, so a diagonal step may pass between two walls that
        /// touch at a corner.
        /// </summary>
        public override bool CanMove(Vector2Int point, Vector2Int next) => Open(next);
        public override bool IsArrive(Vector2Int point) => point == target;
    }

    static int Cost(IList<Vector2Int> path)
    {
        int c = 0;
        for (int i = 1; i < path.Count; i++)
        {
            var d = path[i] - path[i - 1];
            // Same 14 and 10 weights as GetG, worked out from the returned tiles alone.
            c += d.x != 0 && d.y != 0 ? 14 : 10;
        }
        return c;
    }

    [Fact]
    public void AStar_FindsShortestPathThroughTheGapInAWall()
    {
        var m = new GridMethod { rows = WallMap, target = new Vector2Int(6, 0) };
        var path = new List<Vector2Int>();

        // The path is filled with every tile from the start to the target, both included.
        Assert.True(AStar.Search(new Vector2Int(0, 0), path, m));

        Assert.Equal(new Vector2Int(0, 0), path[0]);
        Assert.Equal(new Vector2Int(6, 0), path[path.Count - 1]);
        // (3,4) is the only opening in the wall, so every route must pass through it.
        Assert.Contains(new Vector2Int(3, 4), path);
        AssertWalkable((x, y) => WallMap[y][x] == '#', path);
        // (0,0) -> (3,4) -> (6,0): 3 diagonals and 1 straight step each way.
        Assert.Equal(104, Cost(path));
    }

    [Fact]
    public void AStar_WalledOffTargetGivesFalseAndThePathToTheNearestTile()
    {
        // The target (6,1) is boxed in by walls at x = 5 and x = 7 and along rows 0 and 2. (7,1)
        // is open but leads only back to (6,1), since x = 8 is off the grid.
        string[] rows =
        {
            ".....###",
            ".....#..",
            ".....###",
        };
        var m = new GridMethod { rows = rows, target = new Vector2Int(6, 1) };
        var path = new List<Vector2Int>();

        // Search returns false but still fills the path. Its end, (4,1), is the reachable tile
        // closest by GetH: 20 there, against 24 for (4,0) or (4,2).
        Assert.False(AStar.Search(new Vector2Int(0, 1), path, m));

        Assert.Equal(new Vector2Int(0, 1), path[0]);
        Assert.Equal(new Vector2Int(4, 1), path[path.Count - 1]);
        // Five tiles, x = 0 to 4 along row 1.
        Assert.Equal(5, path.Count);

        // The array form gives the same fallback as a copy.
        Assert.False(AStar.Search(new Vector2Int(0, 1), out Vector2Int[] arr, m));
        // The out-array overload gives the same tiles as the list overload.
        Assert.Equal(path, arr);
    }

    [Fact]
    public void AStar_MaxStepStopsTheSearchWithAFallback()
    {
        string[] rows = { "...................." };
        var m = new GridMethod { rows = rows, target = new Vector2Int(19, 0) };
        var path = new List<Vector2Int>();

        // The fifth argument caps the search; 5 is far too low for 19 straight steps, so it gives
        // up, returns false and still leaves a partial route.
        Assert.False(AStar.Search(new Vector2Int(0, 0), path, m, 5));
        Assert.Equal(new Vector2Int(0, 0), path[0]);
        Assert.True(path[path.Count - 1].x < 19);
        // An all-open map, so only the one-tile steps are checked.
        AssertWalkable((x, y) => false, path);
    }

    [Fact]
    public void Direction8Utility_OppositeOffsetAndAngleOfEachDirection()
    {
        // Directions run clockwise from Up in 45° steps, with Up meaning +y. Each row gives the
        // opposite, the offset, the angle in degrees and whether the direction is diagonal.
        var expected = new (Direction8 dir, Direction8 opposite, int dx, int dy, float angle, bool diagonal)[]
        {
            (Direction8.Up, Direction8.Down, 0, 1, 0f, false),
            (Direction8.RightUp, Direction8.LeftDown, 1, 1, 45f, true),
            (Direction8.Right, Direction8.Left, 1, 0, 90f, false),
            (Direction8.RightDown, Direction8.LeftUp, 1, -1, 135f, true),
            (Direction8.Down, Direction8.Up, 0, -1, 180f, false),
            (Direction8.LeftDown, Direction8.RightUp, -1, -1, 225f, true),
            (Direction8.Left, Direction8.Right, -1, 0, 270f, false),
            (Direction8.LeftUp, Direction8.RightDown, -1, 1, 315f, true),
        };
        // Max follows the last direction, so its value is the number of directions.
        Assert.Equal(8, (int)Direction8.Max);
        foreach (var e in expected)
        {
            Assert.Equal(e.opposite, Direction8Utility.GetOppositeDirection(e.dir));
            Assert.Equal(new Vector2Int(e.dx, e.dy), Direction8Utility.GetDirectionOffset(e.dir));
            Assert.Equal(e.angle, Direction8Utility.GetAngleByDirection(e.dir));
            Assert.Equal(e.diagonal, Direction8Utility.IsDiagonal(e.dir));
            // The offset points back to the same direction.
            Assert.Equal(e.dir, Direction8Utility.GetDirectionByOffset(e.dx, e.dy));
        }
        // Max has no opposite and maps to itself.
        Assert.Equal(Direction8.Max, Direction8Utility.GetOppositeDirection(Direction8.Max));
    }

    // ---- issue 11, job 1: SceneTileData ----

    [Fact]
    public void SceneTileData_SearchOnAnOpenMapGivesWorldPointsWithHeights()
    {
        // 8 × 4 open tiles, with width and height read from the map bytes.
        var data = NewTiles(MapBytes("........", "........", "........", "........"));
        Assert.Equal(8, data.width);
        Assert.Equal(4, data.height);
        // Heights are shorts in hundredths, indexed y × width + x, so tile (5,3) is 3 × 8 + 5 =
        // 29.
        data.heights = new short[8 * 4];
        data.heights[3 * 8 + 5] = 250;   // tile (5,3) at 2.5
        // Tile x spans world 2x to 2x + 2, so its centre is at 2x + 1.
        data.SetTileSize(2f);

        var path = new List<float>();
        // World (1,1) is tile (0,0); world (11,7) is tile (5,3).
        Assert.True(data.SearchPath(1f, 1f, 11f, 7f, 0f, path));

        Assert.Equal(0, path.Count % 3);
        var tiles = new List<Vector2Int>();
        for (int i = 0; i < path.Count; i += 3)
            tiles.Add(data.WorldToTile(new Vector3(path[i], path[i + 1], path[i + 2])));
        Assert.Equal(new Vector2Int(0, 0), tiles[0]);
        Assert.Equal(new Vector2Int(5, 3), tiles[tiles.Count - 1]);
        // (0,0) to (5,3) is dx 5 and dy 3, so 5 steps and 6 tiles.
        Assert.Equal(6, tiles.Count);    // 3 diagonal and 2 straight steps
        AssertWalkable(data.IsBlock, tiles);
        // Tile centres at tileSize 2, y from the tile height.
        Assert.Equal(1f, path[0]);
        Assert.Equal(11f, path[path.Count - 3]);
        // Height 250 in hundredths becomes y = 2.5, compared to 3 decimal places.
        Assert.Equal(2.5f, path[path.Count - 2], 3);
        Assert.Equal(7f, path[path.Count - 1]);
    }

    [Fact]
    public void SceneTileData_SearchTilePathGoesAroundAWall()
    {
        var data = NewTiles(MapBytes(WallMap));
        // (3,0) is wall and (3,4) is the gap, read back from the map bytes.
        Assert.True(data.IsBlock(3, 0));
        Assert.False(data.IsBlock(3, 4));

        var path = new List<int>();
        var guide = new List<int>();
        // Tile coordinates go in, and tiles come out as flat x, y ints. GenerateGuidePoints was
        // never called on this map, so no guide route is produced.
        Assert.True(data.SearchTilePath(0, 0, 6, 0, 0, path, guide));

        var tiles = Pairs(path);
        Assert.Equal(new Vector2Int(0, 0), tiles[0]);
        Assert.Equal(new Vector2Int(6, 0), tiles[tiles.Count - 1]);
        Assert.Contains(new Vector2Int(3, 4), tiles);
        AssertWalkable(data.IsBlock, tiles);
        Assert.Empty(guide);

        // Closing the gap at run time walls the target off; opening it again restores the route.
        data.AddTileType(3, 4, Wall | Marsh);
        // The same lists are passed again; SearchTilePath clears them before filling, as the
        // within-range call in StopRangeEndsThePathWithinRange shows.
        Assert.False(data.SearchTilePath(0, 0, 6, 0, 0, path, guide));
        // Only the wall bit is cleared; the marsh bit stays and does not block.
        data.RemoveTileType(3, 4, Wall);
        // 0x11 without the wall bit leaves 0x10.
        Assert.Equal(Marsh, data.GetTileType(3, 4));
        Assert.True(data.SearchTilePath(0, 0, 6, 0, 0, path, guide));
    }

    [Fact]
    public void SceneTileData_UnreachableTargetGivesFalseAndTheFallbackPath()
    {
        // A 3 × 3 ring of walls at x = 7..9 and y = 1..3 encloses the target (8,2).
        var data = NewTiles(MapBytes(
            "............",
            ".......###..",
            ".......#.#..",
            ".......###..",
            "............"));
        var path = new List<int>();
        var guide = new List<int>();

        Assert.False(data.SearchTilePath(1, 2, 8, 2, 0, path, guide));

        var tiles = Pairs(path);
        Assert.Equal(new Vector2Int(1, 2), tiles[0]);
        // (6,2) is the open tile straight left of the ring, two tiles from the target.
        Assert.Equal(new Vector2Int(6, 2), tiles[tiles.Count - 1]);
        AssertWalkable(data.IsBlock, tiles);
    }

    [Fact]
    public void SceneTileData_StopRangeEndsThePathWithinRange()
    {
        var data = NewTiles(MapBytes(WallMap));
        var path = new List<int>();
        var guide = new List<int>();

        // With stop range 2, the last tile is at distance exactly 2 from (6,0), counting the
        // larger of its x and y gaps.
        Assert.True(data.SearchTilePath(0, 0, 6, 0, 2, path, guide));
        var tiles = Pairs(path);
        var last = tiles[tiles.Count - 1];
        Assert.Equal(2, Math.Max(Math.Abs(last.x - 6), Math.Abs(last.y - 0)));
        AssertWalkable(data.IsBlock, tiles);

        // Already within range: true with nothing to walk.
        Assert.True(data.SearchTilePath(5, 1, 6, 0, 2, path, guide));
        Assert.Empty(path);
    }

    [Fact]
    public void SceneTileData_BlockedEndStopsNextToIt()
    {
        var data = NewTiles(MapBytes(WallMap));
        var path = new List<int>();
        var guide = new List<int>();

        // (3,1) is wall: the route ends one tile from it instead.
        Assert.True(data.SearchTilePath(0, 0, 3, 1, 0, path, guide));
        var tiles = Pairs(path);
        var last = tiles[tiles.Count - 1];
        // Any of the eight tiles around (3,1) satisfies this.
        Assert.True(Math.Max(Math.Abs(last.x - 3), Math.Abs(last.y - 1)) <= 1);
        AssertWalkable(data.IsBlock, tiles);
    }

    [Fact]
    public void SceneTileData_SetPathCostChangesTheRoute()
    {
        // A marsh band across the middle with a dry detour at the top.
        var data = NewTiles(MapBytes(
            "....m....",
            "....m....",
            "....m....",
            "....m....",
            "........."));
        var path = new List<int>();
        var guide = new List<int>();

        // Marsh fills x = 4 for y = 0..3 and leaves y = 4 dry. With no cost set, the straight
        // route along row 1 crosses it at (4,1).
        Assert.True(data.SearchTilePath(0, 1, 8, 1, 0, path, guide));
        Assert.Contains(new Vector2Int(4, 1), Pairs(path));

        // The cost is static and keyed by a type bit, so it holds for every map. Marsh tiles stay
        // walkable and only cost more.
        SceneTileData.SetPathCost(Marsh, 20f);
        // The cost belongs to the step's destination. Going right from (3,1) enters marsh (4,1)
        // and costs 20; going right from (2,1) enters open (3,1) and costs 1.
        Assert.Equal(20f, data.GetPathCost(new Vector2Int(3, 1), Direction8.Right));
        Assert.Equal(1f, data.GetPathCost(new Vector2Int(2, 1), Direction8.Right));

        Assert.True(data.SearchTilePath(0, 1, 8, 1, 0, path, guide));
        var tiles = Pairs(path);
        // The new route goes round through the dry row at (4,4).
        Assert.Contains(new Vector2Int(4, 4), tiles);
        Assert.DoesNotContain(tiles, t => data.IsTileType(t.x, t.y, Marsh));
    }

    [Fact]
    public void SceneTileData_GetHeightBlendsBetweenTileCentres()
    {
        var data = NewTiles(MapBytes("..", ".."));
        data.heights = new short[] { 100, 300, 500, 700 };   // (0,0)=1 (1,0)=3 (0,1)=5 (1,1)=7

        // 300 hundredths is 3.
        Assert.Equal(3f, data.GetTileHeight(1, 0), 4);
        Assert.Equal(0f, data.GetTileHeight(2, 0));          // off the grid
        Assert.Equal(1f, data.GetHeight(0.5f, 0.5f), 4);     // a tile centre
        Assert.Equal(2f, data.GetHeight(1.0f, 0.5f), 4);     // halfway to (1,0)
        // With no SetTileSize call, tile centres sit at 0.5 and 1.5, so x = 0.9 is 0.4 of the way
        // from 1 to 3: 1 + 0.4 × 2 = 1.8.
        Assert.Equal(1.8f, data.GetHeight(0.9f, 0.5f), 4);
        // The mean of all four: (1 + 3 + 5 + 7) / 4 = 4.
        Assert.Equal(4f, data.GetHeight(1.0f, 1.0f), 4);     // the corner of all four
        // Outside the map the edge tile's height carries on.
        Assert.Equal(1f, data.GetHeight(0.2f, 0.5f), 4);

        // A heights array of the wrong size is ignored.
        data.heights = new short[3];
        // 3 shorts for a 2 × 2 map, so GetHeight gives 0 even at a tile centre.
        Assert.Equal(0f, data.GetHeight(0.5f, 0.5f));
    }

    // 132 x 33 tiles (12 x 3 guide cells): walls with gaps force a winding route.
    static string[] BigMap()
    {
        // 11 tiles per guide cell: 132 / 11 = 12 and 33 / 11 = 3.
        int w = 132, h = 33;
        var rows = new char[h][];
        for (int y = 0; y < h; y++)
        {
            rows[y] = new char[w];
            for (int x = 0; x < w; x++)
                rows[y][x] = '.';
        }
        // Vertical walls, gap alternating top and bottom.
        foreach (int wx in new[] { 20, 45, 70, 95, 115 })
        {
            // (wx / 5) % 2 puts the gaps at the top for x = 20 and 70 and at the bottom for x =
            // 45, 95 and 115.
            bool gapTop = (wx / 5) % 2 == 0;
            for (int y = 0; y < h; y++)
                if (gapTop ? y < h - 4 : y > 3)
                    rows[y][wx] = '#';
        }
        var r = new string[h];
        for (int y = 0; y < h; y++)
            r[y] = new string(rows[y]);
        return r;
    }

    [Fact]
    public void SceneTileData_LongSearchRunsThroughGuidePoints()
    {
        // Loads by map id through the loadAsset hook instead of handing bytes to LoadAssets.
        ServeMap("big", MapBytes(BigMap()));
        var data = new GameObject("SceneTileData").AddComponent<SceneTileData>();
        data.InitTileData();
        data.TileDataCallBack("big");
        // Guide points are built only after the map is loaded.
        data.GenerateGuidePoints();
        Assert.Equal(132, data.width);
        Assert.Equal(12, data.guideWidth);
        Assert.Equal(3, data.guideHeight);
        Assert.True(data.IsGuideDataEnabled());
        // Neighbouring cells with an open route between them are linked both ways.
        var g00 = data.GetGuidePoint(0, 0);
        var g10 = data.GetGuidePoint(1, 0);
        // A link between neighbours is a finite distance; the serialized test data below writes
        // 10000 where two points are not linked.
        Assert.InRange(g00.distances[(int)Direction8.Right], 1f, 9999f);
        Assert.Equal(g00.distances[(int)Direction8.Right], g10.distances[(int)Direction8.Left]);

        var path = new List<int>();
        var guide = new List<int>();
        // Start (2,3) lies in guide cell (0,0) and end (128,29) in cell (11,2), so the route has
        // to cross every wall.
        Assert.True(data.SearchTilePath(2, 3, 128, 29, 0, path, guide));

        var tiles = Pairs(path);
        Assert.Equal(new Vector2Int(2, 3), tiles[0]);
        Assert.Equal(new Vector2Int(128, 29), tiles[tiles.Count - 1]);
        AssertWalkable(data.IsBlock, tiles);
        // The guide route is in cell coordinates, from the start's cell region to the end's.
        var cells = Pairs(guide);
        Assert.True(cells.Count >= 4);
        foreach (var c in cells)
            Assert.NotNull(data.GetGuidePoint(c));
        Assert.Equal(0, cells[0].x);
        Assert.Equal(11, cells[cells.Count - 1].x);
    }

    // ---- issue 11, job 2: TileDataSearchPaht ----

    [Fact]
    public void TileDataSearchPaht_BuildsAndSearchesTheSameMap()
    {
        // Both searchers read the same bytes: the component gets them directly, and the standalone
        // one loads them by id through ServeMap.
        var bytes = MapBytes(BigMap());
        var data = NewTiles(bytes);
        data.GenerateGuidePoints();
        var expected = new List<int>();
        var guide = new List<int>();
        Assert.True(data.SearchTilePath(2, 3, 128, 29, 0, expected, guide));

        ServeMap("big", bytes);
        var standalone = new TileDataSearchPaht("big");
        // Range checks include the last column, 131, and the last row, 32, and reject 132.
        Assert.True(standalone.CheckRange(131, 32));
        Assert.False(standalone.CheckRange(132, 0));
        // The wall at x = 20 has its gap at the top, so row 0 there is wall.
        Assert.True(standalone.IsBlock(20, 0));

        Assert.True(standalone.SearchPath(new Vector2Int(2, 3), new Vector2Int(128, 29), 0, out Vector2Int[] path, out Vector2Int[] guidePath));
        // The standalone searcher gives the component's route and guide route tile for tile.
        Assert.Equal(Pairs(expected), path);
        Assert.Equal(Pairs(guide), guidePath);

        // From a guide-point tile itself.
        var gp = standalone.GetGuidePoint(0, 0);
        // Starts on the guide point's own tile.
        Assert.True(standalone.SearchPath(new Vector2Int(gp.x, gp.y), new Vector2Int(128, 29), 0, out path, out guidePath));
        Assert.Equal(new Vector2Int(gp.x, gp.y), path[0]);
        Assert.Equal(new Vector2Int(128, 29), path[path.Length - 1]);
        AssertWalkable(standalone.IsBlock, path);
    }

    // ---- issue 11, job 3: SceneTileDataSceneReader over a UnityFS bundle ----

    static void Str(BinaryWriter w, string s)
    {
        // An int32 length, the UTF-8 bytes, then zero padding to 4.
        var b = Encoding.UTF8.GetBytes(s);
        w.Write(b.Length);
        w.Write(b);
        Pad4(w);
    }

    static void Pad4(BinaryWriter w)
    {
        // Aligns by position in the writer's own stream, which starts each object. Objects sit at
        // 8-byte offsets from a 16-byte-aligned data offset, so this also matches alignment in the
        // file.
        while (w.BaseStream.Position % 4 != 0)
            w.Write((byte)0);
    }

    static void CStr(BinaryWriter w, string s)
    {
        // Null-terminated and unpadded.
        w.Write(Encoding.UTF8.GetBytes(s));
        w.Write((byte)0);
    }

    static void BE(BinaryWriter w, uint v)
    {
        // Big-endian, the byte order used for the UnityFS header and directory and for the
        // SerializedFile header.
        w.Write((byte)(v >> 24)); w.Write((byte)(v >> 16)); w.Write((byte)(v >> 8)); w.Write((byte)v);
    }

    static void BE(BinaryWriter w, long v)
    {
        // High word first.
        BE(w, (uint)(v >> 32));
        BE(w, (uint)v);
    }

    static void BE16(BinaryWriter w, ushort v)
    {
        w.Write((byte)(v >> 8)); w.Write((byte)v);
    }

    static byte[] MonoScript(string ns, string cls)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        Str(w, cls);         // m_Name
        w.Write(0);          // m_ExecutionOrder
        // 16 zero bytes between the execution order and the class name.
        w.Write(new byte[16]);
        // Class name, namespace and assembly follow. The namespace matters to the reader:
        // BundleWithoutSceneTileDataGivesNull, whose script namespace is Other, gets null.
        Str(w, cls);
        Str(w, ns);
        Str(w, "Assembly-CSharp.dll");
        return ms.ToArray();
    }

    static byte[] TileBehaviour(int scriptFileId, long scriptPathId)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        w.Write(0); w.Write(1L);           // m_GameObject
        w.Write((byte)1); Pad4(w);          // m_Enabled
        // The script reference: file id 0 is this file and 1 the first external file, and the path
        // id picks the MonoScript object.
        w.Write(scriptFileId); w.Write(scriptPathId);
        Str(w, "");                         // m_Name
        w.Write(0.5f);                      // tileSize
        w.Write(12); w.Write(11);           // width, height
        // 132 block-type ints: Wall at x = 6 for rows 0..8 and open elsewhere, so rows 9 and 10
        // form a gap.
        w.Write(12 * 11);
        for (int i = 0; i < 12 * 11; i++)
            w.Write(i % 12 == 6 && i / 12 < 9 ? Wall : 0);
        // 132 heights of i × 10, so tile (3,1), index 15, is 150.
        w.Write(12 * 11);
        for (int i = 0; i < 12 * 11; i++)
            w.Write((short)(i * 10));
        // 132 shorts are 264 bytes, already aligned, so this pad writes nothing.
        Pad4(w);
        w.Write(-1f); w.Write(13.1f);      // minHeight, maxHeight
        // A count and three shorts, 7, 8 and 9, then 2 bytes of padding.
        w.Write(3); w.Write((short)7); w.Write((short)8); w.Write((short)9); Pad4(w);
        w.Write(2); w.Write(1);             // guideWidth, guideHeight
        // Two guide points, each with x and y, then a count of 8 and the 8 distances.
        w.Write(2);
        for (int g = 0; g < 2; g++)
        {
            // Points at (3,5) and (9,5).
            w.Write(3 + g * 6); w.Write(5);
            w.Write(8);
            for (int d = 0; d < 8; d++)
                w.Write(d == (int)Direction8.Right && g == 0 || d == (int)Direction8.Left && g == 1 ? 15.5f : 10000f);
        }
        return ms.ToArray();
    }

    // A SerializedFile (v17, little-endian data) holding the given objects.
    static byte[] Serialized(List<(long pathId, int classId, byte[] bytes)> objects, string externalPath)
    {
        var meta = new MemoryStream();
        var w = new BinaryWriter(meta);
        // The 20-byte header stays zero here and is overwritten at the end, once the sizes are
        // known.
        w.Write(new byte[20]);              // header, written below
        CStr(w, "2019.4.40f1");
        w.Write(19);                        // target platform
        // No type trees are written.
        w.Write((byte)0);                   // no type trees
        var classes = new List<int>();
        foreach (var o in objects)
            if (!classes.Contains(o.classId))
                classes.Add(o.classId);
        w.Write(classes.Count);
        foreach (int c in classes)
        {
            // Per type: the class id, a zero byte, -1 as a short, an extra 16 zero bytes for class
            // 114 only, then 16 more zero bytes.
            w.Write(c);
            w.Write((byte)0);
            w.Write((short)-1);
            if (c == 114)
                w.Write(new byte[16]);
            w.Write(new byte[16]);
        }
        w.Write(objects.Count);
        long dataPos = 0;
        var starts = new List<long>();
        foreach (var o in objects)
        {
            starts.Add(dataPos);
            // Objects are 8-byte aligned in the data area: sizes 40 and 124 give starts 0 and 40,
            // and a third object would start at 168.
            dataPos = (dataPos + o.bytes.Length + 7) & ~7L;
        }
        for (int i = 0; i < objects.Count; i++)
        {
            // Each object entry begins on a 4-byte boundary.
            Pad4(w);
            w.Write(objects[i].pathId);
            w.Write((uint)starts[i]);
            w.Write((uint)objects[i].bytes.Length);
            // The type is an index into the class list written above, not the class id itself.
            w.Write(classes.IndexOf(objects[i].classId));
        }
        w.Write(0);                         // scripts
        if (externalPath == null)
            w.Write(0);
        else
        {
            // One external file: an empty string, 16 zero bytes, an int 0, then the path that file
            // id 1 in a script reference resolves to.
            w.Write(1);
            CStr(w, "");
            w.Write(new byte[16]);
            w.Write(0);
            CStr(w, externalPath);
        }
        CStr(w, "");                        // user information
        // The metadata size leaves out the 20-byte header.
        int metadataSize = (int)meta.Length - 20;
        // Data starts at the next multiple of 16, so 301 bytes of header and metadata round up to
        // 304.
        long dataOffset = (meta.Length + 15) & ~15L;
        while (meta.Length < dataOffset)
            w.Write((byte)0);
        for (int i = 0; i < objects.Count; i++)
        {
            // Zero fill up to each object's start.
            while (meta.Length < dataOffset + starts[i])
                w.Write((byte)0);
            w.Write(objects[i].bytes);
        }
        long fileSize = meta.Length;
        // Rewinds to patch the header in place: metadata size, file size, version 17 and data
        // offset, then the byte order flag.
        meta.Position = 0;
        BE(w, (uint)metadataSize);
        BE(w, (uint)fileSize);
        BE(w, 17u);
        BE(w, (uint)dataOffset);
        w.Write((byte)0);                   // little-endian data
        return meta.ToArray();
    }

    // A UnityFS archive of the given nodes. lz4: blocks and directory LZ4-compressed, in blocks of
    // blockSize bytes; dirAtEnd: the directory after the blocks (flag 0x80).
    static byte[] UnityFs(List<(string path, byte[] data)> nodes, bool lz4, bool dirAtEnd, int blockSize, uint formatVersion)
    {
        var all = new MemoryStream();
        var nodeInfo = new List<(long off, long size, string path)>();
        foreach (var n in nodes)
        {
            // Node offsets are positions in the one concatenated stream, not within a block.
            nodeInfo.Add((all.Length, n.data.Length, n.path));
            all.Write(n.data, 0, n.data.Length);
        }
        byte[] stream = all.ToArray();
        var blocks = new List<(byte[] data, int usize)>();
        // Fixed-size blocks with a shorter last one: 1010 bytes in blocks of 300 give 300, 300,
        // 300 and 110.
        for (int off = 0; off < stream.Length; off += blockSize)
        {
            int len = Math.Min(blockSize, stream.Length - off);
            var raw = new byte[len];
            Buffer.BlockCopy(stream, off, raw, 0, len);
            // The uncompressed length is kept for the directory entry.
            blocks.Add((lz4 ? Lz4Block(raw) : raw, len));
        }

        var dirMs = new MemoryStream();
        var d = new BinaryWriter(dirMs);
        // 16 zero bytes lead the directory.
        d.Write(new byte[16]);
        BE(d, (uint)blocks.Count);
        foreach (var b in blocks)
        {
            BE(d, (uint)b.usize);
            BE(d, (uint)b.data.Length);
            // Per-block flags are 2 for LZ4 and 0 for stored, the same 2 the header flags use.
            BE16(d, (ushort)(lz4 ? 2 : 0));
        }
        BE(d, (uint)nodeInfo.Count);
        foreach (var n in nodeInfo)
        {
            BE(d, n.off);
            BE(d, n.size);
            BE(d, 4u);
            CStr(d, n.path);
        }
        byte[] dirRaw = dirMs.ToArray();
        // With lz4 set, the directory is compressed as one block, and the header records both its
        // compressed and raw sizes.
        byte[] dir = lz4 ? Lz4Block(dirRaw) : dirRaw;

        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        CStr(w, "UnityFS");
        BE(w, formatVersion);
        CStr(w, "5.x.x");
        CStr(w, "2019.4.40f1");
        long sizePos = ms.Position;
        // Placeholder for the total size, patched once the file is complete.
        BE(w, 0L);
        BE(w, (uint)dir.Length);
        BE(w, (uint)dirRaw.Length);
        // Compression sits in the low bits, and the 0x80 bit is set when the directory follows the
        // blocks.
        BE(w, (uint)((lz4 ? 2 : 0) | 0x40 | (dirAtEnd ? 0x80 : 0)));
        // Format 7 and later pad the header to a 16-byte boundary before the directory or the
        // blocks.
        if (formatVersion >= 7)
            while (ms.Length % 16 != 0)
                w.Write((byte)0);
        if (!dirAtEnd)
            w.Write(dir);
        foreach (var b in blocks)
            w.Write(b.data);
        if (dirAtEnd)
            w.Write(dir);
        long total = ms.Length;
        ms.Position = sizePos;
        // Rewrites the 8-byte total size at its saved position.
        BE(w, total);
        return ms.ToArray();
    }

    // A greedy LZ4 block writer: 4-byte matches found by hash, up to 64 KiB back; the last
    // 12 bytes stay literals, as the format asks.
    static byte[] Lz4Block(byte[] src)
    {
        // seen maps a 4-byte value, read as an int, to where it last started. Equal keys mean the
        // same four bytes, so every hit is a real 4-byte match.
        var o = new MemoryStream();
        var seen = new Dictionary<int, int>();
        int anchor = 0, i = 0;
        // No match starts within the last 12 bytes.
        while (i + 12 <= src.Length)
        {
            int key = BitConverter.ToInt32(src, i);
            // The offset must fit the format's 2-byte field, so at most 65535 back.
            if (seen.TryGetValue(key, out int m) && i - m <= 65535)
            {
                int len = 4;
                // Extension stops 5 bytes before the end so the block closes on literals. A match
                // may overlap the bytes it is copied to, which LZ4 allows.
                while (i + len < src.Length - 5 && src[m + len] == src[i + len])
                    len++;
                Lz4Sequence(o, src, anchor, i - anchor, i - m, len);
                // Only the match start is recorded; positions inside the match are skipped.
                seen[key] = i;
                i += len;
                anchor = i;
            }
            else
                seen[key] = i++;
        }
        // The final sequence is literals only, with match length 0, so no offset follows.
        Lz4Sequence(o, src, anchor, src.Length - anchor, 0, 0);
        return o.ToArray();
    }

    static void Lz4Sequence(MemoryStream o, byte[] src, int lit, int litLen, int offset, int matchLen)
    {
        int ml = matchLen - 4;
        // The token holds the literal length in the high nibble and the match length minus 4 in
        // the low nibble, each capped at 15, with the rest written as extra bytes.
        o.WriteByte((byte)(Math.Min(litLen, 15) << 4 | (matchLen == 0 ? 0 : Math.Min(ml, 15))));
        Lz4Length(o, litLen);
        o.Write(src, lit, litLen);
        if (matchLen == 0)
            return;
        // The offset is little-endian, in two bytes.
        o.WriteByte((byte)offset);
        o.WriteByte((byte)(offset >> 8));
        Lz4Length(o, ml);
    }

    static void Lz4Length(MemoryStream o, int n)
    {
        if (n < 15)
            return;
        // Lengths of 15 and up spill into extra bytes: 300 writes 255, then 30. 270 writes 255,
        // then 0, since a 255 always needs a following byte.
        for (n -= 15; n >= 255; n -= 255)
            o.WriteByte(255);
        o.WriteByte((byte)n);
    }

    [Theory]
    [InlineData(false, false)]   // uncompressed, directory after the header, script in the same file
    [InlineData(true, true)]     // LZ4 blocks and directory, directory at the end, script in another node
    public void SceneReader_ReadsSceneTileDataFromAUnityFsBundle(bool lz4, bool apart)
    {
        // The script is either in the same file at path id 3 through file id 0, or in the other
        // node at path id 7 through external file 1.
        var behaviour = TileBehaviour(apart ? 1 : 0, apart ? 7 : 3);
        // 40 zero bytes under class 114, a behaviour that is not SceneTileData, sitting in the
        // same file as the one the reader has to find.
        var other = (2L, 114, new byte[40]);   // a MonoBehaviour of another script
        var nodes = new List<(string, byte[])>();
        if (apart)
        {
            nodes.Add(("CAB-scene", Serialized(new List<(long, int, byte[])> { other, (5L, 114, behaviour) }, "archive:/CAB-scripts/CAB-scripts")));
            nodes.Add(("CAB-scripts", Serialized(new List<(long, int, byte[])> { (7L, 115, MonoScript("Framework", "SceneTileData")) }, null)));
        }
        else
        {
            nodes.Add(("CAB-scene", Serialized(new List<(long, int, byte[])>
            {
                (3L, 115, MonoScript("Framework", "SceneTileData")),
                (5L, 114, behaviour),
            }, null)));
        }
        // The apart case uses 256-byte LZ4 blocks, so the objects span several blocks, plus format
        // 7 with header padding and the directory at the end. The other case uses one stored 64
        // KiB block and format 6.
        byte[] file = UnityFs(nodes, lz4, apart, apart ? 256 : 1 << 16, apart ? 7u : 6u);

        // Activate returns the component it read and also makes it SceneTileData.instance.
        var data = SceneTileDataSceneReader.Activate(new MemorySource(file));

        Assert.NotNull(data);
        Assert.Same(data, SceneTileData.instance);
        Assert.Equal(0.5f, data.tileSize);
        Assert.Equal(12, data.width);
        Assert.Equal(11, data.height);
        // x = 6 is wall for rows 0..8 and open at row 9.
        Assert.True(data.IsBlock(6, 0));
        Assert.False(data.IsBlock(6, 9));
        Assert.Equal(1.5f, data.GetTileHeight(3, 1), 3);     // index 15 -> 150
        Assert.Equal(13.1f, data.maxHeight);
        Assert.Equal(new short[] { 7, 8, 9 }, data.verticesHeights);
        Assert.Equal(2, data.guideWidth);
        // The second guide point as written, (3 + 6, 5).
        Assert.Equal(new Vector2Int(9, 5), new Vector2Int(data.guidePoints[1].x, data.guidePoints[1].y));

        // What was read searches like a loaded map: across the wall through its gap.
        var path = new List<int>();
        var guide = new List<int>();
        // Row 1 is walled at x = 6, so the route climbs to the gap in rows 9 and 10.
        Assert.True(data.SearchTilePath(1, 1, 10, 1, 0, path, guide));
        var tiles = Pairs(path);
        Assert.Equal(new Vector2Int(10, 1), tiles[tiles.Count - 1]);
        AssertWalkable(data.IsBlock, tiles);
    }

    [Fact]
    public void SceneReader_BundleWithoutSceneTileDataGivesNull()
    {
        var nodes = new List<(string, byte[])>
        {
            ("CAB-scene", Serialized(new List<(long, int, byte[])>
            {
                (3L, 115, MonoScript("Other", "SceneTileData")),
                (5L, 114, TileBehaviour(0, 3)),
            }, null)),
        };
        // The script's namespace is Other, so nothing counts as SceneTileData and Read returns
        // null.
        Assert.Null(SceneTileDataSceneReader.Read(new MemorySource(UnityFs(nodes, false, false, 1 << 16, 6))));
    }

    [Fact]
    public void UnityFsArchive_ReadsAcrossLz4BlocksAndRejectsBadInput()
    {
        var payload = new byte[1000];
        for (int i = 0; i < payload.Length; i++)
            payload[i] = (byte)(i % 7 == 0 ? i : 'a');
        // Nodes of 10 and 1000 bytes form one 1010-byte stream in 300-byte LZ4 blocks, with the
        // directory before the blocks.
        byte[] file = UnityFs(new List<(string, byte[])> { ("a", new byte[10]), ("b", payload) }, true, false, 300, 7);

        using (var archive = UnityFsArchive.Open(new MemorySource(file)))
        {
            Assert.Equal(4, archive.blockCount);
            Assert.Equal(1010, archive.uncompressedLength);
            var b = archive.nodes[1];
            Assert.Equal("b", b.path);
            // 500 bytes from 280 in node b cross blocks 0..3 of the stream.
            Assert.Equal(payload.AsSpan(280, 500).ToArray(), archive.ReadNode(b, 280, 500));
            // 900 + 200 runs past b's 1000 bytes.
            Assert.Throws<EndOfStreamException>(() => archive.ReadNode(b, 900, 200));
        }

        // A damaged block fails with InvalidDataException when read, not at open.
        var bad = (byte[])file.Clone();
        // The directory comes first, so the file's last 20 bytes belong to the last block's
        // compressed data. Opening still works, and only decoding that block fails.
        int lastBlock = bad.Length - 20;
        for (int i = lastBlock; i < bad.Length; i++)
            bad[i] = 0xFF;
        using (var archive = UnityFsArchive.Open(new MemorySource(bad)))
            Assert.Throws<InvalidDataException>(() => archive.ReadNode(archive.nodes[1], 900, 100));

        // A file with a different signature is refused at open.
        var notFs = Encoding.ASCII.GetBytes("UnityWeb\0rest of it.....");
        Assert.Throws<NotSupportedException>(() => UnityFsArchive.Open(new MemorySource(notFs)));
    }

    [Fact]
    public void UnityFsArchive_ConcurrentReadsOfDifferentBlocksGetTheirOwnBytes()
    {
        // Eight LZ4 blocks of one size, more than the cache holds, each with its own bytes.
        const int size = 1 << 16;
        var payload = new byte[8 * size];
        for (int i = 0; i < payload.Length; i++)
            payload[i] = (byte)(i % 251 + i / size);
        byte[] file = UnityFs(new List<(string, byte[])> { ("a", payload) }, true, false, size, 7);

        using (var archive = UnityFsArchive.Open(new MemorySource(file)))
        {
            int wrong = 0;
            var threads = new List<Thread>();
            for (int t = 0; t < 8; t++)
            {
                // Copied per iteration so each thread's closure holds its own seed.
                int seed = t;
                var thread = new Thread(() =>
                {
                    var rnd = new System.Random(seed);
                    for (int n = 0; n < 2000; n++)
                    {
                        int k = rnd.Next(8);
                        // Each read is one whole block at a random index, checked against the
                        // source bytes.
                        if (!archive.ReadNode(archive.nodes[0], (long)k * size, size).AsSpan().SequenceEqual(payload.AsSpan(k * size, size)))
                            Interlocked.Increment(ref wrong);
                    }
                });
                thread.Start();
                threads.Add(thread);
            }
            foreach (var thread in threads)
                thread.Join();
            Assert.Equal(0, wrong);
        }
    }

    [Fact]
    public void TileDataCallBack_MissingMapThrows()
    {
        ServeMap("big", MapBytes(WallMap));
        var data = new GameObject("SceneTileData").AddComponent<SceneTileData>();
        data.InitTileData();
        // The hook returns a request with an error for an id the bundle lacks, and both loaders
        // end in NullReferenceException.
        Assert.Throws<NullReferenceException>(() => data.TileDataCallBack("nowhere"));
        Assert.Throws<NullReferenceException>(() => new TileDataSearchPaht("nowhere"));
    }

    // ---- issue 11, job 4: components that read tile heights ----

    // 10 x 4 tiles of size 1; tiles at x < 5 stand 1.5 high, the rest 0.5.
    static SceneTileData HeightMap()
    {
        // Tile size stays 1, so tile x spans world x to x + 1.
        var data = NewTiles(MapBytes("..........", "..........", "..........", ".........."));
        data.heights = new short[40];
        for (int i = 0; i < 40; i++)
            data.heights[i] = (short)(i % 10 < 5 ? 150 : 50);
        return data;
    }

    static void Frame()
    {
        // A short sleep lets real time pass between frames.
        Thread.Sleep(5);
        PlayerLoop.RunFrame();
    }

    [Fact]
    public void Shadows_TakeTheirHeightFromTheTileUnderTheTarget()
    {
        var data = HeightMap();
        var target = new GameObject("target").transform;
        // Over tile (2,1), whose height is 1.5.
        target.position = new Vector3(2.5f, 0f, 1.5f);

        var mount = new GameObject("mount");
        var mountRenderer = mount.AddComponent<SkinnedMeshRenderer>();
        mountRenderer.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        mount.AddComponent<MountShadow>().targetPosTrans = target;

        Frame();
        Assert.Equal(1.5f, mountRenderer.material.GetFloat("_ShadowHeight"), 4);

        // Halfway between the 1.5 and 0.5 tiles.
        target.position = new Vector3(5f, 0f, 1.5f);
        // x = 5 is midway between the centres 4.5, at 1.5, and 5.5, at 0.5, so (1.5 + 0.5) / 2 =
        // 1.
        Frame();
        Assert.Equal(1f, mountRenderer.material.GetFloat("_ShadowHeight"), 4);

        // Without a tile map the shadow is hidden below the ground.
        UnityEngine.Object.Destroy(data.gameObject);
        // Destroy takes effect after the frame it is called in, so the second frame is the first
        // to run without the map.
        Frame();
        Frame();
        Assert.Equal(-100f, mountRenderer.material.GetFloat("_ShadowHeight"));
    }

    [Fact]
    public void MonsterShadow_FollowsTheTerrainThenSinksAfterDeath()
    {
        HeightMap();
        string file = Path.Combine(m_Dir, "shaders.u3d");
        // The shader text names a Shadow pass and _ShadowHeight; the asserts below expect the
        // second material to become shadowMat while the Sprites/Default body material has no such
        // property.
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("shadow.shader").Open()))
            w.Write("Shader \"Test/MonsterShadow\"\nPass Shadow\n_ShadowHeight\n");
        var shadowShader = AssetBundle.LoadFromFile(file).LoadAsset<Shader>("shadow");
        var body = new Material(Shader.Find("Sprites/Default"));
        var shadow = new Material(shadowShader);
        var target = new GameObject("target").transform;
        target.position = new Vector3(2.5f, 0f, 1.5f);

        var monster = new GameObject("monster");
        monster.AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { body, shadow };
        var component = monster.AddComponent<MonsterShadow>();
        component.SetTarget(target);

        Frame();
        Assert.Same(shadow, component.shadowMat);
        Assert.Equal(1.5f, shadow.GetFloat("_ShadowHeight"), 4);
        Assert.False(body.HasProperty("_ShadowHeight"));

        // Over tile (7,1), whose height is 0.5.
        target.position = new Vector3(7.5f, 0f, 1.5f);
        Frame();
        Assert.Equal(0.5f, shadow.GetFloat("_ShadowHeight"), 4);

        // Dead: it sinks a little each frame until 2 below the ground, then drops out of sight.
        component.Alive = false;
        Frame();
        // One frame after death the height has dropped from 0.5 by 0.0015.
        Assert.Equal(0.4985f, shadow.GetFloat("_ShadowHeight"), 4);
        // At 0.0015 a frame, sinking 2 takes about 1334 frames, within these 1400 frames run
        // without sleeps.
        for (int i = 0; i < 1400; i++)
            PlayerLoop.RunFrame();
        Assert.Equal(-100f, shadow.GetFloat("_ShadowHeight"));
    }

    [Fact]
    public void WenDiNiLine_BouncesOnTheTileHeightsUntilItReachesItsCell()
    {
        var data = HeightMap();
        var root = new GameObject("effect").transform;
        var ball = new GameObject("ball");
        ball.transform.SetParent(root, false);
        // Starts 2 up, over tile (0,1), whose height is 1.5.
        ball.transform.position = new Vector3(0.5f, 2f, 1.5f);
        var trail = new GameObject("trail").transform;
        trail.position = ball.transform.position;
        var line = ball.AddComponent<WenDiNiLine>();
        line.trailObj = trail;
        line.followedObj = ball.transform;
        line.horizonInitialVelocity = 6f; // drag 1.5 stops it 12 on, past its cell
        bool hit = false;
        Time.maximumDeltaTime = 0.02f;   // small steps even on a slow machine
        // Aimed at (8.5, 0, 1.5) in tile (8,1); the callback sets hit when the ball arrives.
        line.InitEffect(90f, new Vector3(8.5f, 0f, 1.5f), false, () => hit = true);

        // lastFloor starts at tile (0,1)'s 1.5.
        float lastY = ball.transform.position.y, lastFloor = 1.5f;
        bool rose = false, down = false;
        for (int i = 0; i < 2000 && !hit; i++)
        {
            Frame();
            var p = ball.transform.position;
            Assert.Equal(1.5f, p.z, 4);
            // Compared with the floor under the previous frame's position, so the drop from 1.5 to
            // 0.5 at x = 5 is not taken as going below ground.
            Assert.True(p.y >= lastFloor - 1e-4f, "below the tile height at frame " + i);
            // Any upward move counts as a bounce.
            rose |= p.y > lastY + 1e-5f;
            // Past x = 5.5 and below 1.4 means it came down onto the 0.5 tiles.
            down |= p.x > 5.5f && p.y < 1.4f;
            lastY = p.y;
            lastFloor = data.GetTileHeight(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.z));
        }

        Assert.True(hit);
        Assert.True(rose, "never bounced");
        Assert.True(down, "never went down the step to the lower tiles");
        // It stops in column 8, the target's, not 12 on, where drag alone would stop it.
        Assert.Equal(8, Mathf.FloorToInt(ball.transform.position.x));
    }

    [Fact]
    public void ScreenTerrrinEffect_HighlightsTheClickedTile()
    {
        HeightMap();
        var go = new GameObject("click");
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>();
        var effect = go.AddComponent<ScreenTerrrinEffect>();
        effect.material = new Material(Shader.Find("Sprites/Default"));
        effect.duration = 0.05f;
        effect.terrinClickActions = new[]
        {
            new TerrinClickAction { curve = AnimationCurve.Linear(0f, 0f, 1f, 1f), propertyName = "_Fade" },
        };

        // Tile (3,2) of the 10 × 4 map, clicked at its height 0.5.
        effect.InitEffect(3, 2, new Vector3(3.5f, 0.5f, 2.5f));

        var mesh = go.GetComponent<MeshFilter>().sharedMesh;
        // 54 indices are 18 triangles, which matches 3 × 3 quads over a 4 × 4 grid of 16 vertices.
        Assert.Equal(16, mesh.vertices.Length);
        Assert.Equal(54, mesh.triangles.Length);
        // _Offset carries the clicked tile.
        Assert.Equal(new Vector4(3, 2, 0, 0), effect.material.GetVector("_Offset"));
        Assert.Equal(new Vector4(10, 4, 4.1f, 0.11f), effect.material.GetVector("_MapSize"));

        float fade = 0f;
        // _Fade follows the linear curve over the 0.05 s duration; each frame it must not drop or
        // pass 1.
        for (int i = 0; i < 200 && fade < 1f; i++)
        {
            Frame();
            float f = effect.material.GetFloat("_Fade");
            Assert.True(f >= fade && f <= 1f);
            fade = f;
        }
        Assert.Equal(1f, fade);
    }

    [Fact]
    public void NavMeshPathFinding_SeeksAStraightPathOnTheGround()
    {
        var finder = new GameObject("nav").AddComponent<NavMeshPathFinding>();
        // Instance is set only once a frame has run.
        Frame();
        Assert.Same(finder, NavMeshPathFinding.Instance);

        var path = NavMeshPathFinding.Instance.SeekPath(new Vector3(0, 5, 0), new Vector3(3, 0, 4), out float length);
        // Points keep x and z: (0,5,0) becomes (0,0) and (3,0,4) becomes (3,4).
        Assert.Equal(new[] { new Vector2(0, 0), new Vector2(3, 4) }, path);
        // sqrt(3² + 4²) = 5; the start's y of 5 does not count.
        Assert.Equal(5f, length, 4);

        UnityEngine.Object.Destroy(finder.gameObject);
        // Instance is cleared once the frame after Destroy has run.
        Frame();
        Assert.Null(NavMeshPathFinding.Instance);
    }

    // ---- guide points at the map's edge and after a move; four-direction movement ----

    static string[] OpenMap(int w, int h)
    {
        var rows = new string[h];
        // Array.Fill puts the same string in every row; strings cannot change, so sharing one does
        // not tie the rows together.
        Array.Fill(rows, new string('.', w));
        return rows;
    }

    [Fact]
    public void GuidePoints_StayOnAMapWhoseWidthIsNoMultipleOf11()
    {
        // 25 tiles wide: the third guide cell holds only the last 3 columns.
        var bytes = MapBytes(OpenMap(25, 11));
        // Cells hold 11 columns each: 0..10, 11..21 and 22..24.
        var data = NewTiles(bytes);
        data.GenerateGuidePoints();
        ServeMap("edge", bytes);
        var standalone = new TileDataSearchPaht("edge");

        foreach (var gp in new[] { data.GetGuidePoint(2, 0), standalone.GetGuidePoint(2, 0) })
            Assert.InRange(gp.x, 22, 24);
        // Cell 1 still links right to that short cell in both.
        Assert.InRange(data.GetGuidePoint(1, 0).distances[(int)Direction8.Right], 1f, 9999f);
        Assert.InRange(standalone.GetGuidePoint(1, 0).distances[(int)Direction8.Right], 1f, 9999f);
    }

    [Fact]
    public void SceneTileData_SearchFromTheOldTileOfAMovedGuidePointStartsThere()
    {
        var data = NewTiles(MapBytes(OpenMap(132, 11)));
        data.GenerateGuidePoints();
        var gp = data.GetGuidePoint(0, 0);
        // The point of the first 11 × 11 cell starts at its centre.
        Assert.Equal(new Vector2Int(5, 5), new Vector2Int(gp.x, gp.y));
        // A wall across the first cell above row 5 moves its guide point into the larger part.
        for (int x = 0; x < 11; x++)
            data.AddTileType(x, 6, Wall);
        // Given the point's old tile. gp is checked again afterwards, so GetGuidePoint hands out
        // the stored point itself, not a copy.
        data.AdjustGuidePointPos(5, 5);
        // The point ends in rows 0..4, below the new wall at row 6.
        Assert.InRange(gp.y, 0, 4);

        var path = new List<int>();
        var guide = new List<int>();
        // Starts from the old guide tile (5,5), which is still open.
        Assert.True(data.SearchTilePath(5, 5, 120, 5, 0, path, guide));
        var tiles = Pairs(path);
        Assert.Equal(new Vector2Int(5, 5), tiles[0]);
        Assert.Equal(new Vector2Int(120, 5), tiles[tiles.Count - 1]);
        AssertWalkable(data.IsBlock, tiles);
    }

    [Fact]
    public void TileDataSearchPaht_FourDirectionGuideRouteKeepsOnlyItsTurns()
    {
        var bytes = MapBytes(BigMap());
        var data = NewTiles(bytes);
        data.GenerateGuidePoints();
        ServeMap("big", bytes);
        var standalone = new TileDataSearchPaht("big");
        var expected = new List<int>();
        var guide = new List<int>();
        // A static switch to four-way movement; the finally block turns eight-way back on for the
        // other tests.
        SceneTileData.direction8Move = false;
        try
        {
            Assert.True(data.SearchTilePath(2, 3, 128, 29, 0, expected, guide));
            Assert.True(standalone.SearchPath(new Vector2Int(2, 3), new Vector2Int(128, 29), 0, out Vector2Int[] path, out _));
            Assert.Equal(Pairs(expected), path);
            // Fewer than 20 points for a route across five walls, so the standalone searcher
            // returns only turning points here, not every tile.
            Assert.True(path.Length < 20);
        }
        finally
        {
            SceneTileData.direction8Move = true;
        }
    }

    [Fact]
    public void TileDataSearchPaht_FourDirectionBesideABlockedTargetHasNothingToWalk()
    {
        ServeMap("wall", MapBytes(WallMap));
        var standalone = new TileDataSearchPaht("wall");
        SceneTileData.direction8Move = false;
        try
        {
            // (3,1) is wall and (2,2) touches it diagonally: already there.
            Assert.True(standalone.SearchPath(new Vector2Int(2, 2), new Vector2Int(3, 1), 0, out Vector2Int[] path, out _));
            // The standalone searcher reports nothing to walk as a null array.
            Assert.Null(path);
        }
        finally
        {
            SceneTileData.direction8Move = true;
        }
    }

    [Fact]
    public void WenDiNiLine_DragSlowsItToAStop()
    {
        HeightMap();
        var ball = new GameObject("ball");
        ball.transform.position = new Vector3(0.5f, 1.5f, 1.5f);
        var line = ball.AddComponent<WenDiNiLine>();
        line.trailObj = new GameObject("trail").transform;
        line.followedObj = ball.transform;
        line.horizonInitialVelocity = 1.5f; // drag 1.5 stops it after 1 s, 0.75 on
        Time.maximumDeltaTime = 0.02f;
        // No arrival callback is given.
        line.InitEffect(90f, new Vector3(8.5f, 0f, 1.5f), false, null);

        // 1.5 s is past the 1 s the ball takes to stop.
        Frames.RunFor(1.5f);
        // Start 0.5 plus 0.75 of travel gives 1.25.
        Assert.InRange(ball.transform.position.x, 1.2f, 1.3f);
    }
}
