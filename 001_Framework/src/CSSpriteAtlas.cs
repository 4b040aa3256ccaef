/*
 * Holds a list of sprites and finds them by name through a dictionary built on the first lookup.
 * Nothing here rebuilds it afterwards, so outside play mode a missed lookup falls back to a linear
 * search of the list. The character lookup returns null here and is overridden by a subclass.
 */
using System.Collections.Generic;
using UnityEngine;

public class CSSpriteAtlas : ScriptableObject
{
    #region 编辑使用的信息
    //图片是通过引用图片获取的

    public Texture MainTexture
    {
        // Comes from the first sprite. It is null when the list is empty or its first entry is.
        get
        {
            if (spriteList.Count<=0 || spriteList[0] == null)
            {
                return null;
            }
            return spriteList[0].texture;
        }
    }
    #endregion
    Dictionary<string, Sprite> spriteDic;
    public List<Sprite> spriteList;//打图集的时候添加的
    #region 使用相关代码

    protected void UpdateData()
    {

        if (spriteDic == null)
        {
            spriteDic = new Dictionary<string, Sprite>();
        }
        spriteDic.Clear();
        foreach (var sprite in spriteList)
        {
            // Null and unnamed sprites are skipped; on duplicate names the first one wins.
            if (sprite != null && sprite.name.Length > 0 && !spriteDic.ContainsKey(sprite.name))
            {
                spriteDic.Add(sprite.name, sprite);
            }
        }
    }

    public Sprite GetSprite(string name)
    {
        if (spriteDic == null)
        {
            UpdateData();
        }
        Sprite sprite;
        if (spriteDic.TryGetValue(name, out sprite))
        {
            return sprite;
        }
        else
        {
            // In play mode a dictionary miss is final.
            if (Application.isPlaying)
            {
                return null;
            }
            return spriteList.Find((Sprite f) =>
            {
                return (null != f && f.name.Length > 0 && f.name == name);
            }
            );
        }
    }
    protected virtual void UpdateDataChar()
    {
        
    }
    public virtual Sprite GetSpriteChar(char name)
    {
        return null;
    }

    #endregion

}
