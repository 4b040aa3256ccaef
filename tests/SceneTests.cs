/*
 * Exercises the scene runtime end to end by building GameObjects, ScriptableObject assets and
 * components the way a scene would hold them, then stepping the player loop with Frames.Run and
 * checking active flags, transforms, callbacks and captured draw calls. The static helpers build
 * that setup: Asset sets private serialized fields, Info and Pool describe streamed objects and
 * their inactive pool members, Streaming wires an Example to a map, pools, loader and detector,
 * and AssertShown checks placement. The constructor and Dispose reset the shared static state
 * (player loop, area objects, render hook, grass mesh level) so that each fact starts clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using DynamicScene;
using Framework;
using GpuGrass;
using DynamicTerrain;
using MinoNo.Boot;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Issue 12: scene streaming (Example and its loaders), scene areas and GPU grass, built as a
    /// scene author would set them up and driven by the player loop.
    /// </summary>
    public class SceneTests : IDisposable
    {
        /// <summary>
        /// Each fact gets a fresh player loop and an empty SceneArea object list, plus one
        /// SceneTileData object that exists before any streamer is created.
        /// </summary>
        public SceneTests()
        {
            PlayerLoop.Reset();
            SceneArea.ClearObjects();
            new GameObject("tiles").AddComponent<SceneTileData>();
        }

        public void Dispose()
        {
            // The render hook, the grass mesh level and the area objects are static, so a fact
            // that changes them would otherwise leak into the next one; the grass fact sets the
            // mesh level to 1.
            Graphics.onRenderMeshInstanced = null;
            GrassSceneData.SetGrassMeshLevel(0);
            SceneArea.ClearObjects();
            PlayerLoop.Reset();
        }


        // A ScriptableObject with serialized fields set, as its asset would give them.
        static T Asset<T>(params (string field, object value)[] values) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            foreach (var (field, value) in values)
            {
                FieldInfo f = null;
                // GetField on the concrete type does not return private fields declared on a base
                // class, so the search climbs BaseType until the field is found or the chain runs
                // out.
                for (var t = typeof(T); f == null && t != null; t = t.BaseType)
                    f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // A field name found on no type in the chain leaves f null, and this call then
                // throws NullReferenceException.
                f.SetValue(asset, value);
            }
            return asset;
        }

        static SceneObjectsMap.DynamicObjectInfo Info(int group, int id, Vector3 pos, Vector3 rot, Vector3 scale)
        {
            // The bounds centre is set equal to the position, so the cell an object belongs to is
            // the cell its position falls in.
            return new SceneObjectsMap.DynamicObjectInfo { groupId = group, objectId = id, boundsCenter = pos, position = pos, rotation = rot, scale = scale };
        }

        static SceneObjectsMap.StaticObjects Pool(int group, params string[] names)
        {
            var pool = new SceneObjectsMap.StaticObjects { groupId = group };
            foreach (string name in names)
            {
                var go = new GameObject(name);
                // Pool members start inactive, so activeSelf later tells whether the streamer has
                // placed them.
                go.SetActive(false);
                pool.list.Add(go);
            }
            return pool;
        }

        // The streaming driver as a scene holds it: Example with its map, pools, loader and a
        // position detector that follows the player.
        static Example Streaming(SceneLoadBase loader, Transform player, SceneObjectsMap.DynamicObjectInfo[] infos, params SceneObjectsMap.StaticObjects[] pools)
        {
            var map = ScriptableObject.CreateInstance<SceneObjectsMap>();
            map.BlockMap = new[] { new SceneObjectsMap.BlockObjectInfo() };
            map.BlockMap[0].infoList.AddRange(infos);
            var go = new GameObject("streaming");
            // The object stays inactive while its fields are set; Unity delays Awake and OnEnable
            // of components added to an inactive object until it is activated, so these callbacks
            // see the map, pools, loader and detector already in place.
            go.SetActive(false);
            var example = go.AddComponent<Example>();
            example.data = map;
            example.objectPoolMap = new List<SceneObjectsMap.StaticObjects>(pools);
            example.m_Controller = loader;
            example.detector = ScriptableObject.CreateInstance<SceneDectectorPos>();
            // player may be null, as in the grass fact, where GpuGrassPlayer later supplies the
            // detector transform.
            example.detector.detectorTrans = player;
            go.SetActive(true);
            return example;
        }

        static void AssertShown(GameObject go, Vector3 pos, Vector3 euler, Vector3 scale)
        {
            Assert.True(go.activeSelf, go.name + " is hidden");
            // Position and rotation are compared with small tolerances because they go through
            // float maths, while scale is compared exactly.
            Assert.True((go.transform.position - pos).magnitude < 1e-3f, go.name + " at " + go.transform.position);
            Assert.True(Quaternion.Angle(go.transform.rotation, Quaternion.Euler(euler)) < 0.01f, go.name + " turned " + go.transform.eulerAngles);
            Assert.Equal(scale, go.transform.localScale);
        }

        [Fact]
        public void Streaming_ShowsTheCellsAroundTheDetector_ReusesThePoolAndTellsTheGroup()
        {
            // The group manager must exist before the group registers itself, as FindGroup later
            // checks.
            new GameObject("groups").AddComponent<SceneObjectGroupManager>();
            var player = new GameObject("player").transform;
            player.position = new Vector3(8, 0, 8);
            // The comments on the infos imply 16-unit cells: x = 72 gives 72 / 16 = 4.5, cell 4,
            // and x = 88 gives cell 5.
            var infos = new[]
            {
                Info(1, 1, new Vector3(8, 0.5f, 8), new Vector3(0, 90, 0), new Vector3(2, 2, 2)),   // cell (0,0)
                Info(1, 2, new Vector3(24, 0, 24), Vector3.zero, Vector3.one),                      // cell (1,1)
                Info(2, 3, new Vector3(72, 0, 8), Vector3.zero, Vector3.one),                       // cell (4,0)
                Info(1, 4, new Vector3(88, 0, 8), new Vector3(0, 45, 0), new Vector3(1, 3, 1)),     // cell (5,0)
            };
            var trees = Pool(1, "tree1", "tree2");
            var rocks = Pool(2, "rock1");
            var example = Streaming(ScriptableObject.CreateInstance<SceneLoadHungry>(), player, infos, trees, rocks);
            GameObject tree1 = trees.list[0], tree2 = trees.list[1], rock1 = rocks.list[0];

            var groupGo = new GameObject("group");
            var group = groupGo.AddComponent<SceneObjectGroup>();
            group.groupKey = "first tree";
            // The group watches only object 1 at (8,0,8), so only object 1 produces loaded and
            // released events.
            group.sceneObjectIDList = new List<SceneObjectGroup.SceneObjectParameter> { new SceneObjectGroup.SceneObjectParameter(1, new Vector3(8, 0, 8)) };
            var events = new List<string>();
            group.RegistOnObjectLoaded((g, o) => events.Add("loaded " + o.TargetInfo.Id));
            group.RegistOnReleaseObject((g, o) => events.Add("released " + o.TargetInfo.Id));

            // With the player in cell (0,0), objects 1 and 2 in cells (0,0) and (1,1) are shown
            // from the group-1 pool in list order, while the rock in cell (4,0) is too far away.
            Frames.Run(3);
            AssertShown(tree1, new Vector3(8, 0.5f, 8), new Vector3(0, 90, 0), new Vector3(2, 2, 2));
            AssertShown(tree2, new Vector3(24, 0, 24), Vector3.zero, Vector3.one);
            Assert.False(rock1.activeSelf);
            Assert.Equal(new[] { "loaded 1" }, events);
            // Objects are looked up by id; an object outside the shown cells has no entry and the
            // lookup returns null.
            Assert.Same(tree1, example.FindSceneObjectById(1).LoadPrefab);
            Assert.Same(group, SceneObjectGroupManager.Instance.FindGroup("first tree"));

            // Cells 4..6: the rock comes from its pool; the group-1 pool is empty, so the far object
            // takes the tree of an object that has left, and the other one goes back to the pool.
            player.position = new Vector3(80, 0, 8);
            Frames.Run(2);
            AssertShown(rock1, new Vector3(72, 0, 8), Vector3.zero, Vector3.one);
            AssertShown(tree2, new Vector3(88, 0, 8), new Vector3(0, 45, 0), new Vector3(1, 3, 1));
            Assert.False(tree1.activeSelf);
            Assert.Equal(new[] { "loaded 1", "released 1" }, events);
            Assert.Null(example.FindSceneObjectById(1));
            Assert.Same(tree2, example.FindSceneObjectById(4).LoadPrefab);
            // FindSceneObjectByInfo matches both the id and the position, so the same id at
            // another position finds nothing.
            Assert.Equal(3, example.FindSceneObjectByInfo(3, new Vector3(72, 0, 8)).TargetInfo.Id);
            Assert.Null(example.FindSceneObjectByInfo(3, new Vector3(8, 0, 8)));

            // Going back to cell (0,0), tree1 and tree2 take objects 1 and 2 again and the rock
            // returns to its pool.
            player.position = new Vector3(8, 0, 8);
            Frames.Run(2);
            AssertShown(tree1, new Vector3(8, 0.5f, 8), new Vector3(0, 90, 0), new Vector3(2, 2, 2));
            AssertShown(tree2, new Vector3(24, 0, 24), Vector3.zero, Vector3.one);
            Assert.False(rock1.activeSelf);
            Assert.Equal(new[] { "loaded 1", "released 1", "loaded 1" }, events);
            // GetGameObjects reports the pool object currently shown for each watched id, here
            // tree1 for object 1.
            Assert.Equal(new[] { tree1 }, group.GetGameObjects());
        }

        [Fact]
        public void DestroyQueue_ReleasesTheHeaviestFirstAndKeepsTheMinimumShown()
        {
            var player = new GameObject("player").transform;
            player.position = new Vector3(8, 0, 8);
            var infos = new[]
            {
                Info(1, 1, new Vector3(8, 0, 8), Vector3.zero, Vector3.one),    // cell (0,0)
                Info(1, 2, new Vector3(40, 0, 8), Vector3.zero, Vector3.one),   // cell (2,0)
            };
            var pool = Pool(1, "p1", "p2", "p3");
            // A destroy queue with minimum 1 and maximum 2: two leaving objects fill it to the
            // maximum.
            var loader = Asset<SceneLoadHungry>(("m_MinCreateCount", 1), ("m_MaxCreateCount", 2));
            var example = Streaming(loader, player, infos, pool);
            Frames.Run(3);
            // At x = 20 the player sits in cell 1, so cells 0 to 2 are shown and both objects are
            // in view; the next move inside cell 1 gives a further pass.
            player.position = new Vector3(20, 0, 8);   // both in view
            Frames.Run(2);
            player.position = new Vector3(22, 0, 8);   // another pass: 1 weighs 2, 2 weighs 1
            Frames.Run(2);
            var first = example.FindSceneObjectById(1);
            var second = example.FindSceneObjectById(2);
            // After these passes object 1 has weight 2 and object 2 weight 1, which sets the
            // release order below.
            Assert.Equal(2f, first.Weight);
            Assert.Equal(1f, second.Weight);

            // Both leave and wait in the destroy queue; it holds the maximum, so all but the
            // minimum are released, heaviest first.
            player.position = new Vector3(200, 0, 8);
            // At x = 200 neither object is in range, so both go to the queue; with 2 queued and a
            // minimum of 1, one is released, and by weight that is object 1, leaving its pool
            // member p1 hidden.
            Frames.Run(2);
            Assert.Null(first.LoadPrefab);
            Assert.False(pool.list[0].activeSelf);
            Assert.Same(pool.list[1], second.LoadPrefab);
            Assert.True(pool.list[1].activeSelf);

            // The one still queued comes back without being loaded again.
            player.position = new Vector3(40, 0, 8);
            // Object 2 is reused from the queue as the same instance still holding p2, rather than
            // being taken from the pool again.
            Frames.Run(2);
            Assert.Same(second, example.FindSceneObjectById(2));
            Assert.Same(pool.list[1], second.LoadPrefab);
        }

        [Fact]
        public void LazyLoader_InstantiatesFromResourcesAndDestroysWhatLeavesTheRange()
        {
            // A unique folder under Resources in the test output directory keeps parallel or
            // repeated runs from sharing prefab files; the empty lamp.prefab is what the lazy
            // loader resolves as the resource path dir + "/lamp".
            string dir = "scenetests-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string full = Path.Combine(AppContext.BaseDirectory, "Resources", dir);
            Directory.CreateDirectory(full);
            File.WriteAllText(Path.Combine(full, "lamp.prefab"), "");
            try
            {
                var player = new GameObject("player").transform;
                player.position = new Vector3(8, 0, 8);
                // No objects come from the map; the lazy loader receives its objects at run time
                // through AddSceneBlockObject.
                var example = Streaming(ScriptableObject.CreateInstance<SceneObjectLoadLazy>(), player, new SceneObjectsMap.DynamicObjectInfo[0]);
                Frames.Run(2);
                var size = new Vector3(1, 2, 1);
                // Both lamps share one resource path but have ids 7 and 8, at (10,0,10) and
                // (20,0,4), both inside the cells around the player.
                example.m_Controller.AddSceneBlockObject(new SceneInfo(new Bounds(new Vector3(10, 0, 10), Vector3.one), new Vector3(10, 0, 10), Vector3.zero, size, dir + "/lamp", 7));
                example.m_Controller.AddSceneBlockObject(new SceneInfo(new Bounds(new Vector3(20, 0, 4), Vector3.one), new Vector3(20, 0, 4), new Vector3(0, 30, 0), size, dir + "/lamp", 8));
                // A small move, still inside cell (0,0), gives the loader an update in which it
                // picks up the newly added objects.
                player.position = new Vector3(9, 0, 8);
                Frames.Run(2);
                var lamp7 = example.FindSceneObjectById(7);
                var lamp8 = example.FindSceneObjectById(8);
                GameObject go7 = lamp7.LoadPrefab, go8 = lamp8.LoadPrefab;
                // Each object gets its own instance, parented under the streaming object, with a
                // name starting with the resource name.
                Assert.NotSame(go7, go8);
                Assert.StartsWith("lamp", go7.name);
                Assert.Same(example.transform, go7.transform.parent);
                AssertShown(go8, new Vector3(20, 0, 4), new Vector3(0, 30, 0), size);
                var released = new List<int>();
                // Release callbacks are registered on each streamed object rather than through a
                // group.
                lamp7.RegisitOnReleased(o => released.Add(o.TargetInfo.Id));
                lamp8.RegisitOnReleased(o => released.Add(o.TargetInfo.Id));

                player.position = new Vector3(120, 0, 120);
                Frames.Run(2);
                // Unity's overloaded == reports destroyed objects as null, so this checks that the
                // instances were destroyed and not only hidden.
                Assert.True(go7 == null && go8 == null, "out-of-range instances were not destroyed");
                Assert.Null(lamp7.LoadPrefab);
                // The two release callbacks may fire in either order, so the ids are sorted before
                // the comparison.
                released.Sort();
                Assert.Equal(new[] { 7, 8 }, released.ToArray());

                // Coming back loads object 7 again and shows its new instance.
                player.position = new Vector3(8, 0, 8);
                Frames.Run(2);
                Assert.True(lamp7.LoadPrefab != null && lamp7.LoadPrefab.activeSelf);
            }
            finally
            {
                // The temporary Resources folder is deleted even when an assertion fails.
                Directory.Delete(full, true);
            }
        }

        // A house streamed in group "house" with one material, faded by the rect area; a pond
        // polygon (concave, turned 90 degrees) calling Lua.
        [Fact]
        public void SceneAreas_FadeTheGroupAndCallLuaOnEnterAndLeave()
        {
            var adapter = new XLuaEnvAdapter();
            try
            {
                // The Lua log gathers the enter and leave calls as text; enter also records the
                // name of the object passed as its first argument.
                adapter.env.DoString(@"
area = { log = '' }
function area.enter(t, a) area.log = area.log .. 'enter ' .. a .. ' ' .. t.name .. ';' end
function area.leave(t, a) area.log = area.log .. 'leave ' .. a .. ';' end");
                string Log() => adapter.env.Global.GetInPath<string>("area.log");

                new GameObject("groups").AddComponent<SceneObjectGroupManager>();
                var player = new GameObject("player").transform;
                var pool = Pool(5, "house");
                var material = new Material(Shader.Find("Sprites/Default")) { color = Color.white };
                pool.list[0].AddComponent<MeshRenderer>().sharedMaterial = material;
                // The house, id 50 in group 5, stands at (12,0,2), within the cells around every
                // player position used below.
                Streaming(ScriptableObject.CreateInstance<SceneLoadHungry>(), player, new[] { Info(5, 50, new Vector3(12, 0, 2), Vector3.zero, Vector3.one) }, pool);
                var group = new GameObject("group").AddComponent<SceneObjectGroup>();
                group.groupKey = "house";
                group.sceneObjectIDList = new List<SceneObjectGroup.SceneObjectParameter> { new SceneObjectGroup.SceneObjectParameter(50, new Vector3(12, 0, 2)) };

                var rectGo = new GameObject("rect");
                rectGo.SetActive(false);
                rectGo.transform.position = new Vector3(10, 0, 0);
                var fade = rectGo.AddComponent<SceneFadeEvent>();
                fade.referenceObjectGroupKey = "house";
                // The fade curve runs from alpha 1 to 0.25, and the very high speed makes the fade
                // finish within the frames each step runs.
                fade.FadeCurve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 0.25f));
                fade.FadeSpeed = 1000;
                fade.srcBlendMode = UnityEngine.Rendering.BlendMode.SrcAlpha;
                fade.dstBlendMode = UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha;
                fade.RenderQueue = 3000;
                // The rect is centred at (10,0,0) with corners at plus or minus 2, so it covers x
                // 8 to 12 and z -2 to 2 in world space.
                rectGo.AddComponent<SceneArea>().points = new[] { new Vector2(-2, -2), new Vector2(-2, 2), new Vector2(2, 2), new Vector2(2, -2) };
                rectGo.SetActive(true);

                var pondGo = new GameObject("pond");
                pondGo.SetActive(false);
                pondGo.transform.position = new Vector3(0, 0, 20);
                pondGo.transform.rotation = Quaternion.Euler(0, 90, 0);
                var lua = pondGo.AddComponent<SceneAreaActionLua>();
                lua.onEnter = "area.enter";
                lua.onEnterArgs = "pond";
                lua.onLeave = "area.leave";
                lua.onLeaveArgs = "pond";
                // An L: local (x, z) maps to world (z, -x) around the origin.
                pondGo.AddComponent<SceneArea>().points = new[] { new Vector2(0, 0), new Vector2(4, 0), new Vector2(4, 1), new Vector2(1, 1), new Vector2(1, 4), new Vector2(0, 4) };
                pondGo.SetActive(true);

                // The player first stands outside the rect and away from the pond; only once the
                // house is shown is it added to the objects the areas track.
                player.position = new Vector3(1, 0, 1);
                Frames.Run(3);
                var house = pool.list[0];
                Assert.True(house.activeSelf);
                // Areas react only to objects added with AddObject, which is why removing the
                // player at the end stops the Lua calls.
                SceneArea.AddObject(player);
                player.position = new Vector3(11, 0, 1);
                Frames.Run(3);
                var houseMat = house.GetComponent<MeshRenderer>().sharedMaterial;
                // The fade gives the renderer a new material, so the shared original keeps alpha 1
                // and any other user of it is unaffected.
                Assert.NotSame(material, houseMat);
                Assert.Equal(0.25f, houseMat.color.a, 3);
                Assert.Equal(3000, houseMat.renderQueue);
                Assert.Equal((float)UnityEngine.Rendering.BlendMode.SrcAlpha, houseMat.GetFloat("_SrcBlend"));
                Assert.Equal(1f, material.color.a);
                Assert.True(house.activeSelf);

                player.position = new Vector3(15, 0, 2);   // out of the rect: the fade rewinds
                Frames.Run(3);
                // Outside the rect the fade runs back along its curve to alpha 1 on the same
                // cloned material.
                Assert.Equal(1f, houseMat.color.a, 3);

                // Traced through the turn: (2,0,18) minus the pond origin (0,0,20) is (2,-2),
                // which is local (2,2), inside the 4 by 4 box but past both arms of width 1, so no
                // enter is logged.
                player.position = new Vector3(2, 0, 18);   // inside the L's box, in its notch
                Frames.Run(1);
                Assert.Equal("", Log());
                // (0.5,0,17) is offset (0.5,-3), local (3,0.5), inside the long arm, which gives
                // enter; (-1,0,17) is local (3,-1), below the arm, which gives leave.
                player.position = new Vector3(0.5f, 0, 17);
                Frames.Run(1);
                player.position = new Vector3(-1, 0, 17);
                Frames.Run(1);
                Assert.Equal("enter pond player;leave pond;", Log());

                // After RemoveObject the same entering move no longer reaches the Lua functions,
                // so the log stays unchanged.
                SceneArea.RemoveObject(player);
                player.position = new Vector3(0.5f, 0, 17);
                Frames.Run(1);
                Assert.Equal("enter pond player;leave pond;", Log());
            }
            finally
            {
                // The Lua environment is disposed even when an assertion fails.
                adapter.Dispose();
            }
        }

        /// <summary>
        /// One captured instanced draw call: mesh, material, the matrix array passed, and the count
        /// and start index within that array.
        /// </summary>
        sealed class Draw
        {
            public Mesh mesh;
            public Material material;
            public Matrix4x4[] matrices;
            public int count, start;
        }

        /// <summary>
        /// A square texture whose red channel comes from the function, with green and blue at 0 and
        /// alpha at 1.
        /// </summary>
        static Texture2D Fill(int size, Func<int, int, float> red)
        {
            var tex = new Texture2D(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    tex.SetPixel(x, y, new Color(red(x, y), 0, 0, 1));
            return tex;
        }

        [Fact]
        public void Grass_GeneratesTheBlocksAroundThePlayerFromPassAndHeightMapsInDrawsOfAtMost1023()
        {
            // Height texels run 0, 0.2, 0.4, 0.6, 0.8 along the diagonals; with scale 2 and offset
            // 0.5, a red value r gives height 2r + 0.5.
            var heights = Asset<HeightMapData>(("heightMap", Fill(64, (x, y) => ((x + y) % 5) / 5f)), ("heightScale", 2f), ("heightOffset", 0.5f));
            Mesh near = new Mesh { name = "near" }, far = new Mesh { name = "far" };
            Material meadow = new Material(Shader.Find("Sprites/Default")), flowers = new Material(Shader.Find("Sprites/Default"));
            // A 48 by 48 map of 16 by 16 blocks has 3 by 3 blocks; the meadow pass map is 1
            // everywhere and the flower pass map is 1 only at texel (20,21).
            var data = Asset<GrassData>(
                ("mapSize", new Vector2Int(48, 48)),
                ("blockSize", new Vector2Int(16, 16)),
                ("heightMapConfig", heights),
                ("meshConfigs", new[] { new GrassData.GrassMeshConfig { level = 0, mesh = near }, new GrassData.GrassMeshConfig { level = 1, mesh = far } }),
                ("UVoffset", new[] { 0.5f }),
                ("widthPool", new[] { new GrassData.WidthRandomConfig { width = 1, weight = 1 } }),
                ("passConfigs", new[]
                {
                    new GrassData.GrassPassConfig { mat = meadow, passMap = Fill(48, (x, y) => 1f) },
                    new GrassData.GrassPassConfig { mat = flowers, passMap = Fill(48, (x, y) => x == 20 && y == 21 ? 1f : 0.99f) },
                }));
            var grassGo = new GameObject("grass");
            grassGo.SetActive(false);
            grassGo.AddComponent<GrassSceneData>().GrassDataInfo = data;
            grassGo.SetActive(true);

            var draws = new List<Draw>();
            // Draw calls go to this hook instead of a GPU, so the test can count instances, meshes
            // and materials.
            Graphics.onRenderMeshInstanced = (p, mesh, m, count, start) => draws.Add(new Draw { mesh = mesh, material = p.material, matrices = m, count = count, start = start });
            // The detector has no transform at first; the grass player fills it in, as the asserts
            // after the next frames check.
            var example = Streaming(ScriptableObject.CreateInstance<SceneLoadHungry>(), null, new SceneObjectsMap.DynamicObjectInfo[0]);
            var playerGo = new GameObject("player");
            playerGo.transform.position = new Vector3(24, 0, 24);   // block (1,1): the ring covers the map
            playerGo.AddComponent<GpuGrassPlayer>();
            // Adding GpuGrassPlayer makes its object the main player and the streaming detector's
            // target.
            Frames.Run(2);
            Assert.Same(playerGo.transform, CSMainPlayerAction.Instance.mainPlayerTrans);
            Assert.Same(playerGo.transform, example.detector.detectorTrans);

            // Draws from the setup frames are discarded, so one frame of steady drawing is
            // counted.
            draws.Clear();
            Frames.Run(1);
            var meadowDraws = draws.FindAll(d => d.material == meadow);
            // The ring around block (1,1) covers all 9 blocks, 9 times 256 = 2304 meadow
            // instances, split into draws of at most 1023: 1023 + 1023 + 258, each start following
            // the last.
            Assert.Equal(new[] { (1023, 0), (1023, 1023), (258, 2046) }, meadowDraws.ConvertAll(d => (d.count, d.start)).ToArray());
            Assert.All(draws, d => Assert.Same(near, d.mesh));
            var flower = Assert.Single(draws, d => d.material == flowers);
            Assert.Equal(1, flower.count);
            // The single flower sits at (20,21) with height texel (20 + 21) % 5 = 1, red 0.2, so y
            // = 0.2 * 2 + 0.5 = 0.9.
            Assert.True((flower.matrices[0].GetPosition() - new Vector3(20, 0.2f * 2f + 0.5f, 21)).magnitude < 1e-4f);
            var cell = Array.Find(meadowDraws[0].matrices, m => m.GetPosition().x == 5 && m.GetPosition().z == 7);
            // Worked height for the meadow cell at (5,7): (5 + 7) % 5 = 2, red 0.4, y = 0.4 * 2 +
            // 0.5 = 1.3.
            Assert.Equal(((5 + 7) % 5) / 5f * 2f + 0.5f, cell.GetPosition().y, 4);

            // One block east: the ring's east column lies past the map and holds nothing.
            playerGo.transform.position = new Vector3(40, 0, 24);
            // Mesh level 1 selects the far mesh for the draws that follow.
            GrassSceneData.SetGrassMeshLevel(1);
            draws.Clear();
            Frames.Run(1);
            // At block (2,1) the ring spans columns 1 to 3; column 3 lies past the map, leaving 6
            // blocks, 6 times 256 = 1536 instances, drawn as 1023 + 513.
            Assert.Equal(new[] { 1023, 513 }, draws.FindAll(d => d.material == meadow).ConvertAll(d => d.count).ToArray());
            Assert.All(draws, d => Assert.Same(far, d.mesh));

            // Destroying the player object clears the main player transform on the next frame.
            UnityEngine.Object.Destroy(playerGo);
            Frames.Run(1);
            Assert.Null(CSMainPlayerAction.Instance.mainPlayerTrans);
        }

        [Fact]
        public void Streaming_RefreshesAtOnceWhenTheDetectorJumpsFarAlongOneAxis()
        {
            var player = new GameObject("player").transform;
            player.position = new Vector3(8, 0, 8);
            var pool = Pool(1, "near", "far");
            // A refresh interval of 100 means waiting for the timer would not show the far object
            // within the single frame run below.
            Streaming(Asset<SceneLoadHungry>(("m_MaxRefreshTime", 100f)), player, new[] { Info(1, 1, new Vector3(8, 0, 8), Vector3.zero, Vector3.one), Info(1, 2, new Vector3(88, 0, 8), Vector3.zero, Vector3.one) }, pool);
            Frames.Run(2);
            AssertShown(pool.list[0], new Vector3(8, 0, 8), Vector3.zero, Vector3.one);
            // x = 88 is cell 5, far outside the cells shown around cell 0, and the test expects
            // the far object shown after one frame.
            player.position = new Vector3(88, 0, 8);   // five cells east in one frame
            Frames.Run(1);
            AssertShown(pool.list[1], new Vector3(88, 0, 8), Vector3.zero, Vector3.one);
        }

        // A map 32 cells long on x and 3 on z: the cells around the detector follow the map's own
        // counts, near the far end on x and at the last cell on z.
        [Fact]
        public void Streaming_ShowsTheCellsAroundTheDetectorOnAMapOfOtherCellCounts()
        {
            var player = new GameObject("player").transform;
            player.position = new Vector3(328, 0, 8);
            var pool = Pool(1, "a", "b");
            var example = Streaming(ScriptableObject.CreateInstance<SceneLoadHungry>(), player, new[] { Info(1, 1, new Vector3(328, 0, 8), Vector3.zero, Vector3.one), Info(1, 2, new Vector3(24, 0, 8), Vector3.zero, Vector3.one) }, pool);
            // mapSize is set after the streamer is activated but before any frame runs; with
            // 16-unit cells 512 by 48 gives 32 by 3 cells, and x = 328 falls in cell 20.
            example.data.mapSize = new Vector2Int(512, 48);
            Frames.Run(2);
            Assert.NotNull(example.FindSceneObjectById(1));   // cell (20,0)
            Assert.Null(example.FindSceneObjectById(2));
            // Cell (0,2) is two rows from cell (1,0), so object 2 at (24,0,8) stays out of range
            // even though its column is adjacent.
            player.position = new Vector3(8, 0, 40);           // cell (0,2): cell (1,0) lies two rows away
            Frames.Run(2);
            Assert.Null(example.FindSceneObjectById(2));
        }

        [Fact]
        public void AsyncLoader_ShowsAgainAfterItsSceneWentAwayMidTask()
        {
            // The loader asset runs asynchronously and is shared by the two streamers below.
            var loader = Asset<SceneLoadHungry>(("m_Asyn", true));
            var infos = new[] { Info(1, 1, new Vector3(8, 0, 8), Vector3.zero, Vector3.one), Info(1, 2, new Vector3(9, 0, 8), Vector3.zero, Vector3.one), Info(1, 3, new Vector3(10, 0, 8), Vector3.zero, Vector3.one) };
            var player = new GameObject("player").transform;
            player.position = new Vector3(8, 0, 8);
            var first = Streaming(loader, player, infos, Pool(1, "a", "b", "c"));
            Frames.Run(1);   // one show a frame: the task waits with objects still queued
            // The first streamer is destroyed while its task still has objects queued.
            UnityEngine.Object.Destroy(first.gameObject);
            Frames.Run(1);

            var pool = Pool(1, "d", "e", "f");
            // A second streamer reuses the same loader asset and infos with a fresh pool.
            Streaming(loader, player, infos, pool);
            Frames.Run(5);
            // All three objects of the second streamer must be shown within five frames, one show
            // per frame plus setup frames.
            Assert.All(pool.list, go => Assert.True(go.activeSelf, go.name + " is hidden"));
        }

        [Fact]
        public void SceneArea_RectStartingAtAnotherCornerHoldsItsInside()
        {
            var go = new GameObject("rect");
            go.SetActive(false);
            go.transform.position = new Vector3(10, 0, 0);
            var area = go.AddComponent<SceneArea>();
            // The same rect as in the areas fact, with its corners listed in the opposite order
            // and starting at (2,2).
            area.points = new[] { new Vector2(2, 2), new Vector2(2, -2), new Vector2(-2, -2), new Vector2(-2, 2) };
            go.SetActive(true);
            Assert.True(area.Contains(new Vector3(11, 0, 1)));
            // (8,0,-2) is the world corner at local (-2,-2), and the test expects a point on the
            // corner to count as inside.
            Assert.True(area.Contains(new Vector3(8, 0, -2)));
            Assert.False(area.Contains(new Vector3(13, 0, 0)));
        }

        [Fact]
        public void Lightning_WithNoFlashObjectsRunsWithoutErrors()
        {
            var errors = new List<string>();
            // Exceptions logged by Unity are collected, so an error inside the effect's update
            // fails the test rather than passing silently.
            Application.logMessageReceived += (m, s, t) => { if (t == LogType.Exception) errors.Add(m); };
            var player = new GameObject("player");
            // The player transform is handed to CSMainPlayerAction before the effect starts
            // running.
            CSMainPlayerAction.Instance.Update(player.transform);
            try
            {
                var effect = new GameObject("lightning").AddComponent<SceneLighteningEffect>();
                effect.randomObject = new GameObject[0];
                // A near-zero random interval lets the effect try to flash several times within
                // five frames with an empty object list.
                effect.randomTime = new Vector2(0.001f, 0.001f);
                Frames.Run(5);
                Assert.Empty(errors);
            }
            finally
            {
                // CSMainPlayerAction holds static state that Dispose does not reset, so OnDestroy
                // runs here even if the assertion fails.
                CSMainPlayerAction.Instance.OnDestroy();
            }
        }

        [Fact]
        public void Grass_DrawsAgainWhenReEnabledInTheSameBlock()
        {
            // One 16 by 16 block of all-pass grass on flat ground gives 256 instances.
            var data = Asset<GrassData>(
                ("mapSize", new Vector2Int(16, 16)),
                ("blockSize", new Vector2Int(16, 16)),
                ("heightMapConfig", Asset<HeightMapData>(("heightMap", Fill(16, (x, y) => 0f)))),
                ("meshConfigs", new[] { new GrassData.GrassMeshConfig { mesh = new Mesh() } }),
                ("UVoffset", new[] { 0f }),
                ("widthPool", new[] { new GrassData.WidthRandomConfig { width = 1, weight = 1 } }),
                ("passConfigs", new[] { new GrassData.GrassPassConfig { mat = new Material(Shader.Find("Sprites/Default")), passMap = Fill(16, (x, y) => 1f) } }));
            var go = new GameObject("grass");
            go.SetActive(false);
            var grass = go.AddComponent<GrassSceneData>();
            grass.GrassDataInfo = data;
            go.SetActive(true);
            int drawn = 0;
            Graphics.onRenderMeshInstanced = (p, mesh, m, count, start) => drawn += count;
            Frames.Run(1);
            Assert.Equal(256, drawn);

            // Disabling and then re-enabling the component while the player stays in the same
            // block must not leave the block undrawn.
            grass.enabled = false;
            Frames.Run(1);
            grass.enabled = true;
            drawn = 0;
            Frames.Run(1);
            Assert.Equal(256, drawn);
        }
    }
}
