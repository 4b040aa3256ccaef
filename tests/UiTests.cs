/*
 * Checks the text-mesh label, the multi-line label, the scrolling text, the bag grid tile, the
 * long-press event component and the audio manager by reading their meshes, child objects,
 * material properties and callbacks. The first test runs a separate player process whose Lua main
 * script drives these pieces and logs its results, and it asserts on that log. The other tests
 * build GameObjects in-process, advance PlayerLoop.RunFrame by hand and assert straight away. The
 * constructor and Dispose reset the player loop, and Dispose clears the audio and resource statics
 * set by the Audio helper, so no state carries from one test into the next.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Framework;
using MinoNo.Boot;
using MinoNo.Engine;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    // Issue 14: mesh text, the bag grid, UI events and audio, on the engine stand-in.
    public class UiTests : IDisposable
    {
        // The stand-in font at size 16: every glyph advances 10, spans x 0..10 and y -3..13.
        const float Adv = 10f, Bottom = -3f, Top = 13f;
        /// <summary>
        /// The outline offset set by the Label helper; the four outline passes are shifted by plus
        /// or minus 2 on each axis.
        /// </summary>
        static readonly Vector2 Delta = new Vector2(2f, 2f);

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts on an empty player loop.
        /// </summary>
        public UiTests() { PlayerLoop.Reset(); }

        public void Dispose()
        {
            // Clears the statics that Audio() sets, so a later test never finds this test's
            // backend, resource loader or audio asset.
            PlayerLoop.Reset();
            AudioManager.mainAudio = null;
            EngineServices.audio = null;
            MainShim.resource = null;
        }

        /// <summary>
        /// The tests give a new label two frames and a changed label one frame before they read its
        /// mesh.
        /// </summary>
        static void Frames(int n)
        {
            for (int i = 0; i < n; i++) PlayerLoop.RunFrame();
        }

        /// <summary>
        /// Builds a label with outline offset (2,2), a black outline and white fill; all fields are
        /// set before any frame runs, so the first fill already sees them.
        /// </summary>
        static CSLabel Label(Font font, string text, bool outline)
        {
            var label = new GameObject("label").AddComponent<CSLabel>();
            label.font = font;
            label.IsoutLine = outline;
            label.OutlineDelta = Delta;
            label.OutColor = Color.black;
            label.color = Color.white;
            label.text = text;
            return label;
        }

        /// <summary>
        /// Reads the mesh the label writes into; this assumes the component has a MeshFilter, which
        /// the tests expect the label to add.
        /// </summary>
        static Mesh MeshOf(Component c) => c.GetComponent<MeshFilter>().sharedMesh;

        [Fact]
        public void StartRunsLabelBagAndAudioFromLuaMain()
        {
            // The script sets up a label, a long label, a bag tile and two sounds, then logs its
            // checks from the per-frame hook on its fourth call, once the labels have filled their
            // meshes.
            string bundles = PlayerProcess.Bundles(new Dictionary<string, string>
            {
                ["Main.lua"] = @"
local log = CS.MinoNo.Boot.BootLog.Write
local UE = CS.UnityEngine
Main = {}
local font = UE.Font('Arial')
local go = UE.GameObject('label')
local label = go:AddComponent(typeof(CS.CSLabel))
label.font = font
label.IsoutLine = true
label.OutlineDelta = UE.Vector2(2, 2)
label.text = 'Hello'
local long = UE.GameObject('long'):AddComponent(typeof(CS.CSLabel))
long.font = font
long.IsoutLine = true
long.text = 'A much longer line of text'
local bagGo = UE.GameObject('bag')
bagGo:AddComponent(typeof(UE.RectTransform))
local img = bagGo:AddComponent(typeof(UE.UI.Image))
local bag = bagGo:AddComponent(typeof(CS.UIBagTile))
local am = CS.Framework.AudioManager.instance
am:CreateGroup(1, 'music')
am:SetVolume(1, 0.5)
log('lua', 'music volume ' .. am:GetVolume(1))
local snd = am:Play(1, 'Sound/bgm', true, 0.8)
local mu = CS.MuInterface.Instance
mu:initAudioCneter(4)
local voice = mu:loadAudio('Sound/voice')
mu:playAudio(voice, 80)
log('lua', 'voice ' .. voice .. ' group ' .. am:GetGroup(-1).name)
local frames = 0
CS.Main.instance.updateWithTime = function(t, u)
  frames = frames + 1
  if frames == 4 then
    local mesh = go:GetComponent(typeof(UE.MeshFilter)).sharedMesh
    local v = mesh.vertices[0]
    log('lua', 'label vertices ' .. mesh.vertexCount .. ' first ' .. v.x .. ',' .. v.y)
    local lm = long:GetComponent(typeof(UE.MeshFilter)).sharedMesh
    log('lua', 'long vertices ' .. lm.vertexCount .. ' outline children ' .. long.transform.childCount)
    bag:AddFilled(9, 2, 2)
    bag:SetStartY(0)
    log('lua', 'bag filled ' .. img.material:GetInt('_LinesFilled_0') .. ' can fill 9 ' .. tostring(bag:IsCellCanFill(9, 1, 1)) .. ' 0 ' .. tostring(bag:IsCellCanFill(0, 1, 1)))
    log('lua', 'bgm playing ' .. tostring(snd.isPlaying))
    am:StopAll(1)
    am:SetVolume(1, 0.25)
    log('lua', 'music volume ' .. am:GetVolume(1))
  end
end
",
            });
            // The player runs for two seconds of bundles; the asserts below match lines the script
            // wrote through BootLog.
            var r = PlayerProcess.Run("-mhBundles \"" + bundles + "\" -mhSeconds 2");
            Assert.Equal(3, r.exitCode);
            Assert.Contains("Main.Start ok", r.log);
            // "Hello" with its outline: 5 passes of 5 glyphs; the first pass is shifted by (2,2)
            // and centred on the 50 wide text.
            Assert.Contains("label vertices 100 first -23.0,15.0", r.log);
            // The 26-character text takes one unshifted pass, 26 * 4 = 104 vertices, and its
            // outline comes from 4 child objects.
            Assert.Contains("long vertices 104 outline children 4", r.log);
            // Cells 9, 10, 17, 18 are bits of the first int.
            Assert.Contains("bag filled " + ((1 << 9) | (1 << 10) | (1 << 17) | (1 << 18)) + " can fill 9 false 0 true", r.log);
            // The volume read back is the one set before any sound plays.
            Assert.Contains("music volume 0.5", r.log);
            // The first clip loaded through MuInterface gets id 1, and group -1 is the one named
            // AudioCenter.
            Assert.Contains("voice 1 group AudioCenter", r.log);
            // No clip loads from the stand-in bundles, so the sound ends as soon as its load does.
            Assert.Contains("bgm playing false", r.log);
            // Setting the volume still works after StopAll has stopped the group's sounds.
            Assert.Contains("music volume 0.25", r.log);
            // Neither a fatal log line nor a Lua exception may appear in the whole run.
            Assert.DoesNotContain("[fatal]", r.log);
            Assert.DoesNotContain("LuaException", r.log);
        }

        [Fact]
        public void ShortTextDrawsFourOutlinePassesThenTheFillInOneMesh()
        {
            var label = Label(new Font("t"), "AB", true);
            Frames(2);

            var mesh = MeshOf(label);
            Vector3[] v = mesh.vertices;
            Color[] c = mesh.colors;
            int[] t = mesh.triangles;
            // Five passes (four outline, one fill) of two glyphs with four vertices each give 40
            // vertices and 60 triangle indices.
            Assert.Equal(5 * 2 * 4, v.Length);
            Assert.Equal(5 * 2 * 6, t.Length);
            // The order in which the label writes its passes: the four diagonal shifts, then the
            // unshifted fill.
            var offsets = new[] { new Vector2(2, 2), new Vector2(2, -2), new Vector2(-2, 2), new Vector2(-2, -2), Vector2.zero };
            for (int pass = 0; pass < 5; pass++)
                for (int ch = 0; ch < 2; ch++)
                {
                    // Each pass holds 8 vertices and each glyph 4, so pass 4, glyph 1 starts at
                    // index 36.
                    int i = pass * 8 + ch * 4;
                    // Centred: the 20 wide text runs from -10 to 10.
                    float left = offsets[pass].x - 10f + ch * Adv;
                    // Vertices run top-left, bottom-left, bottom-right, top-right; for pass 1,
                    // glyph 0 the left is 2 - 10 = -8 and the top is -2 + 13 = 11.
                    Assert.Equal(new Vector3(left, offsets[pass].y + Top, 0), v[i]);
                    Assert.Equal(new Vector3(left, offsets[pass].y + Bottom, 0), v[i + 1]);
                    Assert.Equal(new Vector3(left + Adv, offsets[pass].y + Bottom, 0), v[i + 2]);
                    Assert.Equal(new Vector3(left + Adv, offsets[pass].y + Top, 0), v[i + 3]);
                    // The outline colour goes on the four shifted passes and the fill colour on
                    // the last.
                    Assert.Equal(pass < 4 ? Color.black : Color.white, c[i]);
                }
            // The last glyph's quad, from vertex 36, splits into triangles 36-37-38 and 36-38-39.
            Assert.Equal(new[] { 36, 37, 38, 36, 38, 39 }, t[54..60]);
            // Short text keeps its outline inside its own mesh and makes no child objects.
            Assert.Equal(0, label.transform.childCount);
        }

        [Fact]
        public void SpacingGoesBetweenGlyphsOnlyAndAnchorTwoEndsTheTextAtTheOrigin()
        {
            // The fill pass (the last of five) is the unshifted one.
            var label = Label(new Font("t"), "AB", true);
            // With spacing 2 the width is 10 + 2 + 10 = 22, so half the width is 11; no spacing
            // follows the last glyph.
            label.SpaceX = 2;
            label.anchor = 2;
            Frames(2);

            Vector3[] v = MeshOf(label).vertices;
            Assert.Equal(11f, label.HalfWidth);
            // Fill pass vertex 32 is the first glyph's top-left: anchor 2 puts the text at -22..0,
            // the second glyph starts at -22 + 10 + 2 = -10 and its top-right, vertex 39, sits at
            // 0.
            Assert.Equal(-22f, v[32].x);
            Assert.Equal(-10f, v[36].x);
            Assert.Equal(0f, v[39].x);

            // Anchor 1 starts the text at the origin, and the new text and anchor both take effect
            // after a single frame.
            label.anchor = 1;
            label.text = "BA";
            Frames(1);
            Assert.Equal(0f, MeshOf(label).vertices[32].x);
        }

        [Fact]
        public void LongTextGetsFourChildOutlinesAndDropsThemWhenShortAgain()
        {
            const string text = "sixteen letters!";
            var label = Label(new Font("t"), text, true);
            Frames(2);

            // The main mesh holds one white pass of 16 * 4 = 64 vertices, starting at -80 across
            // the 160 wide text.
            Mesh main = MeshOf(label);
            Assert.Equal(text.Length * 4, main.vertexCount);
            Assert.All(main.colors, col => Assert.Equal(Color.white, col));
            // One unshifted pass: the outline is the children's.
            Assert.Equal(new Vector3(-text.Length * Adv / 2f, Top, 0), main.vertices[0]);
            Assert.Equal(4, label.transform.childCount);
            var places = new List<Vector3>();
            for (int i = 0; i < 4; i++)
            {
                // Each child draws the same text with the outline colour, and its vertices match
                // the main mesh's, so its shift comes from its transform alone.
                var child = label.transform.GetChild(i).GetComponent<CSOutlineLabel>();
                Assert.True(child.IsoutLineGO);
                Assert.Equal(text, child.text);
                places.Add(child.transform.localPosition);
                Mesh m = MeshOf(child);
                Assert.Equal(text.Length * 4, m.vertexCount);
                Assert.All(m.colors, col => Assert.Equal(Color.black, col));
                Assert.Equal(main.vertices[0], m.vertices[0]);
            }
            // The children sit one unit off on each diagonal, at z = 1.
            Assert.Equal(new[] { new Vector3(-1, -1, 1), new Vector3(1, -1, 1), new Vector3(-1, 1, 1), new Vector3(1, 1, 1) }, places);

            // Back to short text: 5 passes of 5 glyphs give 100 vertices, and the four children
            // are deactivated but kept.
            label.text = "short";
            Frames(1);
            Assert.Equal(5 * 5 * 4, MeshOf(label).vertexCount);
            for (int i = 0; i < 4; i++)
                Assert.False(label.transform.GetChild(i).gameObject.activeSelf);
        }

        [Fact]
        public void TwoColourTextSplitsAtTheLeftPartsLength()
        {
            // A label with no outline, so the two parts are drawn in a single pass.
            var label = Label(new Font("t"), "", false);
            Frames(1);
            label.SetTwoColTex("HP", "100", Color.red, Color.green);
            Frames(1);

            Color[] c = MeshOf(label).colors;
            // "HP" and "100" make 5 glyphs and 20 vertices; the first 2 * 4 = 8 take the left
            // colour.
            Assert.Equal(5 * 4, c.Length);
            for (int i = 0; i < c.Length; i++)
                Assert.Equal(i < 8 ? Color.red : Color.green, c[i]);
        }

        [Fact]
        public void FontTextureRebuildRefreshesTheLabelsGlyphs()
        {
            var font = new Font("t");
            var label = Label(font, "AB", false);
            Frames(2);
            // Fill the font texture, then ask for one more glyph: the texture is rebuilt and
            // holds only that one, so "AB" must be asked for and measured again.
            var filler = new System.Text.StringBuilder();
            // With "AB" already in the texture, 4094 more glyphs from U+4E00 bring the count to 64
            // * 64.
            for (char ch = (char)0x4E00; filler.Length < 64 * 64 - 2; ch++) filler.Append(ch);
            font.RequestCharactersInTexture(filler.ToString());
            font.RequestCharactersInTexture("Z");

            // No frame runs after the rebuild, so the label must have re-requested its glyphs and
            // refilled its mesh during the request itself; its uv must match A's new entry.
            CharacterInfo a;
            Assert.True(font.GetCharacterInfo('A', out a));
            Mesh mesh = MeshOf(label);
            Assert.Equal(a.uvTopLeft, mesh.uv[0]);
            Assert.Equal(2 * 4, mesh.vertexCount);
            Assert.Equal("AB", label.text);
        }

        [Fact]
        public void MultiLabelPutsOneLabelPerLineEmptiesTheRestAndColoursItsLines()
        {
            // The template is hidden once it is used, and each line is drawn by a copy of it.
            var template = new GameObject("template").AddComponent<CSLabel>();
            template.font = new Font("t");
            // As in a prefab: the fields are set before Awake.
            var go = new GameObject("multi");
            // The object stays inactive while the fields are set, so Awake sees the template and
            // the text.
            go.SetActive(false);
            var multi = go.AddComponent<CSMultiLabel>();
            multi.template = template;
            multi.text = "a\nbb\nccc";
            go.SetActive(true);
            Frames(2);

            Assert.False(template.gameObject.activeSelf);
            Assert.Equal(3, go.transform.childCount);
            var lines = new[] { "a", "bb", "ccc" };
            for (int i = 0; i < 3; i++)
            {
                var lb = go.transform.GetChild(i).GetComponent<CSLabel>();
                Assert.Equal(lines[i], lb.text);
                // SpaceY 20, centred on the origin.
                Assert.Equal(20f - 20f * i, lb.transform.localPosition.y);
                Assert.Equal(lines[i].Length * 4, MeshOf(lb).vertexCount);
            }

            // With anchorY 1 the first line sits at 0 and the second at -20; positions and texts
            // change at once, without a frame.
            multi.anchorY = 1;
            multi.text = "x\ny";
            Assert.Equal(-20f, go.transform.GetChild(1).localPosition.y);
            // A third line left over from the longer text stays as a child but is emptied.
            Assert.Equal("", go.transform.GetChild(2).GetComponent<CSLabel>().text);

            Frames(1);
            multi.Color = Color.red; // the drawn lines take the colour
            Frames(1);
            for (int i = 0; i < 2; i++)
                Assert.All(MeshOf(go.transform.GetChild(i)).colors, col => Assert.Equal(Color.red, col));
        }

        [Fact]
        public void TextWiderThanItsMaskScrollsWithATrailingCopy()
        {
            // A 100 by 20 mask with a container holding two Text children: the text and its
            // trailing copy.
            var mask = new GameObject("mask", typeof(RectTransform));
            ((RectTransform)mask.transform).sizeDelta = new Vector2(100, 20);
            var container = new GameObject("container", typeof(RectTransform));
            container.transform.SetParent(mask.transform, false);
            var font = new Font("t");
            for (int i = 0; i < 2; i++)
            {
                var t = new GameObject("text" + i, typeof(RectTransform)).AddComponent<Text>();
                t.font = font;
                t.transform.SetParent(container.transform, false);
            }
            var scroll = mask.AddComponent<AutoScrollText>();
            // Setting the text measures it and decides on scrolling at once, without a frame.
            scroll.text = new string('x', 20);

            // 20 glyphs of the stand-in font at size 14 measure 160: wider than the mask.
            Assert.True(scroll._scroll);
            Assert.True(container.transform.GetChild(1).gameObject.activeSelf);
            // The copy trails by the text width plus the mask width less 50.
            Assert.Equal(160f + 50f, container.transform.GetChild(1).localPosition.x);
            float start = container.transform.localPosition.x;
            // After 0.7 s of real frames the container has moved left of where it started.
            RunFor(0.7f);
            Assert.True(container.transform.localPosition.x < start);
        }

        /// <summary>
        /// Builds a bag tile under a grid parent and runs one frame so the tile is set up; the
        /// tile's state is read back from the image's material.
        /// </summary>
        static (UIBagTile bag, Material mat) Bag()
        {
            var grid = new GameObject("grid");
            grid.AddComponent<RectTransform>();
            var go = new GameObject("bag");
            go.AddComponent<RectTransform>();
            go.transform.SetParent(grid.transform, false);
            var img = go.AddComponent<Image>();
            var bag = go.AddComponent<UIBagTile>();
            Frames(1);
            return (bag, img.material);
        }

        [Fact]
        public void BagFillAcrossTwoIntsReachesTheMaterialAndRemoveFreesIt()
        {
            var (bag, mat) = Bag();
            // Cell 22 is row 2, column 6: a 2x3 block covers row 2 (first int) and rows 3-4 (second int).
            bag.AddFilled(22, 2, 3);
            bag.SetStartY(0);
            // Each int holds 3 rows of 8 cells, so int 0 covers rows 0-2 and int 1 starts at row
            // 3.
            Assert.Equal((1 << 22) | (1 << 23), mat.GetInt("_LinesFilled_0"));
            Assert.Equal((1 << 6) | (1 << 7) | (1 << 14) | (1 << 15), mat.GetInt("_LinesFilled_1"));
            Assert.Equal(0, mat.GetInt("_StartY"));
            // Cell 39 is row 4, column 7, inside the block; column 5 over rows 2-4 (cell 21) is
            // still free.
            Assert.False(bag.IsCellCanFill(39, 1, 1));
            Assert.True(bag.IsCellCanFill(21, 1, 3));

            bag.RemoveFilled(22, 2, 3);
            Assert.True(bag.IsCellCanFill(22, 2, 3));
            bag.SetStartY(4);
            // The start row snaps to the first row of its int: row 4 falls in int 1, which starts
            // at row 3, and _LinesFilled_0 now shows int 1, which is empty.
            Assert.Equal(3, mat.GetInt("_StartY"));
            Assert.Equal(0, mat.GetInt("_LinesFilled_0"));
        }

        [Fact]
        public void BagCanFillStopsAtTheLockedRowAndTheRowEnd()
        {
            var (bag, mat) = Bag();
            // Cell 64 is row 8, column 0: a block 2 tall fits, one 3 tall does not; from column 6
            // a block 2 wide ends at the row end, one 3 wide would cross it.
            Assert.True(bag.IsCellCanFill(8 * 8, 1, 2));
            Assert.False(bag.IsCellCanFill(8 * 8, 1, 3));
            Assert.True(bag.IsCellCanFill(6, 2, 1));
            Assert.False(bag.IsCellCanFill(6, 3, 1));
            Assert.False(bag.IsCellCanFill(-1, 1, 1));

            // Moving the locked row to 12 lets the 3-tall block at row 8 fit; the returned vector
            // is only compared with the expected value.
            Vector2 shown = bag.SetLockedIndex(12);
            Assert.True(bag.IsCellCanFill(8 * 8, 1, 3));
            Assert.Equal(12, mat.GetInt("_LockedIndex"));
            Assert.Equal(16, mat.GetInt("_RepeatY"));
            Assert.Equal(new Vector2(4, Mathf.CeilToInt(44.055f * 16)), shown);
        }

        [Fact]
        public void BagCrossedCellsAreSentAsAMaskAndABottomFlag()
        {
            var (bag, mat) = Bag();
            bag.SetCrossedIndex(17, 2, 3);
            // 0x333 sets the two low bits in each of three 4-bit groups, one group per row of the
            // 2 by 3 block, and the start cell goes in _CrossedTilesOut.
            Assert.Equal(0x333, mat.GetInt("_CrossedTiles"));
            Assert.Equal(17, mat.GetInt("_CrossedTilesOut"));
            // Offset: the block no longer sits on the bottom row.
            bag.SetCrossedIndex(17, 2, 3, 1);
            // With offset 1 each group keeps one bit, and 0x10000 is added to the start cell.
            Assert.Equal(0x111, mat.GetInt("_CrossedTiles"));
            Assert.Equal(0x10000 + 17, mat.GetInt("_CrossedTilesOut"));
            bag.ClearCrossed();
            Assert.Equal(0, mat.GetInt("_CrossedTiles"));
        }

        /// <summary>
        /// Runs real frames until the condition holds or the time runs out; the 5 ms sleep lets
        /// real time move between frames, and a timeout does not fail on its own.
        /// </summary>
        static void RunUntil(Func<bool> done, float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds;
            while (!done() && Time.realtimeSinceStartup < end)
            {
                Thread.Sleep(5);
                PlayerLoop.RunFrame();
            }
        }

        static void RunFor(float seconds) => RunUntil(() => false, seconds);

        [Fact]
        public void LongPressFiresOnceAndItsReleaseIsNoClick()
        {
            var ev = new GameObject("button").AddComponent<UILongPressEvent>();
            // Long press after 0.1 s; after 0.05 s nothing has fired yet.
            ev.SetDelay(0.1f);
            int presses = 0, ends = 0, clicks = 0;
            ev.onLongPress = d => presses++;
            ev.onEndDrag = d => ends++;
            ev.onClick.AddListener(() => clicks++);
            PlayerLoop.RunFrame();

            var data = new PointerEventData(null);
            ev.OnPointerDown(data);
            RunFor(0.05f);
            Assert.Equal(0, presses);
            RunUntil(() => presses > 0, 1f);
            // 0.1 s more shows the long press does not repeat while held.
            RunFor(0.1f);
            Assert.Equal(1, presses);
            // Releasing after a long press reports an end of drag once and no click, even after
            // the 0.4 s wait.
            ev.OnPointerUp(data);
            Assert.Equal(1, ends);
            RunFor(0.4f);
            Assert.Equal(0, clicks);
        }

        [Fact]
        public void QuickSecondClickIsADoubleClickAndCancelsTheSingleOne()
        {
            var ev = new GameObject("button").AddComponent<UILongPressEvent>();
            int clicks = 0, doubles = 0;
            ev.onClick.AddListener(() => clicks++);
            ev.onDoubleClick.AddListener(() => doubles++);
            PlayerLoop.RunFrame();
            var data = new PointerEventData(null);

            // Two taps 0.05 s apart make one double click and suppress both single clicks.
            ev.OnPointerDown(data); ev.OnPointerUp(data);
            RunFor(0.05f);
            ev.OnPointerDown(data); ev.OnPointerUp(data);
            RunFor(0.5f);
            Assert.Equal(1, doubles);
            Assert.Equal(0, clicks);

            // A lone click fires about 0.3 s after its release.
            ev.OnPointerDown(data); ev.OnPointerUp(data);
            RunFor(0.15f);
            Assert.Equal(0, clicks);
            RunFor(0.4f);
            Assert.Equal(1, clicks);
        }

        // The resource side of the start, reduced to a clip that is there at once.
        sealed class ClipResource : AbstractResource
        {
            public override BaseRequest LoadAssetAsync(string path, Type type, float cacheTime = ResourceManager.ASSET_CACHE_TIME_USE_DEFAULT)
            {
                var task = new BaseTask { path = path };
                task.SetDone(new AudioClip { name = path });
                return new BaseRequest(task);
            }
        }

        /// <summary>
        /// Wires the resource loader, the audio backend and the main audio asset that AudioManager
        /// plays through; Dispose clears all three.
        /// </summary>
        static BootAudioAsset Audio()
        {
            MainShim.resource = new ClipResource();
            EngineServices.audio = new UnityAudioBackend();
            var audio = new BootAudioAsset();
            AudioManager.mainAudio = audio;
            return audio;
        }

        [Fact]
        public void GroupVolumeScalesItsPlayingSoundsOnly()
        {
            var audio = Audio();
            var am = AudioManager.instance;
            am.CreateGroup(1, "music");
            am.CreateGroup(2, "effect");
            am.SetVolume(1, 0.5f);
            AudioObject music = am.Play(1, "bgm", true, 0.8f);
            AudioObject hit = am.Play(2, "hit", true, 1f);
            // Called directly, with no frame run, so the two sounds get their AudioSources.
            audio.LateUpdate();

            var sources = UnityEngine.Object.FindObjectsOfType<AudioSource>();
            AudioSource bgm = Array.Find(sources, s => s.clip.name == "bgm");
            AudioSource fx = Array.Find(sources, s => s.clip.name == "hit");
            Assert.True(music.isPlaying);
            Assert.True(bgm.loop);
            // The group volume times the sound's volume: 0.5 * 0.8 = 0.4; the effect group keeps
            // 1.
            Assert.Equal(0.4f, bgm.volume, 5);
            Assert.Equal(1f, fx.volume, 5);
            // Each sound sits under its group's object.
            Assert.Equal("music", bgm.transform.parent.name);

            am.SetVolume(1, 0.25f);
            // 0.25 * 0.8 = 0.2, and the effect group's source is left as it was.
            Assert.Equal(0.2f, bgm.volume, 5);
            Assert.Equal(1f, fx.volume, 5);

            // Stops only group 1's sounds; the stopped source is gone after the next frame, which
            // the Unity null comparison shows.
            am.StopAll(1);
            Assert.False(music.isPlaying);
            Assert.True(hit.isPlaying);
            PlayerLoop.RunFrame();
            Assert.True(bgm == null);
        }

        [Fact]
        public void MuInterfaceVoicePlaysThroughItsOwnGroupAtAPercentVolume()
        {
            var audio = Audio();
            var mu = new MuInterfacePC();
            mu.initAudioCneter(4);
            int id = mu.loadAudio("voice/hello");
            // The first clip loaded gets id 1.
            Assert.Equal(1, id);
            mu.playAudio(id, 60);
            audio.LateUpdate();

            AudioSource s = UnityEngine.Object.FindObjectOfType<AudioSource>();
            Assert.Equal("voice/hello", s.clip.name);
            // The volume is given in percent: 60 plays at 0.6, under the AudioCenter group object.
            Assert.Equal(0.6f, s.volume, 5);
            Assert.Equal("AudioCenter", s.transform.parent.name);

            // Playing an unloaded id makes no new source, so the single source remains.
            mu.unloadAudio(id);
            mu.playAudio(id, 60);
            audio.LateUpdate();
            Assert.Single(UnityEngine.Object.FindObjectsOfType<AudioSource>());
        }

        [Fact]
        public void OutlineOffsetsFollowTheLabelsCurrentDelta()
        {
            var label = Label(new Font("t"), "AB", true);
            Frames(2);
            // First pass, first vertex: (2 - 10, 2 + 13); after the delta changes, (3 - 10, 1 +
            // 13).
            Assert.Equal(new Vector3(2f - 10f, 2f + Top, 0), MeshOf(label).vertices[0]);

            label.OutlineDelta = new Vector2(3, 1);
            Frames(1);
            Assert.Equal(new Vector3(3f - 10f, 1f + Top, 0), MeshOf(label).vertices[0]);
        }

        [Fact]
        public void ShortTextWithTheOutlineOffIsDrawnUnshifted()
        {
            var label = Label(new Font("t"), "AB", false);
            Frames(2);
            Mesh mesh = MeshOf(label);
            // With the outline off, two glyphs make 8 vertices and nothing is shifted.
            Assert.Equal(2 * 4, mesh.vertexCount);
            Assert.Equal(new Vector3(-10f, Top, 0), mesh.vertices[0]);
        }

        [Fact]
        public void PlainLabelGetsTheFontsCopyAfterACustomMaterialLabelFilledFirst()
        {
            var font = new Font("t");
            var custom = Label(font, "AB", false);
            // The label with its own material fills first; the plain label that comes after still
            // gets a material sharing the font material's texture.
            custom.CustomMaterial = new Material(Shader.Find("UI/Default"));
            Frames(2);
            var plain = Label(font, "CD", false);
            Frames(2);

            Material mat = plain.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.True(mat != null);
            Assert.Same(font.material.mainTexture, mat.mainTexture);
        }

        [Fact]
        public void CustomMaterialTakesTheFontTextureWhenTheFontIsAlreadyInUse()
        {
            var font = new Font("t");
            Label(font, "AB", false);
            Frames(2);
            var custom = new Material(Shader.Find("UI/Default"));
            var label = Label(font, "CD", false);
            label.CustomMaterial = custom;
            Frames(2);

            // A custom material set on a font already in use is kept and is given the font
            // texture.
            Assert.Same(custom, label.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Same(font.material.mainTexture, custom.mainTexture);
        }

        [Fact]
        public void NewFontSizeMeasuresTheSameText()
        {
            var label = Label(new Font("t"), "AB", false);
            Frames(2);
            label.fontSize = 20;
            Frames(1);
            // Two glyphs of advance 12 at size 20.
            Assert.Equal(12f, label.HalfWidth);
            Assert.Equal(new Vector3(-12f, 16f, 0), MeshOf(label).vertices[0]);
        }

        [Fact]
        public void OutlineColourChangeRefillsTheChildrenOfLongText()
        {
            var label = Label(new Font("t"), "sixteen letters!", true);
            Frames(2);
            // A new outline colour recolours the child outline meshes after a single frame.
            label.OutColor = Color.red;
            Frames(1);

            for (int i = 0; i < 4; i++)
                Assert.All(MeshOf(label.transform.GetChild(i)).colors, col => Assert.Equal(Color.red, col));
        }

        [Fact]
        public void BagStartYFollowsThePinnedWindowFromRow72()
        {
            var (bag, mat) = Bag();
            // Row 69 is the first row of int 23, the first int of the pinned window.
            bag.AddFilled(8 * 69, 1, 1);
            bag.SetStartY(80);
            Assert.Equal(69, mat.GetInt("_StartY"));
            Assert.Equal(1, mat.GetInt("_LinesFilled_0"));
        }

        [Fact]
        public void TapAfterALongPressDragIsAClick()
        {
            var ev = new GameObject("button").AddComponent<UILongPressEvent>();
            ev.SetDelay(0.1f);
            int presses = 0, clicks = 0;
            ev.onLongPress = d => presses++;
            ev.onClick.AddListener(() => clicks++);
            PlayerLoop.RunFrame();
            var data = new PointerEventData(null);

            // After a long press the whole drag ends; the next tap is then a plain click.
            ev.OnPointerDown(data);
            RunUntil(() => presses > 0, 1f);
            ev.OnDrag(data); ev.OnPointerUp(data); ev.OnEndDrag(data);
            ev.OnPointerDown(data); ev.OnPointerUp(data);
            RunFor(0.5f);
            Assert.Equal(1, clicks);
        }

        [Fact]
        public void TapAfterAShortDragIsAClick()
        {
            var ev = new GameObject("button").AddComponent<UILongPressEvent>();
            int clicks = 0, doubles = 0;
            ev.onClick.AddListener(() => clicks++);
            ev.onDoubleClick.AddListener(() => doubles++);
            PlayerLoop.RunFrame();
            var data = new PointerEventData(null);

            // A press that dragged counts as no tap, so the next tap is a single click and not the
            // second half of a double.
            ev.OnPointerDown(data); ev.OnDrag(data); ev.OnPointerUp(data); ev.OnEndDrag(data);
            ev.OnPointerDown(data); ev.OnPointerUp(data);
            RunFor(0.5f);
            Assert.Equal(1, clicks);
            Assert.Equal(0, doubles);
        }
    }
}
