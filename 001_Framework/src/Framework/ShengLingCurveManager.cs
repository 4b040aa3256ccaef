/*
 * Launches every ShengLingCurve in curvelist toward one target transform or point and reports
 * arrival once. Each curve gets a wrapper that invokes the stored callback and then clears it.
 * Only the first arrival, or the first of the repeated per-frame arrival calls, reaches the
 * caller. Targets are set before each object is activated, so its Update starts with the flight
 * data ready.
 */
using UnityEngine;

namespace Framework
{
    public class ShengLingCurveManager : MonoBehaviour
    {
        public System.Action actionSkill;

        //8个jar
        public ShengLingCurve[] curvelist;

        /// <summary>
        /// 播放圣灵效果
        /// </summary>
        public void PlayEffect(Transform transEffect, System.Action action)
        {
            actionSkill = action;

            for( var i = 0; i < curvelist.Length; i++ )
            {
                //传入目标和回调函数
                curvelist[i].SetTarget( transEffect, () =>
                {
                    if( actionSkill != null )
                    {
                        actionSkill.Invoke();
                        actionSkill = null;
                    }
                } );
                //在设置好目标后激活物体并开始曲线移动与01.读取的xls配置有关
                curvelist[i].gameObject.SetActive( true );
            }
        }

        public void PlayEffectPos(Vector3 pos, System.Action action)
        {
            actionSkill = action;


            for( var i = 0; i < curvelist.Length; i++ )
            {
                //传入目标和回调函数
                curvelist[i].SetTargetPos( pos, () =>
                {
                    if( actionSkill != null )
                    {
                        actionSkill.Invoke();
                        actionSkill = null;
                    }
                } );
                //在设置好目标后激活物体并开始曲线移动与01.读取的xls配置有关
                curvelist[i].gameObject.SetActive( true );
            }
        }

        /// <summary>
        /// Dropping the callback here means curves still flying after the manager is disabled
        /// report nothing.
        /// </summary>
        public void OnDisable()
        {
            actionSkill = null;
        }
    }
}
