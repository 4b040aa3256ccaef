/*
 * Binds the Bézier line effects under two hand parents so each runs from its hand transform to a
 * shared target, and each frame moves three marker effects onto those same transforms. Update does
 * nothing until InitEffect has set all three ends.
 */
using UnityEngine;

namespace Framework
{
    public class EffectLineRendererBezierManager : MonoBehaviour
    {
        public Transform leftHandEffect; 
        public Transform rightHandEffect; 
        public Transform targetEffect; 

        public Transform leftHandTransParent;
        public Transform rightHandTransParent;

        private Transform leftStart;
        private Transform rightStart;
        private Transform end;

        public void InitEffect(Transform leftStart,Transform rightStart,Transform end)
        {
            // Rejects the whole call when any end or either parent is missing, leaving earlier
            // bindings as they were.
            if (leftStart == null || rightStart == null || end == null)
                return;
            if (leftHandTransParent == null || rightHandTransParent == null)
                return;
            
            this.leftStart = leftStart;
            this.rightStart = rightStart;
            this.end = end;
            // GetComponentsInChildren without arguments skips inactive objects, so lines under
            // inactive children stay unbound.
            var leftLines = leftHandTransParent.GetComponentsInChildren<EffectLineRendererBezier>();
            var rightLines = rightHandTransParent.GetComponentsInChildren<EffectLineRendererBezier>();

            foreach (var line in leftLines)
            {
                line.InitEffect(leftStart,end);
            }

            foreach (var line in rightLines)
            {
                line.InitEffect(rightStart,end);
            }
        }

        private void Update()
        {
            if(leftStart == null || rightStart == null || end == null)
                return;

            if (leftHandEffect != null)
            {
                leftHandEffect.position = leftStart.position;
            }

            if (rightHandEffect != null)
            {
                rightHandEffect.position = rightStart.position;
            }

            if (targetEffect != null)
            {
                targetEffect.position = end.position;
            }
        }
    }
}
