/*
 * A label that subscribes once, for all instances, to the font texture rebuild event and forwards
 * it to a static list of registered callbacks. It also supports two-colour text and re-applies its
 * serialized text at Start.
 */
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class CSLabel : CSOutlineLabel
{
    public delegate void OnTextureRebuildCallback(Font font);

    private static bool isCallBackInit;
    private static List<OnTextureRebuildCallback> fontRebuildCallBackList = new List<OnTextureRebuildCallback>();

    protected override void Awake()
    {
        base.Awake();
        if (isCallBackInit)
        {
            return;
        }
        isCallBackInit = true;
        // Removing before adding keeps the handler from being attached twice.
        Font.textureRebuilt -= OnFontRebuildCallBack;
        Font.textureRebuilt += OnFontRebuildCallBack;
    }

    void Start()
    {
        if (string.IsNullOrEmpty(mText))
        {
            return;
        }
        string currentText = mText;
        // Clearing first makes the reassignment a change, so the stored text goes through the
        // setter again.
        text = "";
        text = currentText;
    }

    public void SetTwoColTex(string left, string right, Color col1, Color col2)
    {
        text = left + right;
        color = col1;
        mColor2 = col2;
        // This is the index where the second colour starts; a left part of "HP:" gives 3.
        rightIndex = left.Length;
        mIsApplyFill = true;
    }

    public static void OnFontRebuildCallBack(Font font)
    {
        for (int i = 0; i < fontRebuildCallBackList.Count; ++i)
        {
            if (fontRebuildCallBackList[i] != null)
            {
                fontRebuildCallBackList[i](font);
            }
        }
    }

    public static void RegFontRebuild(OnTextureRebuildCallback callback)
    {
        fontRebuildCallBackList.Add(callback);
    }

    public static void UnRegFontRebuild(OnTextureRebuildCallback callback)
    {
        fontRebuildCallBackList.Remove(callback);
    }

    void Update()
    {
        if (mIsApplyFill && enabled)
        {
            Fill();
        }
    }
}
