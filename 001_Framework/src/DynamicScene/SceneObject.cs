/*
 * Wraps one ISceneInfo as a streamable object. It holds the loading state the loaders track
 * through Flag and ProcessFlag, the Weight that orders pending destruction, and the attached
 * GameObject. Attaching and detaching through LoadPrefab raise the single registered loaded and
 * released callbacks, and OnShow places the GameObject at the stored position, rotation and scale.
 */
using System;
using UnityEngine;

namespace DynamicScene{
	public class SceneObject:ISceneObject {
        public enum CreateFlag
        {
            None,
            New,
            Old,
            OutofBounds,
        }
        public enum CreatingProcessFlag
        {
            None,
            IsPrepareCreate,
            IsPrepareDestroy
        }
        GameObject m_LoadedPrefab;
		ISceneInfo m_TargetInfo;
		float m_Weight =0.0f;
		System.Collections.Generic.Dictionary<uint,object> m_Nodes;
		Action<SceneObject> onLoaded;
		Action<SceneObject> onRelease;
        Vector3 curPos;
        public CreateFlag Flag {get;set;}
        public CreatingProcessFlag ProcessFlag{get;set;}
        public Bounds Bounds{get{return m_TargetInfo.Bounds;}}
        public float Weight{get{return m_Weight;}set{m_Weight = value;}}
        public ISceneInfo TargetInfo
        {
            get
            {
                return m_TargetInfo;
            }
        }

        /// <summary>
        /// Holds one callback; registering again replaces the previous one.
        /// </summary>
        public void RegisitOnLoaded(Action<SceneObject> onloaded)
        {
            onLoaded = onloaded;
        }

        public void UnregisitOnLoaded()
        {
            onLoaded = null;
        }

        public void RegisitOnReleased(Action<SceneObject> onrelease)
        {
            onRelease = onrelease;
        }

        public void UnregisitOnReleased()
        {
            onRelease = null;
        }

        public SceneObject(ISceneInfo obj)
		{
			m_Weight = 0.0f;
			m_TargetInfo = obj;
            curPos = obj.Position;
		}
        public GameObject LoadPrefab
        {
            set 
            {
                AttachGameObject(value);
            }
            get
            {
                return m_LoadedPrefab;
            }
        }

        /// <summary>
        /// Setting the same value does nothing. Clearing raises onRelease while the old GameObject
        /// is still attached; attaching raises onLoaded after storing it. Replacing one GameObject
        /// with another raises only onLoaded.
        /// </summary>
        void AttachGameObject(GameObject go)
        {
            if (m_LoadedPrefab == go) return;
            if (go == null && onRelease != null)
                onRelease(this);
            m_LoadedPrefab = go;
            if (go != null && onLoaded != null)
                onLoaded(this);
        }

        public void OnHide()
        {
            m_Weight = 0.0f;
            AttachGameObject(null);
        }
		
        /// <summary>
        /// The GameObject is deactivated before being placed and reactivated after, so its enable
        /// callbacks see the new placement. A null parent leaves it unparented. The tile key is the
        /// truncated x and z, e.g. 12.7 and -3.4 give 12 and -3.
        /// </summary>
        public bool OnShow(Transform parent)
        {
            if (m_LoadedPrefab != null)
            {
                if(m_LoadedPrefab.activeSelf)
                {
                    m_LoadedPrefab.SetActive(false);
                }
                if (parent != null)
                {
                    m_LoadedPrefab.transform.SetParent(parent);
                }
                m_LoadedPrefab.transform.position = curPos;
                m_LoadedPrefab.transform.eulerAngles = m_TargetInfo.Rotation;
                m_LoadedPrefab.transform.localScale = m_TargetInfo.Size;

                m_LoadedPrefab.SetActive(true);
                Flag = CreateFlag.New;
                int x = (int)m_LoadedPrefab.transform.position.x;
                int z = (int)m_LoadedPrefab.transform.position.z;
                Framework.SceneTileData.instance.AddSceneObjectByMapPos(x, z, m_LoadedPrefab);
            }
            return true;
        }

        /// <summary>
        /// Moves the GameObject far off instead of deactivating it; curPos also feeds the next
        /// OnShow, so the object stays off-site when shown again until SetActive(true).
        /// </summary>
        public void SetActive(bool active)
        {
            //1万扩散
            if (active)
            {
                curPos = m_TargetInfo.Position;
            }
            else
            {
                curPos = Vector3.one * 10000f;
            }

            if (m_LoadedPrefab != null)
            {
                m_LoadedPrefab.transform.position = curPos;
            }
        }

    }
}
