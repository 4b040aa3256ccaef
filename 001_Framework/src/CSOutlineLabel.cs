/*
 * Builds a text mesh by hand from a Unity Font: glyph metrics from the font fill quads in static
 * vertex, UV, colour and triangle buffers shared by size, which Fill then assigns to the label's
 * mesh. Appearance setters only record the change through mIsApplyFill, while the text setter and
 * ForceText request glyphs first and, for outline children or forced text, fill at once. An
 * outline is drawn either inside the same mesh as four offset copies (up to 15 characters) or,
 * from 16 characters, by four child labels that UpdateOutLine creates and feeds with this label's
 * glyph list. Font texture rebuilds reach the label through the callback it registers with
 * CSLabel, which refills it.
 */
using UnityEngine;
using System.Collections.Generic;
using Framework;

[ExecuteInEditMode]
public class CSOutlineLabel : MonoBehaviour
{
	/// <summary>
	/// Optional material used instead of the shared per-font copy; Fill points its main texture at
	/// the font texture.
	/// </summary>
	private Material mCustomMaterial;
 	/// <summary>
 	/// Set by the appearance setters and cleared by Fill; the getter lets other code see that a
 	/// fill is pending.
 	/// </summary>
 	protected bool mIsApplyFill = false;

	public bool IsApplyFill { get { return mIsApplyFill; } }
	public Material CustomMaterial
	{
		get { return mCustomMaterial; }
		set {
			mCustomMaterial = value;
		}
	}

    //*******************文本特效实现

    #region 材质共用
    public class FontMatInfo
    {
        public Material originMat;
        public Material useMat;
    }
    /// <summary>
    /// One entry per font, shared by all labels: the font material the copy was made from and the
    /// Unlit/Text copy itself, which Fill remakes when the font's material changes.
    /// </summary>
    static Dictionary<Font, FontMatInfo> fontOriginMat = new Dictionary<Font, FontMatInfo>();
    #endregion


    public	Font	font;
    /// <summary>
    /// 1 aligns the text's left edge to the origin, 2 its right edge, and any other value centres
    /// it.
    /// </summary>
    public int anchor;
    [HideInInspector]
    public int mfontSize = 0;
    [HideInInspector]
    public float mSpaceX = 0;

    #region mfontSize 属性的大小
    public int fontSize
    {
        get
        {
            return mfontSize;
        }
        set
        {
            if (mfontSize == value)
            {
                return;
            }
            mfontSize = value;
            // Glyphs of the new size must be in the font texture before Fill measures them.
            if (font != null)
            {
                font.RequestCharactersInTexture(mText, mfontSize);
            }
            // Glyph metrics change with size, so Fill must reload the character list.
            mTextChange = true;
            mIsApplyFill = true;
        }
    }


    public float SpaceX
    {
        get
        {
            return mSpaceX;
        }
        set
        {
            if (mSpaceX == value)
            {
                return;
            }
            mSpaceX = value;
            mTextChange = true;
            mIsApplyFill = true;
        }
    }
    #endregion


    [SerializeField]
    [HideInInspector]
    protected string mText = string.Empty;


    private Transform mCaheTransform;
    public Transform CaheTransform
    {
        get
        {
            // Caches transform on first use.
            if (mCaheTransform == null)
            {
                mCaheTransform = transform;
            }
            return mCaheTransform;
        }
    }


    /// <summary>
    /// Enables the outline; Fill decides from the text length whether it is drawn in this mesh or
    /// by child labels.
    /// </summary>
    [HideInInspector]
    public bool mIsoutLine;

