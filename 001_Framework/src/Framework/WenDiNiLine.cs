/*
 * Moves an object over a tile grid as a bouncing projectile and drags a trail object behind it.
 * InitEffect must run first to set the horizontal velocity, target cell and callback. Each Update
 * steps the position, keeps it no lower than the last tile height, replays followedObj's recorded
 * positions onto trailObj a few frames late, slows horizontal speed by linear drag, applies
 * gravity with damped bounces, and invokes the callback on reaching the target cell or coming to
 * rest. OnDisable clears the motion state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
    public class WenDiNiLine : MonoBehaviour
    {
        public float gravity = 9.8f;                        //重力系数
        public float AerodynamicDragFactor = 1.5f;          //空气阻力系数
        public float horizonInitialVelocity = 5f;           //初始水平速度
        public float decreaseRate = 0.2f;                   //垂直速度被衰减到的百分比
        public float thresholdValue = 0.3f;                 //衰减阈值

        float hVelocity;                                    //当前水平速度
        float vVelocity;                                    //当前垂直速度
        float dirRad;                                       //朝向
        Vector2Int hitCell;                                 //命中位置
        Action action;


        public Transform trailObj;                          //拖尾物体
        public Transform followedObj;                       //被时间推移的物体

        public int frameDelay = 3;                          //时间推移帧数延迟
        Queue<Vector3> posQueue = new Queue<Vector3>();
        float frameTimer;
        Vector3 initPos;

        bool through;
        Vector2 speedHVector = Vector2.zero;
        Vector3 curPos = Vector3.zero;
        Vector2Int curCell;
        float height;


        public void InitEffect(float dirDegree, Vector3 hitPos, bool _through, Action action)
        {

            through = _through;
            hVelocity = horizonInitialVelocity;
            dirRad = dirDegree * Mathf.Deg2Rad;
            // Cell index is floor(coordinate / tileSize), e.g. x 5.3 with tileSize 2 gives column
            // 2.
            hitCell = new Vector2Int(Mathf.FloorToInt(hitPos.x / SceneTileData.instance.tileSize), Mathf.FloorToInt(hitPos.z / SceneTileData.instance.tileSize));
            this.action = action;
            frameTimer = frameDelay;
            initPos = trailObj.position;
            // A positive heading uses sin for x and cos for z, so 0° would point along +z;
            // otherwise the direction is taken from the trail's start toward hitPos.
            if (dirDegree > 0)
                speedHVector = new Vector2(hVelocity * Mathf.Sin(dirRad), hVelocity * Mathf.Cos(dirRad));
            else
            {
                var offset = hitPos - initPos;
                var dir = offset.normalized;
                speedHVector = new Vector2(hVelocity * dir.x, hVelocity * dir.z);
            }
        }

        private void Update()
        {

            //计算下一位置
            curPos = transform.position;
            // The new y is clamped to the stored tile height, so the object never sinks below the
            // floor.
            curPos = new Vector3(curPos.x + speedHVector.x * Time.deltaTime, (curPos.y + vVelocity* Time.deltaTime) > height ? (curPos.y + vVelocity * Time.deltaTime) : height , curPos.z + speedHVector.y * Time.deltaTime);
            curCell = new Vector2Int(Mathf.FloorToInt(curPos.x / SceneTileData.instance.tileSize), Mathf.FloorToInt(curPos.z / SceneTileData.instance.tileSize));
            transform.position = curPos;

            //更新拖尾位置
            posQueue.Enqueue(followedObj.position);
            // With frameDelay 3 the trail stays at its start for two frames, then shows the
            // position recorded two frames earlier.
            if (posQueue.Count < frameDelay)
            {
                trailObj.position = initPos;
            }
            else
            {
                trailObj.position = posQueue.Dequeue();
            }

            //判断是否到达目标点
            if (curCell == hitCell && !through)
            {
                // Skips all velocity updates, and the callback fires on every frame the object
                // stays in the target cell.
                action?.Invoke();
                return;
            }
                
            // This cell's height becomes the floor for the next frame's clamp.
            height = SceneTileData.instance.GetTileHeight(curCell.x, curCell.y);


            //计算水平速度
            if (hVelocity > 0)
            {
                // Linear drag: speed 5 with factor 1.5 reaches zero after about 3.3 seconds.
                hVelocity = hVelocity - AerodynamicDragFactor * Time.deltaTime > 0 ? hVelocity - AerodynamicDragFactor * Time.deltaTime : 0f;
                speedHVector = speedHVector.normalized * hVelocity;
            }

            //计算垂直方向速度
            if (transform.position.y > height || vVelocity !=0)
            {
                // Gravity also acts at floor level while vertical speed is nonzero, which lets a
                // bounce leave the ground.
                vVelocity -= gravity * Time.deltaTime;
            }

            if (transform.position.y <= height)
            {
                if (Mathf.Abs(vVelocity) > thresholdValue)
                {
                    // Reflects the speed upward, keeping 1 - decreaseRate of it: -5 with 0.2
                    // becomes 4.
                    vVelocity = Mathf.Abs(vVelocity) * (1 - (decreaseRate));
                }
                else
                {
                    // Once settled, vertical speed stays zero and the callback fires on every
                    // following frame.
                    action?.Invoke();
                    vVelocity = 0f;
                }
            }
        }

        private void OnDisable()
        {
            hVelocity = 0;
            vVelocity = 0;
            height = 0;
            action = null;
            // Returns the object to its parent's origin so the next InitEffect starts from there.
            transform.localPosition = new Vector3(0, 0, 0);
            posQueue.Clear();

        }
    }
}
