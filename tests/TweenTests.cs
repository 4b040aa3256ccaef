/*
 * Tests the project's DG.Tweening replacement by stepping the player loop frame by frame and
 * checking tweened values against ease formulas. The formulas use the elapsed time that
 * Frames.RunFor returns, not the time asked for, so a frame that overshoots a little does not
 * break the asserts. The constructor and Dispose both reset the player loop and kill every tween,
 * so each test starts with no live tweens.
 */
using System;
using System.Threading;
using DG.Tweening;
using Framework;
using UnityEngine;
using UnityEngine.EventSystems;
using XLua;
using Tests;
using Xunit;

// Issue 13: the project's DOTween replacement (DG.Tweening), driven from the player loop, and
// its callers UIButtonScaleNew, WarningBreath, SlotMachineTikTokAni.
public class TweenTests : IDisposable
{
    public TweenTests()
    {
        PlayerLoop.Reset();
        DOTween.KillAll();
        Time.maximumDeltaTime = 0.02f; // short frames, so a sample never jumps past the time it checks
    }

    public void Dispose()
    {
        DOTween.KillAll();
        PlayerLoop.Reset();
    }


    /// <summary>
    /// The default ease used by DOScale and DOTween.To when none is set. Example: p = 0.5 gives 0.5
    /// * 1.5 = 0.75; p = 0 gives 0 and p = 1 gives 1.
    /// </summary>
    static float OutQuad(float p) => p * (2f - p);

    [Fact]
    public void ButtonScalesToPressedOnDownAndBackOnUp()
    {
        var go = new GameObject("button");
        var button = go.AddComponent<UIButtonScaleNew>();
        PlayerLoop.RunFrame(); // Start: no target set, so the button scales itself

        button.OnPointerDown(new PointerEventData(null));
        // At half the duration, OutQuad(0.5) = 0.75, so the expected scale is 1 - 0.05 * 0.75 =
        // 0.9625.
        float at = Frames.RunFor(button.duration / 2f);
        // DOScale uses the default ease, OutQuad, from (1,1,1) towards pressed.
        float expected = 1f + (0.95f - 1f) * OutQuad(at / button.duration);
        Assert.Equal(expected, go.transform.localScale.x, 4);
        Assert.Equal(expected, go.transform.localScale.z, 4);
        Frames.RunFor(button.duration);
        // Unity's Vector3 == compares approximately, so any small float error left at the end of
        // the tween still passes.
        Assert.True(go.transform.localScale == button.pressed);

        button.OnPointerUp(new PointerEventData(null));
        // The extra 0.02 s is one more capped frame, so the return tween is surely past its end
        // before the check.
        Frames.RunFor(button.duration + 0.02f);
        Assert.True(go.transform.localScale == Vector3.one);
    }

