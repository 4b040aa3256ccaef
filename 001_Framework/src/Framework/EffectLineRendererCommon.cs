/*
 * Reshapes an authored LineRenderer to span two transforms: the end points are pinned to them, and
 * the interior points keep their authored shape, stretched along the span, turned toward it and
 * jittered. PlayEffect snapshots the authored points on first use and draws once. Update redraws
 * every updateTime seconds while both ends are set, and OnDisable writes the snapshot back.
 */
using UnityEngine;

namespace Framework
{
    public class EffectLineRendererCommon:MonoBehaviour
    {
        /// <summary>
        /// Per-point jitter bounds, indexed like the line's points; indices beyond an array's
        /// length get no jitter on that side, and the first and last indices are never read.
        /// </summary>
        public Vector3[] randomOffsetMax;
        public Vector3[] randomOffsetMin;
        
        public float updateTime = 0.5f;
        
        private LineRenderer lineRenderer;
        private Vector3[] recordArr;


        public Transform startTrans;
        public Transform endTrans;
        
        private float distanceStart;
        private float distanceCurrent;

        private Vector3 recordCur = Vector3.zero;
        private Vector3 disPos;
        
        private Vector3 randValueMin;
        private Vector3 randValueMax;

        private Matrix4x4 tempMatrix;

        private float timer;
        
        private void Awake()
        {
            lineRenderer = GetComponent<LineRenderer>();
        }

        public void PlayEffect(Transform startTrans,Transform endTrans)
        {
            if(startTrans ==null || endTrans == null)
                return;
            this.startTrans = startTrans;
            this.endTrans = endTrans;
            
            // Snapshots the current points as the authored shape on the first play. Reshaping and
            // OnDisable both read from this snapshot.
            if (recordArr == null)
            {
                recordArr = new Vector3[lineRenderer.positionCount];
                for (int i = 0; i < lineRenderer.positionCount; i++)
                {
                    recordArr[i] = lineRenderer.GetPosition(i);
                }
            }
            // Authored end-to-end length; with an authored length of 4 and a current span of 8,
            // the x scale below is 2.
            distanceStart = Vector3.Distance(recordArr[lineRenderer.positionCount-1],recordArr[0]);
            SetLineRendererValue(startTrans,endTrans);
        }

        private void SetLineRendererValue(Transform startTrans,Transform endTrans)
        {

            if (startTrans == null || endTrans == null)
                return;

            lineRenderer.SetPosition(0,startTrans.position);
            lineRenderer.SetPosition(lineRenderer.positionCount-1,endTrans.position);
            distanceCurrent = Vector3.Distance(startTrans.position,endTrans.position);
            disPos = endTrans.position - startTrans.position;
            // Only the local x axis is stretched to match the span; y and z offsets keep their
            // authored size.
            var scale = new Vector3( distanceCurrent/distanceStart,1,1);
            for (int i = 1; i < lineRenderer.positionCount-1; i++)
            {
                // Each interior point is taken relative to the first authored point, jittered,
                // then rotated and scaled by the matrix from GetNewPoint before being placed from
                // the current start.
                recordCur = recordArr[i]- recordArr[0];
                tempMatrix= GetNewPoint(startTrans, endTrans, scale);
                randValueMin = i < randomOffsetMin.Length ? randomOffsetMin[i] : Vector3.zero;
                randValueMax = i < randomOffsetMax.Length ? randomOffsetMax[i] : Vector3.zero;
                // The whole transformed offset is mirrored when the span points toward negative x.
                var xSign = disPos.x >0?1:-1;
                lineRenderer.SetPosition(i,
                    startTrans.position +
                    xSign * tempMatrix.MultiplyPoint(recordCur+
                                   new Vector3(
                                       UnityEngine.Random.Range(randValueMin.x, randValueMax.x),
                                       UnityEngine.Random.Range(randValueMin.y, randValueMax.y),
                                       UnityEngine.Random.Range(randValueMin.z, randValueMax.z)
                                   )));
            }
        }

        private Matrix4x4 GetNewPoint(Transform startTrans,Transform endTrans,Vector3 scale)
        {
            Vector3 position = Vector3.zero;
            
            // Vector3.Angle is unsigned (0 to 180), so signs taken from the span pick the
            // direction of yaw and roll; for example, a span of (1, 1, 0) gives yaw 0 and roll 45.
            float zSign = disPos.z>0?-1:1;
                   
            float yaw = Vector3.Angle(Vector3.right, new Vector3(disPos.x,0,disPos.z));
            int xSign = disPos.x >0?1:-1;
            int ySign = disPos.y >0?1:-1;
            float roll = Vector3.Angle(Vector3.right, new Vector3(disPos.x,disPos.y,0));

            var rotation = Quaternion.Euler(0, zSign*yaw, roll * (ySign*xSign));
            
            return Matrix4x4.TRS(position, rotation, scale);
        }
        
        private void Update()
        {
            if(startTrans==null || endTrans == null)
                return;
            if(recordArr==null)
                return;
            // The timer only advances while waiting, so a redraw happens once per updateTime of
            // accumulated frame time.
            if (timer < updateTime)
            {
                timer += Time.deltaTime;
                return;
            }

            timer = 0;
            SetLineRendererValue(startTrans,endTrans);
        }

        /// <summary>
        /// Restores the authored shape from the snapshot.
        /// </summary>
        public void OnDisable()
        {
            timer = 0;
            if ( lineRenderer != null && recordArr!=null)
            {
                for (int i = 0; i < lineRenderer.positionCount; i++)
                {
                    // Relies on positionCount still matching the snapshot length taken on the
                    // first PlayEffect.
                    lineRenderer.SetPosition(i,recordArr[i]);
                }
            }
            
            startTrans = null;
            endTrans = null;
        }
    }
}
