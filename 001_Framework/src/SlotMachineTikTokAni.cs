using System;
using UnityEngine;
using DG.Tweening;

/// <summary>
/// Inspector timing for a lean, overshoot and recover animation. The two tweens are runtime handles
/// hidden from the inspector.
/// </summary>
[Serializable]
public class SlotMachineTikTokAni
{
    /// <summary>
    /// 进入动画q分
    /// </summary>
    [HideInInspector]
    public Tween inTween;

    /// <summary>
    /// 冲出去的动画
    /// </summary>
    [HideInInspector]
    public Tween outTween;

    /// <summary>
    /// 过冲倍率
    /// </summary>
    public float overMultiple = 1.2f;
    /// <summary>
    /// 前倾时间
    /// </summary>
    public float tik_time = 2.6f;
    /// <summary>
    /// 前倾运动曲线
    /// </summary>
    public Ease tik_ease = Ease.OutQuad;
    /// <summary>
    /// 恢复运动曲线
    /// </summary>
    public Ease tok_ease = Ease.OutExpo;
    /// <summary>
    /// 恢复时间
    /// </summary>
    public float tok_time = 0.35f;
    /// <summary>
    /// 恢复延迟（在这段时间内保持在过冲的状态）
    /// </summary>
    public float tok_delay;
}
