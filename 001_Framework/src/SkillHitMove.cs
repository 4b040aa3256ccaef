/*
 * Moves a target transform from its start toward a given point, where curve's value is the
 * fraction of the start-to-target offset applied. BeginMove sets the move up, and Update advances
 * it each frame until the curve's last key time, then calls the finish callback. StopMove ends the
 * move early and can snap to the target.
 */
using System;
using UnityEngine;

public class SkillHitMove : MonoBehaviour
{
    public AnimationCurve curve = new AnimationCurve(new Keyframe(0, 1), new Keyframe(1, 1));
    public float timeScale;
    private float usingTimeScale;
    private Transform targetTrans;
    private Vector3 startPos;
    private Vector3 targetPos;
    private Vector3 curDir;
    private Action onFinish;
    private bool isHandling;
    private float timer;
    private float endTime;

    public void BeginMove(Transform trans, float targetX, float targetY, float targetZ, float speed = 0, Action finishCallBack = null)
    {
        if (null == trans)
        {
            Debug.LogError("【日志】Handling SkillHitMove action failed,target transform is null");
            return;
        }
        // A positive speed wins over timeScale. The chosen value stretches time, so a scale of 2
        // makes the move take twice the curve's length.
        float scale = speed > 0 ? speed : timeScale;
        // The negated test also sends NaN to the fallback of 1.
        if (!(scale > 0))
        {
            scale = 1;
        }
        usingTimeScale = 1 / scale;
        targetTrans = trans;
        startPos = trans.position;
        targetPos = new Vector3(targetX, targetY, targetZ);
        curDir = (this.targetPos - startPos).normalized;
        onFinish = finishCallBack;
        isHandling = true;
        timer = 0;
        Keyframe[] keys = curve.keys;
        Keyframe endKey = curve.keys[keys.Length - 1];
        // Forces the last key to 1 so the move ends exactly on the target; the change is written
        // back to curve, so later moves see it too.
        if (endKey.value != 1)
        {
            endKey.value = 1;
            keys[keys.Length - 1] = endKey;
            curve.keys = keys;
            Debug.LogWarning("SkillHitMove,最后一个关键帧值不为1，已强制为1,代理gameObject" + this.gameObject.name);
        }
        endTime = endKey.time;
    }
    public void StopMove(bool flashToTarget = false)
    {
        isHandling = false;
        timer = 0;
        // Snapping also fires the finish callback; a plain stop leaves the object where it is and
        // skips it.
        if (flashToTarget && targetTrans != null)
        {
            targetTrans.position = targetPos;
            if (onFinish != null)
            {
                onFinish();
            }
        }
    }

    void Update()
    {
        if (!isHandling)
        {
            return;
        }
        if (targetTrans != null)
        {
            timer += Time.deltaTime * usingTimeScale;
            // The clamp lands exactly on endTime, which makes the equality test below reliable.
            timer = Mathf.Clamp(timer, 0, endTime);
            targetTrans.position = startPos + (targetPos - startPos) * curve.Evaluate(timer);
            if (timer == endTime)
            {
                if (onFinish != null)
                {
                    onFinish();
                }
                isHandling = false;
            }
        }   
        else
        {
            // If the target is gone mid-move, the callback still fires once and the move ends.
            if (onFinish != null)
            {
                onFinish();
            }
            isHandling = false;
        }
    }
}
