/*
 * Static registry of SceneObjectGroup instances by groupKey, published as Instance in Awake so
 * groups can register from their Start.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DynamicScene
{
    public class SceneObjectGroupManager : MonoBehaviour
    {
        static public SceneObjectGroupManager Instance;
        Dictionary<string, SceneObjectGroup> groupMap = new Dictionary<string, SceneObjectGroup>();
        void Awake()
        {
            Instance = this;
        }
        /// <summary>
        /// On a duplicate key the first group stays registered, and both GameObjects are logged as
        /// context objects so clicking an error selects them.
        /// </summary>
        internal void RegistGroup(SceneObjectGroup group)
        {
            if (groupMap.ContainsKey(group.groupKey))
            {
                Debug.LogError("Group keys conflicted!Click error messages below to select conflicted group!");
                var registered = groupMap[group.groupKey];
                Debug.LogErrorFormat(registered.gameObject, "Registered group, gameObject:[{0}],key:[{1}]", registered.gameObject.name, group.groupKey);
                Debug.LogErrorFormat(group.gameObject, "Register failed group, gameObject:[{0}],key:[{1}]", group.gameObject.name, group.groupKey);
            }
            else
            {
                groupMap.Add(group.groupKey, group);
            }
        }

        /// <summary>
        /// Returns null when no group has the key.
        /// </summary>
        public SceneObjectGroup FindGroup(string groupID)
        {
            SceneObjectGroup group = null;
            groupMap.TryGetValue(groupID, out group);
            return group;
        }
    }
}
