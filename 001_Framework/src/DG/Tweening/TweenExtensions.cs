using DG.Tweening.Core;

namespace DG.Tweening
{
    /// <summary>
    /// Controle de um tween ja criado. Tweens inside a Sequence are driven by it and ignore these calls.
    /// </summary>
    public static class TweenExtensions
    {
        // Vai ao fim (disparando os callbacks); com autoKill o tween morre.
        public static void Complete(this Tween t)
        {
            if (t == null || !t.active || t.isSequenced || t.isComplete || t.loops < 0) return;
            t.elapsedDelay = t.delay;
            t.delayComplete = true;
            if (Tween.DoGoto(t, t.FullDuration(), true)) TweenManager.Despawn(t);
        }

        // complete: vai ao fim antes de morrer.
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active) return;
            if (t.isSequenced)
            {
                Debugger.LogWarning("Kill: o tween esta numa Sequence; mate a Sequence");
                return;
            }
            TweenManager.Despawn(t, complete);
        }

        public static void Pause(this Tween t)
        {
            if (t == null || !t.active || t.isSequenced) return;
            t.isPlaying = false;
        }

        public static void Play(this Tween t)
        {
            if (t == null || !t.active || t.isSequenced || t.isComplete) return;
            t.isPlaying = true;
        }

        // Volta ao inicio (com o delay, se includeDelay) e toca, mesmo no meio ou depois de completo.
        public static void Restart(this Tween t, bool includeDelay = true)
        {
            if (t == null || !t.active || t.isSequenced) return;
            t.isBackwards = false;
            t.elapsedDelay = includeDelay ? 0f : t.delay;
            t.delayComplete = t.elapsedDelay >= t.delay;
            // Not started yet: the start value is read when the delay ends, as on a first play.
            if (t.startupDone || t.delayComplete) Tween.DoGoto(t, 0f, false);
            t.isPlaying = true;
        }
    }
}
