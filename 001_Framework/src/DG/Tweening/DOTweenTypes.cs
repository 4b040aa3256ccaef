/*
 * Declares the shared enums and delegate types of the tweening namespace and its Core
 * sub-namespace. None of them holds logic. The Core getter returns a T and the setter takes a T,
 * so a value can be read and written through a pair of callbacks.
 */
using System;

namespace DG.Tweening
{
    public enum AutoPlay
    {
        None = 0,
        AutoPlaySequences = 1,
        AutoPlayTweeners = 2,
        /// <summary>
        /// All is 3, which is the numeric OR of AutoPlaySequences (1) and AutoPlayTweeners (2),
        /// even though this enum has no [Flags] attribute.
        /// </summary>
        All = 3,
    }

    /// <summary>
    /// Because of [Flags], members combine by bitwise OR. The axis bits start at 2 and 1 is left
    /// unused, so X|Y is 6 and X|Y|Z|W is 30.
    /// </summary>
    [Flags]
    public enum AxisConstraint
    {
        None = 0,
        X = 2,
        Y = 4,
        Z = 8,
        W = 16,
    }

    /// <summary>
    /// Signature for a custom easing curve: it receives the elapsed time, the total duration and
    /// two shaping values, and returns the eased value as a float.
    /// </summary>
    public delegate float EaseFunction(float time, float duration, float overshootOrAmplitude, float period);

    public interface IDOTweenInit
    {
        IDOTweenInit SetCapacity(int tweenersCapacity, int sequencesCapacity);
    }

    public enum LogBehaviour
    {
        Default = 0,
        Verbose = 1,
        ErrorsOnly = 2,
    }

    public enum LoopType
    {
        Restart = 0,
        Yoyo = 1,
        Incremental = 2,
    }

    public enum PathMode
    {
        Ignore = 0,
        Full3D = 1,
        TopDown2D = 2,
        Sidescroller2D = 3,
    }

    public enum PathType
    {
        Linear = 0,
        CatmullRom = 1,
    }

    public enum RotateMode
    {
        Fast = 0,
        FastBeyond360 = 1,
        WorldAxisAdd = 2,
        LocalAxisAdd = 3,
    }

    public enum ScrambleMode
    {
        None = 0,
        All = 1,
        Uppercase = 2,
        Lowercase = 3,
        Numerals = 4,
        Custom = 5,
    }

    public delegate void TweenCallback();

    /// <summary>
    /// T is contravariant (in), so a callback that takes a base type can be used where one taking a
    /// derived type is expected.
    /// </summary>
    public delegate void TweenCallback<in T>(T value);

    public enum TweenType
    {
        Tweener = 0,
        Sequence = 1,
        Callback = 2,
    }

    public enum UpdateType
    {
        Normal = 0,
        Late = 1,
        Fixed = 2,
    }
}

namespace DG.Tweening.Core
{
    /// <summary>
    /// The getter is covariant (out) and the setter contravariant (in), so each can be assigned
    /// across compatible reference types.
    /// </summary>
    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);

    public enum DOTweenAnimationType
    {
        None = 0,
        Move = 1,
        LocalMove = 2,
        Rotate = 3,
        LocalRotate = 4,
        Scale = 5,
        Color = 6,
        Fade = 7,
        Text = 8,
        PunchPosition = 9,
        PunchRotation = 10,
        PunchScale = 11,
        ShakePosition = 12,
        ShakeRotation = 13,
        ShakeScale = 14,
        CameraAspect = 15,
        CameraBackgroundColor = 16,
        CameraFieldOfView = 17,
        CameraOrthoSize = 18,
        CameraPixelRect = 19,
        CameraRect = 20,
        UIWidthHeight = 21,
    }
}
