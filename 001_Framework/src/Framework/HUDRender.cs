/*
 * Holds two lists of HUDMesh objects, one for all meshes and one for the valid subset. Both are
 * created empty and are emptied together by Release when the owning renderer shuts down.
 */
using System;
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using UnityEngine.Rendering.Universal;
using MinoNo.Render;
namespace Framework
{
    public class HUDRender
    {
        private CSBetterList<HUDMesh> m_MeshList;
        private CSBetterList<HUDMesh> m_ValidList;

        public HUDRender()
        {
            m_MeshList = new CSBetterList<HUDMesh>();
            m_ValidList = new CSBetterList<HUDMesh>();
        }

        public void Release()
        {
            m_MeshList.Clear();
            m_ValidList.Clear();
        }

    }
}
