/*
 * Binds streamed scene objects, listed by id and position, into a keyed group registered with
 * SceneObjectGroupManager, and forwards their load and release events to the group's listeners.
 * The lookup runs from Update until it first succeeds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DynamicScene
{
    public class SceneObjectGroup : MonoBehaviour
    {
        [Serializable]
        public class SceneObjectParameter
        {
            public int id;
            /// <summary>
            /// Hidden in the Inspector but still serialized; passed with id to the lookup.
            /// </summary>
            [HideInInspector]
            public Vector3 postion;

            public SceneObjectParameter() { }
            public SceneObjectParameter(int _id, Vector3 _pos)
            {
                id = _id;
                postion = _pos;
            }
        }

        /// <summary>
        /// Resolved objects in the order found; GetGameObjects follows this order.
        /// </summary>
        public List<SceneObject> sceneObjectList = new List<SceneObject>();
        private bool inited;

        private Action<SceneObjectGroup, SceneObject> onObjectLoaded;
        private Action<SceneObjectGroup, SceneObject> onReleaseObject;
        public string groupKey;
        public List<SceneObjectParameter> sceneObjectIDList;

        void Start()
        {
            SceneObjectGroupManager.Instance.RegistGroup(this);
        }
        // Update is called once per frame
        public virtual void Update()
        {
            SearchSceneObject();
        }
        /// <summary>
        /// inited becomes true as soon as any entry resolves, so entries missed in that same pass
        /// are not looked up again; until then each missing id is logged every frame.
        /// </summary>
        void SearchSceneObject()
        {
            if (Example.instance==null)
                return;
            if (inited)
                return;
            for (int i = 0; i < sceneObjectIDList.Count; i++)
            {
                SceneObject sceneObject = Example.instance.FindSceneObjectByInfo(sceneObjectIDList[i].id, sceneObjectIDList[i].postion);
                if (sceneObject != null)
                {
                    // A SceneObject holds one callback of each kind, so this replaces any earlier
                    // group's registration on the same object.
                    sceneObject.RegisitOnLoaded(OnObjectLoaded);
                    sceneObject.RegisitOnReleased(OnReleaseObject);
                    sceneObjectList.Add(sceneObject);
                    inited = true;
                }
                else
                {
                    Debug.Log(sceneObjectIDList[i].id);
                }
            }
        }

        void OnObjectLoaded(SceneObject obj)
        {
            if (onObjectLoaded != null)
            {
                onObjectLoaded(this, obj);
            }
        }

        void OnReleaseObject(SceneObject obj)
        {
            if (onReleaseObject != null)
            {
                onReleaseObject(this, obj);
            }
        }

        /// <summary>
        /// Group listeners are multicast, unlike the single callbacks on SceneObject.
        /// </summary>
        public void RegistOnObjectLoaded(Action<SceneObjectGroup, SceneObject> onloaded)
        {
            onObjectLoaded += onloaded;
        }
        public void UnregistOnObjectLoaded(Action<SceneObjectGroup, SceneObject> onloaded)
        {
            onObjectLoaded -= onloaded;
        }
        public void RegistOnReleaseObject(Action<SceneObjectGroup, SceneObject> onrelease)
        {
            onReleaseObject += onrelease;
        }
        public void UnregistOnReleaseObject(Action<SceneObjectGroup, SceneObject> onrelease)
        {
            onReleaseObject -= onrelease;
        }
        
        /// <summary>
        /// Slots for objects with no attached GameObject are null.
        /// </summary>
        public UnityEngine.GameObject[] GetGameObjects()
        {
            UnityEngine.GameObject[] gos = new UnityEngine.GameObject[sceneObjectList.Count];
            for (int i = 0; i < sceneObjectList.Count; i++)
            {
                gos[i] = sceneObjectList[i].LoadPrefab;
            }
            return gos;
        }

    }
}
