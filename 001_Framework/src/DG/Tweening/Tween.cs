using System;
using DG.Tweening.Core;

namespace DG.Tweening
{
    /// <summary>
    /// Base de todo tween (Tweener e Sequence): estado, tempo e callbacks.
    /// The position kept here runs over all loops and leaves the delay out; DoGoto moves it.
    /// </summary>
    public abstract class Tween : ABSSequentiable
    {
        internal object id;
        internal object target;
        internal float timeScale;
        internal bool isBackwards;
        internal UpdateType updateType;
        internal bool isIndependentUpdate;

        internal TweenCallback onUpdate;
        internal TweenCallback onStepComplete;
        internal TweenCallback onComplete;
        internal TweenCallback onKill;
        internal TweenCallback onRewind;

        internal bool isSequenced;       // dirigido por uma Sequence, nao pelo TweenManager
        internal Sequence sequenceParent;
        internal bool active;            // vivo (morre no Despawn/Kill)
        internal bool isPlaying;
        internal bool isComplete;
        internal bool autoKill;

        internal float duration;         // de um loop
        internal int loops;              // -1 = infinito
        internal LoopType loopType;
        internal float delay;
        internal bool delayComplete;
        internal float elapsedDelay;

        internal Ease easeType;
        internal EaseFunction customEase;
        internal float easeOvershootOrAmplitude;
        internal float easePeriod;

        internal bool startupDone;
        internal bool playedOnce;        // onStart ja disparou
        internal float fullPosition;     // tempo percorrido somando os loops, sem o delay
        internal int completedLoops;

        internal Tween() { }

        internal virtual void Reset()
        {
            id = null;
            target = null;
            timeScale = 1f;
            isBackwards = false;
            updateType = DOTween.defaultUpdateType;
            isIndependentUpdate = DOTween.defaultTimeScaleIndependent;
            onStart = onUpdate = onStepComplete = onComplete = onKill = onRewind = null;
            isSequenced = false;
            sequenceParent = null;
            isPlaying = false;
            isComplete = false;
            autoKill = DOTween.defaultAutoKill;
            duration = 0f;
            loops = 1;
            loopType = DOTween.defaultLoopType;
            delay = 0f;
            delayComplete = true;
            elapsedDelay = 0f;
            easeType = DOTween.defaultEaseType;
            customEase = null;
            easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
            easePeriod = DOTween.defaultEasePeriod;
            startupDone = false;
            playedOnce = false;
            fullPosition = 0f;
            completedLoops = 0;
            sequencedPosition = sequencedEndPosition = 0f;
        }

        internal abstract bool Validate();

        // Prepara o tween na primeira vez que ele anda (le o valor inicial etc.). false = falhou, mata.
        internal abstract bool Startup();

        // Aplica o estado numa posicao de um loop; inverse = volta do yoyo.
        internal abstract void ApplyTween(float loopPosition, int loopIndex, bool inverse, bool fireCallbacks);

        internal float FullDuration()
        {
            return loops < 0 ? float.PositiveInfinity : duration * loops;
        }

        internal float FullElapsed()
        {
            return fullPosition;
        }

        /// <summary>
        /// Leva o tween a uma posicao (todos os loops, sem o delay) e aplica. Devolve true se o tween
        /// deve morrer: startup ou aplicacao falhou, ou completou com autoKill.
        /// </summary>
        internal static bool DoGoto(Tween t, float toPosition, bool fireCallbacks)
        {
            if (!t.startupDone && !t.Startup()) return true;
            if (!t.playedOnce && fireCallbacks)
            {
                t.playedOnce = true;
                if (t.onStart != null) OnTweenCallback(t.onStart, t);
                if (!t.active) return true;
            }

            int prevCompletedLoops = t.completedLoops;
            bool wasComplete = t.isComplete;
            if (toPosition < 0f) toPosition = 0f;
            // Loops infinitos nunca completam.
            bool complete = t.loops >= 0 && toPosition >= t.FullDuration();
            if (complete) toPosition = t.FullDuration();

            // At the end the last loop is kept at its end position instead of a next loop at 0.
            int loopIndex;
            float loopPosition;
            if (complete) { loopIndex = t.loops > 0 ? t.loops - 1 : 0; loopPosition = t.duration; }
            else if (t.duration <= 0f) { loopIndex = 0; loopPosition = 0f; }
            else
            {
                loopIndex = (int)(toPosition / t.duration);
                loopPosition = toPosition - loopIndex * t.duration;
            }

            t.fullPosition = toPosition;
            t.completedLoops = complete ? t.loops : loopIndex;
            t.isComplete = complete;
            bool inverse = t.loopType == LoopType.Yoyo && (loopIndex & 1) == 1;
            try
            {
                t.ApplyTween(loopPosition, loopIndex, inverse, fireCallbacks);
            }
            catch (Exception e)
            {
                // alvo destruido ou setter quebrado: o tween morre
                Debugger.LogSafeMode(t, e);
                return true;
            }
            if (!t.active) return true;

            if (fireCallbacks)
            {
                if (t.onUpdate != null) OnTweenCallback(t.onUpdate, t);
                for (int i = prevCompletedLoops; i < t.completedLoops && t.active; i++)
                {
                    if (t.onStepComplete != null) OnTweenCallback(t.onStepComplete, t);
                }
                if (complete && !wasComplete && t.active && t.onComplete != null) OnTweenCallback(t.onComplete, t);
                if (!t.active) return true;
            }

            if (!complete || t.isSequenced) return false;
            // Completo: para; morre se autoKill, senao fica pausado para Restart.
            t.isPlaying = false;
            return t.autoKill;
        }

        // Chama um callback; uma excecao dele e registrada e nao derruba o update.
        internal static bool OnTweenCallback(TweenCallback callback, Tween t)
        {
            try
            {
                callback();
            }
            catch (Exception e)
            {
                Debugger.LogCallbackError(t, e);
                return false;
            }
            return true;
        }
    }
}
