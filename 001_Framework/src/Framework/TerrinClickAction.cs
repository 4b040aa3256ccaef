/*
 * Serializable data pair: an AnimationCurve and the name of a material property.
 */
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// 点击地块特效的一个材质属性：按曲线随时间变化
    /// </summary>
    [System.Serializable]
    public class TerrinClickAction
    {
        public AnimationCurve curve;

        public string propertyName;
    }
}
