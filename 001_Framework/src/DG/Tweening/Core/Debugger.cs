/*
 * Sends the tween engine's warnings and errors to logHook when one is set, otherwise to Unity's
 * console with a prefix. Warnings, including the safe-mode notice, are dropped when
 * DOTween.logBehaviour is ErrorsOnly, while errors are never filtered.
 */
using System;
using UnityEngine;

namespace DG.Tweening.Core
{
    public static class Debugger
    {
        internal static Action<string> logHook; // teste: captura LogError/LogWarning sem PlayMode

        internal static void LogWarning(string msg)
        {
            if (DOTween.logBehaviour == LogBehaviour.ErrorsOnly) return;
            // The hook gets a one-letter severity prefix, W or E, instead of the console text.
            if (logHook != null) logHook("W " + msg);
            else Debug.LogWarning("DOTween (substituto MinoNo): " + msg);
        }

        internal static void LogError(string msg)
        {
            if (logHook != null) logHook("E " + msg);
            else Debug.LogError("DOTween (substituto MinoNo): " + msg);
        }

        internal static void LogSafeMode(Tween t, Exception e)
        {
            if (DOTween.logBehaviour == LogBehaviour.ErrorsOnly) return;
            LogWarning("alvo ausente ou destruido; tween morto (" + e.GetType().Name + ")");
        }

        internal static void LogCallbackError(Tween t, Exception e)
        {
            LogError("erro num callback do tween: " + e);
        }
    }
}
