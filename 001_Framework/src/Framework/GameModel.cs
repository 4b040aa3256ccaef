/*
 * Loads models into a container GameObject that it either creates under a parent or adopts from an
 * existing object. Each loaded model gets the stored layer and is passed to the callback with a
 * null name, and teardown can destroy the container with or without the model.
 */
using System;
using UnityEngine;

namespace Framework
{
    public class GameModel : ModelLoader
    {
        public GameObject gameObject;
        public Transform transform;
        Action<GameObject, string> m_LoadCallback;

        int m_Layer = -1;

        public GameModel(string name, Transform parent, Action<GameObject, string> loadCallback) : base(parent, null)
        {
            gameObject = new GameObject(name);
            transform = gameObject.transform;
            transform.SetParent(parent, false);

            m_LoadCallback = loadCallback;
            // The base constructor stored parent, but loads must go inside the new container, so
            // m_Parent is replaced with its transform.
            m_Parent = transform;
        }

        /// <summary>
        /// Uses the parameterless base constructor; the given object becomes both the container and
        /// the load parent.
        /// </summary>
        public GameModel(GameObject _gameObject, Action<GameObject, string> loadCallback)
        {
            gameObject = _gameObject;
            var _trans = _gameObject.transform;
            m_Parent = _trans;
            transform = _trans;
            m_LoadCallback = loadCallback;
        }

        public override void Destroy()
        {
            // Stops any pending load and destroys the model before the container is destroyed.
            base.Destroy();

            if (gameObject)
            {
                gameObject.Destroy();
                gameObject = null;
                transform = null;
            }

            if (m_LoadCallback != null)
            {
                m_LoadCallback = null;
            }
        }

        //仅销毁 GameObject, 不销毁 ModelObject
        public void DestroyKeepModelObject()
        {
            StopLoad();

            // The model is a child of the container, so it first moves to the container's parent.
            if (modelObject && modelObject.transform.parent == transform)
                modelObject.transform.SetParent(transform.parent, true);

            if (gameObject)
            {
                gameObject.Destroy();
                gameObject = null;
                transform = null;
            }
        }

        public override void DestroyModel()
        {
            base.DestroyModel();
        }

        public void SetLayer(int layer)
        {
            m_Layer = layer;
            // Applies the layer to the container now, and each model gets it on load through
            // OnLoad; a negative layer, like the initial -1, is never applied.
            RefreshLayer(gameObject);
        }

        void RefreshLayer(GameObject go)
        {
            if (go && m_Layer >= 0)
                go.SetLayer(m_Layer);
        }

        protected override void OnLoad()
        {
            base.OnLoad();
            OnLoad(modelObject, null);
        }

        void OnLoad(GameObject go, string name)
        {
            RefreshLayer(go);

            if (m_LoadCallback != null)
                m_LoadCallback(go, name);
        }

        public void ClearCallBack()
        {
            if (m_LoadCallback != null)
                m_LoadCallback = null;
        }
    }
}
