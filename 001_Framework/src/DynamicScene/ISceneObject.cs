using UnityEngine;

namespace DynamicScene
{
    /// <summary>
    /// An entry of an ISeparate tree: its bounds and the info it was made from.
    /// </summary>
    public interface ISceneObject
    {
        Bounds Bounds { get; }
        ISceneInfo TargetInfo { get; }
    }
}
