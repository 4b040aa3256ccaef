/*
 * Turns elapsed time into eased progress for a tween. Evaluate divides time by duration, clamps
 * the ratio to [0,1] and switches on the Ease value to a closed-form curve. The elastic, bounce
 * and flash families call the private helpers below with that clamped ratio, while a custom ease
 * gets the raw time and duration.
 */
using UnityEngine;

namespace DG.Tweening.Core.Easing
{
    /// <summary>
    /// Avaliacao das curvas de Ease por switch.
    /// </summary>
    public static class EaseManager
    {
        private const float HalfPi = Mathf.PI * 0.5f;
        private const float TwoPi = Mathf.PI * 2f;

        /// <summary>
        /// Avalia a curva. time/duration e limitado a [0,1]; duration&lt;=0 devolve 1.
        /// overshootOrAmplitude / period: parametros das curvas elasticas/back/flash.
        /// </summary>
        public static float Evaluate(Ease easeType, EaseFunction customEase,
                                     float time, float duration, float overshootOrAmplitude, float period)
        {
            // Checked before the division, so a zero or negative duration never divides and always
            // reports the end of the curve, even for a custom ease.
            if (duration <= 0f) return 1f;
            float t = time / duration;
            if (t < 0f) t = 0f;
            else if (t > 1f) t = 1f;
            float s = overshootOrAmplitude;

            switch (easeType)
            {
                // ---- basicas ----
                case Ease.Linear: return t;
                case Ease.InSine: return 1f - Mathf.Cos(t * HalfPi);
                case Ease.OutSine: return Mathf.Sin(t * HalfPi);
                case Ease.InOutSine: return -0.5f * (Mathf.Cos(Mathf.PI * t) - 1f);
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return -t * (t - 2f);
                case Ease.InOutQuad:
                    // In-out curves double t and run the in-curve on the first half, then shift t
                    // into the second half; for t = 0.75, t becomes 1.5, then 0.5, giving -0.5 *
                    // (0.5 * -1.5 - 1) = 0.875.
                    t *= 2f;
                    if (t < 1f) return 0.5f * t * t;
                    t -= 1f;
                    return -0.5f * (t * (t - 2f) - 1f);
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: t -= 1f; return t * t * t + 1f;
                case Ease.InOutCubic:
                    t *= 2f;
                    if (t < 1f) return 0.5f * t * t * t;
                    t -= 2f;
                    return 0.5f * (t * t * t + 2f);
                case Ease.InQuart: return t * t * t * t;
                case Ease.OutQuart: t -= 1f; return -(t * t * t * t - 1f);
                case Ease.InOutQuart:
                    t *= 2f;
                    if (t < 1f) return 0.5f * t * t * t * t;
                    t -= 2f;
                    return -0.5f * (t * t * t * t - 2f);
                case Ease.InQuint: return t * t * t * t * t;
                case Ease.OutQuint: t -= 1f; return t * t * t * t * t + 1f;
                case Ease.InOutQuint:
                    t *= 2f;
                    if (t < 1f) return 0.5f * t * t * t * t * t;
                    t -= 2f;
                    return 0.5f * (t * t * t * t * t + 2f);
                // The guards pin the exact ends, since 2 to the power -10 is not zero by itself.
                case Ease.InExpo: return t <= 0f ? 0f : Mathf.Pow(2f, 10f * (t - 1f));
                case Ease.OutExpo: return t >= 1f ? 1f : 1f - Mathf.Pow(2f, -10f * t);
                case Ease.InOutExpo:
                    if (t <= 0f) return 0f;
                    if (t >= 1f) return 1f;
                    t *= 2f;
                    if (t < 1f) return 0.5f * Mathf.Pow(2f, 10f * (t - 1f));
                    return 0.5f * (2f - Mathf.Pow(2f, -10f * (t - 1f)));
                case Ease.InCirc: return -(Mathf.Sqrt(1f - t * t) - 1f);
                case Ease.OutCirc: t -= 1f; return Mathf.Sqrt(1f - t * t);
                case Ease.InOutCirc:
                    t *= 2f;
                    if (t < 1f) return -0.5f * (Mathf.Sqrt(1f - t * t) - 1f);
                    t -= 2f;
                    return 0.5f * (Mathf.Sqrt(1f - t * t) + 1f);
                // ---- elastica / back / bounce ----
                case Ease.InElastic: return InElastic(t, s, period);
                // Out and in-out elastic reuse InElastic by mirroring time and value, so one
                // helper applies the amplitude and period rules.
                case Ease.OutElastic: return 1f - InElastic(1f - t, s, period);
                case Ease.InOutElastic:
                    return t < 0.5f ? 0.5f * InElastic(t * 2f, s, period) : 1f - 0.5f * InElastic((1f - t) * 2f, s, period);
                case Ease.InBack: return t * t * ((s + 1f) * t - s);
                case Ease.OutBack: t -= 1f; return t * t * ((s + 1f) * t + s) + 1f;
                case Ease.InOutBack:
                    float i = s * 1.525f;
                    t *= 2f;
                    if (t < 1f) return 0.5f * (t * t * ((i + 1f) * t - i));
                    t -= 2f;
                    return 0.5f * (t * t * ((i + 1f) * t + i) + 2f);
                case Ease.InBounce: return 1f - OutBounce(1f - t);
                case Ease.OutBounce: return OutBounce(t);
                case Ease.InOutBounce:
                    return t < 0.5f ? 0.5f * (1f - OutBounce(1f - t * 2f)) : 0.5f * OutBounce(t * 2f - 1f) + 0.5f;
                // ---- flash: s = quantidade de piscadas; period amortece ----
                case Ease.Flash:
                case Ease.InFlash:
                case Ease.OutFlash:
                case Ease.InOutFlash:
                    return FlashEase(t, s, period, easeType);
                case Ease.INTERNAL_Zero: return 1f;
                // A null custom delegate falls back to linear t.
                case Ease.INTERNAL_Custom: return customEase != null ? customEase(time, duration, overshootOrAmplitude, period) : t;
                // Any Ease value not listed falls through to the OutQuad formula.
                default: return -t * (t - 2f); // OutQuad
            }
        }