    /// <summary>
    /// True on the child labels UpdateOutLine creates: they skip glyph loading and font-rebuild
    /// registration, and draw a single pass.
    /// </summary>
    [HideInInspector]
    public bool mIsoutLineGO;
    public bool IsoutLine
    {
        get
        {
            return mIsoutLine;
        }
        set
        {
            if (mIsoutLine == value)
            {
                return;
            }
            mIsoutLine = value;
            mIsApplyFill = true;
        }
    }
    public bool IsoutLineGO
    {
        get { return mIsoutLineGO; }
        set
        {
            mIsoutLineGO = value;
        }
    }
    /// <summary>
    /// Outline offset: the in-mesh passes shift by plus or minus each of its components, the child
    /// labels by half of it.
    /// </summary>
    [HideInInspector]
    public Vector2 mOutlineDelta = Vector2.zero;
    public Vector2 OutlineDelta
    {
        get
        {
            return mOutlineDelta;
        }
        set
        {
            if (mOutlineDelta.Equals(value))
            {
                return;
            }
            mOutlineDelta = value;
            mIsApplyFill = true;
        }
    }
    /// <summary>
    /// Colour of the in-mesh outline passes and of the child labels.
    /// </summary>
    [HideInInspector]
    public Color mOutColor = Color.white;
    public Color OutColor
    {
        get
        {
            return mOutColor;
        }
        set
        {
            if (mOutColor.Equals(value))
            {
                return;
            }
            mOutColor = value;
            mIsApplyFill = true;
        }
    }
    [HideInInspector]
    public Color mColor = Color.white;
    public Color color
    {
        get
        {
            return mColor;
        }
        set
        {
            if (mColor.Equals(value))
            {
                return;
            }
            mColor = value;
            mIsApplyFill = true;
        }
    }
    #region 双色
    /// <summary>
    /// Two-colour split: when 1 or more, characters from this index on take mColor2 in the final
    /// pass. E.g. rightIndex 3 on "ABCDE" colours A, B, C with mColor and D, E with mColor2.
    /// </summary>
    public int rightIndex = 0;
    public void SetRightColor(int rightIndex, Color color)
    {
        this.rightIndex = rightIndex;
        mColor2 = color;
        mIsApplyFill = true;
    }
    public Color mColor2 = Color.white;
    /// <summary>
    /// Half the laid-out width, recomputed by Fill whenever the text changed; children receive the
    /// parent's value.
    /// </summary>
    public float halfWidth = 0;
    public float HalfWidth { get { return halfWidth; } set { halfWidth = value; } }
    #endregion



    /// <summary>
    /// Fills the static five-entry array with the four diagonal shifts of vec by the offset and vec
    /// itself last. With vec zero and offset (1,2): (1,2), (1,-2), (-1,2), (-1,-2), (0,0). The same
    /// array is returned to every caller and overwritten on each call.
    /// </summary>
    Vector2[] GetExcursion(Vector2 vec, Vector2 offset)
    {
        if (excursion == null)
            excursion = new Vector2[5];
        {
            excursion[0] = new Vector2(vec.x+offset.x, vec.y+offset.y); ;
            excursion[1] = new Vector2(vec.x+offset.x, vec.y-offset.y); ;
            excursion[2] = new Vector2(vec.x-offset.x, vec.y+offset.y); ;
            excursion[3] = new Vector2(vec.x-offset.x, vec.y-offset.y);
            excursion[4] = vec;
        }

        return excursion;
    }
    public static Vector2[] excursion;

