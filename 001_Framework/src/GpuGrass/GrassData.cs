/*
 * Configures grass placement on a cell grid. Per-pass mask textures decide which cells get grass,
 * the height map gives each cell its Y, and weighted width entries plus UV offsets vary the
 * blades. Init must run before RandomWidth, because it sums the weights; it also sets every pass
 * material to one shader looked up by name. Block generation in GrassSceneData queries
 * ShouldDrawGrass, RandomWidth, GetHeight and RandomUV cell by cell. GetMesh picks the blade mesh
 * for a detail level, and GetGrassMaterials lists one material per pass.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using DynamicTerrain;

namespace GpuGrass
{
    public class GrassData : ScriptableObject
    {
        /// <summary>地图大小</summary>
        public Vector2Int mapSize;

        /// <summary>区块的大小</summary>
        public Vector2Int blockSize;

        /// <summary>草的旋转角度</summary>
        [NonSerialized]
        public Vector3 rotation;

        /// <summary>草的缩放系数</summary>
        public float YScale;

        /// <summary>高度贴图配置</summary>
        public HeightMapData heightMapConfig;

        /// <summary>草的模型配置</summary>
        public GrassMeshConfig[] meshConfigs;

        /// <summary>UV坐标随机偏移量</summary>
        public float[] UVoffset;

        /// <summary>每种草的Pass配置</summary>
        public GrassPassConfig[] passConfigs;

        /// <summary>宽度池</summary>
        public WidthRandomConfig[] widthPool;

        /// <summary>宽度权重总和</summary>
        private int widthWeightSum;

        /// <summary>构造</summary>
        public GrassData()
        {
            // Rotation is not saved with the asset, so this constructor value holds unless it is
            // set at runtime. A Y of -45 turns the blade's local X axis toward the (+x,+z)
            // diagonal along which widths are measured.
            rotation = new Vector3(0, -45, 0);
            YScale = 1.0f;
        }

        /// <summary>初始化草的数据</summary>
        public void Init()
        {
            // 初始化宽度池
            InitWidthPool();

            // 初始化草的Pass
            for (int i = 0; i < passConfigs.Length; i++)
            {
                // 替换材质的Shader
                Shader shader = MinoNo.Render.ShaderSwap.Find("FGQJ/Scene/Grass_4");
                // All passes end up with this one shader, whatever their material used before.
                passConfigs[i].mat.shader = shader;
            }
        }

        /// <summary>初始化宽度池</summary>
        private void InitWidthPool()
        {
            // 计算权重
            widthWeightSum = 0;
            // The sum is the exclusive upper bound of the dice in RandomWidth; weights 3 and 1
            // give 4.
            for (int i = 0; i < widthPool.Length; i++)
                widthWeightSum += widthPool[i].weight;
        }

        /// <summary>应当绘制草</summary>
        public bool ShouldDrawGrass(int passIdx, int coordX, int coordY)
        {
            // 检查Pass索引
            if (passIdx < 0)
                return false;

            // 检查Pass数量
            int passCount = this.passConfigs.Length;
            // An out-of-range pass or pixel returns false, so callers can probe past the mask
            // edges without indexing outside the texture.
            if (coordX < 0 || passCount <= passIdx)
                return false;

            // 检查像素坐标
            Texture2D passMap = passConfigs[passIdx].passMap;
            int width = passMap.width;
            if (coordY < 0 || width <= coordX)
                return false;

            // 检查像素坐标
            if (passMap.height <= coordY)
                return false;

            // Only a red value of 1 or more counts, so mask pixels below full red get no grass.
            return passMap.GetPixel(coordX, coordY).r >= 1.0f;
        }

        /// <summary>获取高度</summary>
        public float GetHeight(int coordX, int coordY)
        {
            return heightMapConfig.GetHeight(coordX, coordY);
        }

        /// <summary>随机一个UV坐标</summary>
        public float RandomUV()
        {
            // Picks one configured offset uniformly, because the int overload of Random.Range
            // excludes its upper bound. An empty array throws on the index.
            return UVoffset[UnityEngine.Random.Range(0, UVoffset.Length)];
        }

        /// <summary>获取随机宽度</summary>
        public int RandomWidth(int passIdx, Vector2Int coord, RectInt rect)
        {
            // 从池子中获取宽度信息
            int dice = UnityEngine.Random.Range(0, widthWeightSum);
            // NOTE: default width值为1表示，没有拿到符合条件的随机取值(即:总池子没有装满)
            int width = 1;
            // Weighted pick: with weights [3,1], dice 0–2 go negative at the first entry and dice
            // 3 at the second. A zero-weight entry is never picked, and if no entry is reached
            // (for example when the sum is 0), the width stays 1.
            for (int i = 0; i < widthPool.Length; i++)
            {
                dice -= widthPool[i].weight;
                if (dice < 0)
                {
                    width = widthPool[i].width;
                    break;
                }
            }

            // 起始检查坐标
            Vector2Int start = coord + new Vector2Int(1, 1);
            // 计算矩形高度
            int numStep = Mathf.Min(rect.xMax - coord.x - 1, rect.yMax - coord.y - 1, width);

            // 最大宽度不够
            if (numStep < 2)
                return 1;

            // 起始绘制位置
            int curStep = 1;
            // Walks diagonally from the cell after coord while the mask keeps saying draw,
            // shortening the width to the run of grass cells. The result is at most numStep - 1:
            // with width 4 and open room, cells (1,1),(2,2),(3,3) all grass return 3. If (1,1) is
            // bare, the result is 1.
            while (ShouldDrawGrass(passIdx, start.x, start.y))
            {
                // 扫描下一个条件
                start += new Vector2Int(1, 1);

                if (curStep + 1 >= numStep)
                {
                    return curStep;
                }
                curStep++;
            }
            return curStep;
        }

        /// <summary>获取草的材质</summary>
        public Material[] GetGrassMaterials()
        {
            Material[] mats = new Material[passConfigs.Length];
            for (int i = 0; i < mats.Length; i++)
                mats[i] = passConfigs[i].mat;
            return mats;
        }

        /// <summary>获取草模</summary>
        public Mesh GetMesh(int lv)
        {
            // 查找相同等级
            for (int i = 0; i < meshConfigs.Length; i++)
            {
                // The first entry whose level matches wins. Otherwise entry 0 is the fallback, and
                // an empty list gives null.
                if (meshConfigs[i].level == lv)
                    return meshConfigs[i].mesh;
            }

            // 使用第一个
            if (meshConfigs.Length == 0)
                return null;

            return meshConfigs[0].mesh;
        }

        /// <summary>草的渲染每层配置</summary>
        [Serializable]
        public class GrassPassConfig
        {
            /// <summary>材质</summary>
            public Material mat;

            /// <summary>Pass贴图</summary>
            public Texture2D passMap;
        }

        /// <summary>草的模型配置</summary>
        [Serializable]
        public class GrassMeshConfig
        {
            /// <summary>等级</summary>
            public int level;

            /// <summary>草模</summary>
            public Mesh mesh;
        }

        /// <summary>随机宽度配置</summary>
        [Serializable]
        public struct WidthRandomConfig
        {
            public int width;
            /// <summary>
            /// Relative chance of this width within widthPool; only its share of widthWeightSum
            /// matters.
            /// </summary>
            public int weight;
        }
    }
}
