using UnityEngine;
using Framework;

namespace XftWeapon
{
    /// <summary>
    /// A blade's trail. It only describes the trail (the two blade points, history length, samples,
    /// colour and material); XWeaponTrailManager keeps its history, builds the ribbon mesh and draws
    /// it while the trail is active.
    /// </summary>
    public class XWeaponTrail : MonoBehaviour
    {
        /// <summary>
        /// The slot in XWeaponTrailManager, -1 while the trail is not in the manager.
        /// </summary>
        [HideInInspector]
        public int index = -1;

        public Transform PointStart;
        public Transform PointEnd;

        /// <summary>
        /// Frames of blade history the ribbon spans, and samples along it; the manager caps both
        /// at its slot sizes.
        /// </summary>
        public int MaxFrame = 14;
        public int Granularity = 60;

        public Color MyColor = Color.white;
        public Material MyMaterial;

        /// <summary>
        /// Shows the trail and hands it to the manager; the ribbon starts with no length at the
        /// current blade pose.
        /// </summary>
        public void Activate()
        {
            gameObject.SetActive(true);
            XWeaponTrailManager.instance.Add(this);
        }

        /// <summary>
        /// Takes the trail out of the manager and hides it. Calling it again does nothing more.
        /// </summary>
        public void Deactivate()
        {
            XWeaponTrailManager.instance.Remove(this);
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Fades the ribbon out over fadeTime seconds (it shrinks toward the blade and its tint
        /// alpha falls), then deactivates the trail.
        /// </summary>
        public void StopSmoothly(float fadeTime)
        {
            XWeaponTrailManager.instance.StopSmoothly(index, fadeTime, "_TintColor", MyMaterial.GetColor("_TintColor").a);
        }
    }
}
