/*
 * Draws a quadratic Bézier curve between two bound transforms on the attached LineRenderer, using
 * splitPoint + 1 sampled points. The control point sits at the start plus a fixed offset plus a
 * vertical jitter that is re-rolled periodically. InitEffect binds the ends, Update redraws each
 * frame while both ends are set, and OnDisable zeroes the points and unbinds them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    public class EffectLineRendererBezier :MonoBehaviour
    {
        public Vector3 controllPoint;
        
        public int splitPoint;

        public Vector2 yRandomRange;
        public float rate = 0.5f;
            
        private Transform startTrans;
        private Transform endTrans;
        
        
        public EffectLineRendererBezier()
        {
            splitPoint = 20;
            rate = 0.5f;
            pointList = new List<Vector3>();
        }

        private LineRenderer lineRenderer;
        
        private List<Vector3> pointList;
        private float timer;
        
        // 用控制点和起始点、目标点画
        void Start()
        {
            if (lineRenderer == null)
            {
                lineRenderer = GetComponent<LineRenderer>();
                // One extra point so that both ends, t = 0 and t = 1, are sampled.
                lineRenderer.positionCount = splitPoint + 1;
            }

        }

        public void InitEffect(Transform start,Transform end)
        {
            startTrans = start;
            endTrans = end;
        }
        
        void UpdateEffect(Vector3 startPoint,Vector3 endPoint)
        {
            // Advances by a fixed 0.02 per redraw, not by frame time, so with rate 0.5 the jitter
            // changes about every 25 frames.
            timer+=0.02f;
            if (lineRenderer == null)
            {
                lineRenderer = GetComponent<LineRenderer>();
                lineRenderer.positionCount = splitPoint + 1;
            }
            
            if (timer>=rate)
            {
                timer = 0;
                randomYOffset = new Vector3(0,Random.Range(yRandomRange.x,yRandomRange.y),0);
            }
            CPoint = startPoint + controllPoint + randomYOffset;
            // 绘制初始化
            pointList.Clear();
            pointList.Add(startPoint);
            pointList.Add(CPoint);
            pointList.Add(endPoint);
            
            // 线的分割点
            for (int i = 0; i <= splitPoint; i++)
            {
                // t runs from 0 to 1 in splitPoint steps; with splitPoint 20, point 10 uses t =
                // 0.5 and lands at 0.25 start + 0.5 control + 0.25 end.
                lineRenderer.SetPosition(i, BezierPoint(startPoint, endPoint, CPoint, (float)i / splitPoint));
            }
        }

        private Vector3 CPoint;
        private Vector3 randomYOffset;
        // 计算公式
        Vector3 BezierPoint(Vector3 startPos, Vector3 endPos, Vector3 controlPos, float t)
        {
            return (1 - t) * (1 - t) * startPos + 2 * t * (1 - t) * controlPos + t * t * endPos;
        }

        private void Update()
        {
            // Unbound or destroyed ends leave the last drawn curve in place.
            if(startTrans == null || endTrans == null)
                return;
            UpdateEffect(startTrans.position, endTrans.position);
        }
        
        private void OnDisable()
        {
            timer = 0;
            if (lineRenderer != null)
            {
                for (int i = 0; i < lineRenderer.positionCount; i++)
                {
                    lineRenderer.SetPosition(i,Vector3.zero);
                }
            }
            
            startTrans = null;
            endTrans = null;
        }
    }
}