    /// <summary>
    /// Scratch buffers shared by all labels, one per element count, so labels whose text gives the
    /// same count reuse one array; their contents reflect only the most recent Fill.
    /// </summary>
    static Dictionary<int, Vector3[]> vertsDic = new Dictionary<int, Vector3[]>();
    static Dictionary<int, Vector2[]> uvsDic = new Dictionary<int, Vector2[]>();
    static Dictionary<int, Color[]> colorsDic = new Dictionary<int, Color[]>();
    static Dictionary<int, int[]> trianglesDic = new Dictionary<int, int[]>();
    /// <summary>
    /// The buffers picked for the Fill in progress.
    /// </summary>
    static Vector3[] verts;
    static Vector2[] uvs;
    static Color[] colors;
    static int[] triangles;
    /// <summary>
    /// The four child labels that draw the outline for texts of 16 or more characters.
    /// </summary>
    CSOutlineLabel[] mOutLineLabels = null;
    /// <summary>
    /// Per-character glyph info for mText, loaded by Fill or handed over from the parent label.
    /// </summary>
    CSBetterList<CharacterInfo> infoList;
    public string text
    {
        set
        {
            if (mText == value)
            {
                return;
            }
            mText = value;
            RegForRebuild();
            // Glyphs must be in the font texture before Fill reads their info; size 0 requests
            // them at the font's default size.
            if (mfontSize != 0)
            {
                font.RequestCharactersInTexture(mText, mfontSize);
            }
            else
            {
                font.RequestCharactersInTexture(mText);
            }
            mTextChange = true;
           
            // Outline children are filled at once; other labels only mark a fill as due.
            if (mIsoutLineGO)
            {
                Fill();
            }
            else
            {
                mIsApplyFill = true;
            }
        }
        get
        {
            return mText;
        }
	}

    /// <summary>
    /// 强制设置文本
    /// </summary>
    /// <param name="value"></param>
    public void ForceText(string value)
    {
        // Unlike the text setter, skips font-rebuild registration and fills at once whatever kind
        // of label this is.
        if (mText == value)
        {
            return;
        }
        mText = value;
        if (mfontSize != 0)
        {
            font.RequestCharactersInTexture(value, mfontSize);
        }
        else
        {
            font.RequestCharactersInTexture(value);
        }
        mTextChange = true;
        Fill();
    }

    protected virtual void Awake()
    {
        // Fill does nothing until this has run.
        mIsInit = true;
    }

    protected void RegForRebuild()
    {
        // Registers OnFontTextureChanged with CSLabel at most once per label. Outline children
        // never register; their parent's Fill refills them.
        if (mIsRegForRebuild || mIsoutLineGO)
        {
            return;
        }
        if (font!=null)
        {
            mIsRegForRebuild = true;
            CSLabel.RegFontRebuild(OnFontTextureChanged);
        }
    }

    protected void OnDestroy()
    {
        // The mesh is destroyed only if this label made it; Destroy is used in play mode and
        // DestroyImmediate in the editor, where Destroy is not allowed.
        if (mOwnMesh != null)
        {
            if (Application.isPlaying) Destroy(mOwnMesh); else DestroyImmediate(mOwnMesh);
        }
        if (mIsoutLineGO)
        {
            return;
        }
        if (font != null)
        {
            CSLabel.UnRegFontRebuild(OnFontTextureChanged);
        }
    }

    protected void OnFontTextureChanged(Font font)
    {
        // Ignores rebuilds of other fonts.
        if (this.font != font)
        {
            return;
        }
        // Unity's overloaded null check is true once the component is destroyed, so a callback
        // reaching a destroyed label unregisters it.
        if (this==null)
        {
            CSLabel.UnRegFontRebuild(OnFontTextureChanged);
            return;
        }
        // Swapping in "..." and back makes the second assignment differ from the stored text, so
        // the setter does not return early: glyphs are requested again and mTextChange makes Fill
        // reload the character info with the rebuilt texture's UVs. Clearing mIsApplyFill before
        // each fill keeps the setter's queued fill from running again later.
        string currentText = mText;
        text = "...";
        mIsApplyFill = false;
        Fill();

        text = currentText;
        mIsApplyFill = false;
        Fill();

    }

    #region 设置文字

