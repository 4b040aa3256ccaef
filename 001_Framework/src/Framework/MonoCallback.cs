/*
 * Passes object lifecycle and trigger events on to optional public delegates. Each protected
 * virtual handler calls its delegate only when it is set, and the public Host methods let an
 * outside owner fire each event.
 */
using System;
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// Repassa os eventos do ciclo de vida para delegates.
    /// </summary>
    public class MonoCallback
    {
        /// <summary>
        /// The delegates are read at call time, so they can be assigned or replaced between events.
        /// A null delegate makes its event do nothing.
        /// </summary>
        public Action start;

        public Action onEnable;

        public Action onDisable;

        public Action update;

        public Action fixedUpdate;

        public Action lateUpdate;

        public Action onDestroy;

        public Action<bool> onApplicationFocus;

        public Action<bool> onApplicationPause;

        public Action onApplicationQuit;

        public Action<UnityEngine.Collider> onTriggerEnter;

        /// <summary>
        /// Each handler checks for null, then invokes the delegate on the calling thread. An
        /// exception thrown by the delegate propagates to the caller of the Host method.
        /// </summary>
        protected virtual void Start()
        {
            if (start != null)
            {
                start();
            }
        }

        protected virtual void OnEnable()
        {
            if (onEnable != null)
            {
                onEnable();
            }
        }

        protected virtual void OnDisable()
        {
            if (onDisable != null)
            {
                onDisable();
            }
        }

        protected virtual void Update()
        {
            if (update != null)
            {
                update();
            }
        }

        protected virtual void FixedUpdate()
        {
            if (fixedUpdate != null)
            {
                fixedUpdate();
            }
        }

        protected virtual void LateUpdate()
        {
            if (lateUpdate != null)
            {
                lateUpdate();
            }
        }

        protected virtual void OnDestroy()
        {
            if (onDestroy != null)
            {
                onDestroy();
            }
        }

        protected virtual void OnApplicationFocus(bool focus)
        {
            if (onApplicationFocus != null)
            {
                onApplicationFocus(focus);
            }
        }

        protected virtual void OnApplicationPause(bool pause)
        {
            if (onApplicationPause != null)
            {
                onApplicationPause(pause);
            }
        }

        protected virtual void OnApplicationQuit()
        {
            if (onApplicationQuit != null)
            {
                onApplicationQuit();
            }
        }

        protected virtual void OnTriggerEnter(UnityEngine.Collider other)
        {
            if (onTriggerEnter != null)
            {
                onTriggerEnter(other);
            }
        }

        /// <summary>Pontes para o host chamar cada evento.</summary>
        public void HostStart() { Start(); }
        /// <summary>
        /// The handlers are virtual, so a subclass override replaces the delegate dispatch unless
        /// it calls base.
        /// </summary>
        public void HostOnEnable() { OnEnable(); }
        public void HostOnDisable() { OnDisable(); }
        public void HostUpdate() { Update(); }
        public void HostFixedUpdate() { FixedUpdate(); }
        public void HostLateUpdate() { LateUpdate(); }
        public void HostOnDestroy() { OnDestroy(); }
        public void HostOnApplicationFocus(bool focus) { OnApplicationFocus(focus); }
        public void HostOnApplicationPause(bool pause) { OnApplicationPause(pause); }
        public void HostOnApplicationQuit() { OnApplicationQuit(); }
        public void HostOnTriggerEnter(UnityEngine.Collider other) { OnTriggerEnter(other); }
    }
}
