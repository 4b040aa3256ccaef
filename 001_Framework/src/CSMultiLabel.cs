/*
 * Splits its text on newlines and shows each line in its own copy of a template label, stacked
 * vertically by SpaceY according to anchorY. Labels are created on demand and reused by index on
 * later updates. Extra labels are blanked rather than destroyed.
 */
using UnityEngine;
using System.Collections.Generic;
using System;

[ExecuteInEditMode]
public class CSMultiLabel : MonoBehaviour {
    [SerializeField, HideInInspector] string mText;
    private string[] mSplitText;

    public CSLabel template;
    public int anchorX;
    public int SpaceX;

    public int anchorY;
    public int SpaceY = 20;

    private List<CSLabel> labelList = new List<CSLabel>();

    Color mColor = Color.white;
    public Color Color
    {
        get
        {
            return mColor;
        }
        set
        {
            if (mColor == value) return;
            mColor = value;
            TrySetLabelColor();
        }
    }

    void Awake()
    {
        if (template != null)
        {
            // The template only serves as a source for clones, so it stays hidden.
            template.gameObject.SetActive(false);
        }
        ForceText();
    }

    public string text
    {
        get
        {
            return mText;
        }
        set
        {
            // An unchanged value does nothing, so rebuilding after editing the spacing or anchor
            // settings needs ForceText.
            if (mText == value) return;
            mText = value;

            mSplitText = value.Split('\n');
            TryCreateLabel();
        }
    }

    public void ForceText()
    {
        mSplitText = mText.Split('\n');
        TryCreateLabel();
    }

    void TryCreateLabel()
    {
        int i = 0;
        for (; i < mSplitText.Length; ++i)
        {
            string s = mSplitText[i];
            CSLabel lb;
            if (i < labelList.Count)
            {
                lb = labelList[i];
                // A label at this index may have been destroyed; a fresh clone takes its slot.
                if (lb == null)
                {
                    lb = AddLable();
                    labelList[i] = lb;
                }
            }
            else
            {
                lb = AddLable();
                labelList.Add(lb);
            }
            lb.anchor = anchorX;
            lb.SpaceX = SpaceX;
            lb.text = s;
            lb.transform.localPosition = new Vector3(0, GetDeltaY(i, mSplitText.Length), 0);
            // Sets the field directly, unlike the Color setter, which goes through each label's
            // color property.
            lb.mColor = mColor;
        }

        for (int j = i; j < labelList.Count; ++j)
        {
            if (labelList[j] != null)
                labelList[j].text = string.Empty;
        }
    }

    CSLabel AddLable()
    {
        var go = GameObject.Instantiate(template.gameObject);
        // DontSave keeps edit-mode clones out of the saved scene.
        go.hideFlags = HideFlags.DontSave;
        go.SetActive(true);
        go.transform.parent = this.transform;
        go.transform.localScale = Vector3.one;
        go.transform.localRotation = Quaternion.identity;

        CSLabel lb = go.GetComponent<CSLabel>();
        lb.ClearShareMesh();
        return lb;
    }

    void TrySetLabelColor()
    {
        for (int i = 0; i < labelList.Count; ++i) 
        {
            CSLabel lb = labelList[i];
            if (lb != null)
            {
                lb.color = mColor;
            }
        }
    }

    float GetDeltaY(int index,int maxLine)
    {
        if (anchorY == 0)
        {
            // Centred: with SpaceY 20 and 3 lines, the offsets are 20, 0 and -20; a single line
            // gets 10.
            return SpaceY * (maxLine - (maxLine>1?1:0)) * 0.5f - SpaceY * index;
        }
        else if (anchorY == 1)
        {
            // anchorY 1 stacks downward from 0; any value other than 0 or 1 stacks upward.
            return -(index * SpaceY);
        }
        return SpaceY * index;
    }

    void Update()
    {
    }
}
