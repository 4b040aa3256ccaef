/*
 * Holds a height texture with a scale and an offset and turns one pixel into a height: red channel
 * times heightScale plus heightOffset.
 */
using UnityEngine;

namespace DynamicTerrain
{
    public class HeightMapData : ScriptableObject
    {
        /// <summary>高度贴图</summary>
        public Texture2D heightMap;

        /// <summary>高度缩放</summary>
        public float heightScale;

        /// <summary>高度偏移</summary>
        public float heightOffset;

        public HeightMapData()
        {
            // Default for newly created assets: a red value of 0.5 gives 0.5 × 4.1 = 2.05 before
            // the offset is added.
            heightScale = 4.1f;
        }

        /// <summary>获取高度</summary>
        public float GetHeight(int coordX, int coordY)
        {
            // GetPixel needs a readable texture.
            return heightMap.GetPixel(coordX, coordY).r * heightScale + heightOffset;
        }
    }
}
