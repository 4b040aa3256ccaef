/*
 * Sets up and drives dynamic scene loading. On Start it builds the block grid from the
 * SceneObjectsMap, initialises the detector and controller, and registers one pooled cache per
 * object group. It then adds a SceneInfo for every entry in every block. Each frame it hands the
 * detector to the controller, first calling RefreshRight when the detector jumped further than one
 * view cell along x or z. Lookups by id go through the controller, and lookups by id and position
 * go through the grid.
 */
using System.Collections.Generic;
using UnityEngine;
using DebugTool;

namespace DynamicScene
{
    public class Example : MonoBehaviour
    {
        public static Example instance;
        private ISeparate<SceneObject> m_Tree;
        public List<SceneObjectsMap.StaticObjects> objectPoolMap;
        public int curGroupIdx;
        public SceneObjectsMap data;
        public SceneLoadBase m_Controller;
        public SceneDetectorBase detector;
        private void Awake()
        {
            instance = this;
        }
        void OnDestroy()
        {
            instance = null;
            if (m_Controller)
                m_Controller.Dispose();
            if (detector)
                detector.Dispose();
        }
        void Start()
        {
            // The grid is built before m_Controller.Init receives it, and caches are registered
            // before any object is added.
            m_Tree = new SceneBlockList<SceneObject>(data);
            detector.Init();
            m_Controller.Init(m_Tree);
            Dictionary<string, CacheBase> gameObjects = new();
            for (int i = 0; i < objectPoolMap.Count; i++)
            {
                CacheBase objList = new ResCacehHungry(objectPoolMap[i].list);
                // The cache key is the group id as text, the same string passed below as each
                // SceneInfo's resPath. A repeated groupId makes Dictionary.Add throw.
                gameObjects.Add(objectPoolMap[i].groupId.ToString(), objList);
            }
            m_Controller.CacheInit(gameObjects);
            for(int i = 0; i < data.BlockMap.Length; i++)
            {
                for(int j = 0;j < data.BlockMap[i].infoList.Count; j++)
                {
                    var item = data.BlockMap[i].infoList[j];
                    // Each object gets a unit-cube bounds at boundsCenter, and the grid files it
                    // by that center's x and z.
                    var info = new SceneInfo(new Bounds(item.boundsCenter, Vector3.one), item.position, item.rotation, item.scale, item.groupId.ToString(), item.objectId);
                    m_Controller.AddSceneBlockObject(info);
                }
            }
        }
        Vector3 oldPos = Vector3.zero;
        private bool SkipBlock(IDetector detector)
        {
            if (oldPos != detector.Position)
            {
                var delta = oldPos - detector.Position;
                oldPos = detector.Position;
                // Example: with viewCellSize.x 10, moving from (0,0,0) to (12,0,3) gives
                // max(12,3)=12 > 10, so RefreshRight runs. oldPos updates on every move, so many
                // small steps never add up to a jump.
                return System.Math.Max(System.Math.Abs(delta.x), System.Math.Abs(delta.z)) > data.viewCellSize.x;
            }
            return false;
        }
        private void Update()
        {
            if(detector != null && detector.detectorTrans!= null)
            {
                if(SkipBlock(detector))
                {
                    m_Controller.RefreshRight();
                }
                m_Controller.RefreshDetector(detector);
            }
        }
        public SceneObject FindSceneObjectById(int id)
        {
           return m_Controller.FindSceneObjectById(id);
        }
        public SceneObject FindSceneObjectByInfo(int id,Vector3 pos)
        {
           return m_Tree.FindSceneObj(id, pos);
        }
    }
}
