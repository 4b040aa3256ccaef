using UnityEngine;

namespace DynamicScene
{
    /// <summary>
    /// What is recorded for one streamed object: the bounds that place it in a cell, the key of
    /// the cache or resource it is loaded from, and the transform it is shown with.
    /// </summary>
    public interface ISceneInfo
    {
        Bounds Bounds { get; }
        string ResPath { get; }
        Vector3 Position { get; }
        Vector3 Rotation { get; }
        Vector3 Size { get; }
        int Id { get; }
    }
}
