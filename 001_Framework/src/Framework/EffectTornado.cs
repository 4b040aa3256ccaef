/*
 * Jitters the points of a LineRenderer around their authored positions, moving each point to a
 * random spot within its own per-axis offset range. The two end points are re-rolled every
 * randomTime and the interior points every countingTime, both counted down in fixed 0.02 steps per
 * frame. OnDisable collapses the line to the origin, and OnEnable rolls every point again from the
 * stored positions.
 */
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Authored position of one line point plus its jitter amplitude on each axis.
    /// </summary>
    public class Tornado
    {
        public Vector3 pos;
        public Vector3 offset;
    }
    public class EffectTornado: MonoBehaviour
    {
        public Vector3[] offset;
        
        public float randomTime = 0.2f;

        public float countingTime = 0.1f;
        private float timer;
        private float countingTimer;

        private LineRenderer lineRenderer;

        private Vector3 tempPos;
        private Vector3 tempRandom;

        private Tornado[] infoList;
        private void Awake()
        {
            lineRenderer = GetComponent<LineRenderer>();
            infoList = new Tornado[lineRenderer.positionCount];
            for (int i = 0; i < lineRenderer.positionCount; i++)
            {
                infoList[i] = new Tornado();
                infoList[i].pos = lineRenderer.GetPosition(i);
                // offset needs at least as many entries as the line has points.
                infoList[i].offset = offset[i];
            }
        }

        void Shake(int index,int point)
        {
            tempPos = infoList[index].pos;
            tempRandom = infoList[index].offset;
            var valX= Random.Range(-tempRandom.x,tempRandom.x);
            var valY= Random.Range(-tempRandom.y,tempRandom.y);
            var valZ= Random.Range(-tempRandom.z,tempRandom.z);
            lineRenderer.SetPosition(point,tempPos + new Vector3(valX,valY,valZ));
        }

        private void OnEnable()
        {
            timer = randomTime;
            countingTimer = countingTime;
            Shake(0,0);
            Shake(infoList.Length-1,infoList.Length-1);
            for (int i = 1; i < lineRenderer.positionCount-1; i++)
            {
                Shake(i,i);
            }

        }

        // Update is called once per frame
        void Update()
        {
            // A fixed step per frame, so randomTime 0.2 re-rolls the ends about every 10 frames
            // whatever the frame rate.
            timer += -0.02f;
            countingTimer += -0.02f;
            if(timer<=0)
            {
                Shake(0, 0);
                Shake(infoList.Length - 1, infoList.Length - 1);
            }

            if (countingTimer<=0)
            {
                for (int i = 1; i < lineRenderer.positionCount-1; i++)
                {
                    Shake(i,i);
                }
            }
            
            if(timer<=0)
                timer = randomTime;

            if (countingTimer <= 0)
            {
                countingTimer = countingTime;
            }
        }

        private void OnDisable()
        {
            ResetEffect(Vector3.zero);
        }

        public void ResetEffect(Vector3 setPos)
        {
            for (int i = 0; i < lineRenderer.positionCount; i++)
            {
                lineRenderer.SetPosition(i, setPos);
            }

            // Zeroed timers make the next Update re-roll every point at once.
            timer = 0;
            countingTimer = 0;
        }
    }
}
