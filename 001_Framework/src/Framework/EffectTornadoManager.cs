/*
 * Every countingTime seconds, keeps a random number of its child EffectTornado objects active,
 * picked within lineRandomCount, or none when isZeroCount is set. It deactivates the rest, and
 * EffectTornado.OnDisable then collapses their lines.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Framework
{
    public class EffectTornadoManager : MonoBehaviour
    {
        public float countingTime = 1f;
        
        public Vector2Int lineRandomCount = new Vector2Int(1, 1);

        [HideInInspector]
        public bool isZeroCount;

        EffectTornado[] tornadoList;

        List<int> hiddenIndices = new List<int>();

        float timer;
        List<int> remainingIndices = new List<int>();
        int tempIndex;
        int randomCount;

        // Start is called before the first frame update
        void Start()
        {
            // Children that are inactive at this point are not found and never take part.
            tornadoList = GetComponentsInChildren<EffectTornado>();
        }

        // Update is called once per frame
        void Update()
        {
            if(tornadoList == null)
                return;
            if (timer > 0)
            {
                timer -= Time.deltaTime;
                return;
            }
            timer = countingTime;
            remainingIndices.Clear();
            for (int i = 0; i < tornadoList.Length; i++)
            {
                remainingIndices.Add(i);
            }
            hiddenIndices.Clear();
            // The int overload of Random.Range excludes its upper bound, hence the + 1; with 5
            // tornadoes and a range of (1, 2), 1 or 2 stay visible and 4 or 3 are hidden.
            randomCount = isZeroCount?0:Random.Range(lineRandomCount.x, lineRandomCount.y+1);
            // A count above the number of tornadoes hides none.
            for (int i = 0; i < tornadoList.Length-randomCount; i++)
            {
                tempIndex = Random.Range(0, remainingIndices.Count);
                hiddenIndices.Add(remainingIndices[tempIndex]);
                remainingIndices.RemoveAt(tempIndex);
            }

            for (int i = 0; i < tornadoList.Length; i++)
            {
                tornadoList[i].gameObject.SetActive(!hiddenIndices.Contains(i));
            }
        }
    }
}
