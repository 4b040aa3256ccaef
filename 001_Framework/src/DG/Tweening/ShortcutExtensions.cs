using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Atalhos que criam tweens sobre componentes e materiais, com o objeto como alvo (DOTween.Kill(alvo)).
    /// </summary>
    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return (Tweener)DOTween.To(() => target.localScale, x => target.localScale = x, endValue, duration).SetTarget(target);
        }

        // Cor de uma propriedade do material (ex.: "_Color").
        public static Tweener DOColor(this Material target, Color endValue, string property, float duration)
        {
            return (Tweener)DOTween.To(() => target.GetColor(property), x => target.SetColor(property, x), endValue, duration).SetTarget(target);
        }

        public static Tweener DOFloat(this Material target, float endValue, string property, float duration)
        {
            return (Tweener)DOTween.To(() => target.GetFloat(property), x => target.SetFloat(property, x), endValue, duration).SetTarget(target);
        }
    }
}