	/// <summary>
	/// Requires Awake to have run and a font. Sets up the mesh components and material, loads glyph
	/// info if the text changed, writes one quad per character per pass into the shared buffers,
	/// assigns them to the mesh and finally updates or hides the outline children.
	/// </summary>
	public void Fill()
	{
        if (!mIsInit)
        {
            return;
        }
        RegForRebuild();
		if(font==null)
			return;
        mIsApplyFill = false;

        if (mMeshFilter == null)
        {
            // Mesh components are added on first use.
            mMeshFilter = gameObject.AddComponent<MeshFilter>();
        }
        if (mMeshRenderer == null)
        {
            mMeshRenderer = gameObject.AddComponent<MeshRenderer>();
        }
        if (string.IsNullOrEmpty(mText))
        {
            // Empty text hides the renderer; the mesh keeps its previous contents.
            mMeshRenderer.enabled = false;
            return;
        }
        mMeshRenderer.enabled = true;

        // Matterial
        FontMatInfo info;
        // TryGetValue leaves info null when the font has no entry yet.
        bool refreshMat = fontOriginMat.TryGetValue(font, out info);
         
        // The copy is remade when the font's material differs from the one it was copied from; the
        // old copy is destroyed first.
        if (!refreshMat || (info.originMat != font.material) )
        {
            if (info ==null)
            {
                info = new FontMatInfo();
                fontOriginMat.Add(font, info);
            }
            info.originMat = font.material;
            // The shared copy is built whether or not this label has a custom material, so the
            // labels without one always find it.
            if (info.useMat)
            {
                GameObject.DestroyImmediate(info.useMat);
            }
            info.useMat = new Material(font.material);
            // DontSave keeps this runtime copy out of saved scenes and assets.
            info.useMat.hideFlags = HideFlags.DontSave;
            info.useMat.shader = ShaderEx.Find("Unlit/Text");


        }
        // A custom material only gets its texture pointed at the font texture.
        if (mCustomMaterial!=null)
        {
            mCustomMaterial.mainTexture = font.material.mainTexture;
            mMeshRenderer.sharedMaterial = mCustomMaterial;
        }
        else
        {
            mMeshRenderer.sharedMaterial = info.useMat;
        }
       


        if (mText == null)
            return;
        int len = mText.Length;

        // Short outlined text draws the outline in this mesh: four offset outline passes plus one
        // text pass. From 16 characters there is one pass. E.g. "AB" outlined gives 5 × 2 × 4 = 40
        // vertices and 5 × 2 × 6 = 60 triangle indices.
        int iOutlineLen =  len <= 15 && mIsoutLine? 5 : 1;
        int vectCount = iOutlineLen * len * 4;
        #region verts
        // Buffers are looked up by exact size, so every vertex count keeps its own cached array.
        if (!vertsDic.TryGetValue(vectCount, out verts))
        {
            verts = new Vector3[vectCount];
            vertsDic.Add(vectCount, verts);
        }
        #endregion
        #region uvs
        if (!uvsDic.TryGetValue(vectCount, out uvs))
        {
            uvs = new Vector2[vectCount];
            uvsDic.Add(vectCount, uvs);
        }
        #endregion
        #region colors
        if (!colorsDic.TryGetValue(vectCount, out colors))
        {
            colors = new Color[vectCount];
            colorsDic.Add(vectCount, colors);
        }
       
        #endregion
        #region triangles
        int triangleCount = iOutlineLen * len*6;
        if (!trianglesDic.TryGetValue(triangleCount, out triangles))
        {
            triangles = new int[triangleCount];
            trianglesDic.Add(triangleCount, triangles);
        }
        #endregion

        #region 设置字体信息
        // Character info and width are reloaded only after the text, size or spacing changed, and
        // never on outline children, which get both from their parent.
        if (!mIsoutLineGO && mTextChange)
        {
            if (infoList==null)
            {
                infoList = new CSBetterList<CharacterInfo>();
            }
            infoList.Clear();
            halfWidth = 0;
            CharacterInfo ch;
            for (int i = 0; i < len; ++i)
            {
                if (mfontSize != 0)
                {
                    font.GetCharacterInfo(mText[i], out ch, mfontSize);
                }
                else
                {
                    font.GetCharacterInfo(mText[i], out ch);
                }
                infoList.Add(ch);
                // Width sums the advances plus mSpaceX between characters: advances 10 and 12 with
                // mSpaceX 2 give 24, so halfWidth is 12.
                halfWidth += ch.advance + (i == len - 1 ? 0 : mSpaceX);
            }

            halfWidth *= 0.5f;
            mTextChange = false;
        }
        #endregion

        // No character info has been loaded, so there is nothing to lay out.
        if (infoList == null)
        {
            return;
        }

        Vector2[] vec = GetExcursion(Vector2.zero, mOutlineDelta);


        float alignX;

        #region  根据文本Label的Pivot确定对齐的方式
        // alignX is subtracted from every x; with halfWidth 12, anchor 1 starts the text at 0,
        // anchor 2 starts it at -24 so it ends at 0, and the default starts it at -12.
        if (anchor == 1)
        {
            alignX = 0;
        }
        else if (anchor == 2)
        {
            alignX = halfWidth + halfWidth;
        }
        else
        {
            alignX = halfWidth;
        }
        #endregion


        int firstIdx = 0;
        int jj = 0;
        // Each pass writes len quads after the previous pass; only the last pass is the text
        // itself, so it follows the outline in the triangle list.
        for (int colorIndex = 0; colorIndex < iOutlineLen; ++colorIndex)
        {
            #region 设置描边的距离 mOutlineDelta
            float x;
			// In-mesh outline passes use the excursion offsets, the last one having none; outline
			// children use their own mOutlineDelta; plain labels use none.
			if (iOutlineLen > 1)
			{
				x = vec[colorIndex].x;
			}
			else if (mIsoutLineGO)
			{
				x = mOutlineDelta.x;
			}
            else
            {
                x = Vector2.zero.x;
            }
            #endregion


            float pos = 0;
            int idx = firstIdx;
            int ii = 0;

         //对每个文字描边的四个顶点进行初始化,赋值给C# Script Meshfilter
			for (int i = 0; i < infoList.Count && i < len; ++i)
			{
				CharacterInfo ch = infoList[i];

				float y = iOutlineLen > 1 ? vec[colorIndex].y : (mIsoutLineGO ? mOutlineDelta.y : 0);

				// These guards stop writing once a quad would run past a buffer.
				if (idx + 3 >= verts.Length)
					break;
				// Quad corners go top-left, bottom-left, bottom-right, top-right; z is never
				// written.
				float offset = x + (pos - alignX);
				verts[idx].x = offset + ch.minX;
				verts[idx].y = y + ch.maxY;
				verts[idx + 1].x = offset + ch.minX;
				verts[idx + 1].y = y + ch.minY;
				verts[idx + 2].x = offset + ch.maxX;
				verts[idx + 2].y = y + ch.minY;
				verts[idx + 3].x = offset + ch.maxX;
				verts[idx + 3].y = y + ch.maxY;

				if (idx + 3 >= colors.Length)
					break;
                // Every pass but the last is outline-coloured.
                if(colorIndex!= iOutlineLen-1)
                {
                    colors[idx] = mOutColor;
                    colors[idx + 1] = mOutColor;
                    colors[idx + 2] = mOutColor;
                    colors[idx + 3] = mOutColor;
                }
                else
                {
                    
                    Color color = mColor;
                    if (rightIndex >= 1)
                    {
                        
                        if (i >= rightIndex)
                        {
                            color = mColor2;
                        }
                    }
                    colors[idx] = color;
                    colors[idx + 1] = color;
                    colors[idx + 2] = color;
                    colors[idx + 3] = color;
                }

				if (idx + 3 >= uvs.Length)
					break;
				int adv = ch.advance;
				// ii equals (len - 1) * 6 only on the last character, so no spacing follows it,
				// matching the width sum.
				float spacex = ii == (len - 1) * 6 ? 0 : mSpaceX;
				uvs[idx] = ch.uvTopLeft;
				uvs[idx + 1] = ch.uvBottomLeft;
				uvs[idx + 2] = ch.uvBottomRight;
				uvs[idx + 3] = ch.uvTopRight;

				int tridx = jj + ii;
				if (tridx + 5 >= triangles.Length)
					break;
				// Two triangles per quad: corners (0,1,2) and (0,2,3).
				triangles[tridx] = idx;
				triangles[tridx + 1] = idx + 1;
				triangles[tridx + 2] = idx + 2;
				triangles[tridx + 3] = idx;
				triangles[tridx + 4] = idx + 2;
				triangles[tridx + 5] = idx + 3;

				ii += 6;

				idx += 4;
				pos += spacex + (float)adv;
			}

            // The next pass starts after this pass's full block even if the loop above broke
            // early.
            firstIdx += len * 4;
            jj += len * 6;
        }

        // A mesh is made only when the filter has none, and is remembered in mOwnMesh for
        // OnDestroy.
        if (mMeshFilter.sharedMesh == null)
            mMeshFilter.sharedMesh = mOwnMesh = new Mesh();
        mMeshFilter.sharedMesh.Clear();

		//把顶点的信息，渲染的信息赋值给绘制方法
        var mesh = mMeshFilter.sharedMesh;
        mesh.vertices = verts;
        mesh.colors = colors;
        mesh.uv = uvs;
        mesh.triangles = triangles;


        // Long text gets its outline from child labels; shorter text hides and empties any
        // children, since its outline is already in this mesh.
        if (len >= 16)
        {
            UpdateOutLine();
        }
        else
        {
            if (mOutLineLabels != null)
            {
                for (int i = 0; i < mOutLineLabels.Length; i++)
                {
                    CSOutlineLabel outlineLabel = mOutLineLabels[i];
                    if (outlineLabel == null)
                        continue;
                    if (outlineLabel.gameObject.activeSelf)
                    {
                        outlineLabel.gameObject.SetActive(false);
                    }
                    // An empty text disables the child's renderer when it fills.
                    outlineLabel.text = "";
                }
            }


        }
    }
    #endregion


