using System.Collections.Generic;

namespace DG.Tweening.Core
{
    /// <summary>
    /// Conjunto de tweens ativos com atualizacao por tipo de updateType.
    /// </summary>
    internal static class TweenManager
    {
        /// <summary>
        /// Holds tweens in the order they were added. Update walks a copy, never this list
        /// directly.
        /// </summary>
        internal static readonly List<Tween> activeTweens = new List<Tween>(256);
        private static readonly List<Tween> _snapshot = new List<Tween>(256);

        // executando um lote de Update: Add/Remove durante a iteracao operam num snapshot
        internal static bool isUpdating;

        internal static void AddActive(Tween t)
        {
            t.active = true;
            activeTweens.Add(t);
        }

        internal static void RemoveActive(Tween t)
        {
            activeTweens.Remove(t);
        }

        /// <param name="updateType">Corte do frame (Update/Fixed/Late/Manual).</param>
        /// <param name="deltaTime">Tempo do frame.</param>
        /// <param name="independentTime">Tempo independente (realtime).</param>
        internal static void Update(UpdateType updateType, float deltaTime, float independentTime)
        {
            if (activeTweens.Count == 0) return;

            // Iterate a snapshot so callbacks that add or remove tweens cannot shift the loop.
            // Tweens added during this pass are first updated on the next call.
            isUpdating = true;
            _snapshot.Clear();
            _snapshot.AddRange(activeTweens);
            try
            {
                for (int i = 0; i < _snapshot.Count; i++)
                {
                    Tween t = _snapshot[i];
                    // active is checked again because an earlier tween's callback may have
                    // despawned this one. Sequenced tweens are skipped here.
                    if (!t.active || t.isSequenced || t.updateType != updateType || !t.isPlaying) continue;

                    // Example: deltaTime 0.02 and timeScale 0.5 give dt 0.01.
                    float dt = (t.isIndependentUpdate ? independentTime : deltaTime) * t.timeScale;
                    if (UpdateTween(t, dt)) Despawn(t);
                }
            }
            finally
            {
                // Runs even if a tween throws, so the flag and the snapshot never stay set.
                isUpdating = false;
                _snapshot.Clear();
            }
        }

        /// <summary>
        /// Avanca um tween em dt (ja multiplicado pelo timeScale do tween). Devolve true se o tween deve morrer.
        /// </summary>
        internal static bool UpdateTween(Tween t, float dt)
        {
            // delay: o tween so comeca depois de consumido o delay
            if (!t.delayComplete)
            {
                if (t.isBackwards) return false; // em reversao o delay nao conta
                t.elapsedDelay += dt;
                if (t.elapsedDelay < t.delay) return false; // ainda em delay
                // Example: delay 1, elapsedDelay 0.9, dt 0.3 gives 1.2, so 0.2 is carried into the
                // tween and elapsedDelay is clamped to 1.
                dt = t.elapsedDelay - t.delay; // o excedente entra no tween
                t.elapsedDelay = t.delay;
                t.delayComplete = true;
                if (!t.startupDone)
                {
                    if (!t.Startup()) return true; // startup falhou -> mata
                }
            }

            float cur = t.FullElapsed();
            float to = t.isBackwards ? cur - dt : cur + dt;
            // Callbacks inside DoGoto may despawn the tween, which is why the rewind check below
            // tests active again.
            if (Tween.DoGoto(t, to, true)) return true; // o goto pediu para matar o tween

            // reversao chegou ao inicio do tween -> pausa, fica vivo (re-tocavel)
            if (t.active && t.isBackwards && to <= 0f)
            {
                t.isPlaying = false;
                if (t.onRewind != null) Tween.OnTweenCallback(t.onRewind, t);
            }
            return false;
        }

        /// <param name="complete">Completa antes de matar (KillComplete) em vez de so matar no lugar.</param>
        internal static void Despawn(Tween t, bool complete = false)
        {
            if (!t.active) return;
            // The jump to full duration happens only when loops is positive and the tween is not
            // already complete. Otherwise the tween is killed where it stands.
            if (complete && !t.isComplete && t.loops > 0) Tween.DoGoto(t, t.FullDuration(), true);
            if (!t.active) return; // o onComplete pode ter matado o tween

            // Flags are cleared before onKill, so a callback that despawns the same tween again
            // returns at the first check.
            t.active = false;
            t.isPlaying = false;
            activeTweens.Remove(t);
            if (t is Sequence seq) seq.KillChildren();
            if (t.onKill != null) Tween.OnTweenCallback(t.onKill, t);
        }

        internal static bool Matches(Tween t, object targetOrId)
        {
            // A null filter matches nothing, not even tweens whose target or id is null.
            if (targetOrId == null) return false;
            if (t.target == targetOrId || t.id == targetOrId) return true;
            // Equals catches ids that are equal values but distinct objects, such as boxed
            // numbers, where the reference test above fails.
            return t.id != null && t.id.Equals(targetOrId);
        }

        /// <summary>
        /// Aplica op a cada tween principal ativo que bate no filtro (all: todos; senao alvo OU id).
        /// Retorna a contagem de tweens para os quais op devolveu true.
        /// </summary>
        internal static int Filtered(object targetOrId, bool all, System.Func<Tween, bool> op)
        {
            int count = 0;
            // A fresh copy on each call, since op may kill tweens and change activeTweens.
            var snap = new List<Tween>(activeTweens); // snapshot: op pode matar tweens
            for (int i = 0; i < snap.Count; i++)
            {
                Tween t = snap[i];
                if (!t.active || t.isSequenced) continue;
                if (!all && !Matches(t, targetOrId)) continue;
                if (op(t)) count++;
            }
            return count;
        }

        /// <summary>Filtro por alvo E id (ambos podem ser null).</summary>
        internal static int Filtered(object target, object id, System.Func<Tween, bool> op)
        {
            int count = 0;
            var snap = new List<Tween>(activeTweens);
            for (int i = 0; i < snap.Count; i++)
            {
                Tween t = snap[i];
                // Target is compared by reference only. A null target matches only tweens without
                // a target.
                if (!t.active || t.isSequenced || t.target != target) continue;
                // A null id matches only tweens whose id is null.
                if (!(t.id == id || (t.id != null && t.id.Equals(id)))) continue;
                if (op(t)) count++;
            }
            return count;
        }
    }
}
