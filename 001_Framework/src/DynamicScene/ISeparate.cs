using System;
using UnityEngine;

namespace DynamicScene
{
    /// <summary>
    /// Called by Trigger for each object in the cells around the detector.
    /// </summary>
    public delegate void TriggerHandle<T>(T trigger);

    /// <summary>
    /// A spatial partition of scene objects.
    /// </summary>
    public interface ISeparate<T> where T : ISceneObject
    {
        Bounds Bounds { get; }
        void Add(T item);
        void Remove(T item);
        void Clear();
        bool Contains(T item);
        T FindSceneObj(int id, Vector3 pos);
        void Trigger(IDetector detector, TriggerHandle<T> handle);
        void RegistFinishAction(Action action);
    }
}