    [Fact]
    public void BreathWarningPulsesFiveTimesAndRestarts()
    {
        var go = new GameObject("warning");
        var shared = new Material(Shader.Find("Sprites/Default"));
        shared.SetColor("_Color", Color.red);
        shared.SetFloat("_LightIntensity", 1f);
        go.AddComponent<MeshRenderer>().sharedMaterial = shared;
        var breath = go.AddComponent<WarningBreath>(); // Awake builds both pulses, paused
        Material mat = go.GetComponent<MeshRenderer>().material;

        Frames.RunFor(0.1f);
        Assert.Equal(1f, mat.GetFloat("_LightIntensity")); // paused until BreathWarning
        Assert.True(mat.GetColor("_Color") == Color.red);

        breath.BreathWarning();
        float at = Frames.RunFor(0.25f);
        // Each pulse rises for 0.5 s. At 0.25 s, OutQuad(0.5) = 0.75, so intensity is 1 + 5 * 0.75
        // = 4.75 and red is 1 - 0.75 = 0.25.
        Assert.Equal(1f + 5f * OutQuad(at / 0.5f), mat.GetFloat("_LightIntensity"), 4);
        Assert.Equal(1f - OutQuad(at / 0.5f), mat.GetColor("_Color").r, 4); // towards targetColor (clear)

        // Restart from the middle of a pulse begins again at the start.
        breath.BreathWarning();
        // The value is measured from the restart, so after 0.01 s it is near 1 again, not near
        // 4.75.
        at = Frames.RunFor(0.01f);
        Assert.Equal(1f + 5f * OutQuad(at / 0.5f), mat.GetFloat("_LightIntensity"), 4);

        // Five one-second pulses, then the sequences stop at the original values and stay alive.
        Time.timeScale = 10f;
        Frames.RunFor(5.5f);
        Assert.Equal(1f, mat.GetFloat("_LightIntensity"), 4);
        Assert.True(mat.GetColor("_Color") == Color.red);

        Time.timeScale = 1f;
        // The sequences are still alive after their five loops, so calling BreathWarning again
        // replays them from the start.
        breath.BreathWarning();
        at = Frames.RunFor(0.2f);
        Assert.Equal(1f + 5f * OutQuad(at / 0.5f), mat.GetFloat("_LightIntensity"), 4);
    }

    [Fact]
    public void SlotMachineEasesFollowTheirCurves()
    {
        var ani = new SlotMachineTikTokAni();
        float lean = 1f, back = 0f;
        // The tweens are built here with the component's own targets, durations and eases, and
        // assigned to its fields, so only those settings are under test.
        ani.inTween = DOTween.To(() => lean, v => lean = v, ani.overMultiple, ani.tik_time).SetEase(ani.tik_ease);
        ani.outTween = DOTween.To(() => back, v => back = v, 1f, ani.tok_time).SetEase(ani.tok_ease);

        Time.timeScale = 4f;
        float at = Frames.RunFor(ani.tok_time / 2f);
        // OutExpo at half its time gives 1 - 2^-5 = 0.96875.
        Assert.Equal(1f - MathF.Pow(2f, -10f * at / ani.tok_time), back, 4);             // OutExpo
        Assert.Equal(1f + (ani.overMultiple - 1f) * OutQuad(at / ani.tik_time), lean, 4); // OutQuad

        // Running a further tik_time ends both tweens, so each must sit on its exact end value.
        Frames.RunFor(ani.tik_time);
        Assert.Equal(ani.overMultiple, lean, 5);
        Assert.Equal(1f, back, 5);
    }

