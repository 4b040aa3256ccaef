/// <summary>
/// Plain enums with explicit zero-based values for change curves, an open/close toggle, sprite mesh
/// sources and verification status.
/// </summary>
public enum ChangeType
{
    Linear = 0,
    Easein = 1,
    Easeout = 2,
}

public enum EAnimEventEffectActive
{
    Open = 0,
    Close = 1,
}

public enum ESpriteMeshType
{
    Atlas = 0,
    Sprite = 1,
}

public enum EVerifiedStatus
{
    FuncNotOpen = 0,
    UnVerified = 1,
    Nonage = 2,
    Adult = 3,
}
