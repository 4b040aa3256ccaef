using System;
using UnityEngine;

/// <summary>
/// One entry of AnimEvent_EffectActive: at time seconds into the clip named clipName, obj is
/// opened (activated) or closed (deactivated) according to type.
/// </summary>
[Serializable]
public class animEvent
{
    public string clipName;
    public EAnimEventEffectActive type;
    public float time;
    public GameObject obj;
}
