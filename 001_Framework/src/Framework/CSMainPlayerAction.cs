using UnityEngine;

namespace Framework
{
    /// <summary>
    /// C# side of the main player: the transform that the scene effects follow. GpuGrassPlayer
    /// feeds it every frame and clears it when destroyed; readers get null while no player exists.
    /// </summary>
    public class CSMainPlayerAction
    {
        public static readonly CSMainPlayerAction Instance = new CSMainPlayerAction();

        public Transform mainPlayerTrans;

        public void Update(Transform trans)
        {
            mainPlayerTrans = trans;
        }

        public void OnDestroy()
        {
            mainPlayerTrans = null;
        }
    }
}
