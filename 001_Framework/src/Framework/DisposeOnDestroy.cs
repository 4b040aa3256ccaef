/*
 * Ties an IDisposable to a GameObject's lifetime. Add attaches a component that holds it, and the
 * component disposes it once when the object is destroyed.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Framework
{
    public class DisposeOnDestroy : MonoBehaviour
    {
        public IDisposable disposable;

        public static void Add(GameObject gameObject, IDisposable request)
        {
            // A destroyed or null object gets nothing, and the disposable is left undisposed.
            if (gameObject)
            {
                // Each call adds a new component, so several disposables can share one object.
                DisposeOnDestroy disposeOnDestroy = gameObject.AddComponent<DisposeOnDestroy>();
                disposeOnDestroy.disposable = request;
            }
        }

        private void OnDestroy()
        {
            if (disposable != null)
            {
                disposable.Dispose();
                disposable = null;
            }
        }
    }
}
