/*
 * Flies one object along a scripted path to a target transform or point, then reports arrival
 * through a callback. SetTarget or SetTargetPos records the start distance and randomises orbit
 * radius, speed, direction and climb, choosing near or far settings against compareDistance. After
 * delay, Update first orbits transObj for rotateTime. It then either steers toward the target in a
 * turning straight line, or follows a cubic Bezier past initPos before a final straight run; the
 * Bezier is used when useBeizer is set and the start distance is at least 2.5. OnDisable resets
 * the progress flags and timers so the next SetTarget starts over.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Framework
{
    /// <summary>
    /// 单个jar的移动方式
    /// </summary>
    public class ShengLingCurve : MonoBehaviour
    {

        public Transform transObj;

        public float lineMoveSpeed = 6;
        //最近时包围主角的运动参数
        public float rotateTime = 1;
        public float minRadiumsNear = 1;
        public float maxRadiumsNear = 2;
        public float yAddRateNear = 1.5f;
        public float rotateMinSpeedNear = 180;
        public float rotateMaxSpeedNear = 360;
        public Vector2 nearRotateRange = new Vector2( 45, 90 );
        public float compareDistance = 6;

        //最远时包围主角的运动参数
        public float rotateMinSpeedFar = 100;
        public float rotateMaxSpeedFar = 200;
        public float yAddRateFar = 3;
        public float minRadiumsFar = 1;
        public float maxRadiumsFar = 2;
        public float changeDirOverMitiply = 3;
        public float endPointYOffset = 1;

        //飞行配置
        private Vector2 center2D = Vector2.zero;
        private float changeDirRateFar = 80f;
        private int rotateAroundDir = 0;

        private float randomAngle = 0f;
        private float randomRadiums = 0;
        private int yDirect = 0;
        private float rotateSpeed = 0f;
        private float yAddRate = 0;

        private Vector3 speedVector = Vector3.zero;
        private Vector3 targetVector = Vector3.zero;
        private Vector3 initPos = Vector3.zero;


        private float distance;

        //是否使用贝塞尔曲线
        public bool useBeizer = false;


        //延迟时间
        public float delay;

        private System.Action actionSkill;

        private float timer;

        private bool isFrist = true;

        public Transform targetTrans;

        private Vector3 targetPos;

        //二阶段移动特殊配置
        private bool isSecondStep;

        private bool isThirdStep;

        private float controlTime;

        private Vector3 beizerStartPos = Vector3.zero;

        private bool isUp;

        private float startTimer;

        private Vector3 bezierEndPos;

        private Vector3 controlPos01 = Vector3.zero;

        private Vector3 controlPos02 = Vector3.zero;

        private Vector3 desPos;

        private Bezier bezier;

        private float bezierTime;

        private Vector3 bezierPos = Vector3.zero;

        private float oneMinusT;

        private float moveSpeed;

        public void SetTarget(Transform target, System.Action action)
        {
            targetTrans = target;
            // The distance from this object at call time chooses the near or far settings and the
            // flight mode. It is not updated as the target moves.
            distance = Vector3.Distance( transform.position, targetTrans.position );

            InitTargetData( action );
        }

        public void SetTargetPos(Vector3 pos, System.Action action)
        {
            targetPos = pos;
            distance = Vector3.Distance( transform.position, pos );

            InitTargetData( action );
        }

        private void InitTargetData(System.Action action)
        {
            actionSkill = action;
            var l2w = transform.parent.localToWorldMatrix;
            // initPos is the world position of the parent's local (0, 1, 0). It sets the flight
            // height and is the Bezier's second control point.
            initPos = l2w.MultiplyPoint( new Vector3( 0, 1, 0 ) );

            var eulerAngle = new Vector3( 0, 0, 0 );
            // Far targets tilt this object a full 90 degrees on x. Nearer ones get a random tilt
            // from distance * 10 up to 90, for example 30 to 90 at distance 3.
            eulerAngle = new Vector3( distance >= compareDistance ? 90 : UnityEngine.Random.Range( distance * 10, 90 ), 0, 0 );
            transform.localPosition = new Vector3( UnityEngine.Random.Range( -0.5f, 0.5f ), UnityEngine.Random.Range( 0.5f, 1.5f ), UnityEngine.Random.Range( 0.5f, 1.5f ) );
            transform.localEulerAngles = eulerAngle;

            //偏移随机配置 Y偏移值 half(0-1) + half * random(-1,1)
            float rdAngle = UnityEngine.Random.Range( 0f, 360f );

            //根据距离设置各个数值
            randomRadiums = distance > compareDistance ? UnityEngine.Random.Range( minRadiumsFar, maxRadiumsFar ) : UnityEngine.Random.Range( minRadiumsNear, maxRadiumsNear );
            rotateSpeed = distance > compareDistance ? UnityEngine.Random.Range( rotateMinSpeedFar, rotateMaxSpeedFar ) : UnityEngine.Random.Range( rotateMinSpeedNear, rotateMaxSpeedNear );

            Vector2 rdPosOffset = new Vector2( Mathf.Cos( rdAngle * Mathf.Deg2Rad ), Mathf.Sin( rdAngle * Mathf.Deg2Rad ) );

            // The orbit centre lies randomRadiums from the origin at rdAngle. Starting the angle
            // at rdAngle + 180 puts the first orbit point back on the origin's x and z.
            center2D = rdPosOffset.normalized * randomRadiums;

            // Integer Random.Range excludes its maximum, so this gives -1 or 1. For far targets,
            // yDirect's range (0, 1) always gives 0, so yDirect is 1 and the orbit climbs.
            rotateAroundDir = 1 - 2 * UnityEngine.Random.Range( 0, 2 );
            //若是远距离情况则一律朝上，否则只有50%的机率朝上
            yDirect = 1 - 2 * UnityEngine.Random.Range( 0, distance > compareDistance ? 1 : 2 );

            yAddRate = distance > compareDistance ? yAddRateFar : yAddRateNear;

            randomAngle = rdAngle + 180;
        }

        // Update is called once per frame
        void Update()
        {
            if( startTimer < delay )
            {
                startTimer += Time.deltaTime;
                return;
            }

            if( targetTrans != null && targetTrans.gameObject.activeInHierarchy )
            {
                // A live target transform is followed on x and z each frame, kept at initPos
                // height; an inactive one leaves the last position in place.
                targetPos = new Vector3( targetTrans.position.x, initPos.y, targetTrans.position.z );
            }

            if( timer < rotateTime )
            {
                // Orbit phase: x and z move on the circle around center2D while local y climbs or
                // sinks by yAddRate per second.
                transObj.localPosition = new Vector3( Mathf.Cos( randomAngle * Mathf.Deg2Rad ), 0, Mathf.Sin( randomAngle * Mathf.Deg2Rad ) ) * randomRadiums + new Vector3( center2D.x, transObj.localPosition.y + yAddRate * yDirect * Time.deltaTime, center2D.y );
                randomAngle += rotateSpeed * Time.deltaTime * rotateAroundDir;
            }
            //远距离直接最短直线
            else if( !useBeizer || distance < 2.5f )
            {
                if( isFrist )
                {
                    // The next orbit point gives the current heading, so the flight leaves the
                    // circle along its tangent.
                    var pos = new Vector3( Mathf.Cos( randomAngle * Mathf.Deg2Rad ), 0, Mathf.Sin( randomAngle * Mathf.Deg2Rad ) ) * randomRadiums + new Vector3( center2D.x, transObj.localPosition.y + yAddRate * yDirect * Time.deltaTime, center2D.y );
                    var l2w = transObj.parent.localToWorldMatrix;
                    var targetDir = l2w.MultiplyPoint( pos ) - transObj.position;
                    speedVector = targetDir.normalized;
                    SetTargetVector();
                    // The initial turn sets the steering rate: a 60 degree turn gives
                    // changeDirRateFar 180.
                    float turnAngle = Mathf.Acos( Vector3.Dot( speedVector, targetVector ) );
                    //determine changeDirRate

                    isFrist = false;
                    changeDirRateFar = turnAngle * Mathf.Rad2Deg * 3;
                }
                UpdateSecondStepMove();
            }
            else
            {
                if( isFrist )
                {
                    var pos = new Vector3( Mathf.Cos( randomAngle * Mathf.Deg2Rad ), 0, Mathf.Sin( randomAngle * Mathf.Deg2Rad ) ) * randomRadiums + new Vector3( center2D.x, transObj.localPosition.y + yAddRate * yDirect * Time.deltaTime, center2D.y );
                    var l2w = transObj.parent.localToWorldMatrix;
                    var targetDir = l2w.MultiplyPoint( pos ) - transObj.position;
                    speedVector = targetDir.normalized;

                    isFrist = false;
                    //确定控制点距离及方向
                    isUp = transObj.localPosition.y > 0;
                    beizerStartPos = transObj.position;

                    var toTarget = targetPos - initPos;
                    desPos = toTarget.normalized;
                    desPos = new Vector3( desPos.x, 0, desPos.z );

                    // The Bezier ends 5 units past initPos toward the target, nudged by up to 0.1
                    // on each axis toward the side transObj is on. y is zeroed after normalising,
                    // so the push is shorter when the target differs in height.
                    bezierEndPos = initPos + new Vector3(
                        transObj.localPosition.x > 0 ? UnityEngine.Random.Range( 0f, 0.1f ) : UnityEngine.Random.Range( -0.1f, 0f ),
                        isUp ? UnityEngine.Random.Range( 0f, 0.1f ) : UnityEngine.Random.Range( -0.1f, 0f ),
                        transObj.localPosition.z > 0 ? UnityEngine.Random.Range( 0f, 0.1f ) : UnityEngine.Random.Range( -0.1f, 0f ) ) + 5 * desPos;
                    // The first control point continues the orbit heading for a quarter of the
                    // distance to the end point, so the curve starts smoothly.
                    controlPos01 = transObj.position + speedVector * Vector3.Distance( transObj.position, bezierEndPos ) / 4;
                    isSecondStep = true;
                    controlPos02 = initPos;

                    var list = new List<Vector3>();
                    list.Add( beizerStartPos );
                    list.Add( controlPos01 );
                    list.Add( controlPos02 );
                    list.Add( bezierEndPos );
                    bezier = new Bezier( list );
                }
                else if( isSecondStep )
                {
                    SecondBezier();
                }
                else
                {
                    //当与目标距离小于0.5 就达到走完了
                    if( ( targetPos.x - transObj.position.x ) * ( targetPos.x - transObj.position.x ) + ( targetPos.z - transObj.position.z ) * ( targetPos.z - transObj.position.z ) <= 0.25f )
                    {
                        if( actionSkill != null )
                        {
                            actionSkill();
                        }
                        return;
                    }
                    // Final straight run toward the target, ending within 0.5 horizontally (0.25
                    // squared). The callback then runs every frame while in range.
                    transObj.position = transObj.position + speedVector * lineMoveSpeed * Time.deltaTime;
                }
            }
            timer += Time.deltaTime;
        }

        /// <summary>
        /// Samples the curve with bezierTime advancing 2 per second, so the curve lasts about half
        /// a second. The first sample at or past 1 switches to the straight run, so the last sample
        /// can be taken at slightly more than 1.
        /// </summary>
        private void SecondBezier()
        {
            if( bezier == null )
            {
                // bezier is built on the first Bezier-mode frame before isSecondStep is set, so
                // this guard only trips if that order is broken.
                throw new System.NullReferenceException();
            }
            Vector2 p1 = new Vector2( transObj.position.x, transObj.position.z );
            Vector2 p2 = new Vector2( targetPos.x, targetPos.z );
            if( Vector2.Distance( p1, p2 ) < 0.5f )
            {
                if( actionSkill != null )
                {
                    actionSkill();
                }
                return;
            }

            bezierPos = bezier.GetPoint( bezierTime );
            transObj.position = bezierPos;
            if( bezierTime >= 1f )
            {
                isSecondStep = false;
                var toTarget = targetPos - transObj.position;
                speedVector = toTarget.normalized;
            }
            bezierTime += Time.deltaTime * 2f;
        }

        //贝塞尔曲线
        private Vector3 BezierPoint(Vector3 startPos, Vector3 endPos, Vector3 controlPos1, Vector3 controlPos2, float t)
        {
            // Cubic Bernstein form; at t = 0.5 the four weights are 0.125, 0.375, 0.375 and 0.125.
            oneMinusT = 1.0f - t;
            return ( oneMinusT * oneMinusT * oneMinusT ) * startPos + ( 3f * t ) * ( oneMinusT * oneMinusT ) * controlPos1 + ( 3f * t * t ) * oneMinusT * controlPos2 + ( t * t * t ) * endPos;
        }

        private void SetTargetVector()
        {
            var targetDir = targetPos + new Vector3( 0, endPointYOffset, 0 ) - transObj.position;
            targetVector = targetDir.normalized;
        }

        private void UpdateSecondStepMove()
        {
            // Arrival is within 0.5 of the raised aim point in 3D. As with the other stops, the
            // callback repeats every frame while in range.
            if( Vector3.Distance( transObj.position, targetPos + new Vector3( 0, endPointYOffset, 0 ) ) < 0.5f )
            {
                if( actionSkill != null )
                {
                    actionSkill();
                }
                return;
            }
            SetTargetVector();

            // Remaining angle in degrees divided by the rate set on the first frame. Example: with
            // rate 180, a 60 degree gap gives 0.33, so each 1/60 s frame slerps 5 percent of the
            // way at reduced speed. Below 18 degrees (0.1), the heading snaps to the target at
            // full speed.
            float radius = Vector3.Angle( speedVector, targetVector ) / changeDirRateFar;
            if( Mathf.Abs( radius ) > 0.1f )
            {
                moveSpeed = lineMoveSpeed / changeDirOverMitiply;
                Vector3 targetSpeed = Vector3.Slerp( speedVector, targetVector, Time.deltaTime / radius );
                speedVector = targetSpeed.normalized;
            }
            else
            {
                moveSpeed = lineMoveSpeed;
                speedVector = targetVector;
            }
            transObj.position = transObj.position + speedVector * moveSpeed * Time.deltaTime;
        }

        /// <summary>
        /// Random flight settings are not reset here because SetTarget and SetTargetPos pick them
        /// again.
        /// </summary>
        void OnDisable()
        {
            controlPos01 = Vector3.zero;
            controlPos02 = Vector3.zero;
            transObj.localPosition = Vector3.zero;
            timer = 0;
            targetTrans = null;
            isSecondStep = false;
            isThirdStep = false;
            controlTime = 0;
            bezierTime = 0;
            isFrist = true;
            startTimer = 0;
        }

    }
}
