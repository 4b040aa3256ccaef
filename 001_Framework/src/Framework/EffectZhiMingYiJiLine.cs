/*
 * Show(n) activates the first n children in order and deactivates the rest; n ≤ 0 hides every
 * child.
 */
using UnityEngine;

namespace Framework
{
    public class EffectZhiMingYiJiLine : MonoBehaviour
    {
        public EffectZhiMingYiJiLine()
        {
        }

        public void Show(int showCount)
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                transform.GetChild(i).gameObject.SetActive(i + 1 <= showCount);
            }
        }
    }
}
