/*
 * Holds terrain settings as an asset: map, block and view sizes in integer cells, a material with
 * per-texture scale/offset vectors, height data and a light map.
 */
using UnityEngine;

namespace DynamicTerrain
{
    public class TerrainData : ScriptableObject
    {
        public Vector2Int mapSize;
        public Vector2Int bloackSize;
        public Vector2Int viewSize;
        public Material mat;
        public Vector4[] mainTex_STs;
        public HeightMapData heightMapData;
        public Texture2D lightMap;

        public TerrainData()
        {
            mapSize = new Vector2Int(256, 256);
            bloackSize = new Vector2Int(48, 48);
            viewSize = new Vector2Int(32, 32);
        }
    }
}