    public static bool isReleaseOther = true;
    /// <summary>
    /// Empties the shared buffer caches and destroys every shared per-font material copy; the next
    /// Fill rebuilds what it needs.
    /// </summary>
    public static void Clear()
    {
        vertsDic.Clear();
        uvsDic.Clear();
        colorsDic.Clear();
        trianglesDic.Clear();

        foreach (var item in fontOriginMat)
        {
            if (item.Value.useMat)
            {
                GameObject.DestroyImmediate(item.Value.useMat);
            }
        }
        fontOriginMat.Clear();

    }

    #region 描边
    /// <summary>
    /// With the outline off, destroys any existing children and returns. Otherwise ensures four
    /// children, creating the first as a new object and cloning the rest from it, parents each to
    /// this label, places them at the four diagonal half-delta offsets and hands over this label's
    /// glyph list, width, font, outline colour, anchor and material before filling them.
    /// </summary>
    void UpdateOutLine()
    {
        Vector2 vec = new Vector2(0, 0);
        if (!mIsoutLine)
        {
            if (mOutLineLabels == null)
            {
                return;
            }
            for (int i = 0; i < mOutLineLabels.Length; ++i)
            {
                if (mOutLineLabels[i] != null)
                {
                    if (Application.isPlaying)
                    {
                        GameObject.Destroy(mOutLineLabels[i].gameObject);
                    }
                    else
                    {
                        GameObject.DestroyImmediate(mOutLineLabels[i].gameObject);
                    }
                }
            }
            return;
        }


        if (mOutLineLabels == null)
        {
            mOutLineLabels = new CSOutlineLabel[4];
        }

        if (mOutLineLabels.Length == 0)
        {
            mOutLineLabels = new CSOutlineLabel[4];
        }
        for (int i = 0; i < mOutLineLabels.Length; i++)
        {
            var outlineLabel = mOutLineLabels[i];
            if (outlineLabel == null)
            {
                if (i == 0)
                {
                    GameObject go = new GameObject("outline");
                    go.hideFlags = HideFlags.DontSave;
                    go.layer = CaheTransform.gameObject.layer;
                    outlineLabel = go.AddComponent<CSOutlineLabel>();
                }
                else
                {
                    // Later children are clones of the first, which exists by then because the
                    // loop starts at index 0.
                    var go =  GameObject.Instantiate(mOutLineLabels[0].gameObject);
                    go.hideFlags = HideFlags.DontSave;
                    go.layer = CaheTransform.gameObject.layer;
                    outlineLabel = go.GetComponent<CSOutlineLabel>();
                   
                }
                mOutLineLabels[i] = outlineLabel;

            }
            else if (!outlineLabel.gameObject.activeSelf)
            {
                outlineLabel.gameObject.SetActive(true);
            }



            if (font != null)
            {
                outlineLabel.fontSize = font.fontSize;
            }

            var tran = outlineLabel.transform;
            tran.parent = CaheTransform;

            tran.localScale = Vector3.one;
            tran.localRotation = Quaternion.identity;
            outlineLabel.mIsoutLineGO = true;

            // With mOutlineDelta (2,4) the children sit at (-1,-2), (1,-2), (-1,2) and (1,2).
            Vector2 halfDelta = mOutlineDelta * 0.5f;
            if (i == 0)
            {
                vec = new Vector2(-halfDelta.x, -halfDelta.y);
            }
            else if (i == 1)
            {
                vec = new Vector2(halfDelta.x, -halfDelta.y);
            }
            else if (i == 2)
            {
                vec = new Vector2(-halfDelta.x, halfDelta.y);
            }
            else if (i == 3)
            {
                vec = halfDelta;
            }


            // A z of 1 moves the child one unit along this label's local z.
            tran.localPosition = new Vector3(vec.x, vec.y, 1);


            outlineLabel.infoList = infoList;
            outlineLabel.halfWidth = halfWidth;
            outlineLabel.font = font;
            outlineLabel.mColor = mOutColor;
            // The child's offset comes from its transform, so its own delta is zero.
            outlineLabel.mOutlineDelta = Vector2.zero;
            outlineLabel.anchor = anchor;
            outlineLabel.mCustomMaterial = mCustomMaterial;
            // Assigned last because the setter fills immediately using the fields above. With the
            // text unchanged the setter returns early, so the child is filled here.
            if (outlineLabel.mText != mText)
            {
                outlineLabel.text = mText;
            }
            else
            {
                outlineLabel.Fill();
            }
        }
    }
    #endregion
    public void SetData(CSBetterList<CharacterInfo> infoList, float halfWidth, Font font, Color outLineColor, Vector2 outlineDelta, string text, int anchor,Material customMatrial)
    {
        // Fields are set directly and text last, so a fill from the setter uses them. If the text
        // equals the current one, the setter returns without filling or queuing anything.
        this.infoList = infoList;
        this.halfWidth = halfWidth;
        this.font = font;
        mColor = outLineColor;
        mOutlineDelta = outlineDelta;
        this.anchor = anchor;
        mCustomMaterial = customMatrial;
        this.text = text;

    }

    public void SetOutlineCustomMaterial(Material mat)
    {
        // Only changes the field on existing children; it takes effect on their next Fill.
        if (mOutLineLabels != null)
        {
            for (int i = 0; i < mOutLineLabels.Length; i++)
            {
                mOutLineLabels[i].mCustomMaterial = mat;
            }
        }
    }


    #region mMeshRenderer mMeshFilter
    
    /// <summary>
    /// Set when glyph info must be reloaded; Fill clears it after reloading.
    /// </summary>
    bool mTextChange;
    bool mIsInit;
    [SerializeField]
    [HideInInspector]
    private MeshFilter mMeshFilter;
    [SerializeField]
	[HideInInspector]
    private MeshRenderer	mMeshRenderer;
    bool mIsRegForRebuild;
    // The mesh this label made. Clones share their original's mesh, so only its maker destroys it.
    Mesh mOwnMesh;
    public void ClearShareMesh()
    {
        // Detaches the mesh from the filter without destroying it; the next Fill makes a new one.
        if (mMeshFilter != null)
        {
            mMeshFilter.sharedMesh = null;
        }
    }
    #endregion

}
