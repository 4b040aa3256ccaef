/*
 * On each enable, replaces the chosen Euler axes with a random angle between -180 and 180 degrees
 * and keeps the other axes at their current values.
 */
using Framework;
using UnityEngine;

namespace Framework
{
    public class EffectRandomRotate : MonoBehaviour
    {

        public bool isRandomX;
        public bool isRandomY;
        public bool isRandomZ;

        private void OnEnable()
        {
            float x = transform.eulerAngles.x;
            float y = transform.eulerAngles.y;
            float z = transform.eulerAngles.z;
            if (isRandomX)
            {
                x = UnityEngine.Random.Range(-180f, 180f);
            }
            if (isRandomY)
            {
                y = UnityEngine.Random.Range(-180f, 180f);
            }

            if (isRandomZ)
            {
                z = UnityEngine.Random.Range(-180f, 180f);
            }
            // All three angles are written together, so the axes not chosen are rewritten with the
            // values read above.
            transform.eulerAngles = new Vector3(x,y,z);
        }
    }
}
