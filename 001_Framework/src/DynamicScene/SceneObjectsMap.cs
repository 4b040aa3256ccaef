/*
 * Serializable map layout asset holding the map offset and size, cell and view sizes, and
 * per-block lists of object placement data.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace DynamicScene{
	public class SceneObjectsMap : ScriptableObject {
		public Vector2 mapOffset;
		public Vector2Int mapSize;
		public Vector2Int cellSize;
		public Vector2Int viewCellSize;
		public SceneObjectsMap.BlockObjectInfo[] BlockMap;

		public SceneObjectsMap()
		{
			// Defaults: a 256 by 256 map in 16 by 16 cells, i.e. 16 cells per axis, with a 3 by 3
			// view.
			mapSize = new Vector2Int(256, 256);
			cellSize = new Vector2Int(16, 16);
			viewCellSize = new Vector2Int(3, 3);
		}
		public SceneObjectsMap(int capacity)
		{
			mapSize = new Vector2Int(256, 256);
			cellSize = new Vector2Int(16, 16);
			viewCellSize = new Vector2Int(3, 3);
			// Only this constructor allocates BlockMap; its capacity slots start null.
			BlockMap = new SceneObjectsMap.BlockObjectInfo[capacity];
		}
        [Serializable]
		public class BlockObjectInfo
		{
			public List<DynamicObjectInfo> infoList;

			public BlockObjectInfo()
			{
				// New instances start with an empty list rather than null.
				infoList = new List<DynamicObjectInfo>();
			}
		}

		[Serializable]
		public class StaticObjects
		{
			public int groupId;
			public List<GameObject> list;

			public StaticObjects()
			{
				list = new List<GameObject>();
			}
		}

        /// <summary>
        /// Placement data for one object: group id, object id, bounds centre and transform values.
        /// </summary>
        [Serializable]
        public class DynamicObjectInfo
        {
            //regist group info
            public int groupId;
            public int objectId;
            public Vector3 boundsCenter;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale;
        }
    }

}