    [Fact]
    public void LuaBuildsAndDrivesTweensThroughCS()
    {
        using var env = new LuaEnv();
        // The sequence's timeline is as follows. a runs 0 to 0.1 s, and b runs up to 4 from 0 to
        // 0.05 s. The inserted tween brings b back to 0 from 0.1 to 0.15 s. The interval runs from
        // 0.15 to 0.2 s, and the callback fires at 0.2 s.
        env.DoString(@"
            local DOTween = CS.DG.Tweening.DOTween
            local Ease = CS.DG.Tweening.Ease
            state = { a = 0, b = 0, c = 0, d = 0, calls = 0, done = 0 }
            local s = DOTween.Sequence()
            s:Append(DOTween.To(function() return state.a end, function(v) state.a = v end, 10, 0.1):SetEase(Ease.Linear))
            s:Join(DOTween.To(function() return state.b end, function(v) state.b = v end, 4, 0.05):SetEase(Ease.Linear))
            s:Insert(0.1, DOTween.To(function() return state.b end, function(v) state.b = v end, 0, 0.05))
            s:AppendInterval(0.05)
            s:AppendCallback(function() state.calls = state.calls + 1 end)
            s:SetLoops(2, CS.DG.Tweening.LoopType.Yoyo):OnComplete(function() state.done = state.done + 1 end)
            slow = DOTween.To(function() return state.c end, function(v) state.c = v end, 5, 1):SetDelay(0.05)
            finished = DOTween.To(function() return state.d end, function(v) state.d = v end, 3, 1)
        ");
        // Reads a field of the Lua global state through the first value returned by DoString, as a
        // float.
        float Get(string key) => Convert.ToSingle(env.DoString("return state." + key)[0]);

        float at = Frames.RunFor(0.07f);
        // At 0.07 s, a is linear at 10 * 0.07 / 0.1 = 7. b has already reached 4, and its way back
        // does not start until 0.1 s. c has run 0.02 s of its 1 s tween, so it is 5 *
        // OutQuad(0.02) ≈ 0.198.
        Assert.Equal(10f * at / 0.1f, Get("a"), 3);
        Assert.Equal(4f, Get("b"), 4);
        Assert.Equal(5f * OutQuad((at - 0.05f) / 1f), Get("c"), 3); // its delay is over

        // Kill leaves c where it stopped, while Complete jumps d straight to its target of 3.
        env.DoString("slow:Kill() finished:Complete()");
        float c = Get("c");
        Assert.Equal(3f, Get("d"));

        Frames.RunFor(0.4f); // both loops of the 0.2 s sequence, the second one back (yoyo)
        Assert.Equal(0f, Get("a"), 4);
        Assert.Equal(0f, Get("b"), 4);
        Assert.Equal(1f, Get("calls"));
        Assert.Equal(1f, Get("done"));
        // The killed tween no longer writes, so c keeps the value it had when killed.
        Assert.Equal(c, Get("c"));
    }

    [Fact]
    public void SequenceLoopsFireCallbacksEachLoopAndCompleteOnce()
    {
        float v = 0f;
        int atStart = 0, atEnd = 0, completed = 0, killed = 0;
        float valueAtEnd = -1f;
        Sequence s = DOTween.Sequence();
        s.Append(DOTween.To(() => v, x => v = x, 1f, 0.1f).SetEase(Ease.Linear));
        s.InsertCallback(0f, () => atStart++);
        s.AppendCallback(() => { atEnd++; valueAtEnd = v; });
        s.AppendInterval(0.05f);
        // One loop lasts 0.15 s: the 0.1 s tween, the callback at 0.1 s, then the 0.05 s interval.
        // Three loops take 0.45 s.
        s.SetLoops(3).OnComplete(() => completed++).OnKill(() => killed++);

        // Restart loops rewind the child: early in the second loop the value is back near 0.
        float at = Frames.RunFor(0.16f);
        Assert.Equal(2, atStart);
        Assert.Equal(1, atEnd);
        // The second loop began at 0.15 s, so at 0.16 s, v is (0.16 - 0.15) / 0.1 = 0.1.
        Assert.Equal((at - 0.15f) / 0.1f, v, 3);

        Frames.RunFor(0.4f);
        Assert.Equal(3, atStart);
        Assert.Equal(3, atEnd);
        // The callback runs after the tween reaches its end, so it always sees v = 1.
        Assert.Equal(1f, valueAtEnd);
        Assert.Equal(1, completed);
        Assert.Equal(1, killed); // autoKill
    }

    [Fact]
    public void YoyoRunsBackToTheStart()
    {
        float v = 0f;
        DOTween.To(() => v, x => v = x, 10f, 0.1f).SetEase(Ease.Linear).SetLoops(2, LoopType.Yoyo);

        float at = Frames.RunFor(0.15f);
        // At 0.15 s the tween is halfway back, so v = 10 * (1 - 0.5) = 5.
        Assert.Equal(10f * (1f - (at - 0.1f) / 0.1f), v, 3);
        Frames.RunFor(0.1f);
        Assert.Equal(0f, v);
    }

    [Fact]
    public void DelayWaitsThenStartsFromTheValueAtThatTime()
    {
        float v = 0f;
        DOTween.To(() => v, x => v = x, 10f, 0.1f).SetEase(Ease.Linear).SetDelay(0.1f);
        // This value is written after the tween is created but before its delay ends, so it
        // becomes the start value.
        v = 2f;

        float at = Frames.RunFor(0.05f);
        Assert.Equal(2f, v); // still in the delay
        at += Frames.RunFor(0.1f - at + 0.05f);
        // The tween runs from 2 to 10. At 0.15 s it is halfway, so v = 2 + 8 * 0.5 = 6.
        Assert.Equal(2f + 8f * (at - 0.1f) / 0.1f, v, 3);
    }

    [Fact]
    public void KillStopsWhereItIsAndKillCompleteJumpsToTheEnd()
    {
        var a = new GameObject("a").transform;
        var b = new GameObject("b").transform;
        int killedA = 0, completedB = 0;
        a.DOScale(new Vector3(2f, 2f, 2f), 0.2f).OnKill(() => killedA++);
        Tween tb = b.DOScale(new Vector3(3f, 3f, 3f), 0.2f).OnComplete(() => completedB++);

        Frames.RunFor(0.05f);
        // Kill by target returns the number of tweens it killed, here only a's.
        Assert.Equal(1, DOTween.Kill(a)); // by target
        Vector3 frozen = a.localScale;
        // Kill(true) completes the tween first, so b jumps to 3 and its OnComplete fires once.
        tb.Kill(true);
        Frames.RunFor(0.2f);

        Assert.Equal(1, killedA);
        Assert.True(frozen.x > 1f && frozen.x < 2f);
        Assert.True(a.localScale == frozen);
        Assert.True(b.localScale == new Vector3(3f, 3f, 3f));
        Assert.Equal(1, completedB);
    }

    [Fact]
    public void CompleteFiresTheRemainingSequenceCallbacks()
    {
        float v = 0f;
        int calls = 0, completed = 0;
        Sequence s = DOTween.Sequence()
            .Append(DOTween.To(() => v, x => v = x, 5f, 1f))
            .AppendCallback(() => calls++)
            .Join(DOTween.To(() => v, x => v = x, 7f, 1f).SetDelay(0.5f));
        s.OnComplete(() => completed++);

        Frames.RunFor(0.05f);
        // Complete runs the sequence to its end in one step. v ends at 7, the value of the joined
        // tween, which ends later on the timeline. The callback and OnComplete each fire once.
        s.Complete();
        Assert.Equal(7f, v);
        Assert.Equal(1, calls);
        Assert.Equal(1, completed);
    }

    [Fact]
    public void DriverComesBackAfterThePlayerLoopIsReset()
    {
        float v = 0f;
        DOTween.To(() => v, x => v = x, 1f, 0.05f);
        Frames.RunFor(0.1f);
        Assert.Equal(1f, v);

        PlayerLoop.Reset(); // destroys the driver's GameObject with everything else
        float w = 0f;
        // This tween can only finish if creating it brings up a new driver; otherwise w stays 0.
        DOTween.To(() => w, x => w = x, 1f, 0.05f);
        Frames.RunFor(0.1f);
        Assert.Equal(1f, w);
    }

    [Fact]
    public void JoinAfterInsertStartsWithTheInsertedTween()
    {
        float a = 0f, b = 0f, c = 0f;
        // The Join uses the start of the inserted tween, at 0.2 s, and not the end of the appended
        // one.
        DOTween.Sequence()
            .Append(DOTween.To(() => a, x => a = x, 1f, 0.1f))
            .Insert(0.2f, DOTween.To(() => b, x => b = x, 1f, 0.1f))
            .Join(DOTween.To(() => c, x => c = x, 1f, 0.1f).SetEase(Ease.Linear));

        float at = Frames.RunFor(0.1f);
        Assert.Equal(0f, c); // waits for 0.2 with the inserted tween
        at += Frames.RunFor(0.25f - at);
        // At 0.25 s, c is (0.25 - 0.2) / 0.1 = 0.5.
        Assert.Equal((at - 0.2f) / 0.1f, c, 3);
    }
}
