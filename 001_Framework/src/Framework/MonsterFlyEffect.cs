/*
 * Flies a transform along a curve built by CatmulRom from a set of point objects, switching its
 * weapon trails on and off around each flight. OnEnable samples the points' current positions into
 * the curve and caches the trails under trans. SetTrail(true) starts a flight, and Update advances
 * a 0 to 1 timer along the curve. At the end of the flight, Update snaps trans back to the start
 * and calls SetTrail(false). ExecuteInEditMode makes the same cycle run in the editor.
 */
using System.Collections.Generic;
using UnityEngine;
using XftWeapon;
namespace Framework
{
    [ExecuteInEditMode]
    public class MonsterFlyEffect : MonoBehaviour
    {
        public GameObject[] points;
        public Transform trans = null;
        public float speed = 0.3f;
        public int part = 20;
        private List<Vector3> posList;
        private List<Vector3> pointList;
        private CatmulRom catmul;
        private XWeaponTrail[] trail;
        private float timer = 0.0f;
        private bool isActive = false;

        public MonsterFlyEffect()
        {
            posList = new List<Vector3>();
            pointList = new List<Vector3>();
        }

        private void OnEnable()
        {
            posList.Clear();

            // Positions are read once per enable, so moving the point objects later has no effect
            // until the component is enabled again.
            for (int i = 0;i < points.Length;i++)
            {
                posList.Add(points[i].transform.position);
            }

            catmul = new CatmulRom(posList, part);

            pointList.Clear();

            List<Vector3> curvePoints = catmul.GetPoints();

            for (int i = 0; i < curvePoints.Count; i++)
            {
                pointList.Add(curvePoints[i]);
            }

            if(trans != null)
            {
                trail = trans.GetComponentsInChildren<XWeaponTrail>();
            }
        }

        private void Update()
        {
            if(catmul == null)
            {
                return;
            }

            if(trans == null)
            {
                return;
            }

            if(!isActive)
            {
                return;
            }

            // The frame after the timer reaches 1, trans goes back to the curve start.
            // SetTrail(false) then clears isActive, so Update stops moving it until SetTrail(true)
            // is called again.
            if(timer >= 1.0f)
            {
                timer = 0;

                trans.position = catmul.GetPoint(0.0f);

                SetTrail(false);
            }
            else
            {
                trans.position = catmul.GetPoint(timer);
            }

            // The timer grows by speed per second; with the default 0.3 a flight takes about 1 /
            // 0.3 ≈ 3.3 seconds. The clamp caps it at 1, which the next frame treats as the end of
            // the flight.
            timer += Time.deltaTime * speed;
            timer = Mathf.Clamp(timer, 0.0f, 1.0f);
        }

        public void SetTrail(bool isActive)
        {
            this.isActive = isActive;

            if (trail == null)
            {
                return;
            }

            // Trails whose GameObject already has the requested active state are left alone, so
            // repeated calls do not activate or deactivate them twice.
            for (int i = 0;i < trail.Length; i++)
            {
                if(trail[i] != null)
                {
                    bool wasActive = trail[i].gameObject.activeSelf;
                    if (isActive)
                    {
                        if (!wasActive)
                        {
                            trail[i].Activate();
                        }
                    }
                    else
                    {
                        if (wasActive)
                        {
                            trail[i].Deactivate();
                        }
                    }
                }
                
            }
        }

        /// <summary>
        /// Dropping the curve makes Update idle until OnEnable rebuilds it from the points.
        /// </summary>
        private void OnDisable()
        {
            catmul = null;

            timer = 0;

            isActive = false;
        }
    }
}
