/*
 * Once at Start, sets the playback speed of every state on this object's Animation component to
 * speed.
 */
using UnityEngine; 
using System.Collections;
using System.Collections.Generic;

public class SceneObjectAnimationControl : MonoBehaviour
{
    public float speed = 0.2f;
    private Animation anim;
    private IEnumerator enumerator;

    void Awake()
    {
        anim = GetComponent<Animation>();
        if (anim)
        {
            // Animation enumerates its AnimationState entries; the enumerator is kept and reset
            // before each pass.
            this.enumerator = anim.GetEnumerator();
        }
    }

    private void Start()
    {
        UpdateAnimationSpeed(anim, speed);
    }

    private void UpdateAnimationSpeed(Animation anim, float _speed)
    {
        // Without an Animation component nothing changes.
        if (null == anim || null == this.enumerator)
        {
            return;
        }
        enumerator.Reset();
        while (this.enumerator.MoveNext())
        {
            AnimationState state = enumerator.Current as AnimationState;
            if (state != null)
            {
                state.speed = _speed;
            }
        }
    }

}
