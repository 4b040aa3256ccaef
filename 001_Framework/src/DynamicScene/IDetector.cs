using UnityEngine;

namespace DynamicScene
{
    /// <summary>
    /// The observer that the tree streams around.
    /// </summary>
    public interface IDetector
    {
        bool UseCameraCulling { get; }
        bool IsDetected(Bounds bounds);
        int GetDetectedCode(float x, float y, float z, bool ignoreY);
        Vector3 Position { get; }
    }
}
