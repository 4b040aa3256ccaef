/*
 * A serializable set of look and timing values for one damage number style: atlas, alpha, scale
 * and move curves, offsets, spacing, alignment and duration.
 */
using UnityEngine;

[System.Serializable]
public class CSDamageStyle
{

	public CSSpriteAtlas atlas;
	public AnimationCurve AlphaCurve;
	public AnimationCurve ScaleCurve;
	public AnimationCurve MoveCurve;

	public float OffsetX = 0;
	public float OffsetY = 0;
	public float InitScale = 1.2f;
	public float GapTime = 0;

	public int SpriteGap = 0;
	public int AlignType = 0;

	public float DurationTime = 3.0f;
}
