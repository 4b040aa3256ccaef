/*
 * Loads a skinned-mesh part under a rig and rebinds its SkinnedMeshRenderer to the rig's bones.
 * Each bone is looked up by name through the rig's RoleBondData and, failing that, searched by
 * name below the rig; the root bone uses a fixed fallback name instead of the search.
 * ChangeSkinnedBones applies the same binding to any transform and rig, and the load callback
 * receives the model together with its part name.
 */
using System;
using UnityEngine;

namespace Framework
{
    public class SkinnedMeshModel : ModelLoader
    {
        const string FALLBACK_ROOT_BONE = "1003";

        public string m_Part;

        GameObject m_DefaultModel;

        Action<GameObject, string> m_LoadCallback;

        public SkinnedMeshModel(string part, Transform parent, Action<GameObject, string> callback) : base(parent, null)
        {
            m_Part = part;
            m_LoadCallback = callback;
        }

        protected override void OnLoad()
        {
            // base.OnLoad is not called; the base callback is null anyway, because the constructor
            // passes null.
            Refresh();

            if (m_LoadCallback != null)
                m_LoadCallback.Invoke(modelObject, m_Part);
        }

        void Refresh()
        {
            if (!modelObject)
                return;

            // Only the first SkinnedMeshRenderer found in the model's hierarchy is rebound.
            var smr = modelObject.GetComponentInChildren<SkinnedMeshRenderer>();
            if (!smr)
                return;

            if (m_Parent == null)
                return;

            var data = smr.GetComponent<SkinnedMeshRendererData>();
            var roleBondData = m_Parent.GetComponent<RoleBondData>();

            // 区分有没有 SkinnedMeshRendererData 脚本的情况，没有的时候通过 SkinnedMeshRenderer 来查找

            var rootBone = GetBoneByRoleData(data ? data.rootBoneName : smr.rootBone ? smr.rootBone.name : null, roleBondData);

            // The name comes from SkinnedMeshRendererData when present, otherwise from the current
            // root bone; if it does not resolve through RoleBondData the fallback name is tried,
            // and without RoleBondData the root bone ends up null.
            if (rootBone == null)
                rootBone = GetBoneByRoleData(FALLBACK_ROOT_BONE, roleBondData);

            smr.rootBone = rootBone;

            // Names come from the data component (empty when its array is null) or from the
            // renderer's current bones; the new array keeps that order and length, so indices
            // still match the mesh's bone weights.
            string[] boneNames = data ? data.boneNames ?? new string[0] : GetBoneNames(smr);
            var bones = new Transform[boneNames.Length];

            for (int i = 0; i < bones.Length; i++)
            {
                var bone = GetBoneByRoleData(boneNames[i], roleBondData);
                // A bone found by neither lookup stays null in the array.
                if (bone == null)
                    bone = FindBone(m_Parent, boneNames[i]);

                bones[i] = bone;
            }

            smr.bones = bones;
        }

        static Transform GetBoneByRoleData(string name, RoleBondData data)
        {
            if (data != null)
                return data.GetBondByName(StringPool.Add(name));
            else
                return null;
        }

        public static void ChangeSkinnedBones(Transform trans, Transform parent)
        {
            if (!trans)
                return;

            var smr = trans.GetComponentInChildren<SkinnedMeshRenderer>();
            if (!smr)
                return;

            var data = smr.GetComponent<SkinnedMeshRendererData>();
            var roleBondData = parent.GetComponent<RoleBondData>();
            string rootBoneName = "";
            if (data)
                rootBoneName = data.rootBoneName;
            else if (smr.rootBone)
                rootBoneName = smr.rootBone.name;

            // An empty root name is only logged, and binding still goes on with the fallback root
            // bone.
            if (string.IsNullOrEmpty(rootBoneName))
            {
                UnityEngine.Debug.LogError(" smr " + trans.name + "  parent  == " + parent.name);
            }

            var rootBone = GetBoneByRoleData(rootBoneName, roleBondData);
            if (rootBone == null)
                rootBone = GetBoneByRoleData(FALLBACK_ROOT_BONE, roleBondData);

            smr.rootBone = rootBone;

            string[] boneNames = data ? data.boneNames ?? new string[0] : GetBoneNames(smr);
            var bones = new Transform[boneNames.Length];

            for (int i = 0; i < bones.Length; i++)
            {
                var bone = GetBoneByRoleData(boneNames[i], roleBondData);
                if (bone == null)
                    bone = FindBone(parent, boneNames[i]);

                bones[i] = bone;
            }

            smr.bones = bones;
        }

        public override void Destroy()
        {
            // Only a pending load is stopped; the loaded model stays in the scene.
            StopLoad();
        }

        static string[] GetBoneNames(SkinnedMeshRenderer smr)
        {
            var bones = smr.bones;
            if (bones == null)
                return new string[0];

            var names = new string[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                names[i] = bones[i] != null ? bones[i].name : null;

            return names;
        }

        static Transform FindBone(Transform parent, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            return parent.FindByName(name);
        }
    }
}
