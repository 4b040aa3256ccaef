/*
 * Sequence lays child tweens and callbacks out on one timeline and plays them as a single tween.
 * Insert, Append, Join and Prepend adopt a child and record its start and end positions. They keep
 * _sequencedObjs ordered by start and grow duration to the latest end. ApplyTween maps each loop
 * position to a sequence time, settles loop boundaries, then calls Advance, which seeks every
 * child with DoGoto and fires callbacks crossed while moving forward. Tweener is the abstract base
 * for value tweens, with two flags that Reset clears.
 */
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Core.Enums;
using DG.Tweening.Core.Easing;
using DG.Tweening.Plugins.Options;
using UnityEngine;

#pragma warning disable 1591

namespace DG.Tweening
{
    public abstract class Tweener : Tween
    {
        // Indica se o usuário definiu um valor inicial manualmente
        internal bool hasManuallySetStartValue;

        public abstract Tweener ChangeStartValue(object newStartValue, float newDuration = -1);
        public abstract Tweener ChangeEndValue(object newEndValue, float newDuration = -1, bool snapStartValue = false);
        public abstract Tweener ChangeEndValue(object newEndValue, bool snapStartValue);
        public abstract Tweener ChangeValues(object newStartValue, object newEndValue, float newDuration = -1);

        /// <summary>Converte o target em origem (relative:false) ou deslocamento (relative:true).</summary>
        internal abstract Tweener SetFrom(bool relative);
        /// <summary>
        /// Starts true and is set back to true by every Reset, together with
        /// hasManuallySetStartValue.
        /// </summary>
        internal bool isFromAllowed = true;

        internal Tweener() { }

        /// <summary>
        /// Runs the base reset first, then clears the Tweener flags, so a recycled tweener keeps no
        /// manual start value from its last use.
        /// </summary>
        internal override void Reset()
        {
            base.Reset();
            hasManuallySetStartValue = false;
            isFromAllowed = true;
        }
    }

    public sealed class Sequence : Tween
    {
        /// <summary>
        /// Holds only adopted tweens and is used by Validate and KillChildren; _sequencedObjs also
        /// holds callbacks and is the play order, sorted by sequencedPosition.
        /// </summary>
        internal readonly List<Tween> sequencedTweens = new List<Tween>();
        private readonly List<DG.Tweening.Core.ABSSequentiable> _sequencedObjs =
            new List<DG.Tweening.Core.ABSSequentiable>();
        /// <summary>
        /// The position Join reuses: set by Insert and Append, to the old duration by
        /// AppendInterval, and to 0 by both Prepend methods.
        /// </summary>
        internal float lastTweenInsertTime;
        /// <summary>
        /// _lastTime, _lastLoopIndex and _lastInverse record where the previous ApplyTween call
        /// left the timeline; _startedLoop records whether callbacks at or before 0 already fired
        /// in the current loop.
        /// </summary>
        private float _lastTime;
        private int _lastLoopIndex;
        private bool _lastInverse;
        private bool _startedLoop;

        internal Sequence()
        {
            this.tweenType = TweenType.Sequence;
            // Reset here gives a new sequence the same cleared state as a recycled one, including
            // linear easing.
            this.Reset();
        }

        internal override void Reset()
        {
            base.Reset();
            this.easeType = Ease.Linear;
            this.sequencedTweens.Clear();
            this._sequencedObjs.Clear();
            this.lastTweenInsertTime = 0.0f;
            this._lastTime = 0.0f;
            this._lastLoopIndex = 0;
            this._lastInverse = false;
            this._startedLoop = false;
        }

        internal override bool Validate()
        {
            // One invalid child makes the whole sequence invalid.
            for (int index = 0; index < this.sequencedTweens.Count; ++index)
            {
                if (!this.sequencedTweens[index].Validate())
                    return false;
            }
            return true;
        }

        internal override bool Startup()
        {
            // Filhos são inicializados individualmente quando chega a vez de cada um
            // (DoGoto ao atravessar o playhead).
            this.startupDone = true;
            return true;
        }

        private static float ChildSpan(Tween t)
        {
            // Example: delay 0.5, duration 2, loops 3 gives 0.5 + 2 * 3 = 6.5; an infinite child
            // counts as a single loop.
            int loops = t.loops < 0 ? 1 : t.loops; // loops<0 (infinito) ocupa um span
            return t.delay + t.duration * loops;
        }

        private bool CanAdd(Tween t, string op)
        {
            // Rejects null or inactive tweens, tweens already owned by a sequence, and the
            // sequence itself; only the first two cases log a warning.
            if (t == null || !t.active)
            {
                Core.Debugger.LogWarning(op + ": tween nulo ou morto");
                return false;
            }
            if (t.isSequenced)
            {
                Core.Debugger.LogWarning(op + ": o tween ja esta numa Sequence");
                return false;
            }
            if (ReferenceEquals(t, this)) return false;
            return true; // nested: uma Sequence filha tambem entra
        }

