/*
 * Lets an animator's clips switch child effect objects on or off. At Start, each configured entry
 * becomes an AnimationEvent on the clip with the matching name, calling OpenEffectActive or
 * CloseEffectActive with the target object as its parameter. When the clip reaches that time, the
 * target GameObject is activated or deactivated. On destroy, events are stripped from every clip
 * of the controller.
 */
using System;
using UnityEngine;

//功能：动画事件控制特效开关
//附着：附在角色或特效节点上
/// <summary>
/// 特殊说明：
/// 1.该脚本加到角色模型上，功能是控制该模型下的其他子集特效的开关
/// </summary>
public class AnimEvent_EffectActive : MonoBehaviour {
    public Animator anim;
    public animEvent[] AnimEvent;

    private bool IsNeedClearAllEvents;
    private AnimationClip[] clips;
    private AnimationEvent _event;

    public AnimEvent_EffectActive() {
        IsNeedClearAllEvents = true;

        _event = new AnimationEvent();
    }

    void Start() {
        if (anim == null) {
            // Falls back to an Animator on the same object; AddEvent then needs it to have a
            // runtime controller.
            anim = transform.GetComponent<Animator>();
        }

        BindEvent();
    }

    void OnDestroy() {
        ClearAllEvents();
    }

    void BindEvent() {
        for (int i = 0; i < AnimEvent.Length; ++i) {
            AddEvent(AnimEvent[i]);
        }
    }

    void AddEvent(animEvent entry) {
        clips = anim.runtimeAnimatorController.animationClips;

        for (int i = 0; i < clips.Length; ++i) {
            if (clips[i].name != entry.clipName)
                continue;

            if (entry.type == EAnimEventEffectActive.Open) {
                // These strings must match the public method names below, since the animation
                // event calls its receiver by name.
                _event.functionName = "OpenEffectActive";
            } else if (entry.type == EAnimEventEffectActive.Close) {
                _event.functionName = "CloseEffectActive";
            }
            
            _event.time = entry.time;
            _event.objectReferenceParameter = entry.obj;

            // Only the first clip with a matching name receives the event.
            clips[i].AddEvent(_event);
            break;
        }

        anim.Rebind();
    }

    void ClearAllEvents() {
        if (!IsNeedClearAllEvents || anim == null || anim.runtimeAnimatorController == null) {
            return;
        }

        if (anim.runtimeAnimatorController.animationClips == null) {
            return;
        }

        clips = anim.runtimeAnimatorController.animationClips;

        for (int i = 0; i < clips.Length; ++i) {
            // Empties the event list of every clip, not only the entries this component added.
            clips[i].events = new AnimationEvent[0];
        }
    }

    public void OpenEffectActive(UnityEngine.Object obj) {
        if (obj == null) {
            return;
        }

        // Targets that are not GameObjects are ignored.
        GameObject go = obj as GameObject;

        if (go != null) {
            go.gameObject.SetActive(true);
        }
    }

    public void CloseEffectActive(UnityEngine.Object obj) {
        if (obj == null) {
            return;
        }

        GameObject go = obj as GameObject;

        if (go != null) {
            go.gameObject.SetActive(false);
        }
    }
}
