using UnityEngine;

namespace DG.Tweening.Core
{
    /// <summary>
    /// Componente criado pelo DOTween.Init que avanca os tweens a cada frame.
    /// Each Unity update phase drives the tweens of the matching UpdateType.
    /// </summary>
    public class DOTweenComponent : MonoBehaviour, IDOTweenInit
    {
        private void Update()
        {
            TweenManager.Update(UpdateType.Normal, Time.deltaTime * DOTween.timeScale, Time.unscaledDeltaTime * DOTween.timeScale);
        }

        private void LateUpdate()
        {
            TweenManager.Update(UpdateType.Late, Time.deltaTime * DOTween.timeScale, Time.unscaledDeltaTime * DOTween.timeScale);
        }

        // Dentro do FixedUpdate o Unity devolve o passo fixo em Time.deltaTime.
        private void FixedUpdate()
        {
            TweenManager.Update(UpdateType.Fixed, Time.deltaTime * DOTween.timeScale, Time.unscaledDeltaTime * DOTween.timeScale);
        }

        public IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity)
        {
            int capacity = tweenersCapacity + sequencesCapacity;
            if (TweenManager.activeTweens.Capacity < capacity) TweenManager.activeTweens.Capacity = capacity;
            return this;
        }
    }
}
