/*
 * Repeats a cycle around the main player. At the start of each cycle it moves to the player, puts
 * the particle at a random local X/Z offset and hides it. After timeDelay it shows the particle
 * and then shifts it by velocity each frame, and it restarts once duration is reached.
 */
using System;
using UnityEngine;

namespace Framework
{
    public class EffectTianKongZhiChengStar:MonoBehaviour
    {
        public GameObject particle;

        public Vector2 randomX = Vector2.zero;
        public Vector2 randomZ = Vector2.zero;

        public Vector3 velocity = Vector3.zero;

        public float timeDelay = 1.0f;

        public float duration = 3.0f;

        private float timer;
        
        void Start()
        {
            
        }

        void Update()
        {
            if(particle == null)
                return;
            var target = CSMainPlayerAction.Instance.mainPlayerTrans;
            if(target == null)
                return;
            if (timer == 0) 
            {
                transform.position = target.position;
                particle.transform.localPosition = new Vector3(UnityEngine.Random.Range(randomX.x, randomX.y),0,UnityEngine.Random.Range(randomZ.x, randomZ.y));
                particle.SetActive(false);
            }

            if (timer>=timeDelay)
            {
                particle.SetActive(true);
                // velocity is added per frame, not scaled by frame time; if timeDelay exceeds
                // duration, the particle is never shown.
                particle.transform.localPosition += velocity;
            }

            if (timer>=duration)
            {
                timer = 0;
                return;
            }

            timer += Time.deltaTime;
        }
    }
}
