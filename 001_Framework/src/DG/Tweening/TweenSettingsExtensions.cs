/*
 * Chainable setters that write a tween's fields and return the same tween, so calls can be strung
 * together. Every method returns its argument untouched when it is null or no longer active. The
 * Sequence group forwards each call to a static Sequence builder method after the same check.
 */
namespace DG.Tweening
{
    /// <summary>
    /// Configuracao de tweens (encadeavel) e montagem de Sequences.
    /// Settings that shape a tween's span (loops, delay) are ignored once it sits in a Sequence.
    /// Not generic, so the Lua bridge (which skips generic methods) reaches them too.
    /// </summary>
    public static class TweenSettingsExtensions
    {
        public static Tween SetAutoKill(this Tween t, bool autoKillOnCompletion = true)
        {
            // Returning t rather than null keeps a chain going past a dead tween, and each later
            // call hits the same check and does nothing.
            if (t == null || !t.active) return t;
            t.autoKill = autoKillOnCompletion;
            return t;
        }

        public static Tween SetId(this Tween t, object id)
        {
            if (t == null || !t.active) return t;
            // id is what DOTween.Kill(targetOrId) and Kill(target, id) compare against, alongside
            // target.
            t.id = id;
            return t;
        }

        public static Tween SetTarget(this Tween t, object target)
        {
            if (t == null || !t.active) return t;
            // The shortcut extensions put their Transform or Material here, which is how
            // DOTween.Kill(target) finds their tweens.
            t.target = target;
            return t;
        }

        // loops: -1 = infinito; 0 vale 1.
        public static Tween SetLoops(this Tween t, int loops)
        {
            if (t == null || !t.active || t.isSequenced) return t;
            // Example: 3 stays 3, 0 becomes 1, and -5 becomes -1. FullDuration is duration × loops
            // and is infinite for -1, which Complete refuses to handle.
            t.loops = loops < 0 ? -1 : (loops == 0 ? 1 : loops);
            return t;
        }

        public static Tween SetLoops(this Tween t, int loops, LoopType loopType)
        {
            if (t == null || !t.active || t.isSequenced) return t;
            // The loop type is stored first, and SetLoops then repeats the null, active and
            // sequenced checks.
            t.loopType = loopType;
            return t.SetLoops(loops);
        }

        public static Tween SetEase(this Tween t, Ease ease)
        {
            if (t == null || !t.active) return t;
            t.easeType = ease;
            // Clearing customEase lets a named curve replace an earlier custom function.
            t.customEase = null;
            return t;
        }

        // overshoot: Back; amplitude: Elastic; quantidade de piscadas: Flash.
        public static Tween SetEase(this Tween t, Ease ease, float overshoot)
        {
            if (t == null || !t.active) return t;
            // The value is stored before SetEase, which changes only the curve and leaves this
            // value in place.
            t.easeOvershootOrAmplitude = overshoot;
            return t.SetEase(ease);
        }

        public static Tween SetEase(this Tween t, Ease ease, float amplitude, float period)
        {
            if (t == null || !t.active) return t;
            t.easeOvershootOrAmplitude = amplitude;
            t.easePeriod = period;
            return t.SetEase(ease);
        }

        public static Tween SetEase(this Tween t, EaseFunction customEase)
        {
            if (t == null || !t.active) return t;
            // customEase is passed along with this type to EaseManager.Evaluate on each step. A
            // later named SetEase clears it.
            t.easeType = Ease.INTERNAL_Custom;
            t.customEase = customEase;
            return t;
        }

        public static Tween SetDelay(this Tween t, float delay)
        {
            if (t == null || !t.active || t.isSequenced) return t;
            t.delay = delay;
            t.elapsedDelay = 0f;
            // Example: SetDelay(0.5) leaves delayComplete false and elapsedDelay at 0, so the
            // delay starts over even if part of it had already run. A value of 0 or less counts as
            // no delay.
            t.delayComplete = delay <= 0f;
            return t;
        }

        // Parte do valor dado (ou atual + valor, se relative) ate o valor atual. Antes de o tween comecar.
        public static Tweener From(this Tweener t, bool isRelative = false)
        {
            // Startup turns isFromAllowed off, so From only works before the tween's first step.
            if (t == null || !t.active || !t.isFromAllowed) return t;
            // SetFrom writes the start value to the target immediately.
            t.SetFrom(isRelative);
            return t;
        }

        public static Tween OnStart(this Tween t, TweenCallback action)
        {
            if (t == null || !t.active) return t;
            // onStart fires once, at the first DoGoto that fires callbacks, and playedOnce guards
            // it.
            t.onStart = action;
            return t;
        }

        public static Tween OnUpdate(this Tween t, TweenCallback action)
        {
            if (t == null || !t.active) return t;
            t.onUpdate = action;
            return t;
        }

        // A cada loop completado.
        public static Tween OnStepComplete(this Tween t, TweenCallback action)
        {
            if (t == null || !t.active) return t;
            // This fires once for each loop crossed in a single step, so going from loop 1 to loop
            // 3 calls it twice.
            t.onStepComplete = action;
            return t;
        }

        public static Tween OnComplete(this Tween t, TweenCallback action)
        {
            if (t == null || !t.active) return t;
            // It fires only when the tween becomes complete, not on later steps while it stays
            // complete.
            t.onComplete = action;
            return t;
        }

        public static Tween OnKill(this Tween t, TweenCallback action)
        {
            if (t == null || !t.active) return t;
            t.onKill = action;
            return t;
        }

        public static Tween OnRewind(this Tween t, TweenCallback action)
        {
            if (t == null || !t.active) return t;
            t.onRewind = action;
            return t;
        }

        // ---- Sequence ----

        public static Sequence Append(this Sequence s, Tween t)
        {
            if (s == null || !s.active) return s;
            return Sequence.DoAppend(s, t);
        }

        public static Sequence Prepend(this Sequence s, Tween t)
        {
            if (s == null || !s.active) return s;
            return Sequence.DoPrepend(s, t);
        }

        // Junto com o ultimo Append/Insert (mesma posicao).
        public static Sequence Join(this Sequence s, Tween t)
        {
            if (s == null || !s.active) return s;
            return Sequence.DoJoin(s, t);
        }

        public static Sequence Insert(this Sequence s, float atPosition, Tween t)
        {
            if (s == null || !s.active) return s;
            return Sequence.DoInsert(s, t, atPosition);
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            if (s == null || !s.active) return s;
            return Sequence.DoAppendInterval(s, interval);
        }

        public static Sequence PrependInterval(this Sequence s, float interval)
        {
            if (s == null || !s.active) return s;
            return Sequence.DoPrependInterval(s, interval);
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            if (s == null || !s.active) return s;
            // The callback is inserted at the sequence's current duration, which is its present
            // end.
            return Sequence.DoInsertCallback(s, callback, s.duration);
        }

        public static Sequence PrependCallback(this Sequence s, TweenCallback callback)
        {
            if (s == null || !s.active) return s;
            return Sequence.DoPrependCallback(s, callback);
        }

        public static Sequence InsertCallback(this Sequence s, float atPosition, TweenCallback callback)
        {
            if (s == null || !s.active) return s;
            return Sequence.DoInsertCallback(s, callback, atPosition);
        }
    }
}
