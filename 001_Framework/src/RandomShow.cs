/*
 * Randomly activates some objects from each group when enabled, and deactivates every object in
 * every group when disabled. Pick counts come from the min and max fields, which are swapped first
 * if they are inverted.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class RandomShow : MonoBehaviour
{
    [Serializable]
    public struct showGroup
    {
        public List<GameObject> objs;
    }

    public List<showGroup> showList;

    public int minShowNumPerBranch;
    public int maxShowNumPerBranch;

    public RandomShow()
    {
        minShowNumPerBranch = 1;
        maxShowNumPerBranch = 1;
    }

    private void OnEnable()
    {
        if (minShowNumPerBranch > maxShowNumPerBranch)
        {
            int temp = minShowNumPerBranch;
            minShowNumPerBranch = maxShowNumPerBranch;
            maxShowNumPerBranch = temp;
        }
        for (ushort i = 0; i < showList.Count; i++)
        {
            int count = showList[i].objs.Count;
            // Groups with fewer objects than the minimum get nothing activated.
            if (count < minShowNumPerBranch)
            {
                continue;
            }
            // Integer Random.Range excludes its upper bound. With min 1, max 3 and five objects,
            // showNum is 1 or 2. When max is capped to count, count itself is never reached. Equal
            // bounds give exactly that number.
            int showNum = UnityEngine.Random.Range(minShowNumPerBranch, maxShowNumPerBranch > count ? count : maxShowNumPerBranch);
            // Only a minimum of 0 or below can yield 0 here.
            if (showNum < 1)
            {
                continue;
            }
            for (ushort j = 0; j < showNum; j++)
            {
                // Picks may repeat, so fewer distinct objects than showNum can turn on.
                int pick = UnityEngine.Random.Range(0, count);
                showList[i].objs[pick].gameObject.SetActive(true);
            }
        }
    }

    private void OnDisable()
    {
        for (ushort i = 0; i < showList.Count; i++)
        {
            for (ushort j = 0; j < showList[i].objs.Count; j++)
            {
                showList[i].objs[j].gameObject.SetActive(false);
            }
        }
    }
}
