/*
 * Runs a repeating timer cycle: once the timer passes tornadoDuration it sets the manager's
 * isZeroCount flag, after showDuration it hides the particle object, and after the longer of the
 * two plus dispearDuration it restores both and starts again from zero.
 */
using UnityEngine;
namespace Framework
{
    public class EffectTornadoSmoke : MonoBehaviour
    {
        public EffectTornadoManager manager;
        private float timer;
        private bool isShow;
        private bool isShowTornado;
        public GameObject particle;
        // 粒子显示时间
        public float showDuration;
        // 龙卷风显示时间
        public float tornadoDuration;
        //消失动画时间
        public float dispearDuration;
        private float maxDuration;

        public EffectTornadoSmoke()
        {
            showDuration = 7f;
            tornadoDuration = 5f;
            dispearDuration = 2f;
            isShow = true;
            isShowTornado = true;
        }

        private void OnEnable()
        {
            isShow = true;
            isShowTornado = true;

            // manager must be assigned before the object is enabled, because it is used here
            // without a check.
            manager.isZeroCount = false;

            if (particle)
                particle.SetActive(true);

            // The cycle length is the longer of the two phases plus dispearDuration; with the
            // defaults 5 and 7, the loop restarts once the timer passes 7 + 2 = 9 seconds.
            maxDuration = Mathf.Max(tornadoDuration, showDuration);

            timer = 0f;
        }

        private void Update()
        {
            if (timer > tornadoDuration && isShowTornado)
            {
                isShowTornado = false;
                manager.isZeroCount = true;
            }

            if (timer > showDuration && isShow)
            {
                isShow = false;

                if (particle)
                    particle.SetActive(false);
            }

            if (timer > maxDuration + dispearDuration)
            {
                isShow = true;
                isShowTornado = true;

                manager.isZeroCount = false;

                if (particle)
                    particle.SetActive(true);
                timer = 0f;
            }

            timer += Time.deltaTime;
        }
    }
}