        private void Adopt(Tween t)
        {
            // Leaving the manager's active set means the child is driven only by this sequence;
            // clamping infinite loops to 1 matches the span ChildSpan gave it.
            Core.TweenManager.RemoveActive(t);
            t.isSequenced = true;
            t.sequenceParent = this;
            t.isPlaying = false;
            if (t.loops < 0) t.loops = 1;
            this.sequencedTweens.Add(t);
        }

        // Insere mantendo a lista ordenada por sequencedPosition (estavel:
        // iguais ficam na ordem de insercao, como join adjacente ao append).
        private void InsertSorted(DG.Tweening.Core.ABSSequentiable o)
        {
            // Scans back from the end and stops at the first entry whose position is not greater.
            // Equal positions therefore stay in insertion order. Example: positions [0, 1, 1, 3]
            // plus a new 1 inserts at index 3.
            int i = this._sequencedObjs.Count;
            while (i > 0 && this._sequencedObjs[i - 1].sequencedPosition > o.sequencedPosition) i--;
            this._sequencedObjs.Insert(i, o);
            // Duration only grows, so inserting before the current end never shortens the
            // sequence.
            if (o.sequencedEndPosition > this.duration) this.duration = o.sequencedEndPosition;
        }

        internal static Sequence DoInsert(Sequence s, Tween t, float atPosition)
        {
            if (!s.CanAdd(t, "Insert")) return s;
            s.Adopt(t);
            s.lastTweenInsertTime = atPosition;
            t.sequencedPosition = atPosition;
            t.sequencedEndPosition = atPosition + ChildSpan(t);
            s.InsertSorted(t);
            return s;
        }

        internal static Sequence DoAppend(Sequence s, Tween t)
        {
            if (!s.CanAdd(t, "Append")) return s;
            // Appending at the current duration places the child after any trailing interval.
            float at = s.duration;
            s.lastTweenInsertTime = at;
            return DoInsert(s, t, at);
        }

        internal static Sequence DoJoin(Sequence s, Tween t)
        {
            if (!s.CanAdd(t, "Join")) return s;
            // Joining uses lastTweenInsertTime, so the child starts with the previously appended
            // or inserted one.
            return DoInsert(s, t, s.lastTweenInsertTime);
        }

        internal static Sequence DoPrepend(Sequence s, Tween t)
        {
            if (!s.CanAdd(t, "Prepend")) return s;
            // Every existing object moves right by the new child's span before it goes in at index
            // 0. Example: a child at 0..2 plus a prepended span of 1 becomes 1..3, and duration
            // becomes 3.
            s.Shift(ChildSpan(t));
            s.lastTweenInsertTime = 0f;
            s.Adopt(t);
            t.sequencedPosition = 0f;
            t.sequencedEndPosition = ChildSpan(t);
            // Index 0 keeps the list sorted, because after the shift nothing else starts before
            // this child's position of 0.
            s._sequencedObjs.Insert(0, t);
            return s;
        }

        private void Shift(float by)
        {
            for (int i = 0; i < this._sequencedObjs.Count; i++)
            {
                // Callbacks move along with tweens, because both are ABSSequentiable entries in
                // the same list.
                this._sequencedObjs[i].sequencedPosition += by;
                this._sequencedObjs[i].sequencedEndPosition += by;
            }
            this.duration += by;
        }

        internal static Sequence DoAppendInterval(Sequence s, float interval)
        {
            s.lastTweenInsertTime = s.duration;
            // No object is added; Append after this starts after the gap.
            s.duration += interval; // espaco vazio = apenas duracao
            return s;
        }

        internal static Sequence DoPrependInterval(Sequence s, float interval)
        {
            s.Shift(interval);
            s.lastTweenInsertTime = 0f;
            return s;
        }

        internal static Sequence DoInsertCallback(Sequence s, TweenCallback callback, float atPosition)
        {
            // A null callback is ignored. Adding a callback leaves lastTweenInsertTime unchanged,
            // so Join still follows the last tween.
            if (callback == null) return s;
            s.InsertSorted(new DG.Tweening.Core.SequenceCallback(atPosition, callback));
            return s;
        }

        internal static Sequence DoPrependCallback(Sequence s, TweenCallback callback)
        {
            if (callback == null) return s;
            // Placed at 0 and first in order without shifting anything, so it fires together with
            // whatever already starts at 0.
            s._sequencedObjs.Insert(0, new DG.Tweening.Core.SequenceCallback(0f, callback));
            return s;
        }

