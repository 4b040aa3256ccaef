/*
 * Loads a model under a parent, turns it 45 degrees about its local Z axis once loaded, and then
 * passes it to the caller's callback.
 */
using System;
using UnityEngine;

namespace Framework
{
    public class AttachmentModel : ModelLoader
    {
        public string name;
        Action<GameObject> m_LoadCallback;

        public AttachmentModel(Transform parent, Action<GameObject> callback) : base(parent, null)
        {
            m_LoadCallback = callback;
        }

        protected override void OnLoad()
        {
            // The base callback is null here, since the constructor passes null, so only
            // m_LoadCallback below is invoked.
            base.OnLoad();
            Refresh();

            if (m_LoadCallback != null)
                m_LoadCallback.Invoke(modelObject);
        }

        void Refresh()
        {
            if (modelObject)
                modelObject.transform.localRotation = Quaternion.Euler(0, 0, 45);
        }

        public override void Destroy()
        {
            StopLoad();

            if (m_LoadCallback != null)
                m_LoadCallback = null;
        }
    }
}
