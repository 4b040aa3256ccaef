/*
 * Keeps grass drawn around a moving role. A 3×3 set of blocks follows the role's block coordinate;
 * each block holds per-pass instance lists generated from the grass data, and these are merged
 * into one instanced batch per pass. GrassInstance is a static entry point that forwards the role
 * position to the registered scene component. Each LateUpdate runs three steps in order: detect
 * that the role left the center block, regenerate blocks for missing neighbours, then rebuild the
 * batches if anything changed. The batch group is submitted every frame, whether or not it was
 * rebuilt.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GpuGrass
{
    public class GrassInstance : MonoBehaviour
    {
        /// <summary>共享的GrassScene</summary>
        public static GrassSceneData GrassInstanceObj;

        /// <summary>设置角色坐标</summary>
        public static void SetRolePosition(float x, float y, float z)
        {
            // Unity's object bool check skips the call when nothing is registered or the
            // registered component was destroyed.
            if (GrassInstanceObj) GrassInstanceObj.SetRolePosition(x, y, z);
        }

        /// <summary>获取命令缓冲区</summary>
        public static UnityEngine.Rendering.CommandBuffer GetCommandBuffer()
        {
            // Yields null either way, since the getter of m_buff returns null.
            return GrassInstanceObj ? GrassInstanceObj.m_buff : null;
        }
    }

    public class GrassSceneData : MonoBehaviour
    {
        /// <summary>当前渲染使用的网格细节等级</summary>
        private static int m_MeshLevel = 0;

        /// <summary>所在场景</summary>
        public static GrassSceneData instance { get; private set; }

        /// <summary>草的资源配置</summary>
        private GrassData data { get { return GrassDataInfo; } }

        /// <summary>场景中的所有草地</summary>
        private Block[] m_Blocks = new Block[9];

        /// <summary>角色坐标</summary>
        private Vector3 m_RolePosition;

        /// <summary>需要显示的区块是否脏的</summary>
        private bool m_ShowBlockDirty = true;

        /// <summary>当前使用中的网格</summary>
        private Mesh m_Mesh;

        /// <summary>中心区块</summary>
        private Block m_CenterBlock;

        /// <summary>当前渲染的批次</summary>
        private List<int> m_Batches = new List<int>();

        /// <summary>渲染批次是否脏的</summary>
        private bool m_RenderGroupDirty;

        /// <summary>渲染单元</summary>
        private GrassBatchGroup m_RendererGroup;

        /// <summary>材质属性</summary>
        private MaterialPropertyBlock m_TempPropertyBlock;

        /// <summary>草资源</summary>
        public GrassData GrassDataInfo;

        /// <summary>临时用的实例化数据</summary>
        private Instances m_TempInstances = new Instances();

        /// <summary>UVX起点的ID</summary>
        private static readonly int UVX_START_ID = Shader.PropertyToID("_UVXStart");

        /// <summary>UVX缩放的ID</summary>
        private static readonly int UVX_SCALE_ID = Shader.PropertyToID("_UVXScal");

        /// <summary>
        /// The setter ignores its value; instance changes only in OnEnable and OnDisable.
        /// </summary>
        public static GrassSceneData Instance { get { return instance; } set { } }
        public static int GrassMeshLevel
        {
            get { return m_MeshLevel; }
            set { m_MeshLevel = value; }
        }
        /// <summary>
        /// Both report fixed values and drop assignments, so callers always see false and null.
        /// </summary>
        public bool UseCommandBuffer { get { return false; } set { } }
        public UnityEngine.Rendering.CommandBuffer m_buff { get { return null; } set { } }

        
        /// <summary>
        /// Block's constructor reads blockSize and the pass count, so the nine blocks are sized
        /// from the grass data assigned at Awake.
        /// </summary>
        void Awake()
        {
            // 初始化区块管理器
            for (int i = 0; i < m_Blocks.Length; i++)
                m_Blocks[i] = new Block(GrassDataInfo);

            // 重置网格
            ResetGrassMesh();
        }

        void OnEnable()
        {
            if (!GrassDataInfo)
                return;

            // Init sums the width weights and sets the pass shaders before block generation in
            // LateUpdate needs them.
            GrassDataInfo.Init();
            instance = this;
            // The batch group created next is given the two UV property IDs, which it slices per
            // chunk of up to 1023 instances.
            GrassInstance.GrassInstanceObj = this;

            // 创建渲染单元
            m_RendererGroup = new GrassBatchGroup(UVX_START_ID, UVX_SCALE_ID);
        }

        void OnDisable()
        {
            // 销毁渲染单元
            if (m_RendererGroup != null)
            {
                // Disposing drops every batch, so the stored indices become meaningless and are
                // cleared. The dirty flag makes the next LateUpdate rebuild into the group that a
                // later OnEnable creates.
                m_RendererGroup.Dispose();
                m_RendererGroup = null;
                m_Batches.Clear();
                m_RenderGroupDirty = true;
            }

            if (instance == this)
                instance = null;
        }

        void LateUpdate()
        {
            if (GrassDataInfo)
            {
                // Order matters: CheckShowBlock only raises the block flag, UpdateShowBlock
                // consumes it and raises the render flag, and UpdateRenderGroup consumes that flag
                // in the same frame.
                CheckShowBlock();
                UpdateShowBlock();
                UpdateRenderGroup();
            }

            // 提交渲染
            if (m_RendererGroup != null)
                m_RendererGroup.Submit();
        }

        /// <summary>检测显示区块</summary>
        private void CheckShowBlock()
        {
            // While a refresh is already pending, there is nothing left to detect.
            if (m_ShowBlockDirty)
                return;

            // 如果角色中心区域为空，或超出矩形，则需要刷新
            if (m_CenterBlock == null || m_CenterBlock.OutOfRect(m_RolePosition))
                m_ShowBlockDirty = true;
        }

        /// <summary>更新显示区块</summary>
        private void UpdateShowBlock()
        {
            if (!m_ShowBlockDirty)
                return;

            m_ShowBlockDirty = false;

            // 查找中心的区块坐标
            Vector2Int roleBC = new Vector2Int(
                Mathf.FloorToInt(m_RolePosition.x / data.blockSize.x),
                Mathf.FloorToInt(m_RolePosition.z / data.blockSize.y));

            // 确保周围的区块都被覆盖
            Vector2Int blockCoord = Vector2Int.zero;
            // Floor division maps negative positions to negative blocks: with blockSize 48, x = -1
            // gives block -1 and x = 100 gives block 2. Each of the nine neighbours without a
            // block takes one from outside the 3×3. Covered coordinates are unique and nine blocks
            // fill nine slots, so a free block exists for every missing neighbour.
            for (int x = -1; x < 2; x++)
            {
                blockCoord.x = roleBC.x + x;
                for (int z = -1; z < 2; z++)
                {
                    blockCoord.y = roleBC.y + z;
                    if(FindBlock(blockCoord) == null)
                        FindUnusedBlock(roleBC).Reset(blockCoord);
                }
            }

            // Always found, because the loop just covered roleBC; CalculateBounds reads it.
            m_CenterBlock = FindBlock(roleBC);

            // 标记刷新
            m_RenderGroupDirty = true;
        }

        /// <summary>查找指定坐标的区块</summary>
        private Block FindBlock(Vector2Int coord)
        {
            for (int i = 0; i < m_Blocks.Length; i++)
            {
                Block block = m_Blocks[i];
                if (block.coord == coord)
                    return block;
            }
            return null;
        }

        /// <summary>查找未使用的区块</summary>
        private Block FindUnusedBlock(Vector2Int coord)
        {
            for (int i = 0; i < m_Blocks.Length; i++)
            {
                Block block = m_Blocks[i];
                // A block is free when it lies more than one block away on either axis. With coord
                // (2,2), a block at (0,2) qualifies and one at (1,3) does not.
                Vector2Int delta = block.coord - coord;

                if (Mathf.Abs(delta.x) > 1)
                    return block;
                if (Mathf.Abs(delta.y) > 1)
                    return block;
            }
            return null;
        }

        /// <summary>更新渲染单元</summary>
        private void UpdateRenderGroup()
        {
            if (!m_RenderGroupDirty)
                return;

            m_RenderGroupDirty = false;

            // 清除现有渲染批次
            ClearBatches();

            // 创建临时属性块
            if (m_TempPropertyBlock == null)
                m_TempPropertyBlock = new MaterialPropertyBlock();

            // 计算包围盒
            Bounds bounds = CalculateBounds();

            // 更新绘制批次
            for (int layer = 0; layer < data.passConfigs.Length; layer++)
            {
                // Every block's instances for this pass are concatenated, so one batch draws the
                // whole 3×3 area.
                m_TempInstances.Clear();

                // 将所有区块的Pass实例追加到临时列表
                for (int i = 0; i < m_Blocks.Length; i++)
                    m_TempInstances.Add(m_Blocks[i].passInstances[layer]);

                // 检查Pass实例数量
                int instanceCount = m_TempInstances.count;
                // Passes with no instances add no batch, so m_Batches can hold fewer entries than
                // there are passes.
                if (instanceCount == 0)
                    continue;

                // 更新临时属性块
                m_TempPropertyBlock.Clear();
                // The full-length arrays go in once; AddBatch copies per-chunk slices into its own
                // blocks, so this shared block can be cleared for the next pass.
                m_TempPropertyBlock.SetFloatArray(UVX_START_ID, m_TempInstances.uvxStarts);
                m_TempPropertyBlock.SetFloatArray(UVX_SCALE_ID, m_TempInstances.uvxScales);

                // 添加绘制批次
                int batch = m_RendererGroup.AddBatch(
                    m_Mesh,
                    0,
                    data.passConfigs[layer].mat,
                    0,
                    UnityEngine.Rendering.ShadowCastingMode.Off,
                    true,
                    false,
                    bounds,
                    instanceCount,
                    m_TempPropertyBlock,
                    null);

                // 复制矩阵到渲染批次
                Matrix4x4[] matrices = m_RendererGroup.GetBatchMatrices(batch);
                // The batch's matrix array was sized to instanceCount, so this copy fills it
                // exactly; Submit reads it every frame.
                for (int m = 0; m < instanceCount; m++)
                    matrices[m] = m_TempInstances.matrices[m];

                // 记录渲染批次索引
                m_Batches.Add(batch);
            }
        }

        /// <summary>清除绘制批次</summary>
        private void ClearBatches()
        {
            // RemoveBatch only nulls the slot, and AddBatch reuses the first null slot, so indices
            // recycle across rebuilds.
            for (int i = 0; i < m_Batches.Count; i++)
            {
                // 移除渲染批次
                m_RendererGroup.RemoveBatch(m_Batches[i]);
            }
            m_Batches.Clear();
        }

        /// <summary>计算矩形包围盒</summary>
        private Bounds CalculateBounds()
        {
            // 块尺寸
            Vector2Int blockSize = data.blockSize;

            // 获取区块矩形坐标
            Vector3 center = new Vector3(
                (m_CenterBlock.coord.x + 0.5f) * blockSize.x, 1,
                (m_CenterBlock.coord.y + 0.5f) * blockSize.y);
            // Covers the 3×3 blocks around the center block. With blockSize 48 and center coord
            // (2,1), the center is (120,1,72) and the size is (144,2,144): x 48–192, z 0–144, Y
            // 0–2.
            Vector3 size = new Vector3(blockSize.x * 3, 2, blockSize.y * 3);

            // 创建包围盒
            return new Bounds(center, size);
        }

        /// <summary>重置草模</summary>
        public void ResetGrassMesh()
        {
            // 根据LOD获取渲染的草模
            m_Mesh = GrassDataInfo.GetMesh(m_MeshLevel);

            // Only marks the batches dirty; the new mesh is used at the next rebuild in
            // LateUpdate.
            m_RenderGroupDirty = true;
        }

        /// <summary>设置草模的LOD等级</summary>
        public static void SetGrassMeshLevel(int level)
        {
            // The level is static, so components whose Awake runs later pick it up too; only the
            // current instance is refreshed now.
            m_MeshLevel = level;
            if (instance != null)
                instance.ResetGrassMesh();
        }

        /// <summary>设置角色位置</summary>
        public void SetRolePosition(float x, float y, float z)
        {
            // Only stored here; the next LateUpdate compares it with the center block using x and
            // z, and y is unused.
            m_RolePosition = new Vector3(x, y, z);

        }

        /// <summary>获取当前使用的草的材质</summary>
        public Material[] GetUsingGrassMat()
        {
            return GrassDataInfo.GetGrassMaterials();
        }

        public void Clear()
        {

        }

        /// <summary>
        /// Three parallel lists in which index i of each describes one instance. Add and Clear keep
        /// their lengths equal, and count reads from matrices.
        /// </summary>
        private class Instances
        {
            /// <summary>实例数量</summary>
            public int count { get { return matrices.Count; } }

            /// <summary>清除所有实例</summary>
            public void Clear()
            {
                matrices.Clear();
                uvxStarts.Clear();
                uvxScales.Clear();
            }

            /// <summary>添加实例</summary>
            public void Add(Instances instances)
            {
                // Blocks whose first Reset fell outside the map have not created their lists yet,
                // so null entries are skipped.
                if (instances == null)
                    return;

                matrices.AddRange(instances.matrices);
                uvxStarts.AddRange(instances.uvxStarts);
                uvxScales.AddRange(instances.uvxScales);
            }

            /// <summary>实例变换矩阵</summary>
            public List<Matrix4x4> matrices = new List<Matrix4x4>();

            /// <summary>UVX起始值</summary>
            public List<float> uvxStarts = new List<float>();

            /// <summary>UVX缩放值</summary>
            public List<float> uvxScales = new List<float>();
        }

        private class Block
        {
            public Block(GrassData grassData)
            {
                this.grassData = grassData;
                // Starts at a far-off coordinate, so FindBlock matches no neighbour and
                // FindUnusedBlock treats the block as free.
                this.coord = new Vector2Int(-100000000, -100000000);
                // The rect is in map cells: its size is blockSize, and Reset sets its position.
                rect.size = grassData.blockSize;
                passInstances = new Instances[grassData.passConfigs.Length];
            }

            /// <summary>超出矩形的范围</summary>
            public bool OutOfRect(Vector3 position)
            {
                // Edges count as inside: with the rect spanning x 0–48, x = 48 stays and x = 48.5
                // leaves.
                if (position.x < rect.x || position.z < rect.y ||
                    position.x > rect.xMax || position.z > rect.yMax)
                    return true;

                return false;
            }

            public void Reset(Vector2Int coord)
            {
                this.coord = coord;
                // With blockSize 48, coord (2,1) gives a rect from (96,48) to (144,96).
                rect.position = coord * grassData.blockSize;
                GenerateInstances();
            }

            /// <summary>生成实例</summary>
            private void GenerateInstances()
            {
                // 清除所有实例
                ClearInstances();

                // 检查区块位置有效性
                if (rect.position.x < 0 || rect.position.x >= grassData.mapSize.x)
                    return;
                // Only the block's corner is tested; pixels past the mask edges are left to
                // ShouldDrawGrass.
                if (rect.position.y < 0 || rect.position.y >= grassData.mapSize.y)
                    return;

                // 计算旋转四元数
                Quaternion rot = Quaternion.Euler(grassData.rotation.x, grassData.rotation.y, 0);

                // 遍历所有Pass生成实例
                for (int layer = 0; layer < grassData.passConfigs.Length; layer++)
                {
                    // 区块实例
                    Instances instances = passInstances[layer];
                    // Lists are created on first generation and reused after that.
                    if (instances == null)
                    {
                        // 创建实例对象
                        instances = new Instances();
                        passInstances[layer] = instances;
                    }

                    // 起始扫描的位置
                    Vector2Int start = new Vector2Int(rect.x, rect.yMax - 1);
                    // Diagonal scan: start begins at (rect.x, yMax-1) and steps down the left
                    // column, then right along the bottom row, and each diagonal walks toward
                    // +x,+y. Every cell lies on exactly one diagonal.
                    Vector2Int step = new Vector2Int(0, -1);

                    // 扫描
                    while (start.x < rect.xMax && start.y >= rect.yMin)
                    {
                        // 扫描当前行
                        Vector2Int cur = start;
                        // A placed blade skips width cells along its diagonal, so the cells it
                        // spans get no other blade of this pass.
                        while (cur.x < rect.xMax && cur.y < rect.yMax)
                        {
                            // 检查是否要绘制
                            if (grassData.ShouldDrawGrass(layer, cur.x, cur.y))
                            {
                                // 获取随机宽度
                                int width = grassData.RandomWidth(layer, cur, rect);

                                // 添加矩阵和UVX的起始值缩放值
                                Vector3 position = new Vector3(cur.x, grassData.GetHeight(cur.x, cur.y), cur.y);
                                // Cell coordinates become world X and Z one to one, and the height
                                // map supplies Y. The scale stretches X by the width and Y by
                                // YScale.
                                Vector3 scale = new Vector3(width, grassData.YScale, 1);
                                instances.matrices.Add(Matrix4x4.TRS(position, rot, scale));
                                instances.uvxStarts.Add(grassData.RandomUV());
                                // The width also serves as the UV X scale, paired with a random UV
                                // start.
                                instances.uvxScales.Add(width);

                                // 向右扫描
                                cur += Vector2Int.one * width;
                            }
                            else
                                cur += Vector2Int.one;
                        }

                        // 底部扫描完毕
                        if (start.y <= rect.y)
                        {
                            // 向上扫描
                            step.Set(1, 0);
                        }

                        // 从下扫描
                        start += step;
                    }
                }
            }

            /// <summary>清除所有实例</summary>
            private void ClearInstances()
            {
                // 清除所有实例
                for (int layer = 0; layer < passInstances.Length; layer++)
                {
                    if (passInstances[layer] != null)
                        passInstances[layer].Clear();
                }
            }

            public GrassData grassData;
            public Vector2Int coord;
            public RectInt rect;
            public Instances[] passInstances;
        }
    }
}
