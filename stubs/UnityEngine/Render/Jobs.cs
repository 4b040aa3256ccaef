// Stand-in for Unity.Jobs and UnityEngine.Jobs (not the engine): jobs run synchronously when scheduled.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Jobs
{
    public interface IJob { void Execute(); }

    public interface IJobParallelFor { void Execute(int index); }

    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
    }

    public static class IJobExtensions
    {
        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn = default) where T : struct, IJob
        {
            job.Execute();
            return default;
        }
    }

    public static class IJobParallelForExtensions
    {
        public static JobHandle Schedule<T>(this T job, int arrayLength, int innerloopBatchCount, JobHandle dependsOn = default)
            where T : struct, IJobParallelFor
        {
            // Indices run in order on the calling thread; Unity spreads batches of
            // innerloopBatchCount over worker threads in no fixed order, so a job that depends on
            // order can pass here and fail in Unity.
            for (int i = 0; i < arrayLength; i++) job.Execute(i);
            return default;
        }
    }
}

namespace UnityEngine.Jobs
{
    public struct TransformAccess
    {
        readonly Transform m_Transform;
        internal TransformAccess(Transform t) { m_Transform = t; }

        public Vector3 position { get => m_Transform.position; set => m_Transform.position = value; }
        public Quaternion rotation { get => m_Transform.rotation; set => m_Transform.rotation = value; }
        public Vector3 localPosition { get => m_Transform.localPosition; set => m_Transform.localPosition = value; }
        public Quaternion localRotation { get => m_Transform.localRotation; set => m_Transform.localRotation = value; }
        public Vector3 localScale { get => m_Transform.localScale; set => m_Transform.localScale = value; }
    }

    public struct TransformAccessArray : IDisposable
    {
        List<Transform> m_Transforms;

        public TransformAccessArray(int capacity, int desiredJobCount = -1) { m_Transforms = new List<Transform>(capacity); }
        public TransformAccessArray(Transform[] transforms, int desiredJobCount = -1) { m_Transforms = new List<Transform>(transforms); }

        public int length => m_Transforms.Count;
        public Transform this[int index] { get => m_Transforms[index]; set => m_Transforms[index] = value; }

        public void Add(Transform transform) => m_Transforms.Add(transform);

        public void RemoveAtSwapBack(int index)
        {
            int last = m_Transforms.Count - 1;
            m_Transforms[index] = m_Transforms[last];
            m_Transforms.RemoveAt(last);
        }

        public void Dispose() { m_Transforms = null; }
    }

    public interface IJobParallelForTransform { void Execute(int index, TransformAccess transform); }

    public static class IJobParallelForTransformExtensions
    {
        public static Unity.Jobs.JobHandle Schedule<T>(this T job, TransformAccessArray transforms, Unity.Jobs.JobHandle dependsOn = default)
            where T : struct, IJobParallelForTransform
        {
            for (int i = 0; i < transforms.length; i++) job.Execute(i, new TransformAccess(transforms[i]));
            return default;
        }
    }
}
