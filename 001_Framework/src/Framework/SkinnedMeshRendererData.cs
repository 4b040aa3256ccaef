/*
 * Stores a SkinnedMeshRenderer's root bone and bone list as names, so they can be rebound later by
 * looking the names up under a given parent. Save writes the names and Load resolves them with
 * FindByName. A null bone becomes a null name and loads back as null, so array length and order
 * are kept.
 */
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// 简单封装 SkinnedMeshRenerer 的序列化方案
    /// 若非必要，尽量不要使用该方案
    /// </summary>
    public class SkinnedMeshRendererData:MonoBehaviour
    {
		public string rootBoneName;
		public string[] boneNames;

		public void Save(SkinnedMeshRenderer smr)
		{
			rootBoneName = GetBoneName( smr.rootBone );
			boneNames = GetBoneNames( smr );
		}

		public void Load(SkinnedMeshRenderer smr, Transform parent)
		{
			smr.rootBone = string.IsNullOrEmpty( rootBoneName ) ? null : parent.FindByName( rootBoneName );
			if( boneNames == null )
			{
				// With no saved names, Load sets an empty bone array rather than leaving the old
				// bones.
				smr.bones = new Transform[0];
				return;
			}
			var bones = new Transform[boneNames.Length];
			for( int i = 0; i < bones.Length; ++i )
			{
				bones[i] = string.IsNullOrEmpty( boneNames[i] ) ? null : parent.FindByName( boneNames[i] );
			}
			smr.bones = bones;
		}

		public static string[] GetBoneNames(SkinnedMeshRenderer smr)
		{
			var bones = smr.bones;
			var names = new string[bones.Length];
			for( int i = 0; i < bones.Length; ++i )
			{
				names[i] = GetBoneName( bones[i] );
			}
			return names;
		}

		public static string GetBoneName(Transform bone)
		{
			return bone == null ? null : bone.name;
		}

		public static Transform GetBone(Transform parent, string name)
		{
			if( string.IsNullOrEmpty( name ) )
			{
				return null;
			}
			return parent.FindByName( name );
		}
	}
}
