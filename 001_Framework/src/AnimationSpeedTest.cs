/*
 * On Awake, sets every child Animation's default clip to one shared speed, inactive children
 * included. It then applies per-Animation overrides from the config list, so an override wins over
 * the shared speed.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class AnimationSpeedTest : MonoBehaviour {
	private Animation[] animations;
	public float speed=1.0f;
    public AnimationConfig[] animationConfigs;
	void Awake()
	{
	    animations = this.GetComponentsInChildren<Animation>(true);
		for(int i = 0;i<animations.Length;++i)
		{
			if(animations[i].clip == null)
			{
				// Animations without a default clip are logged and skipped.
				Debug.LogErrorFormat(animations[i].gameObject,"Gameobject {0} has an anmation but no clip",animations[i].gameObject.name);
				continue;
			}
			else
				animations[i][animations[i].clip.name].speed = speed;
		}

	    if (animationConfigs == null)
	        return;

	    for (int i = 0; i < animationConfigs.Length; i++)
	    {
	        animationConfigs[i]?.Apply();
	    }
	}
    [System.Serializable]
    public class AnimationConfig
    {
        public Animation anim;
        public float speed;

        public void Apply()
        {
            anim[anim.clip.name].speed = speed;
        }
    }
}
