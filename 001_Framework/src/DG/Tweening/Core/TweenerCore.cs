/*
 * Animates one value of type T from startValue to endValue through a getter/setter pair, and hands
 * the per-type arithmetic to a TweenPlugin singleton. Startup reads the start value unless it was
 * set by hand, then caches changeValue, and ApplyTween writes start + change × eased factor on
 * each step. The Change* methods rewrite the values and, once the tween has started, recompute
 * changeValue and reapply the current position through DoGoto. From has to come before Startup,
 * because Startup turns isFromAllowed off.
 */
using System;
using DG.Tweening.Core.Easing;
using UnityEngine;

namespace DG.Tweening.Core
{
    /// <summary>
    /// Tweener concreto: anima um valor T lido pelo getter e escrito pelo setter, de startValue ate endValue.
    /// The per-type arithmetic comes from a plugin (float, Vector3, Color).
    /// </summary>
    public sealed class TweenerCore<T> : Tweener
    {
        internal T startValue;
        internal T endValue;
        internal T changeValue;
        internal DOGetter<T> getter;
        internal DOSetter<T> setter;
        /// <summary>
        /// This plugin is stateless. FloatPlugin, Vector3Plugin and ColorPlugin each expose one
        /// shared instance that every tween of that type uses.
        /// </summary>
        private readonly TweenPlugin<T> plugin;

        internal TweenerCore(TweenPlugin<T> plugin)
        {
            this.plugin = plugin;
            this.tweenType = TweenType.Tweener;
            // Reset clears the getter and setter, so the caller (DOTween.ApplyTo) must assign them
            // after construction.
            this.Reset();
        }

        internal override void Reset()
        {
            base.Reset();
            startValue = endValue = changeValue = default(T);
            getter = null;
            setter = null;
        }

        /// <summary>
        /// This only checks that the getter can still be called without throwing. A null getter
        /// also fails here, because invoking it throws.
        /// </summary>
        internal override bool Validate()
        {
            try
            {
                getter();
            }
            catch
            {
                return false;
            }
            return true;
        }

        internal override bool Startup()
        {
            // O valor inicial e lido quando o tween comeca (depois do delay), salvo se ja foi dado.
            if (!hasManuallySetStartValue)
            {
                try
                {
                    startValue = getter();
                }
                catch (Exception e)
                {
                    Debugger.LogSafeMode(this, e);
                    return false;
                }
            }
            // changeValue is cached once, so each step needs only one Evaluate. Anything that
            // moves the start or end value afterwards must recompute it, as Changed does.
            changeValue = plugin.Subtract(endValue, startValue);
            // From is refused from here on, because the start value has already been taken.
            isFromAllowed = false;
            startupDone = true;
            return true;
        }

        internal override void ApplyTween(float loopPosition, int loopIndex, bool inverse, bool fireCallbacks)
        {
            // Yoyo going back runs the same curve from the other end.
            float position = inverse ? duration - loopPosition : loopPosition;
            // With duration 2, an inverse step at loopPosition 0.5 is evaluated at position 1.5,
            // so the eased factor comes from the far end of the same curve.
            float eased = EaseManager.Evaluate(easeType, customEase, position, duration, easeOvershootOrAmplitude, easePeriod);
            // incremental: cada loop comeca onde o anterior terminou
            T from = loopType == LoopType.Incremental ? plugin.Evaluate(startValue, changeValue, loopIndex) : startValue;
            // Incremental example: start 0, change 10 and loopIndex 2 give from = 20, and eased
            // 0.5 then writes 25. Other loop types always start from startValue.
            setter(plugin.Evaluate(from, changeValue, eased));
        }

        internal override Tweener SetFrom(bool relative)
        {
            // O valor atual vira o destino; endValue (ou atual + endValue) vira a origem, aplicada ja.
            T current = getter();
            // Relative example: current 5 and endValue 3 give startValue 8, and the tween then
            // runs back to 5.
            startValue = relative ? plugin.Add(current, endValue) : endValue;
            endValue = current;
            hasManuallySetStartValue = true;
            // The target jumps to the From value at once rather than at the first update.
            setter(startValue);
            return this;
        }

