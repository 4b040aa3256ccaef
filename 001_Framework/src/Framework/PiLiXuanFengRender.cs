/*
 * Feeds an instanced transparent effect into the shared PiLiXuanFengEffectBuffer. Init must run
 * first: it stores the mesh, submesh index and material, and sets the material up for alpha
 * blending and instancing. SetShareProPerperty does nothing until then. Each UpdateCommandBuffer
 * copies per-instance alpha values and matrices from a PiLiXuanFengProperty and registers them
 * under the caller's rid, and ResetCommandBuffer removes that entry again.
 */
using UnityEngine;

namespace Framework
{

    public class PiLiXuanFengEffectRender
    {

        Material material;

        Mesh effectMesh;

        int subMeshIndex;

        /// <summary>
        /// Replaced on each SetProperty by a new array copied from the property's matrix list, so
        /// its length follows that list, not the 4 set in the constructor.
        /// </summary>
        private Matrix4x4[] matrix4X4s;

        private MaterialPropertyBlock materialPropertyBlocks;

        public PiLiXuanFengEffectRender()
        {
            matrix4X4s = new Matrix4x4[4];
            materialPropertyBlocks = new MaterialPropertyBlock();
        }

        public void Init( Mesh mesh, int meshIndex, Material mat )
        {
            material = mat;
            // These calls change the passed material itself, so every user of that material gets
            // the blend settings, queue 3000 and instancing.
            material.SetInt( "_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha );
            material.SetInt( "_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha );

            material.renderQueue = 3000;
            material.enableInstancing = true;
            effectMesh = mesh;
            subMeshIndex = meshIndex;
        }

        /// <summary>
        /// 更新命令buffer
        /// </summary>
        public void UpdateCommandBuffer( long rid, PiLiXuanFengProperty propertyList )
        {
            SetProperty( propertyList );

            PiLiXuanFengEffectBuffer.Instance.AddCommandBuffer( rid, effectMesh, subMeshIndex, material, matrix4X4s, materialPropertyBlocks );
        }

        /// <summary>
        /// 重置命令buffer
        /// </summary>
        /// <param name="rid"></param>
        public void ResetCommandBuffer( long rid )
        {
            // Removal uses the same rid and submesh index that UpdateCommandBuffer passed when
            // adding.
            PiLiXuanFengEffectBuffer.Instance.RemoveCommandBuffer( rid, subMeshIndex );
        }

        public void SetShareProPerperty( Vector3 center, float radius, float rotateOnceInAngle, Vector3 scale, Vector4 startRotation, Texture texture )
        {
            if ( material == null )
            {
                return;
            }

            material.SetVector( "_Center", center );
            material.SetFloat( "_Radius", radius );
            material.SetFloat( "_RotateOnceInAngle", rotateOnceInAngle );
            material.SetVector( "_Scale", scale );
            material.SetVector( "_ModelRotation", startRotation );
            material.SetTexture( "_MainTex", texture );
        }


        /// <summary>
        /// 设置属性
        /// </summary>
        private void SetProperty( PiLiXuanFengProperty propertyList )
        {
            materialPropertyBlocks.SetFloatArray( "_EffectAlpha", propertyList.propertyAlpha );
            // ToArray copies the list, so editing metrices afterwards does not change the array
            // already handed over.
            matrix4X4s = propertyList.metrices.ToArray();
        }
    }

    public class PiLiXuanFengProperty
    {
        public System.Collections.Generic.List<float> propertyAlpha;

        public System.Collections.Generic.List<Matrix4x4> metrices;

        public PiLiXuanFengProperty()
        {
            propertyAlpha = new System.Collections.Generic.List<float>();
            metrices = new System.Collections.Generic.List<Matrix4x4>();
        }
    }

}