        // period 0.3 quando <= 0; amplitude minima 1
        private static float InElastic(float t, float amplitude, float period)
        {
            if (t <= 0f) return 0f;
            if (t >= 1f) return 1f;
            // A non-positive period falls back to 0.3, and an amplitude below 1 is replaced by 1
            // with a quarter-period phase; otherwise the phase comes from asin(1/a).
            float p = period > 0f ? period : 0.3f;
            float a;
            float c;
            if (amplitude < 1f) { a = 1f; c = p / 4f; }
            else { a = amplitude; c = p / TwoPi * Mathf.Asin(1f / a); }
            // Shifting t by -1 makes the exponent 10*(t-1), so the envelope grows from about 2^-10
            // at the start to 1 at the end.
            t -= 1f;
            return -(a * Mathf.Pow(2f, 10f * t) * Mathf.Sin((t - c) * TwoPi / p));
        }

        // OutBounce — formulacao por bandas
        private static float OutBounce(float t)
        {
            // Each band is a parabola with coefficient 7.5625, which is (11/4) squared, so the
            // first reaches 1 at t = 4/11; for t = 0.5 the second band gives 7.5625 * (0.5 -
            // 6/11)^2 + 0.75 = 0.765625.
            if (t < 4f / 11f) return 7.5625f * t * t;                          // 1/2.75
            if (t < 8f / 11f) { t -= 6f / 11f; return 7.5625f * t * t + 0.75f; }
            if (t < 10f / 11f) { t -= 9f / 11f; return 7.5625f * t * t + 0.9375f; }
            t -= 21f / 22f;
            return 7.5625f * t * t + 0.984375f;
        }

        // Flash: mistura a curva base com um ping-pong; 1 em t>=1
        private static float FlashEase(float t, float flashes, float period, Ease kind)
        {
            // The flash count is rounded and kept at least 1, and pingPong rises and falls between
            // 0 and 1 as t times that count grows.
            float flashesOver = Mathf.Max(1f, Mathf.Round(flashes));   // quantidade de piscadas
            float pingPong = Mathf.PingPong(t * flashesOver, 1f);
            // The blend weight follows |period| clamped to [0,1]: period 0 keeps it at 1
            // throughout, period 1 makes it 1 - t so the flashing fades toward the end.
            float curve = Mathf.Lerp(1f, 1f - t, Mathf.Clamp01(Mathf.Abs(period)));
            float b;
            switch (kind)
            {
                case Ease.InFlash: b = t * t; break;
                case Ease.OutFlash: b = -t * (t - 2f); break;
                case Ease.InOutFlash: b = t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t); break;
                default: b = t; break;
            }
            // At most half of pingPong is mixed in; with flashes 2, period 0 and Flash at t =
            // 0.25, b = 0.25, pingPong = 0.5 and the result is 0.375.
            float s = Mathf.Lerp(b, pingPong, curve * 0.5f);
            // The end is forced to exactly 1, since the blend alone need not reach it.
            return t >= 1f ? 1f : s;
        }
    }
}