        public override Tweener ChangeStartValue(object newStartValue, float newDuration = -1)
        {
            startValue = Cast(newStartValue);
            hasManuallySetStartValue = true;
            return Changed(newDuration);
        }

        public override Tweener ChangeEndValue(object newEndValue, float newDuration = -1, bool snapStartValue = false)
        {
            endValue = Cast(newEndValue);
            // snap: recomeca do valor atual do alvo
            if (snapStartValue && startupDone) startValue = getter();
            return Changed(newDuration);
        }

        public override Tweener ChangeEndValue(object newEndValue, bool snapStartValue)
        {
            return ChangeEndValue(newEndValue, -1, snapStartValue);
        }

        public override Tweener ChangeValues(object newStartValue, object newEndValue, float newDuration = -1)
        {
            startValue = Cast(newStartValue);
            endValue = Cast(newEndValue);
            hasManuallySetStartValue = true;
            return Changed(newDuration);
        }

        // Aplica a mudanca: nova duracao se > 0, e um tween ja iniciado e reaplicado na posicao atual.
        private Tweener Changed(float newDuration)
        {
            // A newDuration of 0 or below, including the default -1, keeps the current duration.
            if (newDuration > 0f) duration = newDuration;
            if (startupDone)
            {
                changeValue = plugin.Subtract(endValue, startValue);
                // The tween is reapplied at fullPosition without callbacks, so the target shows
                // the new values at once. Before startup nothing is applied, and Startup computes
                // changeValue later while keeping a hand-set start.
                DoGoto(this, fullPosition, false);
            }
            return this;
        }

        // Lua passa numeros como double.
        private static T Cast(object value)
        {
            // A boxed T is unboxed directly. Anything else goes through Convert.ChangeType, so a
            // double 3.0 becomes float 3, and a value that cannot convert to T throws.
            return value is T v ? v : (T)Convert.ChangeType(value, typeof(T));
        }
    }

    /// <summary>
    /// Arithmetic contract for one value type. Each subclass applies the operation per component.
    /// </summary>
    internal abstract class TweenPlugin<T>
    {
        internal abstract T Add(T a, T b);
        internal abstract T Subtract(T a, T b);
        // start + change * factor
        internal abstract T Evaluate(T start, T change, float factor);
    }

    internal sealed class FloatPlugin : TweenPlugin<float>
    {
        internal static readonly FloatPlugin instance = new FloatPlugin();
        internal override float Add(float a, float b) { return a + b; }
        internal override float Subtract(float a, float b) { return a - b; }
        internal override float Evaluate(float start, float change, float factor) { return start + change * factor; }
    }

    internal sealed class Vector3Plugin : TweenPlugin<Vector3>
    {
        internal static readonly Vector3Plugin instance = new Vector3Plugin();
        internal override Vector3 Add(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        internal override Vector3 Subtract(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        internal override Vector3 Evaluate(Vector3 start, Vector3 change, float factor)
        {
            return new Vector3(start.x + change.x * factor, start.y + change.y * factor, start.z + change.z * factor);
        }
    }

    internal sealed class ColorPlugin : TweenPlugin<Color>
    {
        internal static readonly ColorPlugin instance = new ColorPlugin();
        /// <summary>
        /// Components are not clamped, so Add and Evaluate can go below 0 or above 1.
        /// </summary>
        internal override Color Add(Color a, Color b) { return new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a); }
        internal override Color Subtract(Color a, Color b) { return new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a); }
        internal override Color Evaluate(Color start, Color change, float factor)
        {
            return new Color(start.r + change.r * factor, start.g + change.g * factor, start.b + change.b * factor, start.a + change.a * factor);
        }
    }
}
