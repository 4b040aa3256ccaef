/*
 * Spatial grid that files scene objects into rectangular cells by their x/z position, keyed by a
 * row-major cell number. A SceneBlock is created only when the first object lands in its cell.
 * Add, Remove and FindSceneObj each map a world position to one cell. Trigger runs a handler over
 * the 3×3 cells around the detector and then fires every registered completion action.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace DynamicScene
{
    public class SceneBlockList<T> : ISeparate<T> where T : ISceneObject
    {
        protected Dictionary<uint, SceneBlock<T>> m_Nodes;
        private Bounds m_Bounds;
        private float m_DeltaWidth;
        private float m_DeltaHeight;
        protected int m_Cols;
        protected int m_Rows;
        private float originPosX;
        private float originPosZ;
        private System.Action triggerComplete;
        private SceneObjectsMap data;
        public Bounds Bounds { get { return m_Bounds; } }

        private int[] _ShowBlockIndexCalcInts = new int[] { -1, 0, 1 };
        public SceneBlockList(SceneObjectsMap data)
        {
            this.data = data;
            m_Bounds = new Bounds(new Vector3(data.mapOffset.x, 0f, data.mapOffset.y), new Vector3(data.mapSize.x, 2.5f, data.mapSize.y));
            // Integer division: a 100-wide map with 30-wide cells gives 3 rows along x, and the
            // last partial strip is not counted. m_Cols counts cells along z.
            m_Rows = data.mapSize.x / data.cellSize.x;
            m_Cols = data.mapSize.y / data.cellSize.y;
            m_DeltaWidth = data.cellSize.x;
            m_DeltaHeight = data.cellSize.y;
            // originPosX and originPosZ give the center of cell (0,0): the map offset plus half a
            // cell.
            this.originPosX = data.mapOffset.x + (m_DeltaWidth * 0.5f);
            this.originPosZ = m_DeltaHeight * 0.5f + data.mapOffset.y;
            m_Nodes = new Dictionary<uint, SceneBlock<T>>();
        }
        public void RegistFinishAction(Action action)
        {
            // The first action is stored as is, and later ones are combined into it, so all of
            // them run after each Trigger in the order they were registered.
            if (this.triggerComplete == null)
            {
                this.triggerComplete = action;
            }
            else
            {
                this.triggerComplete += action;
            }
        }
        public void Add(T item)
        {
            int BlockX = 0, BlockY = 0;
            if (item == null)
            {
                return;
            }
            // Only x and z of the item's bounds center choose the cell. Unlike Trigger, Add does
            // not clamp the indices to the grid.
            BlockFromWorldPos(item.Bounds.center.x, item.Bounds.center.z, out BlockX, out BlockY);
            uint index = BlockNumber(BlockX, BlockY);
            if (!m_Nodes.ContainsKey(index))
            {
                // Example: with mapOffset.x 0 and cell width 10, BlockX 2 is centered at x = 5 +
                // 20 = 25. The block takes its y from the map bounds center and has a height of 1.
                var center = new Vector3(originPosX + m_DeltaWidth * BlockX, m_Bounds.center.y, originPosZ + m_DeltaHeight * BlockY);
                var size = new Vector3(m_DeltaWidth, 1, m_DeltaHeight);
                m_Nodes[index] = new SceneBlock<T>(center, size);
            }
            m_Nodes[index].Insert(item);
        }
        public void Clear()
        {
            m_Nodes.Clear();
        }
        public bool Contains(T item)
        {
            // Scans every block, so the cost grows with the total number of stored objects.
            foreach (var block in m_Nodes)
            {
                var b = block.Value;
                if (b != null && b.Contains(item))
                    return true;
            }
            return false;
        }
        private uint GetBlockKey(ISceneInfo info)
        {
            int BlockX = 0, BlockY = 0;
            BlockFromWorldPos(info.Bounds.center.x, info.Bounds.center.z, out BlockX, out BlockY);
            return BlockNumber(BlockX, BlockY);
        }
        public void Remove(T item)
        {
            if (item == null || m_Nodes == null)
            {
                return;
            }
            // The block is found from the TargetInfo bounds center, while Add used item.Bounds.
            // The object is then removed by TargetInfo.Id.
            uint index = GetBlockKey(item.TargetInfo);
            if (m_Nodes.ContainsKey(index))
            {
                var node = m_Nodes[index];
                if (node != null && node.Datas != null)
                    node.Remove(item.TargetInfo);
            }
        }
        public T FindSceneObj(int id, Vector3 pos)
        {
            int BlockX = 0, BlockY = 0;
            BlockFromWorldPos(pos.x, pos.z, out BlockX, out BlockY);
            uint index = BlockNumber(BlockX, BlockY);
            if (m_Nodes.ContainsKey(index))
                return m_Nodes[index].FindSceneObj(id);
            return default(T);
        }
        public void Trigger(IDetector detector, TriggerHandle<T> handle)
        {
            int BlockX = 0, BlockY = 0;
            if (handle == null)
            {
                return;
            }
            BlockFromWorldPos(detector.Position.x, detector.Position.z, out BlockX, out BlockY);
            // Indices are clamped to the grid. At a grid edge two offsets clamp to the same cell,
            // e.g. BlockX 0 with -1 and 0, so that cell's objects reach handle twice.
            for (int x = 0; x < 3; x++)
            {
                for (int y = 0; y < 3; y++)
                {
                    int blockX = (_ShowBlockIndexCalcInts[x] + BlockX);
                    if (blockX < 0) blockX = 0;
                    if (blockX > m_Rows - 1) blockX = m_Rows - 1;
                    int blockY = (_ShowBlockIndexCalcInts[y] + BlockY);
                    if (blockY < 0) blockY = 0;
                    if (blockY > m_Cols - 1) blockY = m_Cols - 1;
                    uint key = BlockNumber(blockX, blockY);
                    if (m_Nodes.ContainsKey(key) && m_Nodes[key] != null)
                        m_Nodes[key].Trigger(handle, key);
                }
            }
            if (this.triggerComplete != null)
            {
                this.triggerComplete.Invoke();
            }
        }
        private void BlockFromWorldPos(float x, float z, out int blockX, out int blockY)
        {
            // FloorToInt keeps positions before the offset negative: x = -1 with offset 0 and
            // width 10 gives -1, not 0.
            blockX = Mathf.FloorToInt((x - data.mapOffset.x) / m_DeltaWidth);
            blockY = Mathf.FloorToInt((z - data.mapOffset.y) / m_DeltaHeight);
        }
        private uint BlockNumber(int x, int y)
        {
            // Row-major key: with m_Cols 5, cell (2,3) gives 5*2+3 = 13. Keys stay distinct while
            // y is in 0..m_Cols-1, and negative results wrap when cast to uint.
            return (uint)(m_Cols * x + y);
        }
    }
}
