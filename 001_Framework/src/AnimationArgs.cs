using System;

/// <summary>
/// One clip choice of ShowCtr: the Animator trigger that plays it, its weight in the random pick,
/// how many extra waits it gets (MinPlayNums inclusive, MaxPlayerNums exclusive) and its length in
/// seconds. The field spellings are the serialized names.
/// </summary>
[Serializable]
public class AnimationArgs
{
    public string Triger;
    public int Wight;
    public int MinPlayNums;
    public int MaxPlayerNums;
    public float animationTime;
}