        internal override void ApplyTween(float loopPosition, int loopIndex, bool inverse, bool fireCallbacks)
        {
            // Example: duration 4, loopPosition 1 and inverse give a sequence time of 3.
            // Non-linear easing then scales the evaluated result by duration.
            float from = inverse ? this.duration - loopPosition : loopPosition;
            if (this.easeType != Ease.Linear && this.duration > 0f)
            {
                from = DG.Tweening.Core.Easing.EaseManager.Evaluate(this.easeType, this.customEase, from,
                    this.duration, this.easeOvershootOrAmplitude, this.easePeriod) * this.duration;
            }

            if (loopIndex != this._lastLoopIndex)
            {
                if (this.loopType == LoopType.Yoyo)
                {
                    // ida-e-volta: o passo até a borda daquele loop corresponde
                    // ao sentido com que foi percorrido
                    float edge = this._lastInverse ? 0f : this.duration;
                    this.Advance(this._lastTime, edge, fireCallbacks, !this._lastInverse);
                    this._lastTime = edge;
                }
                else
                {
                    bool forward = loopIndex > this._lastLoopIndex;
                    // Other loop types run the old loop out to its far edge. Each started child is
                    // then reset to its start (forward) or full duration, last child first, so the
                    // next loop plays them again.
                    this.Advance(this._lastTime, forward ? this.duration : 0f, fireCallbacks, forward);
                    // reseta o estado dos filhos já executados (ordem reversa)
                    for (int i = this._sequencedObjs.Count - 1; i >= 0; i--)
                    {
                        if (this._sequencedObjs[i] is Tween child && child.startupDone)
                            Tween.DoGoto(child, forward ? 0f : child.FullDuration(), false);
                    }

                    this._lastTime = forward ? 0f : this.duration;
                    this._startedLoop = false;
                }

                this._lastLoopIndex = loopIndex;
            }

            this._lastInverse = inverse;
            // atEnd is passed when the loop position has reached duration, so a move that ends at
            // 0 can still fire callbacks at 0.
            this.Advance(this._lastTime, from, fireCallbacks, loopPosition >= this.duration);
            this._lastTime = from;
        }

        /// <summary>
        /// Avança/retrocede por todos os filhos no intervalo (from, to].
        /// </summary>
        private void Advance(float from, float to, bool fireCallbacks, bool atEnd)
        {
            // Forward moves visit children in ascending start order and backward moves in
            // descending order, so overlapping children settle in timeline order.
            bool forward = to >= from;
            int count = this._sequencedObjs.Count;
            for (int c = 0; c < count; c++)
            {
                // Exits at once if a callback fired during this pass killed the sequence.
                if (!this.active) return; // um callback pode dar Kill na sequence
                int i = forward ? c : count - 1 - c;
                // Skips indices that a callback has removed from the list during this pass.
                if (i >= this._sequencedObjs.Count) continue;
                DG.Tweening.Core.ABSSequentiable o = this._sequencedObjs[i];
                if (o.tweenType == TweenType.Callback)
                {
                    if (fireCallbacks && forward)
                    {
                        float cp = o.sequencedPosition;
                        // A callback fires when its position lies in (from, to]. Example: from 1
                        // to 2 fires one at 2 but not one at 1. A callback at or before 0 fires
                        // once, on the loop's first forward step.
                        if (((from < cp && cp <= to) || (cp <= 0f && !this._startedLoop && (to > 0f || atEnd))) && o.onStart != null)
                            Tween.OnTweenCallback(o.onStart, this);
                    }
                    continue;
                }

                Tween t = (Tween)o;
                float localPosition = t.sequencedPosition;
                // Converts sequence time to the child's local time. Example: start 2, delay 0.5,
                // to 3 gives 0.5, which is then clamped to 0..FullDuration.
                float newPos = to - localPosition - t.delay;
                if (forward)
                {
                    // Forward moves skip children not yet reached that never started; backward
                    // moves skip any child that never started.
                    if (to < localPosition + t.delay && !t.startupDone) continue;
                }
                else
                {
                    if (!t.startupDone) continue;
                }

                float fd = t.FullDuration();
                if (newPos < 0f) newPos = 0f;
                if (newPos > fd) newPos = fd;
                // Skips children already at the target position, so no needless seek or callback
                // happens.
                if (t.startupDone && Mathf.Approximately(t.FullElapsed(), newPos)) continue;
                Tween.DoGoto(t, newPos, fireCallbacks);
            }
            // The first forward move beyond 0, or reaching the end, marks the loop as started, so
            // callbacks at 0 do not fire again.
            if (forward && (to > 0f || atEnd)) this._startedLoop = true;
        }

        /// <summary>
        /// Kills nested sequences depth-first and marks each child inactive before its onKill runs.
        /// Children that are already inactive are skipped, and none are removed from the lists.
        /// </summary>
        internal void KillChildren()
        {
            for (int i = 0; i < this.sequencedTweens.Count; i++)
            {
                Tween t = this.sequencedTweens[i];
                if (!t.active) continue;
                (t as Sequence)?.KillChildren();
                t.active = false;
                if (t.onKill != null) Tween.OnTweenCallback(t.onKill, t);
            }
        }
    }
}
