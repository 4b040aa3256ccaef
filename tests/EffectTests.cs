/*
 * Exercises effect and animation components by building GameObjects by hand, stepping frames with
 * PlayerLoop.RunFrame (or MainFrame, which also runs the CSLifeTimeController hooks), and reading
 * results through public fields and reflection into private state. Trails are checked through
 * XWeaponTrailManager's slot renderers and their ribbon meshes. Instanced effect buffers are
 * checked through the draws in their command buffers, after LigarGancho hooks them in. Curves are
 * checked at exact points. One test runs a Lua script in the player process that sets all of these
 * up and logs their state. The player loop is reset before and after each test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Framework;
using UnityEngine;
using XftWeapon;
using XLua;
using Tests;
using Xunit;

// Issue 15: effect and animation components on the engine stand-in (weapon trails, flight paths,
// instanced effect buffers and their per-frame hooks, the animal flock, SkillHitMove).
public class EffectTests : IDisposable
{
    /// <summary>
    /// Reflection flags that reach private and static members, used to read the components' private
    /// state.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    public EffectTests()
    {
        PlayerLoop.Reset();
        // Caps each frame's delta at 0.02 s, so a frame never advances effects by more than that,
        // however long the wall-clock gap between frames.
        Time.maximumDeltaTime = 0.02f;
    }

    public void Dispose()
    {
        PlayerLoop.Reset();
    }


    /// <summary>
    /// Sleeps 1 ms and steps a frame until done returns true. It throws TimeoutException once the
    /// wall clock passes the limit, so a component that never finishes fails the test instead of
    /// hanging it.
    /// </summary>
    static void RunUntil(Func<bool> done, float seconds = 5f)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not reached");
            Thread.Sleep(1);
            PlayerLoop.RunFrame();
        }
    }

    static void Near(Vector3 expected, Vector3 actual, float eps = 1e-4f)
    {
        // Compares by distance, so eps bounds the error over all three axes together.
        Assert.True((expected - actual).magnitude < eps, "expected " + expected + " got " + actual);
    }

    // A trail on owner: blade points at local (0,0,0) and (0,1,0).
    static XWeaponTrail NewTrail(GameObject owner, int maxFrame, int granularity)
    {
        var trail = new GameObject("trail").AddComponent<XWeaponTrail>();
        trail.transform.SetParent(owner.transform);
        var start = new GameObject("start").transform;
        start.SetParent(owner.transform);
        start.localPosition = Vector3.zero;
        var end = new GameObject("end").transform;
        end.SetParent(owner.transform);
        end.localPosition = new Vector3(0, 1, 0);
        trail.PointStart = start;
        trail.PointEnd = end;
        trail.MaxFrame = maxFrame;
        trail.Granularity = granularity;
        trail.MyMaterial = new Material(Shader.Find("Sprites/Default"));
        return trail;
    }

    // The manager's per-slot renderer (private): its ribbon mesh and material copy.
    static object Slot(int index)
    {
        // Reads the manager singleton's private m_Renderers list; a trail's index is its position
        // in this list.
        var renderers = (IList)typeof(XWeaponTrailManager).GetField("m_Renderers", Any).GetValue(XWeaponTrailManager.instance);
        return renderers[index];
    }

    static Mesh Ribbon(int index) => (Mesh)Slot(index).GetType().GetField("mesh").GetValue(Slot(index));

    [Fact]
    public void TrailRibbonRunsThroughTheBladeHistory()
    {
        var blade = new GameObject("blade");
        XWeaponTrail trail = NewTrail(blade, 6, 5);
        trail.MyColor = Color.red;
        trail.Activate();
        PlayerLoop.RunFrame(); // slotted; the history starts at the blade's pose
        // Five moves of one unit along x leave a history of blade poses at x = 0 to 5.
        for (int k = 1; k <= 5; k++)
        {
            blade.transform.position = new Vector3(k, 0, 0);
            PlayerLoop.RunFrame();
        }

        Assert.Equal(0, trail.index);
        Mesh mesh = Ribbon(0);
        Vector3[] v = mesh.vertices;
        // 15 vertices: five samples (Granularity 5) of three vertices each, at the top, middle and
        // bottom of the blade.
        Assert.Equal(15, v.Length);
        // Midpoints at x = 5, 4, 3, 2, 1, 0 (newest first), one apart: sample s of 5 sits at x = 5 - s,
        // its edges half the blade length (0.5) either side of the centre.
        for (int s = 0; s < 5; s++)
        {
            Near(new Vector3(5 - s, 1, 0), v[s * 3]);
            Near(new Vector3(5 - s, 0.5f, 0), v[s * 3 + 1]);
            Near(new Vector3(5 - s, 0, 0), v[s * 3 + 2]);
        }
        // Vertex 7 is the middle vertex of sample 2: u 0.5 across the blade, and v 2/5 = 0.4 along
        // the ribbon.
        Assert.Equal(new Vector2(0.5f, 0.4f), mesh.uv[7]);
        // 48 indices: four gaps between five samples, two quads per gap (upper and lower half),
        // two triangles per quad and three indices each, 4 × 2 × 2 × 3.
        Assert.Equal(48, mesh.GetIndices(0).Length);
        Assert.All(mesh.colors, c => Assert.True(c == Color.red));
    }

    [Fact]
    public void StopSmoothlyShrinksAndFadesTheTrailThenFreesItsSlot()
    {
        var bladeA = new GameObject("a");
        var bladeB = new GameObject("b");
        XWeaponTrail a = NewTrail(bladeA, 6, 5);
        XWeaponTrail b = NewTrail(bladeB, 6, 5);
        // The fade starts from this tint alpha of 0.8.
        a.MyMaterial.SetColor("_TintColor", new Color(1, 1, 1, 0.8f));
        a.Activate();
        b.Activate();
        int frame = 0;
        Action move = () =>
        {
            frame++;
            bladeA.transform.position = new Vector3(frame, 0, 0);
            bladeB.transform.position = new Vector3(0, 0, frame);
        };
        // Eight frames of motion fill both histories; a holds slot 0 and b slot 1, in activation
        // order.
        for (int i = 0; i < 8; i++) { move(); PlayerLoop.RunFrame(); }
        Assert.Equal(0, a.index);
        Assert.Equal(1, b.index);
        // Vertices 1 and 13 are the midpoints of the newest and oldest samples, four frames of one
        // unit apart.
        Assert.Equal(4f, Ribbon(0).vertices[1].x - Ribbon(0).vertices[13].x, 3); // length 5, last sample at 0.8 of it

        a.StopSmoothly(0.4f);
        float given = 0f;
        // Gives half of the 0.4 s stop, counted in frame time; the blade keeps moving, so the
        // ribbon shrinks toward the live blade.
        while (given < 0.2f) { move(); Thread.Sleep(1); PlayerLoop.RunFrame(); given += Time.deltaTime; }
        Vector3[] va = Ribbon(0).vertices;
        float length = va[1].x - va[13].x;
        Assert.InRange(length, 0.5f, 3.5f); // drawn back toward the blade
        var material = (Material)Slot(0).GetType().GetField("material").GetValue(Slot(0));
        // Reads the slot's material copy: midway, its tint alpha has dropped from 0.8 but not
        // reached zero.
        Assert.InRange(material.GetColor("_TintColor").a, 0.05f, 0.75f);

        DateTime end = DateTime.UtcNow.AddSeconds(5);
        // Waits at most 5 s for the stop to finish and deactivate a's GameObject, after which its
        // slot is freed (index -1).
        while (a.gameObject.activeSelf)
        {
            Assert.True(DateTime.UtcNow < end);
            move(); Thread.Sleep(1); PlayerLoop.RunFrame();
        }
        Assert.Equal(-1, a.index);
        // One more frame lets b move down into the freed slot 0.
        move(); PlayerLoop.RunFrame();
        // b moved into slot 0 with its own history: its ribbon lies on the z axis, newest first.
        Assert.Equal(0, b.index);
        Vector3[] vb = Ribbon(0).vertices;
        for (int s = 0; s < 5; s++)
        {
            Assert.Equal(0f, vb[s * 3 + 1].x, 4);
            // b moved one unit along z per frame, so sample s sits at z = frame - s.
            Assert.Equal(frame - s, vb[s * 3 + 1].z, 3);
        }
        a.Deactivate(); // again: nothing more happens
        PlayerLoop.RunFrame();
        Assert.Equal(0, b.index);
    }

    [Fact]
    public void MonsterFliesItsCatmullRomPathAndTogglesItsTrail()
    {
        // Path points at (0,0,0), (5,2,0) and (10,0,0); p0 stays at the origin.
        var points = new[] { new GameObject("p0"), new GameObject("p1"), new GameObject("p2") };
        points[1].transform.position = new Vector3(5, 2, 0);
        points[2].transform.position = new Vector3(10, 0, 0);
        var flyer = new GameObject("flyer");
        XWeaponTrail trail = NewTrail(flyer, 6, 5);
        var go = new GameObject("fly");
        // The component is added while inactive, so points, trans and speed are set before it is
        // enabled.
        go.SetActive(false);
        var fly = go.AddComponent<MonsterFlyEffect>();
        fly.points = points;
        fly.trans = flyer.transform;
        fly.speed = 2f; // half a second per flight
        go.SetActive(true);
        fly.SetTrail(true);

        float topY = 0f;
        var seen = new List<Vector3>();
        RunUntil(() =>
        {
            seen.Add(flyer.transform.position);
            topY = Mathf.Max(topY, flyer.transform.position.y);
            // Needs both a position past x = 9 and the flyer at the origin again, so the condition
            // cannot hold before one whole flight has ended.
            return seen.Exists(p => p.x > 9f) && flyer.transform.position == Vector3.zero;
        });
        // The path passes through (5, 2, 0) and ends at (10, 0, 0) before snapping back.
        Assert.InRange(topY, 1.9f, 2.05f);
        Assert.Contains(seen, p => p.x > 9.5f);
        // Every path point has z = 0, so every position does too.
        Assert.All(seen, p => Assert.Equal(0f, p.z));
        // With the flight over, the trail is hidden and has given up its slot.
        Assert.False(trail.gameObject.activeSelf);
        Assert.Equal(-1, trail.index);

        fly.SetTrail(true); // the next launch shows and registers the trail
        PlayerLoop.RunFrame();
        Assert.True(trail.gameObject.activeSelf);
        Assert.Equal(0, trail.index);
    }

    [Fact]
    public void CatmullRomPassesThroughItsPointsWithMirroredEnds()
    {
        // Three spans of 4 steps each, plus the end point, give 13 points.
        var even = new CatmulRom(new List<Vector3> { Vector3.zero, new Vector3(1, 0, 0), new Vector3(2, 0, 0), new Vector3(3, 0, 0) }, 4);
        List<Vector3> pts = even.GetPoints();
        Assert.Equal(13, pts.Count);
        // Evenly spaced points on a line: mirrored end neighbours keep the spline uniform.
        for (int i = 0; i < pts.Count; i++) Near(new Vector3(i / 4f, 0, 0), pts[i]);

        var bent = new CatmulRom(new List<Vector3> { Vector3.zero, new Vector3(1, 1, 0), new Vector3(2, 1, 0), new Vector3(3, 0, 0) }, 4);
        // With four points, t = 1/3 is the end of the first span, which is p1 itself.
        Near(new Vector3(1, 1, 0), bent.GetPoint(1f / 3f));
        // Middle of the middle span: (-p0 + 9 p1 + 9 p2 - p3) / 16.
        Near(new Vector3(1.5f, 1.125f, 0), bent.GetPoint(0.5f));
        Near(new Vector3(3, 0, 0), bent.GetPoint(1f));
    }

    [Fact]
    public void BezierStartsAndEndsOnItsEndPointsAndHoldsPastOne()
    {
        var controls = new List<Vector3> { Vector3.zero, new Vector3(0, 2, 0), new Vector3(2, 2, 0), new Vector3(2, 0, 0) };
        var bezier = new Bezier(controls);
        Near(Vector3.zero, bezier.GetPoint(0f));
        // Cubic at 0.5: (p0 + 3 p1 + 3 p2 + p3) / 8.
        Near(new Vector3(1, 1.5f, 0), bezier.GetPoint(0.5f));
        Near(new Vector3(2, 0, 0), bezier.GetPoint(1f));
        // ShengLingCurve steps its parameter past 1 on the last frame; the point stays at the end.
        Near(new Vector3(2, 0, 0), bezier.GetPoint(1.06f));
        // GetPoints gives back the control points, equal element by element to the list passed in.
        Assert.Equal(controls, bezier.GetPoints());
    }

    [Fact]
    public void SkillHitMoveFollowsItsCurveToTheTargetAndCallsBackOnce()
    {
        var mover = new GameObject("mover");
        mover.transform.position = new Vector3(1, 0, 0);
        var hit = new GameObject("hit").AddComponent<SkillHitMove>();
        hit.curve = AnimationCurve.Linear(0, 0, 1, 1);
        int calls = 0;
        // Moves from (1,0,0) to (3,0,4), an offset of (2,0,4).
        hit.BeginMove(mover.transform, 3, 0, 4, 0.4f, () => calls++); // the curve's 1 s stretched to 0.4 s

        // RunFor returns the frame time actually given, so on the linear curve the expected point
        // is start + offset × given / 0.4.
        float given = Frames.RunFor(0.1f);
        Near(new Vector3(1, 0, 0) + new Vector3(2, 0, 4) * (given / 0.4f), mover.transform.position, 1e-3f);
        Assert.Equal(0, calls);

        RunUntil(() => calls > 0);
        // Exact equality: the last step lands on the target with no rounding left over.
        Assert.True(mover.transform.position == new Vector3(3, 0, 4));
        // Frames after the end do not call back again.
        Frames.RunFor(0.1f);
        Assert.Equal(1, calls);
    }

    [Fact]
    public void SkillHitMoveForcesTheCurvesLastKeyToOne()
    {
        var mover = new GameObject("mover");
        var hit = new GameObject("hit").AddComponent<SkillHitMove>();
        // The last key's value is 0.5 and the duration argument is 0; the move still ends exactly
        // at (2,0,0) and calls back.
        hit.curve = new AnimationCurve(new Keyframe(0, 0), new Keyframe(0.1f, 0.5f));
        bool done = false;
        hit.BeginMove(mover.transform, 2, 0, 0, 0, () => done = true);
        RunUntil(() => done);
        Assert.True(mover.transform.position == new Vector3(2, 0, 0));
    }

    /// <summary>
    /// Invokes the buffer type's static LigarGancho by reflection, with no arguments.
    /// </summary>
    static void Hook(Type buffer) => buffer.GetMethod("LigarGancho", Any).Invoke(null, null);

    // Main's frame: the player loop, then the lifetime hooks as Main.Update runs them.
    static void MainFrame()
    {
        Thread.Sleep(1);
        PlayerLoop.RunFrame();
        CSLifeTimeController.Instance.Update();
    }

    [Fact]
    public void PiLiXuanFengWeaponOrbitsDrawsAfterimagesAndCallsBack()
    {
        Hook(typeof(PiLiXuanFengEffectBuffer));
        var owner = new GameObject("owner");
        // Owner at (10,0,0), so the orbit is measured around that point, not the origin.
        owner.transform.position = new Vector3(10, 0, 0);
        var weapon = new GameObject("weapon");
        weapon.transform.SetParent(owner.transform);
        var mesh = new Mesh { subMeshCount = 2 };
        weapon.AddComponent<MeshFilter>().sharedMesh = mesh;
        weapon.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Sprites/Default")), new Material(Shader.Find("Sprites/Default")) };
        var effect = owner.AddComponent<EffectPiLiXuanFengWeapon>();
        effect.rotateObject = weapon;
        effect.duration = 0.3f;
        effect.revolutionSpeed = 2f;
        // One afterimage, delayed 0.05 s, at half alpha; the whole effect lasts 0.3 s.
        effect.propertyInfo = new[] { new PiLiXuanFengInspectorInfo { delayTime = 0.05f, passAlpha = 0.5f } };
        int calls = 0;
        effect.Play(42, 1f, () => calls++);

        MainFrame(); // the first frame after Play only counts
        for (int i = 0; i < 10; i++)
        {
            MainFrame();
            Vector3 offset = weapon.transform.position - owner.transform.position;
            // The weapon stays 1.5 from the owner in the xz plane on every frame of the orbit.
            Assert.Equal(1.5f, new Vector2(offset.x, offset.z).magnitude, 3);
        }
        // One instanced draw per submesh, rebuilt (not stacked) every frame.
        Assert.Equal(2, PiLiXuanFengEffectBuffer.Instance.commandBuffer.sizeInBytes);

        // Runs frames and lifetime updates until the callback fires at the end of the duration.
        RunUntil(() => { CSLifeTimeController.Instance.Update(); return calls > 0; });
        Vector3 stopped = weapon.transform.position;
        for (int i = 0; i < 5; i++) MainFrame();
        Assert.Equal(1, calls);
        // After finishing, the weapon no longer moves and the callback does not repeat.
        Assert.True(weapon.transform.position == stopped);

        owner.SetActive(false); // both submesh entries leave the buffer, which goes back to the pool
        MainFrame();
        // A null commandBuffer means the buffer holds no entries.
        Assert.Null(PiLiXuanFengEffectBuffer.Instance.commandBuffer);
    }

    [Fact]
    public void GrassPositionsKeepOneCommonDrawWhileFedUntilTheGrassIsDestroyed()
    {
        Hook(typeof(EffectCommonBuffer));
        var grassGo = new GameObject("grass");
        var grass = grassGo.AddComponent<EffectGrassParticle>();
        grass.meshFilter = grassGo.AddComponent<MeshFilter>();
        grass.meshFilter.sharedMesh = new Mesh();
        grass.material = new Material(Shader.Find("Sprites/Default"));
        var syn = new GameObject("syn").AddComponent<EffectGrassPosSyn>();
        // Two positions are fed, yet there is a single common draw.
        syn.transList = new[] { new GameObject("t1").transform, new GameObject("t2").transform };

        for (int i = 0; i < 4; i++) MainFrame();
        Assert.Equal(1, EffectCommonBuffer.Instance.commandBuffer.sizeInBytes);

        Transform[] fed = syn.transList;
        syn.transList = new Transform[0]; // no position fed: the old ones are not drawn
        MainFrame();
        Assert.Null(EffectCommonBuffer.Instance.commandBuffer);
        syn.transList = fed;
        MainFrame();
        Assert.Equal(1, EffectCommonBuffer.Instance.commandBuffer.sizeInBytes);

        UnityEngine.Object.Destroy(grassGo);
        MainFrame(); // removal rebuilds at once
        Assert.Null(EffectCommonBuffer.Instance.commandBuffer);
    }

    [Fact]
    public void AnimalFlockSpawnsFadesInAndHidesFromLua()
    {
        var prefab = new GameObject("bird");
        var body = new GameObject("body");
        body.transform.SetParent(prefab.transform);
        body.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        prefab.SetActive(false);
        var food = new GameObject("food");

        var groupGo = new GameObject("flock");
        groupGo.transform.position = new Vector3(0, 5, 0);
        var group = groupGo.AddComponent<AnimalGroup>();
        group.animalCount = 4;
        group.animalPrefab = new[] { prefab };
        group.randomScale = new Vector2(1, 2);
        group.rangeXZ = 2;
        group.rangeY = 1;
        group.maxSpeed = 1;
        group.maxAcceleration = 2;
        group.maxTurnSpeed = 90;
        group.foodTrans = new[] { food };
        group.duration = 0.4f;
        group.disappearStartTime = 0.1f;
        group.disappearEndTime = 0.2f;
        // Scale 1 to 2; spawn within 2 of the group in x and z and within 1 in y; gone between 0.1
        // s and 0.2 s into each 0.4 s cycle; fading back in over 0.1 s.
        group.fadeTime = 0.1f;

        using (var lua = new LuaEnv())
        {
            // The group is switched on from Lua through the static AnimalManager.
            lua.DoString("CS.Framework.AnimalManager.SetAnimalGroupState(true)");
            PlayerLoop.RunFrame(); // Start spawns the flock
            Assert.True(groupGo.activeSelf);
            List<Animal> flock = group.animalGroup;
            Assert.Equal(4, flock.Count);
            Assert.All(flock, an =>
            {
                Assert.Same(groupGo.transform, an.transform.parent);
                Assert.InRange(an.transform.localScale.x, 1f, 2f);
                // The group sits at y 5 and rangeY is 1, so every bird spawns between 4 and 6.
                Assert.InRange(an.transform.position.y, 4f, 6f);
            });
            Func<Animal, float> alpha = an => an.GetComponentInChildren<SkinnedMeshRenderer>().material.color.a;

            RunUntil(() => !flock[0].gameObject.activeSelf); // hidden at disappearEndTime
            Assert.All(flock, an => Assert.False(an.gameObject.activeSelf));
            RunUntil(() => flock[0].gameObject.activeSelf); // back after duration, transparent
            // The birds come back fully transparent.
            Assert.All(flock, an => Assert.Equal(0f, alpha(an)));
            // After 0.04 s of the 0.1 s fade the alpha is in between; after another 0.1 s every
            // bird is opaque.
            Frames.RunFor(0.04f);
            Assert.InRange(alpha(flock[0]), 0.05f, 0.95f);
            Frames.RunFor(0.1f);
            Assert.All(flock, an => Assert.Equal(1f, alpha(an)));

            // Hiding takes effect at once, without a frame.
            lua.DoString("CS.Framework.AnimalManager.HideAnimGroup()");
            Assert.All(flock, an => Assert.False(an.gameObject.activeSelf));
            Frames.RunFor(0.5f); // past another cycle: hidden groups do not respawn
            Assert.All(flock, an => Assert.False(an.gameObject.activeSelf));
            lua.DoString("CS.Framework.AnimalManager.SetAnimalGroupState(false)");
            Assert.False(groupGo.activeSelf);
        }
    }

    [Fact]
    public void EffectsRunFromTheStartThroughLua()
    {
        string bundles = PlayerProcess.Bundles(new Dictionary<string, string> { ["Main.lua"] = StartLua });
        var r = PlayerProcess.Run("-mhBundles \"" + bundles + "\" -mhSeconds 3");
        Assert.Equal(3, r.exitCode);
        Assert.Contains("hit move done at (4.00, 0.00, 0.00)", r.log);
        // Matches a quadratic Bezier at t = 0.5 from the hand (0,0,0) through control (0,4,0) to
        // the target (8,0,0): 0.25 × (0,0,0) + 0.5 × (0,4,0) + 0.25 × (8,0,0) = (2,2,0).
        Assert.Contains("line mid (2.00, 2.00, 0.00)", r.log);
        Assert.Contains("sheng ling arrived", r.log);
        // The blade trail held slot 0 on some report frame.
        Assert.Contains("trail 0 flyer", r.log);
        // By frame 40 the smooth stop started at frame 20 has finished and freed the slot.
        Assert.Contains("blade trail active false index -1", r.log);
        // The player ran the buffers' hooks; Main's frame rebuilds the common buffer from the grass.
        Assert.Contains("common draws 1", r.log);
        Assert.DoesNotContain("[fatal]", r.log);
    }

    /// <summary>
    /// Player-side script. It builds a trailed blade, a flyer on the same three-point path, a
    /// ShengLingCurve jar sent to (6,0,6), a Bezier line, a SkillHitMove to (4,0,0) over 0.5 s and
    /// a fed grass effect. Every fifth frame it logs their state; at frame 20 it stops the blade
    /// trail smoothly over 0.3 s, and at frame 40 it reports the trail.
    /// </summary>
    const string StartLua = @"
local log = CS.MinoNo.Boot.BootLog.Write
local V3 = CS.UnityEngine.Vector3
local GO = CS.UnityEngine.GameObject
local function p(v) return string.format('(%.2f, %.2f, %.2f)', v.x, v.y, v.z) end
local function child(parent, name, pos)
  local g = GO(name); g.transform:SetParent(parent.transform); g.transform.localPosition = pos; return g
end
local mat = CS.UnityEngine.Material(CS.UnityEngine.Shader.Find('Sprites/Default'))

-- a blade with its trail
local blade = GO('blade')
local trail = child(blade, 'trail', V3(0, 0, 0)):AddComponent(typeof(CS.XftWeapon.XWeaponTrail))
trail.PointStart = child(blade, 's', V3(0, 0, 0)).transform
trail.PointEnd = child(blade, 'e', V3(0, 1, 0)).transform
trail.MyMaterial = mat
trail:Activate()

-- a flyer along (0,0,0) (5,2,0) (10,0,0)
local pts = {}
for i, v in ipairs({V3(0, 0, 0), V3(5, 2, 0), V3(10, 0, 0)}) do
  local g = GO('pt' .. i); g.transform.position = v; pts[i] = g
end
local flyer = GO('flyer')
local fly = GO('fly'); fly:SetActive(false)
local mf = fly:AddComponent(typeof(CS.Framework.MonsterFlyEffect))
mf.points = pts
mf.trans = flyer.transform
mf.speed = 1
fly:SetActive(true)
mf:SetTrail(true)

-- a sheng ling jar orbiting, then flying straight to (6,0,6)
local slRoot = GO('shengling')
local slGo = child(slRoot, 'jar', V3(0, 0, 0)); slGo:SetActive(false)
local jar = child(slGo, 'obj', V3(0, 0, 0))
local sl = slGo:AddComponent(typeof(CS.Framework.ShengLingCurve))
sl.transObj = jar.transform
sl.rotateTime = 0.5
local slm = slRoot:AddComponent(typeof(CS.Framework.ShengLingCurveManager))
slm.curvelist = {sl}
slm:PlayEffectPos(V3(6, 0, 6), function() log('fx', 'sheng ling arrived at ' .. p(jar.transform.position)) end)

-- a Bezier line from a hand to a target
local lineGo = GO('line')
local line = lineGo:AddComponent(typeof(CS.UnityEngine.LineRenderer))
local bz = lineGo:AddComponent(typeof(CS.Framework.EffectLineRendererBezier))
bz.controllPoint = V3(0, 4, 0)
local target = GO('target'); target.transform.position = V3(8, 0, 0)
bz:InitEffect(GO('hand').transform, target.transform)

-- a skill hit move to (4,0,0) over 0.5 s
local mover = GO('mover')
local shm = GO('hit'):AddComponent(typeof(CS.SkillHitMove))
shm.curve = CS.UnityEngine.AnimationCurve.Linear(0, 0, 1, 1)
shm:BeginMove(mover.transform, 4, 0, 0, 0.5, function() log('fx', 'hit move done at ' .. p(mover.transform.position)) end)

-- grass positions for the common effect buffer
local grassGo = GO('grass')
local grass = grassGo:AddComponent(typeof(CS.Framework.EffectGrassParticle))
grass.meshFilter = grassGo:AddComponent(typeof(CS.UnityEngine.MeshFilter))
grass.meshFilter.sharedMesh = CS.UnityEngine.Mesh()
grass.material = mat
GO('syn'):AddComponent(typeof(CS.Framework.EffectGrassPosSyn)).transList = {flyer.transform}

local frames = 0
CS.Main.instance.updateWithTime = function(t, u)
  frames = frames + 1
  blade.transform.position = V3(frames * 0.1, 0, 0)
  if frames % 5 == 0 then
    local cb = CS.Framework.EffectCommonBuffer.Instance.commandBuffer
    log('fx', string.format('frame %d blade %s trail %d flyer %s jar %s line mid %s mover %s common draws %d', frames,
      p(blade.transform.position), trail.index, p(flyer.transform.position), p(jar.transform.position),
      p(line:GetPosition(10)), p(mover.transform.position), cb and cb.sizeInBytes or 0))
  end
  if frames == 20 then trail:StopSmoothly(0.3) end
  if frames == 40 then log('fx', 'blade trail active ' .. tostring(trail.gameObject.activeSelf) .. ' index ' .. trail.index) end
end
";

    // ShowCtr's weighted pick, EffectLineRendererCommon's reshaping.

    [Fact]
    public void ShowCtrPicksEachClipOfEqualWeight()
    {
        var go = new GameObject("show");
        var animator = go.AddComponent<Animator>();
        // Two clips of equal weight; over 0.3 s both triggers are expected to have been picked at
        // least once.
        go.AddComponent<ShowCtr>().ClipArgs = new List<AnimationArgs>
        {
            new AnimationArgs { Triger = "idle", Wight = 1, animationTime = 0.01f },
            new AnimationArgs { Triger = "wave", Wight = 1, animationTime = 0.01f },
        };
        Frames.RunFor(0.3f); // a new pick every 0.0095 s
        Assert.True(animator.GetBool("idle"));
        Assert.True(animator.GetBool("wave"));
    }

    // A line authored as (x0,0,0) (x0+1,1,0) (x0+2,0,0) and the effect on it, not yet played.
    static EffectLineRendererCommon NewLineCommon(float x0)
    {
        var go = new GameObject("line");
        var line = go.AddComponent<LineRenderer>();
        line.positionCount = 3;
        for (int i = 0; i < 3; i++)
            line.SetPosition(i, new Vector3(x0 + i, i == 1 ? 1 : 0, 0));
        var effect = go.AddComponent<EffectLineRendererCommon>();
        effect.randomOffsetMin = effect.randomOffsetMax = new Vector3[0];
        return effect;
    }

    static Transform At(float x) { var t = new GameObject("at").transform; t.position = new Vector3(x, 0, 0); return t; }

    [Fact]
    public void LineCommonPlacesTheShapeFromItsFirstPoint()
    {
        // Authored from (1,0,0), then played from x 0 to x 2: the shape is moved so its first
        // point is at the start, which puts the middle point at (1,1,0).
        var effect = NewLineCommon(1f);
        effect.PlayEffect(At(0), At(2));
        Near(new Vector3(1, 1, 0), effect.GetComponent<LineRenderer>().GetPosition(1));
    }

    [Fact]
    public void LineCommonRetargetsFromTheAuthoredShape()
    {
        var effect = NewLineCommon(0f);
        // A first play toward -2, then a second toward 2, ends with the middle at (1,1,0), as a
        // single play would: each play starts from the authored points, not from the last reshaped
        // ones.
        effect.PlayEffect(At(0), At(-2));
        effect.PlayEffect(At(0), At(2));
        Near(new Vector3(1, 1, 0), effect.GetComponent<LineRenderer>().GetPosition(1));
    }

    static Material SlotMaterial(int index) => (Material)Slot(index).GetType().GetField("material").GetValue(Slot(index));

    [Fact]
    public void TrailColourSetBeforeAnyStopTintsTheTrail()
    {
        XWeaponTrail trail = NewTrail(new GameObject("blade"), 6, 5);
        trail.Activate();
        PlayerLoop.RunFrame();
        // SetColor by the trail's slot index tints that slot's material copy before any stop has
        // run.
        XWeaponTrailManager.instance.SetColor(trail.index, Color.green);
        Assert.True(SlotMaterial(0).GetColor("_TintColor") == Color.green);
    }

    [Fact]
    public void TrailsComeBackWhenTheManagerIsEnabledAgain()
    {
        var blade = new GameObject("blade");
        XWeaponTrail trail = NewTrail(blade, 6, 5);
        trail.Activate();
        PlayerLoop.RunFrame();
        Material old = SlotMaterial(0);
        // Disabling and enabling the manager drops its slots; the next frame gives the trail a new
        // slot 0 with a new material copy.
        XWeaponTrailManager.instance.enabled = false;
        XWeaponTrailManager.instance.enabled = true;
        PlayerLoop.RunFrame(); // slotted again at the blade's pose
        for (int k = 1; k <= 5; k++)
        {
            blade.transform.position = new Vector3(k, 0, 0);
            PlayerLoop.RunFrame();
        }
        // Unity's == treats a destroyed object as null.
        Assert.True(old == null); // the old slot's material copy is destroyed
        Assert.Equal(0, trail.index);
        Near(new Vector3(5, 0.5f, 0), Ribbon(0).vertices[1]); // the ribbon starts at the blade again
        Near(new Vector3(1, 0.5f, 0), Ribbon(0).vertices[13]);
    }

    // A weapon orbiting owner with one afterimage; its mesh has two submeshes.
    static EffectPiLiXuanFengWeapon NewPiLiXuanFeng(GameObject owner, GameObject weapon, int materials)
    {
        weapon.transform.SetParent(owner.transform);
        weapon.AddComponent<MeshFilter>().sharedMesh = new Mesh { subMeshCount = 2 };
        var mats = new Material[materials];
        for (int i = 0; i < materials; i++) mats[i] = new Material(Shader.Find("Sprites/Default"));
        weapon.AddComponent<MeshRenderer>().sharedMaterials = mats;
        // materials sets how many materials the renderer gets, which can be fewer than the two
        // submeshes.
        var effect = owner.AddComponent<EffectPiLiXuanFengWeapon>();
        effect.rotateObject = weapon;
        effect.duration = 2f;
        // A slow orbit over 2 s, with one afterimage delayed 0.1 s at half alpha.
        effect.revolutionSpeed = 0.25f;
        effect.propertyInfo = new[] { new PiLiXuanFengInspectorInfo { delayTime = 0.1f, passAlpha = 0.5f } };
        return effect;
    }

    [Fact]
    public void PiLiXuanFengAfterimageKeepsTheWeaponsPoseOnItsPath()
    {
        Hook(typeof(PiLiXuanFengEffectBuffer));
        var owner = new GameObject("owner");
        var weapon = new GameObject("weapon");
        EffectPiLiXuanFengWeapon effect = NewPiLiXuanFeng(owner, weapon, 2);
        effect.Play(43, 1f, null);
        var poses = new List<Matrix4x4>();
        float given = 0f;
        // Records the weapon's world matrix every frame for 0.3 s, well past the afterimage's 0.1
        // s delay.
        while (given < 0.3f) { MainFrame(); given += Time.deltaTime; poses.Add(weapon.transform.localToWorldMatrix); }

        // Reads the first afterimage matrix from the private PLXFRenderers and matrix4X4s fields.
        var renderer = ((Array)typeof(EffectPiLiXuanFengWeapon).GetField("PLXFRenderers", Any).GetValue(effect)).GetValue(0);
        var image = ((Matrix4x4[])renderer.GetType().GetField("matrix4X4s", Any).GetValue(renderer))[0];
        // The weapon's pose where it passed the afterimage's point: both face the same way.
        Matrix4x4 passed = poses[0];
        foreach (Matrix4x4 m in poses)
            if ((m.GetColumn(3) - image.GetColumn(3)).magnitude < (passed.GetColumn(3) - image.GetColumn(3)).magnitude) passed = m;
        // Their forward axes must lie within 10 degrees of each other.
        Assert.InRange(Vector3.Angle(passed.MultiplyVector(Vector3.forward), image.MultiplyVector(Vector3.forward)), 0f, 10f);
    }

    [Fact]
    public void PiLiXuanFengPlaysWithFewerMaterialsThanSubmeshes()
    {
        Hook(typeof(PiLiXuanFengEffectBuffer));
        var owner = new GameObject("owner");
        var weapon = new GameObject("weapon");
        EffectPiLiXuanFengWeapon effect = NewPiLiXuanFeng(owner, weapon, 1);
        effect.Play(44, 1f, null);
        MainFrame();
        MainFrame();
        // Owner at the origin: after two frames of a slow orbit the weapon is still near its
        // starting point (0,0,1.5).
        Near(new Vector3(0, 0, 1.5f), weapon.transform.position, 0.1f); // orbiting from +z
        // With one material, only one submesh is drawn.
        Assert.Equal(1, PiLiXuanFengEffectBuffer.Instance.commandBuffer.sizeInBytes); // the drawn submesh only
    }

    [Fact]
    public void PiLiXuanFengResetRemovesOnlyItsOwnSubmeshOfTheRid()
    {
        var mesh = new Mesh { subMeshCount = 2 };
        var first = new PiLiXuanFengEffectRender();
        var second = new PiLiXuanFengEffectRender();
        first.Init(mesh, 0, new Material(Shader.Find("Sprites/Default")));
        second.Init(mesh, 1, new Material(Shader.Find("Sprites/Default")));
        var property = new PiLiXuanFengProperty();
        // Both renderers share the mesh and rid 45 and differ only in submesh index.
        first.UpdateCommandBuffer(45, property);
        second.UpdateCommandBuffer(45, property);

        // Resetting the second removes only its submesh 1 entry for rid 45, so the rebuild holds
        // one draw.
        second.ResetCommandBuffer(45);
        PiLiXuanFengEffectBuffer.Instance.CommandBufferForDrawMeshInstanced();
        // renderGraphDraws is the buffer's private list, read after the rebuild.
        var draws = (System.Collections.IList)typeof(PiLiXuanFengEffectBuffer).GetField("renderGraphDraws", Any).GetValue(PiLiXuanFengEffectBuffer.Instance);
        Assert.Single(draws);
        Assert.Equal(0, (int)draws[0].GetType().GetField("subMeshIndex").GetValue(draws[0])); // the first renderer's draw stays
        // Resets the first renderer too and rebuilds, so the shared singleton buffer ends the test
        // with no entries from this rid.
        first.ResetCommandBuffer(45);
        PiLiXuanFengEffectBuffer.Instance.CommandBufferForDrawMeshInstanced();
    }

    // The effect's shader, as the game's shader bundle holds it.
    static void XiFengCiShader()
    {
        // A temporary zip with a .u3d name and a Guid, holding one xifengci.shader entry whose
        // text declares the shader.
        string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "xifengci-" + Guid.NewGuid().ToString("N") + ".u3d");
        using (var zip = System.IO.Compression.ZipFile.Open(file, System.IO.Compression.ZipArchiveMode.Create))
        using (var w = new System.IO.StreamWriter(zip.CreateEntry("xifengci.shader").Open()))
            w.Write("Shader \"PELVERIX/Effect/XiFengCiRender\"\n");
        // Loads the file as an asset bundle, then loads the xifengci shader from it, before any
        // effect is enabled.
        AssetBundle.LoadFromFile(file).LoadAsset<Shader>("xifengci");
    }

    static EffectXiFengCi NewXiFengCi()
    {
        var go = new GameObject("xifengci");
        // Configured while inactive, so mesh, totalCount and initPerFrame are set before the
        // component's Awake and OnEnable run on SetActive(true).
        go.SetActive(false);
        var fx = go.AddComponent<EffectXiFengCi>();
        fx.mesh = new Mesh();
        fx.totalCount = 4;
        fx.initPerFrame = 2;
        go.SetActive(true);
        return fx;
    }

    [Fact]
    public void XiFengCiEffectsAwakeInOneFrameDrawApart()
    {
        Hook(typeof(EffectXiFengCiBuffer));
        XiFengCiShader();
        EffectXiFengCi a = NewXiFengCi();
        NewXiFengCi();
        MainFrame();
        // Both effects started in the same frame, and each has its own draw.
        Assert.Equal(2, EffectXiFengCiBuffer.Instance.commandBuffer.sizeInBytes);
        a.gameObject.SetActive(false); // the other one stays
        MainFrame();
        // Deactivating one effect drops only its draw.
        Assert.Equal(1, EffectXiFengCiBuffer.Instance.commandBuffer.sizeInBytes);
    }
}
