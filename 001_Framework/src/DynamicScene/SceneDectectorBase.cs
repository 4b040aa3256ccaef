/*
 * Detectors are ScriptableObject assets that track a Transform. Position reads that transform and
 * Dispose drops it, while subclasses decide whether given bounds are detected. The position
 * detector reports bounds that contain the transform's position, uses no camera culling and always
 * returns -1 as its code.
 */
using UnityEngine;
using DebugTool;

namespace DynamicScene
{
    public abstract class SceneDetectorBase : ScriptableObject, IDetector, System.IDisposable
    {
        public Transform detectorTrans;
        public abstract bool UseCameraCulling { get; }
        public abstract bool IsDetected(Bounds bounds);
        public abstract int GetDetectedCode(float x, float y, float z, bool ignoreY);
        public virtual void Init()
        {
        }
        /// <summary>
        /// Throws once detectorTrans is null, for example after Dispose; Example checks
        /// detectorTrans before each use.
        /// </summary>
        public Vector3 Position => detectorTrans.position;
        public virtual void Dispose()
        {
            this.detectorTrans = null;
        }
    }
    public class SceneDectectorPos : SceneDetectorBase
    {
        public override bool UseCameraCulling => false;
        public override int GetDetectedCode(float x, float y, float z, bool ignoreY)
        {
            return -1;
        }
        public override bool IsDetected(Bounds bounds)
        {
            if(detectorTrans == null)
            {
                return false;
            }
            return bounds.Contains(detectorTrans.position);
        }
    }
}
