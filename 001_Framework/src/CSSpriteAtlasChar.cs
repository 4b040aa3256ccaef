/*
 * Looks sprites up by the first character of their name, with its own dictionary built on first
 * use and the same edit-mode fallback search.
 */
using System.Collections.Generic;
using UnityEngine;

public class CSSpriteAtlasChar : CSSpriteAtlas
{
    Dictionary<char, Sprite> spriteCharDic;
    protected override void UpdateDataChar()
    {

        if (spriteCharDic == null)
        {
            spriteCharDic = new Dictionary<char, Sprite>();

        }
        spriteCharDic.Clear();
        foreach (var sprite in spriteList)
        {
            // Keyed by first character only, and the first sprite wins: with "a1" then "a2" in the
            // list, 'a' maps to "a1".
            if (sprite != null && sprite.name.Length > 0 && !spriteCharDic.ContainsKey(sprite.name[0]))
            {
                spriteCharDic.Add(sprite.name[0], sprite);
            }
        }
    }



    public override Sprite GetSpriteChar(char name)
    {
        if (spriteCharDic == null)
        {
            UpdateDataChar();
        }
        Sprite sprite;
        if (spriteCharDic.TryGetValue(name, out sprite))
        {
            return sprite;
        }
        else
        {
            if (Application.isPlaying)
            {
                return null;
            }
            return spriteList.Find((Sprite f) =>
            {
                return (null != f && f.name.Length > 0 && f.name[0] == name);
            }
           );
        }
    }

}
