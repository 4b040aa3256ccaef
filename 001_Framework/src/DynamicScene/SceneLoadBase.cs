/*
 * Streams scene objects in and out around a moving detector. Each ISceneInfo is wrapped as a
 * SceneObject and put into a spatial tree. RefreshDetector, called each frame, periodically asks
 * the tree which objects the detector hits, and TriggerHandle creates or re-marks them. A marking
 * pass then removes objects not reported twice in a row from the loaded list, destroying them at
 * once or parking them in a weight-ordered queue that is trimmed later. Subclasses supply OnShow
 * and OnHide, run either immediately or through a coroutine queue, and Init must run before the
 * other methods do anything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Framework;

namespace DynamicScene
{
    public abstract class SceneLoadBase : ScriptableObject, IDisposable
    {
        /// <summary>
        /// Resource caches keyed by resource path; set by CacheInit or filled by a subclass.
        /// </summary>
        protected Dictionary<string, CacheBase> m_Cache;
        protected WaitForEndOfFrame m_WaitForFrame = null;
        protected ISeparate<SceneObject> m_Tree;

        protected float m_RefreshTime;
        protected float m_DestroyRefreshTime;
        protected Vector3 m_OldRefreshPosition;
        /// <summary>
        /// Pending async create and destroy requests, created on first use; an object can be queued
        /// more than once, and its ProcessFlag when dequeued decides what happens.
        /// </summary>
        protected Queue<SceneObject> m_ProcessTaskQueue;
        /// <summary>
        /// Objects flagged New or Old, newest at the front; they leave when marked OutofBounds.
        /// </summary>
        protected LinkedList<SceneObject> m_LoadedObjectLinkedList;
        /// <summary>
        /// Out-of-bounds objects kept loaded until the queue is large enough to trim, ordered by
        /// Weight.
        /// </summary>
        protected PriorityQueue<SceneObject> m_PreDestroyObjectQueue;
        protected TriggerHandle<SceneObject> m_TriggerHandle;
        /// <summary>
        /// True while AsynTaskProcess is draining, so ProcessObjectAsyn starts at most one
        /// coroutine.
        /// </summary>
        protected bool m_IsTaskRunning;
        protected bool m_IsInitialized;
        private Action RefreshComplete = null;

        /// <summary>
        /// Detector from the last refresh that queried the tree; AddSceneBlockObject tests new
        /// objects against it.
        /// </summary>
        protected IDetector m_CurrentDetector;
        /// <summary>
        /// Trimming starts once at least m_MaxCreateCount objects are parked and stops at
        /// m_MinCreateCount; a min of zero destroys out-of-bounds objects at once.
        /// </summary>
        [SerializeField] protected int m_MaxCreateCount;
        [SerializeField] protected int m_MinCreateCount;
        /// <summary>
        /// Seconds of detector movement between tree queries, and between trims of the pre-destroy
        /// queue.
        /// </summary>
        [SerializeField] protected float m_MaxRefreshTime;
        [SerializeField] protected float m_MaxDestroyTime;
        [SerializeField] protected bool m_Asyn;

        /// <summary>
        /// Orders by Weight ascending, so an x with larger Weight compares greater. Weight grows by
        /// one each refresh a loaded object is reported again, and SceneObject.OnHide resets it to
        /// zero.
        /// </summary>
        private class SceneObjectWeightComparer : IComparer<SceneObject>
        {
            public int Compare(SceneObject x, SceneObject y)
            {
                if (y.Weight < x.Weight)
                    return 1;
                else if (y.Weight == x.Weight)
                    return 0;
                else
                    return -1;
            }
        }
        protected abstract bool OnShow(SceneObject obj, Transform trans);
        protected abstract void OnHide(SceneObject obj);

        public void CacheInit(Dictionary<string, CacheBase> cache)
        {
            m_Cache = cache;
        }
        /// <summary>
        /// A second call is ignored until Dispose. Starting m_RefreshTime at m_MaxRefreshTime makes
        /// the first moved frame query the tree immediately.
        /// </summary>
        public virtual void Init(ISeparate<SceneObject> tree)
        {
            if (m_IsInitialized) return;
            m_Tree = tree;
            m_LoadedObjectLinkedList = new LinkedList<SceneObject>();
            m_PreDestroyObjectQueue = new PriorityQueue<SceneObject>(new SceneObjectWeightComparer());
            m_TriggerHandle = new TriggerHandle<SceneObject>(TriggerHandle);

            // Keeps min within [0, max]; e.g. min 8 with max 5 becomes 5.
            m_MinCreateCount = Mathf.Clamp(m_MinCreateCount, 0, m_MaxCreateCount);
            m_IsInitialized = true;
            m_RefreshTime = m_MaxRefreshTime;
        }


        /// <summary>
        /// Forces a query on the next frame the detector has moved.
        /// </summary>
        public virtual void RefreshRight() { m_RefreshTime = m_MaxRefreshTime; }
        /// <summary>
        /// In async mode the callback joins RefreshComplete, raised each time the coroutine queue
        /// drains; in sync mode it is handed to the tree. Nothing here removes callbacks.
        /// </summary>
        public void RegistRefreshFinishedCallback(Action action)
        {
            if (m_Asyn)
            {
                if (RefreshComplete == null)
                {
                    RefreshComplete = action;
                }
                else
                    RefreshComplete += action;
            }
            else
            {
                m_Tree.RegistFinishAction(action);
            }
        }
        /// <summary>
        /// Returns to the uninitialized state so Init can run again; the tree, loaded list and task
        /// queue are emptied and dropped.
        /// </summary>
        public virtual void Dispose()
        {
            if (m_Tree != null) m_Tree.Clear();
            if (m_ProcessTaskQueue != null) m_ProcessTaskQueue.Clear();
            if (m_LoadedObjectLinkedList != null) m_LoadedObjectLinkedList.Clear();
            m_Tree = null;
            m_TriggerHandle = null;
            m_IsInitialized = false;
            m_IsTaskRunning = false;
            m_ProcessTaskQueue = null;
            m_LoadedObjectLinkedList = null;
            m_OldRefreshPosition = Vector3.zero;
        }
        /// <summary>
        /// Ignored before Init. The object always goes into the tree and is created right away only
        /// if the last refresh's detector already sees its bounds; before any refresh it waits for
        /// the next query.
        /// </summary>
        public void AddSceneBlockObject(ISceneInfo obj)
        {
            if (!m_IsInitialized || obj == null || m_Tree == null) return;
            SceneObject sceneObject = new SceneObject(obj);
            m_Tree.Add(sceneObject);
            if (m_CurrentDetector != null && m_CurrentDetector.IsDetected(sceneObject.Bounds))
                DoCreateInternal(sceneObject);
        }

        /// <summary>
        /// Frames where the detector has not moved since the last query do nothing, so both timers
        /// advance only while it moves. Example: m_MaxRefreshTime 0.5 at 60 frames per second gives
        /// about 30 moving frames between queries.
        /// </summary>
        public virtual void RefreshDetector(IDetector detector)
        {
            if (!m_IsInitialized) return;
            if (m_OldRefreshPosition != detector.Position)
            {
                m_RefreshTime += Time.deltaTime;
                if (m_RefreshTime > m_MaxRefreshTime)
                {
                    m_OldRefreshPosition = detector.Position;
                    m_RefreshTime = 0;
                    m_CurrentDetector = detector;
                    // Must precede MarkOutofBoundsObjs so everything reported this round is
                    // flagged New before the pass demotes the rest.
                    m_Tree.Trigger(detector, m_TriggerHandle);
                    MarkOutofBoundsObjs();
                }
                // E.g. max 10 and min 4: once 10 objects are parked and m_MaxDestroyTime of
                // further movement passes, the queue is destroyed down to 4.
                if (m_PreDestroyObjectQueue != null && m_PreDestroyObjectQueue.Count >= m_MaxCreateCount && m_PreDestroyObjectQueue.Count > m_MinCreateCount)
                {
                    m_DestroyRefreshTime += Time.deltaTime;
                    if (m_DestroyRefreshTime > m_MaxDestroyTime)
                    {
                        m_DestroyRefreshTime = 0;
                        OutOfBoundsObjsDispose();
                    }
                }
            }
        }

        /// <summary>
        /// Called per reported object. A None object is created; an Old one stays and gains weight;
        /// a parked OutofBounds one returns to the loaded list still loaded, and its queue entry is
        /// skipped when popped because its flag changed. The following marking pass demotes New to
        /// Old.
        /// </summary>
        protected virtual void TriggerHandle(SceneObject data)
        {
            if (data == null) return;
            switch (data.Flag)
            {
                case SceneObject.CreateFlag.None:
                    DoCreateInternal(data);
                    break;
                case SceneObject.CreateFlag.Old:
                    data.Flag = SceneObject.CreateFlag.New;
                    data.Weight += 1f;
                    break;
                case SceneObject.CreateFlag.OutofBounds:
                    {
                        data.Flag = SceneObject.CreateFlag.New;
                        m_LoadedObjectLinkedList.AddFirst(data);
                    }
                    break;
            }
        }

        protected virtual void DoCreateInternal(SceneObject data)
        {
            m_LoadedObjectLinkedList.AddFirst(data);
            CreateObject(data, m_Asyn);
        }

        /// <summary>
        /// Two-step aging: New objects become Old, and objects still Old, meaning unreported since
        /// the previous pass, become OutofBounds and leave the list. The next node is read before
        /// Remove because removal detaches the node.
        /// </summary>
        protected virtual void MarkOutofBoundsObjs()
        {
            if (m_LoadedObjectLinkedList == null) return;
            LinkedListNode<SceneObject> node = m_LoadedObjectLinkedList.First;
            while (node != null)
            {
                SceneObject data = node.Value;
                if (data.Flag == SceneObject.CreateFlag.Old)
                {
                    data.Flag = SceneObject.CreateFlag.OutofBounds;
                    if (m_MinCreateCount == 0)
                        DestroyObject(data, m_Asyn);
                    else
                        m_PreDestroyObjectQueue.Push(data);
                    var next = node.Next;
                    m_LoadedObjectLinkedList.Remove(node);
                    node = next;
                }
                else
                {
                    data.Flag = SceneObject.CreateFlag.Old;
                    node = node.Next;
                }
            }
        }

        /// <summary>
        /// Pops until m_MinCreateCount remain; entries reclaimed by TriggerHandle since parking are
        /// popped but not destroyed.
        /// </summary>
        protected virtual void OutOfBoundsObjsDispose()
        {
            while (m_PreDestroyObjectQueue.Count > m_MinCreateCount)
            {
                SceneObject data = m_PreDestroyObjectQueue.Pop();
                if (data != null && data.Flag == SceneObject.CreateFlag.OutofBounds)
                    DestroyObject(data, m_Asyn);
            }
        }

        /// <summary>
        /// Only None objects are created. The flag becomes New at once, even while the show is
        /// still queued, so a repeat report cannot queue a second create.
        /// </summary>
        protected virtual void CreateObject(SceneObject obj, bool asyn)
        {
            if (obj == null || obj.Flag != SceneObject.CreateFlag.None) return;

            if (asyn)
                ProcessObjectAsyn(obj, true);
            else
                CreateObjectSync(obj);

            obj.Flag = SceneObject.CreateFlag.New;
        }
        /// <summary>
        /// Setting None lets TriggerHandle create the object again when it is next reported.
        /// </summary>
        protected virtual void DestroyObject(SceneObject obj, bool asyn)
        {
            if (obj == null || obj.Flag == SceneObject.CreateFlag.None) return;

            if (asyn)
                ProcessObjectAsyn(obj, false);
            else
                DestroyObjectSync(obj);

            obj.Flag = SceneObject.CreateFlag.None;
        }

        /// <summary>
        /// A pending async destroy means the object is still shown, so clearing the flag cancels
        /// that destroy and OnShow is not repeated.
        /// </summary>
        protected virtual void CreateObjectSync(SceneObject obj)
        {
            if (obj.ProcessFlag == SceneObject.CreatingProcessFlag.IsPrepareDestroy)
            {
                obj.ProcessFlag = SceneObject.CreatingProcessFlag.None;
                return;
            }
            OnShow(obj, Example.instance.transform);
        }
        /// <summary>
        /// Mirror of CreateObjectSync: a pending async create is cancelled instead of hiding.
        /// </summary>
        protected virtual void DestroyObjectSync(SceneObject obj)
        {
            if (obj.ProcessFlag == SceneObject.CreatingProcessFlag.IsPrepareCreate)
            {
                obj.ProcessFlag = SceneObject.CreatingProcessFlag.None;
                return;
            }
            OnHide(obj);
        }

        /// <summary>
        /// A request matching the pending one is dropped; an opposite one cancels it by clearing
        /// ProcessFlag, and its queued entry is skipped on dequeue. StartCoroutine runs the
        /// coroutine to its first yield, setting m_IsTaskRunning before this returns.
        /// </summary>
        protected virtual void ProcessObjectAsyn(SceneObject obj, bool create)
        {
            var processFlag = obj.ProcessFlag;
            if (create)
            {
                if (processFlag == SceneObject.CreatingProcessFlag.IsPrepareCreate)
                    return;
                if (processFlag == SceneObject.CreatingProcessFlag.IsPrepareDestroy)
                {
                    obj.ProcessFlag = SceneObject.CreatingProcessFlag.None;
                    return;
                }
                obj.ProcessFlag = SceneObject.CreatingProcessFlag.IsPrepareCreate;
            }
            else
            {
                if (processFlag == SceneObject.CreatingProcessFlag.IsPrepareDestroy)
                    return;
                if (processFlag == SceneObject.CreatingProcessFlag.IsPrepareCreate)
                {
                    obj.ProcessFlag = SceneObject.CreatingProcessFlag.None;
                    return;
                }
                obj.ProcessFlag = SceneObject.CreatingProcessFlag.IsPrepareDestroy;
            }
            if (m_ProcessTaskQueue == null) m_ProcessTaskQueue = new Queue<SceneObject>();
            m_ProcessTaskQueue.Enqueue(obj);
            if (!m_IsTaskRunning)
                Example.instance.StartCoroutine(AsynTaskProcess());
        }

        /// <summary>
        /// Acts only on entries whose ProcessFlag is still set. It waits for end of frame after
        /// each hide and each show where OnShow returns true, so cheap shows run back to back.
        /// Requests added while waiting join the same loop.
        /// </summary>
        protected virtual IEnumerator AsynTaskProcess()
        {
            if (m_ProcessTaskQueue == null) yield return 0;
            m_IsTaskRunning = true;
            while (m_ProcessTaskQueue != null && m_ProcessTaskQueue.Count > 0)
            {
                SceneObject data = m_ProcessTaskQueue.Dequeue();
                if (data != null)
                {
                    if (data.ProcessFlag == SceneObject.CreatingProcessFlag.IsPrepareCreate)
                    {
                        data.ProcessFlag = SceneObject.CreatingProcessFlag.None;
                        if (OnShow(data, Example.instance.transform))
                        {
                            if (m_WaitForFrame == null) m_WaitForFrame = new WaitForEndOfFrame();
                            yield return m_WaitForFrame;
                        }

                    }
                    else if (data.ProcessFlag == SceneObject.CreatingProcessFlag.IsPrepareDestroy)
                    {
                        data.ProcessFlag = SceneObject.CreatingProcessFlag.None;
                        OnHide(data);
                        if (m_WaitForFrame == null) m_WaitForFrame = new WaitForEndOfFrame();
                        yield return m_WaitForFrame;
                    }
                }

            }
            if (RefreshComplete != null)
                RefreshComplete();
            m_IsTaskRunning = false;
        }


        /// <summary>
        /// Linear search of the loaded list for the first matching Id; parked objects are not
        /// searched.
        /// </summary>
        public SceneObject FindSceneObjectById(int objectId)
        {
            if (m_LoadedObjectLinkedList == null)
                return null;
            LinkedListNode<SceneObject> node = m_LoadedObjectLinkedList.First;
            while (node != null)
            {
                SceneObject sceneData = node.Value;
                if (sceneData.TargetInfo.Id == objectId)
                {
                    return sceneData;
                }
                node = node.Next;
            }
            return null;
        }
    }
}
