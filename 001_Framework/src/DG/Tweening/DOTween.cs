using DG.Tweening.Core;
using UnityEngine;

namespace DG.Tweening
{
    /// <summary>
    /// Ponto de entrada: padroes, criacao de tweens e Sequences, kill por alvo/id.
    /// The first tween made starts the driver component (lazy init), as DOTween does.
    /// </summary>
    public static class DOTween
    {
        public static LogBehaviour logBehaviour = LogBehaviour.ErrorsOnly;
        // multiplica o tempo de todos os tweens
        public static float timeScale = 1f;

        // padroes aplicados a cada tween novo
        public static AutoPlay defaultAutoPlay = AutoPlay.All;
        public static bool defaultAutoKill = true;
        public static LoopType defaultLoopType = LoopType.Restart;
        public static Ease defaultEaseType = Ease.OutQuad;
        public static float defaultEaseOvershootOrAmplitude = 1.70158f;
        public static float defaultEasePeriod = 0f;
        public static UpdateType defaultUpdateType = UpdateType.Normal;
        public static bool defaultTimeScaleIndependent = false;

        internal static DOTweenComponent instance;

        // Cria o componente que chama TweenManager.Update a cada frame (uma vez; de novo se foi destruido).
        public static IDOTweenInit Init(LogBehaviour? logBehaviour = null)
        {
            if (logBehaviour != null) DOTween.logBehaviour = logBehaviour.Value;
            if (instance == null)
            {
                GameObject go = new GameObject("[DOTween]");
                Object.DontDestroyOnLoad(go);
                instance = go.AddComponent<DOTweenComponent>();
            }
            return instance;
        }

        public static Sequence Sequence()
        {
            Init();
            Sequence s = new Sequence();
            s.isPlaying = (defaultAutoPlay & AutoPlay.AutoPlaySequences) != 0;
            TweenManager.AddActive(s);
            return s;
        }

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return ApplyTo(new TweenerCore<float>(FloatPlugin.instance), getter, setter, endValue, duration);
        }

        public static Tweener To(DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration)
        {
            return ApplyTo(new TweenerCore<Vector3>(Vector3Plugin.instance), getter, setter, endValue, duration);
        }

        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            return ApplyTo(new TweenerCore<Color>(ColorPlugin.instance), getter, setter, endValue, duration);
        }

        private static Tweener ApplyTo<T>(TweenerCore<T> t, DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration)
        {
            Init();
            t.getter = getter;
            t.setter = setter;
            t.endValue = endValue;
            t.duration = duration;
            t.isPlaying = (defaultAutoPlay & AutoPlay.AutoPlayTweeners) != 0;
            TweenManager.AddActive(t);
            return t;
        }

        // Mata os tweens cujo alvo ou id bate; devolve quantos.
        public static int Kill(object targetOrId, bool complete = false)
        {
            return TweenManager.Filtered(targetOrId, false, t => { TweenManager.Despawn(t, complete); return true; });
        }

        // Mata os tweens com este alvo E este id.
        public static int Kill(object target, object id, bool complete = false)
        {
            return TweenManager.Filtered(target, id, t => { TweenManager.Despawn(t, complete); return true; });
        }

        public static int KillAll(bool complete = false)
        {
            return TweenManager.Filtered(null, true, t => { TweenManager.Despawn(t, complete); return true; });
        }
    }
}
