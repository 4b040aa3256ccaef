using System;
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using UnityEngine.Rendering.Universal;
using MinoNo.Render;
namespace Framework
{
    /// <summary>
    /// Holds all meshes plus the subset in use. Release only empties both lists and does nothing
    /// else with the HUDMesh entries.
    /// </summary>
    public class HUDRender
    {
        private BetterList<HUDMesh> m_MeshList;
        private BetterList<HUDMesh> m_ValidList;

        public HUDRender()
        {
            m_MeshList = new BetterList<HUDMesh>();
            m_ValidList = new BetterList<HUDMesh>();
        }

        public void Release()
        {
            m_MeshList.Clear();
            m_ValidList.Clear();
        }

    }
}
