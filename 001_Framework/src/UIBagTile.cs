using System;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

/// <summary>
/// Bag grid drawn by a shader. A cell index runs eight cells per row. Occupancy is packed eight
/// bits per row and three rows per int (bits 0–23), then sent to the material as uniforms.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public class UIBagTile : MonoBehaviour
{
    //每个int的bit表示一行，一个int可以容纳3行
    //0 1 2 3  4 .. 7
    //8 9 10 中间一行
    //0-2对应第一个INT 3-7，8-10 第二个int
    private int[] FilledTiles;
    private bool isInited = false;

    //最多锁定行数
    private const int MaxRows = 90;
    //当前锁定行数
    public int LockedIndex = 10;

    //最多展示锁定的行数
    private int MaxShowLockedGrids = 4;
    //每行gird y长度， 如果Grid 尺寸发生变化，需要更改
    //GridLayoutGroup 的 CellSize.y + Spacing.y + RowOffset.y
    private float PerGridSizeY = 44.055f;

    /// <summary>
    /// Largest rectangle a single fill, crossing or test call accepts: 4 columns by 4 rows.
    /// </summary>
    private const int CellsMaxXCount = 4;
    private const int CellsMaxYCount = 4;

    //预先 * 8， 避免运行时乘法
    private const int CellsCountPerRow = 8;
    //预先 / 3， 避免运行时除法
    private const int RowsCountPerInt = 3;

    //该数组存储MaxRpws数 /3 个int的值
    private const int MaxInts = (MaxRows + RowsCountPerInt - 1) / RowsCountPerInt;
    private Material m_mat;
    public RectTransform MaxGridRectTransform;

    //十字格， 从左下角开始
    //0 1 2 3
    //4 5 6 7
    //8 9 10
    public int CrossedTiles = UInt16.MaxValue;
    public void Init()
    {
        if (isInited)
        {
            return;
        }
        // Allocated before the Image check, so occupancy bits exist even when no material is set
        // up.
        FilledTiles = new int[MaxInts];
        var img = this.GetComponent<Image>();
        if (img == null)
        {
            return;
        }
        m_mat = img.material;
        // A fresh material from the same shader gives this tile its own uniforms. It starts from
        // the shader defaults, not from the original material's values.
        img.material = new Material(m_mat.shader);
        m_mat = img.material;
        isInited = true;
    }

    void Start()
    {
        Init();
    }

    public void Clear()
    {
        //清空填充数据
        for (int i = 0; i < MaxInts; ++i)
        {
            FilledTiles[i] = 0;
        }

        ClearCrossed();
    }

    /// <summary>
    /// 根据玩家当前格子设置起始行数
    /// 要求：最后一行必须填充
    /// 效果：保证已填充的在顶部，且最后一行在最底部
    /// </summary>
    /// <param name="rowIndex"></param>
    public void SetStartY(int rowIndex)
    {
        if (m_mat == null)
        {
            return;
        }
        // Seven ints (21 rows) are sent, starting at the int that holds rowIndex. rowIndex 10
        // gives ints 3–9 and _StartY 9. From row 72 on, the window is pinned to ints 23–29 so
        // firstInt + 6 stays within the 30 ints.
        var rowInt = rowIndex / RowsCountPerInt;
        var firstInt = rowIndex < (MaxInts - 6) * RowsCountPerInt ? rowInt : MaxInts - 7;
        m_mat.SetInt("_StartY", firstInt * RowsCountPerInt);
        m_mat.SetInt("_LinesFilled_0", FilledTiles[firstInt]);
        m_mat.SetInt("_LinesFilled_1", FilledTiles[firstInt + 1]);
        m_mat.SetInt("_LinesFilled_2", FilledTiles[firstInt + 2]);
        m_mat.SetInt("_LinesFilled_3", FilledTiles[firstInt + 3]);
        m_mat.SetInt("_LinesFilled_4", FilledTiles[firstInt + 4]);
        m_mat.SetInt("_LinesFilled_5", FilledTiles[firstInt + 5]);
        m_mat.SetInt("_LinesFilled_6", FilledTiles[firstInt + 6]);
    }

    /// <summary>
    /// 设置已锁定的行数
    /// </summary>
    /// <param name="index"></param>
    public Vector2 SetLockedIndex(int index)
    {
        // The index is stored even when no material exists yet.
        LockedIndex = index;
        if (m_mat == null)
        {
            return Vector2.zero;
        }
        // Shows up to four locked rows past LockedIndex, capped at 90 rows. Index 10 gives 14
        // rows, a height of ceil(44.055 * 14) = 617.
        var repeatY = MaxShowLockedGrids + LockedIndex;
        if (repeatY >= MaxRows)
        {
            repeatY = MaxRows;
        }
        var rectTransform = this.GetComponent<RectTransform>();
        if (rectTransform != null)
        {
            var size = rectTransform.sizeDelta;
            var sizeY = Mathf.CeilToInt(PerGridSizeY * repeatY);
            // The parent is resized only when this rect's height changes.
            if (size.y != sizeY)
            {
                var pRect = this.transform.parent.GetComponent<RectTransform>();
                if (pRect != null)
                {
                    pRect.sizeDelta = new Vector2(pRect.sizeDelta.x, sizeY);
                }
            }
            
            rectTransform.sizeDelta = new Vector2(size.x, sizeY);
            if (MaxGridRectTransform != null)
            {
                MaxGridRectTransform.sizeDelta = new Vector2(0, sizeY);
            }
        }
        m_mat.SetInt("_LockedIndex", LockedIndex);
        m_mat.SetInt("_RepeatY", repeatY);
        // x is the number of locked rows shown, which is fewer than four once repeatY hits the
        // cap: index 88 gives 2.
        return new Vector2(repeatY - LockedIndex, rectTransform.sizeDelta.y);
    }

    /// <summary>
    /// 设置十字格位置
    /// </summary>
    /// <param name="startCellIndex">十字格起始格子序号</param>
    /// <param name="xCount">十字格X数量 形状不规则时，需使用多个长方形</param>
    /// <param name="yCount">十字格Y数量 形状不规则时，需使用多个长方形</param>
    /// <param name="xOffset">从startCellIndex 开始X偏移 默认没有偏移</param>
    /// <param name="yOffset">从startCellIndex 开始Y偏移 默认没有偏移</param>
    public void SetCrossedIndex(int startCellIndex, int xCount, int yCount, int xOffset = 0, int yOffset = 0)
    {
        //对于不规则形状，使用2-3个矩形拼接形状
        if (xCount > CellsMaxXCount || yCount >= CellsMaxYCount + 1)
        {
            Debug.LogError("cells too large");
            return;
        }
        //计算 startCellIndex 所在行数 和 行中位置
        var row = startCellIndex / CellsCountPerRow;
        var column = startCellIndex % CellsCountPerRow;
        //计算十字x轴大小 最大为7
        var xCross = Mathf.Min(xCount, CellsCountPerRow - column);
        //计算十字y轴大小 最大为89
        var yCross = Mathf.Min(yCount, MaxRows - row);
        //如果偏移大于对应轴，则十字格不显示
        if (Mathf.Abs(xOffset) >= xCross || Mathf.Abs(yOffset) >= yCross)
        {
            CrossedTiles = 0;
            m_mat.SetInt("_CrossedTiles", 0);
            return;
        }

        //偏移取绝对值
        xCross -= Mathf.Abs(xOffset);
        yCross -= Mathf.Abs(yOffset);
        //计算是否是底部，0x10000 表示底部状态
        var isBottom = 0x10000;
        // 0x10000 lies above every cell index (at most 719), so the shader can test it apart from
        // the index. Cell 19 with the flag is sent as 65555.
        if ((yOffset | xOffset) == 0 && xCross + column <= CellsCountPerRow && row + yCross <= LockedIndex)
        {
            isBottom = 0x0;
        }
        //将十字格信息保存到uniform vec4 _CrossedOut; _CrossedOut.z flag用于标记是否是底部
        m_mat.SetInt("_CrossedTilesOut", isBottom + startCellIndex);

        //计算填充前景 X轴格数量： 0000 yCross yCross yCross 4bit下标便宜量 填充 10
        int crossedTiles = 0x0;
        for (var crossRow = 0; crossRow < yCross; crossRow++)
        {
            for (var crossColumn = 0; crossColumn < xCross; crossColumn++)
            {
                // Mask rows are 4 bits wide and crossRow counts rows. Two columns by three rows sets
                // bits 0,1,4,5,8,9 = 0x333.
                crossedTiles |= 0x1 << crossRow * CellsMaxXCount + crossColumn;
            }
        }

        CrossedTiles = crossedTiles;
        if (m_mat == null)
        {
            return;
        }
        m_mat.SetInt("_CrossedTiles", CrossedTiles);




    }

    /// <summary>
    /// 隐藏十字格
    /// </summary>
    public void ClearCrossed()
    {
        CrossedTiles = 0x0;
        m_mat.SetInt("_CrossedTiles", 0x0);
    }
    
    /// <summary>
    /// 填充格子
    /// </summary>
    /// <param name="startCellIndex"></param>
    /// <param name="xCount"></param>
    /// <param name="yCount"></param>
    public void AddFilled(int startCellIndex, int xCount, int yCount)
    {
        ApplyFilled(startCellIndex, xCount, yCount, true);
    }

    /// <summary>
    /// 取消填充
    /// </summary>
    /// <param name="startCellIndex"></param>
    /// <param name="xCount"></param>
    /// <param name="yCount"></param>
    public void RemoveFilled(int startCellIndex, int xCount, int yCount)
    {
        ApplyFilled(startCellIndex, xCount, yCount, false);
    }

    /// <summary>
    /// 设置格子是否已经填充
    /// </summary>
    /// <param name="startCellIndex"></param>
    /// <param name="xCount"></param>
    /// <param name="yCount"></param>
    /// <param name="set"></param>
    private void ApplyFilled(int startCellIndex, int xCount, int yCount, bool set)
    {
        if (xCount > CellsMaxXCount || yCount >= CellsMaxYCount + 1)
        {
            Debug.LogError("cells too large");
            return;
        }
        //计算需要填充bit的位置 行数 和 行中位置
        var row = startCellIndex / CellsCountPerRow;
        var column = startCellIndex % CellsCountPerRow;
        //计算十字x轴大小 最大为7
        var xCross = Mathf.Min(xCount, CellsCountPerRow - column);
        //计算十字y轴大小 最大为89
        var yCross = Mathf.Min(yCount, MaxRows - row);
        
        //计算需设置int中的填充下标 4bit为1行 3行为一个bit
        var offset = row % RowsCountPerInt;
        //计算对应int剩余未填充行数
        var rowsLeftInInt = RowsCountPerInt - offset;
        //计算需填充的int数量
        var intCount = yCross > rowsLeftInInt ? 2 : 1;
        //填充行数
        var rows = new[] { Mathf.Min(rowsLeftInInt, yCross), Mathf.Max(yCross - rowsLeftInInt, 0) };
        //二进制下标
        var intIndex = startCellIndex / (RowsCountPerInt * CellsCountPerRow);
        
        for (var i = 0; i < intCount; i++)
        {
            var bitIndex = column + offset * CellsCountPerRow;
            for (var j = 0; j < rows[i]; j++)
            {
                for (var k = 0; k < xCross; k++)
                {
                    if (set)
                    {
                        // + binds tighter than <<, so the shift is by bitIndex + k. Bits stay
                        // within 0–23, clear of the sign bit.
                        FilledTiles[intIndex] |= 0x1 << bitIndex + k;
                    }
                    else
                    {
                        FilledTiles[intIndex] &= ~(0x1 << bitIndex + k);
                    }
                    
                }
                bitIndex += CellsCountPerRow;
            }

            offset = 0;
            intIndex++;

        }
    }

    /// <summary>
    /// 选择的格子是否`可以放置十字格
    /// </summary>
    /// <param name="startCellIndex"></param>
    /// <param name="xCount"></param>
    /// <param name="yCount"></param>
    /// <returns></returns>
    public bool IsCellCanFill(int startCellIndex, int xCount, int yCount)
    {
        // Rejects negative starts and rectangles past LockedIndex or past column 8. With
        // LockedIndex 10, row 8 with two rows passes and row 8 with three fails. Column 6 with
        // width 2 passes and width 3 fails.
        if(xCount > CellsMaxXCount || yCount >= CellsMaxYCount + 1 || startCellIndex < 0 || (yCount + (startCellIndex >> 3)) > LockedIndex
           || ((startCellIndex & 7) + xCount) >= CellsCountPerRow + 1 /*相当于 % 8*/)
        {
            Debug.Log("cells too large");
            return false;
        }
        //计算需要填充bit的位置 行数 和 行中位置
        var row = startCellIndex >> 3;
        var column = startCellIndex & 7;
        //计算十字x轴大小 最大为7
        var xCross = Mathf.Min(xCount, CellsCountPerRow - column);
        //计算十字y轴大小 最大为89
        var yCross = Mathf.Min(yCount, MaxRows - row);
        
        //计算需设置int中的填充下标 4bit为1行 3行为一个bit
        var offset = row % RowsCountPerInt;
        //计算对应int剩余未填充行数
        var rowsLeftInInt = RowsCountPerInt - offset;
        //计算需填充的int数量
        var intCount = yCross > rowsLeftInInt ? 2 : 1;
        //填充行数
        var rows = new[] { Mathf.Min(rowsLeftInInt, yCross), Mathf.Max(yCross - rowsLeftInInt, 0) };
        //二进制下标
        var intIndex = startCellIndex / (RowsCountPerInt * CellsCountPerRow);

        for (var i = 0; i < intCount; i++)
        {
            var bitIndex = column + offset * CellsCountPerRow;
            for (var j = 0; j < rows[i]; j++)
            {
                for (var k = 0; k < xCross; k++)
                {
                    var bit = bitIndex + k;
                    // Returns false at the first occupied cell. Bits never reach the sign bit, so
                    // > 0 is a valid test.
                    if ((FilledTiles[intIndex] & 0x1 << bit) > 0)
                    {
                        return false;
                    }
                }
                bitIndex += CellsCountPerRow;
            }

            offset = 0;
            intIndex++;

        }

        return true;
    }
}
