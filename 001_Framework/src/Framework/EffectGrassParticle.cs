/*
 * Keeps up to 200 instance matrices for a grass mesh, fills their positions from SetPos calls
 * during the frame, and submits them in LateUpdate to EffectCommonBuffer under id 10008 and name
 * "GrassEffectBuffer". The count resets after each submission; a frame with no positions removes
 * the entry instead.
 */
using System.Collections.Generic;
using Framework;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Framework
{
    public class EffectGrassParticle:MonoBehaviour
    {
        public List<GrassEffectStruct> grassEffect;
        
        public static EffectGrassParticle Instance;
        public EffectGrassParticle()
        {
            // The array is handed to EffectCommonBuffer by reference, so this one array is shared
            // with its draw lists rather than copied each frame.
            matrix4s = new Matrix4x4[200];
        }
        
        Matrix4x4[] matrix4s;
        
        
        int curIndex = 0;

        public Material material;
        
        public MeshFilter meshFilter;
        
        
        private void Start()
        {
            // Every slot gets the same fixed upper 3x3 values; SetPos only overwrites the
            // translation column.
            Matrix4x4 tempMatrix4X4 = Matrix4x4.identity;
            tempMatrix4X4.m00 = -0.19924f;
            tempMatrix4X4.m10 = 0.03486f;
            tempMatrix4X4.m20 = -0.3451f;

            tempMatrix4X4.m01 = -0.34641f;
            tempMatrix4X4.m11 = 0.0f;
            tempMatrix4X4.m21 = 0.2f;

            tempMatrix4X4.m02 = 0.01743f;
            tempMatrix4X4.m12 = 0.39848f;
            tempMatrix4X4.m22 = 0.0302f;

            for (int i = 0; i < 200; i++)
            {
                matrix4s[i] = tempMatrix4X4;
            }
            curIndex = 0;

            Instance = this;
        }

        
        private void LateUpdate()
        {
            if(curIndex==0)
            {
                // Nothing was fed since the last submit, so the old positions are no longer drawn.
                EffectCommonBuffer.Instance.RemoveCommandBuffer(10008,"GrassEffectBuffer");
                return;
            }
            
            // Only the first curIndex matrices are drawn; for example, 37 SetPos calls this frame
            // submit a count of 37, and slots left over from earlier frames are ignored.
            EffectCommonBuffer.Instance.AddCommandBuffer(10008, "GrassEffectBuffer", meshFilter.sharedMesh, material, matrix4s, curIndex, null);
            curIndex = 0;
        }

        public void SetPos(Matrix4x4 matrix)
        {
        }

        public void SetPos(Vector3 pos)
        {
            // Positions past the 200th in a frame are dropped.
            if(curIndex>199)
                return;
            matrix4s[curIndex].m03 = pos.x;
            matrix4s[curIndex].m13 = pos.y;
            matrix4s[curIndex].m23 = pos.z;
            curIndex++;
        }


        private void OnDestroy()
        {
            EffectCommonBuffer.Instance.RemoveCommandBuffer(10008,"GrassEffectBuffer");
            curIndex = 0;
            
            Instance = null;
        }
    }
}
