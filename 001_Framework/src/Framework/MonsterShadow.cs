/*
 * Drives the _ShadowHeight value of a character's shadow material from the ground height under a
 * target transform. The material is searched for among the SkinnedMeshRenderer's shared materials,
 * and the search is retried each frame until one with a Shadow pass and that property turns up.
 * While the character is alive, the height is updated only when the target moves. Once it is dead,
 * the shadow is lowered a little each frame and then dropped far below the ground.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace Framework
{
    public class MonsterShadow : MonoBehaviour
    {

        [NonSerialized]
        public Material shadowMat;
        public bool alive = true;
        private int prop_shadowHeight = Shader.PropertyToID("_ShadowHeight");
        public Transform targetPosTrans;
        [NonSerialized]
        public Vector3 tempPos;
        [NonSerialized]
        public float tempHeight;
        [NonSerialized]
        public float cellHeight;
        [NonSerialized]
        public float curHeight;

        public bool Alive
        {
            get
            {
                return alive;
            }
            set
            {
                alive = value;
            }
        }

        /// <summary>
        /// Scratch list shared by all instances, so the material lookup does not allocate a new
        /// list on each call; it is emptied after use.
        /// </summary>
        private static readonly List<Material> s_TempMaterials = new List<Material>();
        void Start()
        {
            GetMatieril();
            tempPos = Vector3.zero;
            SetHeight(-0.4f);
        }

        void Update()
        {
            if (!gameObject.activeSelf)
            {
                return;
            }

            if (shadowMat == null)
            {
                GetMatieril();
                return;
            }

            if (null == targetPosTrans)
                return;

            if (!alive)
            {
                SinkIntoGround();
                return;
            }

            // tempPos holds the position last used for a height lookup, so a stationary target
            // costs no work. Start zeroes it, so the first update runs unless the target sits at
            // the origin.
            if (tempPos == targetPosTrans.position)
                return;

            // A ground height of zero or below falls back to -0.4, the same value Start sets.
            SetHeight(UpdateHeight() > 0? UpdateHeight():-0.4f);
        }

        public void SetTarget(Transform trans)
        {
            if (null != trans)
            {
                targetPosTrans = trans;
            }
        }

        private float UpdateHeight()
        {
            tempPos = targetPosTrans.position;
            if (SceneTileData.instance)
            {
                return SceneTileData.instance.GetHeight(tempPos.x, tempPos.z);
            }
            return 0f;
        }
        private void SetHeight(float height)
        {
            if (shadowMat)
            {
                shadowMat.SetFloat(prop_shadowHeight, height);
            }
        }
        private bool IsShadowMaterial(Material material)
        {
            if (material == null)
                return false;

            // 有Pass，Pass的名称为 Shadow
            if (material.FindPass("Shadow") == -1)
                return false;

            // 是Shadow材质
            return material.HasProperty(prop_shadowHeight);
        }
        private void GetMatieril()
        {
            List<Material> materials = s_TempMaterials;

            SkinnedMeshRenderer skinnedMeshRenderer = GetComponent<SkinnedMeshRenderer>();
            if (skinnedMeshRenderer == null)
                return;

            // These are shared materials, so the height set on them applies to every renderer
            // using the same material.
            skinnedMeshRenderer.GetSharedMaterials(materials);
            // Every material is checked, so when several qualify the last one wins.
            for (int i = 0; i < materials.Count; i++)
            {
                Material material = materials[i];
                if (IsShadowMaterial(material))
                    this.shadowMat = material;
            }

            materials.Clear();
        }

        private void SinkIntoGround()
        {
            cellHeight = UpdateHeight();

            if (shadowMat)
            {
                curHeight = shadowMat.GetFloat(prop_shadowHeight);
            }

            tempHeight = curHeight;
            // Lowers the shadow by 0.0015 per frame while it is less than 2 units below the
            // ground, then sets it to -100. Example: with ground at 1.0 and the shadow starting at
            // 1.0, about 2 / 0.0015 ≈ 1334 frames pass before it moves to -100.
            if ((cellHeight - curHeight) < 2f)
            {
                tempHeight += -0.0015f;
                SetHeight(tempHeight);
            }
            else
            {
                SetHeight(-100);
            }
        }
    }
}
