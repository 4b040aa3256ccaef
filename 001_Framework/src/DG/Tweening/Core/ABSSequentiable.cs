namespace DG.Tweening.Core
{
    public abstract class ABSSequentiable
    {
        internal TweenType tweenType;
        internal float sequencedPosition;    // posicao inicial de um tween na sequencia
        internal float sequencedEndPosition; // posicao final de um tween na sequencia
        internal TweenCallback onStart;
    }

    internal sealed class SequenceCallback : ABSSequentiable
    {
        public SequenceCallback(float atPosition, TweenCallback callback)
        {
            tweenType = TweenType.Callback;
            // A callback occupies a single instant, so its start and end are equal. onStart holds
            // the callback fired there.
            sequencedPosition = sequencedEndPosition = atPosition;
            onStart = callback;
        }
    }
}
