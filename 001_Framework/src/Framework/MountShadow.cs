/*
 * Each frame, writes the ground height under targetPosTrans into the _ShadowHeight of this
 * object's material, or -100 when no SceneTileData instance exists.
 */
using UnityEngine;
namespace Framework
{
    public class MountShadow : MonoBehaviour
    {
        private Material shadowMat;
        private int prop_shadowHeight = Shader.PropertyToID("_ShadowHeight");
        public Transform targetPosTrans;
        private Vector3 tempPos;
        private void Start()
        {
            shadowMat = GetComponent<SkinnedMeshRenderer>().material;
        }

        public void SetMountShadowHight()
        {
        }

        public void Update()
        {
              shadowMat.SetFloat(prop_shadowHeight, UpdateHeight());            
        }

        private float UpdateHeight()
        {
            tempPos = targetPosTrans.position;
            if (SceneTileData.instance)
            {
                return SceneTileData.instance.GetHeight(tempPos.x, tempPos.z);
            }
            // Unlike MonsterShadow, a missing SceneTileData gives -100 here rather than 0.
            return -100f;
        }
    }
}
