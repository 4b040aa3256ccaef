/*
 * Launches the fly effects at random: after a random delay, 0.3 to 0.5 seconds by default, it
 * picks one of them by index and calls SetTrail(true) on it.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Framework
{
    public class MonsterFlyEffectManager : MonoBehaviour
    {
        public MonsterFlyEffect[] monsterFlyEffects;
        public Vector2 randomTimeInit = new Vector2(0.3f, 0.5f);
        private List<int> existEffect;
        private float randomTime = 0f;
        private List<int> cacheEffect;
        private float timer = 0f;
        private int tempSelect = 0;

        public MonsterFlyEffectManager()
        {
            existEffect = new List<int>();
            cacheEffect = new List<int>();
        }

        private void Start()
        {
            cacheEffect.Clear();

            for (int i = 0;i < monsterFlyEffects.Length;i++)
            {
                cacheEffect.Add(i);
            }   
        }


        private void Update()
        {
            // A randomTime of zero marks that a new launch is due. It is set back to zero once
            // timer reaches the chosen delay, so the next frame launches again. Picking an effect
            // that is already flying only sets its active flag again and leaves its timer alone.
            if(randomTime == 0)
            {
                timer = 0;
                randomTime = Random.Range(randomTimeInit.x, randomTimeInit.y);


                tempSelect = Random.Range(0, cacheEffect.Count);
                monsterFlyEffects[cacheEffect[tempSelect]].SetTrail(true);
            }

            if(timer >= randomTime)
            {
                randomTime = 0;
            }

            timer += Time.deltaTime;
        }
    }
}
