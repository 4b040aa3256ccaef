/*
 * Makes a mesh pulse as a warning by tweening its material's _Color toward targetColor and
 * _LightIntensity toward a fixed peak and back. Awake builds two paused, reusable DOTween
 * sequences on one material; BreathWarning replays both together, and OnDestroy kills them and
 * destroys that material.
 */
using UnityEngine;
using DG.Tweening;

namespace Framework
{
    public class WarningBreath : MonoBehaviour
    {
        private Material _material;
        private Color _originColor;
        private float _originIntensity;

        private Sequence colorSq;
        private Sequence intensitySq;

        public Color targetColor;
        public float targetIntensity;
        

        private void Awake()
        {
            // Overwrites any inspector value, so the peak intensity is always 6.
            targetIntensity = 6f;
            colorSq = DOTween.Sequence();
            // Reading .material gives this renderer its own material copy, which is why OnDestroy
            // destroys it.
            _material = GetComponent<MeshRenderer>().material;
            _originColor = _material.GetColor("_Color");
            _originIntensity = _material.GetFloat("_LightIntensity");

            //初始化颜色过渡序列
            colorSq.Append(_material.DOColor(targetColor, "_Color", 0.5F));
            colorSq.Append(_material.DOColor(_originColor, "_Color", 0.5f));
            // Each loop is 0.5s out and 0.5s back, so five loops pulse for about five seconds.
            colorSq.SetLoops(5);
            // Kept alive and paused so BreathWarning can restart them as often as needed.
            colorSq.SetAutoKill(false);
            colorSq.Pause();

            //初始化亮度过渡序列
            intensitySq = DOTween.Sequence();
            intensitySq.Append(_material.DOFloat(targetIntensity, "_LightIntensity", 0.5F));
            intensitySq.Append(_material.DOFloat(_originIntensity, "_LightIntensity", 0.5f));
            intensitySq.SetLoops(5);
            intensitySq.SetAutoKill(false);
            intensitySq.Pause();
        }

        public void BreathWarning()
        {
            colorSq.Restart();
            intensitySq.Restart();
        }

        private void OnDestroy()
        {
            colorSq.Kill();
            intensitySq.Kill();
            Destroy(_material);
        }


    }
}
