/*
 * Each frame, pushes this object's world position to the shared grass scene and hands its
 * transform to the dynamic scene detector when that example exists. It also forwards update and
 * destroy to the player action singleton.
 */
using UnityEngine;
using Framework;
namespace GpuGrass
{
    public class GpuGrassPlayer : MonoBehaviour
    {
        private Transform _Transform;
        private void Start()
        {
            _Transform = transform;
        }
        private void Update()
        {
            Vector3 wpos = _Transform.position;
            GrassInstance.SetRolePosition(wpos.x, wpos.y, wpos.z);
            if (DynamicScene.Example.instance != null)
            {
                DynamicScene.Example.instance.detector.detectorTrans = _Transform;
            }
            CSMainPlayerAction.Instance.Update(_Transform);
        }
        private void OnDestroy()
        {
            CSMainPlayerAction.Instance.OnDestroy();
        }
    }
}
