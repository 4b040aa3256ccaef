/*
 * Holds one effect's instanced material, mesh, instance matrices and property block, and pushes
 * them into EffectXiFengCiBuffer under the effect's id. Values shared by all pieces are set on the
 * material once, while the per-piece arrays go into the property block each time
 * UpdateCommandBuffer runs.
 */
using UnityEngine;
using UnityEngine.Rendering;
/// <summary>
/// 为了修改XiFengCiRender.shader而写的
/// 我取了大部分不变的数据(颜色纹理大小)以及每帧都改变的坐标进行封装，为了更方便的控制该效果，用来展示Shader原理
/// 这个类对应了commandbuffer的bufferStruct
/// </summary>
namespace Framework
{
    public class EffectXiFengCiRender
    {
        private Camera renderCamera;
        private Material material;
        private Mesh effectMesh;
        private Matrix4x4[] matrix4X4s;
        private MaterialPropertyBlock materialPropertyBlocks;

        public EffectXiFengCiRender()
        {
            materialPropertyBlocks = new MaterialPropertyBlock();
        }

        public void InitMesh(Mesh mesh, int matrixCount)
        {
            // The material and the matrix array are created only on the first call, so a later
            // call with a different matrixCount keeps the original array size.
            if (material == null)
            {
                material = new Material(ShaderEx.Find("PELVERIX/Effect/XiFengCiRender"));
                matrix4X4s = new Matrix4x4[matrixCount];
                material.enableInstancing = true;
            }

            if (renderCamera == null)
                renderCamera = Camera.main;

            effectMesh = mesh;
        }

        public void UpdateCommandBuffer(string eid, EffectXiFengCi.XiFengCiProperty propertyList)
        {
            SetProperty(propertyList);
            // The same material, array and property block objects are passed on each call, so the
            // buffer entry points at this renderer's current data.
            EffectXiFengCiBuffer.Instance.AddCommandBuffer(eid, effectMesh, material, matrix4X4s, materialPropertyBlocks);
        }

        public void ResetCommandBuffer(string eid)
        {
            EffectXiFengCiBuffer.Instance.RemoveCommandBuffer(eid);
        }

        /// <summary>
        /// 设置一些不用每帧都修改的参数
        /// </summary>
        /// <param name="size">特效一个一个的大小</param>
        /// <param name="rotationY">特效初始角度</param>
        /// <param name="texture">特效图</param>
        /// <param name="color">颜色</param>
        /// <param name="clip">裁剪</param>
        public void SetShareProPerperty(Vector3 size, float rotationY, Texture texture, Color color, float clip)
        {
            if (material == null)
                return;

            material.SetVector("_Size", size);
            material.SetFloat("_StartRotationY", rotationY);
            material.SetTexture("_MainTex", texture);
            material.SetColor("_TintColor", color);
            material.SetFloat("_Clip", clip);
        }

        private void SetProperty(EffectXiFengCi.XiFengCiProperty propertyList)
        {
            materialPropertyBlocks.SetVectorArray("_Angle", propertyList.propertyAngle);
            materialPropertyBlocks.SetFloatArray("_EffectAlpha", propertyList.propertyAlpha);
            materialPropertyBlocks.SetVectorArray("_Pos", propertyList.propertyPos);
        }

        /// <summary>
        /// 初始化特效的位置
        /// 因为该特效是通过合批去渲染的，所以得一次性帮他修改
        /// </summary>
        /// <param name="matrixPos">在下面一次性转给开放的array组</param>
        public void InitPos(Matrix4x4 matrixPos)
        {
            // 初始化每个pass的位置
            for (int i = 0; i < matrix4X4s.Length; i++)
            {
                // Every instance gets the same object-to-world matrix; pieces differ only through
                // the per-piece arrays set in SetProperty.
                matrix4X4s[i] = matrixPos;
            }
        }
    }
}
