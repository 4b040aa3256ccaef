/*
 * Static registry of live AnimalGroup components, filled from each group's Start and emptied from
 * OnDestroy, through which all groups can be switched on or off or hidden together.
 */
using System.Collections.Generic;

namespace Framework
{
    /// <summary>
    /// 动物群管理器,仅用于防止控制资源的进出而导致的动物群不渲染问题
    /// </summary>
    public static class AnimalManager
    {
        private static List<AnimalGroup> _animalGroups = new List<AnimalGroup>(); 
        /// <summary>
        /// Default active state each group applies in its own Start, so groups that start later
        /// match the last SetAnimalGroupState call.
        /// </summary>
        public static bool groupActive = false;

        public static void AddAnimalGroup(AnimalGroup animalGroup)
        {
            _animalGroups.Add(animalGroup);
        }

        public static void RemoveAnimalGroup(AnimalGroup animalGroup)
        {
            _animalGroups.Remove(animalGroup);
        }

        /// <summary>
        /// Sets only the flag: visible animals stay until their cycle hides them, and only the next
        /// reactivation is suppressed.
        /// </summary>
        public static void SetAnimGroupHide(bool isHide)
        {
            for(int i = 0;i<_animalGroups.Count;i++)
            {
                _animalGroups[i].isHide = isHide;
            }
        }
        /// <summary>
        /// 设置动物第一次激活的默认值
        /// </summary>
        /// <param name="active"></param>
        public static void SetAnimalGroupState(bool active)
        {
            groupActive = active;
            for (int i = 0;i<_animalGroups.Count;i++)
            {
                _animalGroups[i].gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Unlike SetAnimGroupHide, this also deactivates every animal at once.
        /// </summary>
        public static void HideAnimGroup()
        {
            for(int i = 0;i<_animalGroups.Count;i++)
            {
                _animalGroups[i].isHide = true;
                for(int j = 0;j<_animalGroups[i].animalGroup.Count;j++)
                {
                    _animalGroups[i].animalGroup[j].gameObject.SetActive(false);
                }
            }
        }

        internal static int count => _animalGroups.Count;
    }
}
