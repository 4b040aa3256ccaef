/*
 * Runs HUD titles through a lazily created singleton. Titles live in an id-keyed dictionary and
 * are split between a static and a dynamic batcher, and each batcher has its own HUDRender.
 * OnEnterGame starts the HUDMesh session and zeroes the three update version counters. OnLeaveGame
 * tears down, in order, the HUDMesh camera cache, the number renderer, the meshes of both batchers
 * and finally the title command buffer.
 */
using System.Collections.Generic;
using MinoNo.Render;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
namespace Framework
{

#region HudTitle
    public class HUDTitleBase
    {

    }

    public class HUDTitleInfo : HUDTitleBase
    {
        /// <summary>
        /// Groups titles that are drawn together; m_bStatic tells the static batch from the dynamic
        /// one and is set once by the HUDTitleRender constructor.
        /// </summary>
        public class HUDTitleBatcher
        {
            public CSBetterList<HUDTitleInfo> m_ValidTitles;
            public HUDRender m_MeshRender;
            public bool m_bNeedSort;
            public bool m_bTitleMove;
            public bool m_bStatic;

            public HUDTitleBatcher()
            {
                m_ValidTitles = new CSBetterList<HUDTitleInfo>();
                m_MeshRender = new HUDRender();
            }
        }

        public class HUDTitleRender
        {
            private Dictionary<int, HUDTitleInfo> m_HudTitles;
            private CSBetterList<int> m_DelayReleaseTitles;
            private int m_nHudID;
            private HUDTitleBatcher m_StaticBatcher;
            private HUDTitleBatcher m_DynamicBatcher;
            private Camera m_renderCameara;
            public CommandBuffer m_cmdBuffer;
            private int m_nUpdateVer;
            private int m_nCameraUpdateVer;
            private int m_nBaseUpdateVer;

            private static HUDTitleRender s_HUDTitleRenderIns = null;

            public static HUDTitleRender Instance
            {
                get
                {
                    if (s_HUDTitleRenderIns == null)
                    {
                        s_HUDTitleRenderIns = new HUDTitleRender();
                    }

                    return s_HUDTitleRenderIns;
                }
            }
            private HUDTitleRender()
            {
                m_HudTitles = new Dictionary<int, HUDTitleInfo>();
                m_DelayReleaseTitles = new CSBetterList<int>();

                m_StaticBatcher = new HUDTitleBatcher();
                m_DynamicBatcher = new HUDTitleBatcher();

                m_StaticBatcher.m_bStatic = true;
                m_DynamicBatcher.m_bStatic = false;
            }

            public void OnEnterGame()
            {
                HUDMesh.OnEnterGame();

                // All three update version counters restart from zero at the start of each
                // session.
                m_nBaseUpdateVer = 0;
                m_nUpdateVer = 0;
                m_nCameraUpdateVer = 0;
            }

            public void OnLeaveGame()
            {
                HUDMesh.OnLeaveGame();
                // Going through Instance creates the number renderer if it did not exist yet, so
                // leaving the game always leaves one behind.
                HUDNumberRender.Instance.OnLeaveGame();
                m_DynamicBatcher.m_MeshRender.Release();
                m_StaticBatcher.m_MeshRender.Release();
                ReleaseCmmmandBuffer();
            }

            /// <summary>
            /// Does nothing when no buffer was ever assigned. Otherwise it detaches the buffer from
            /// the cached camera's AfterImageEffects event, clears it and forgets the camera.
            /// m_cmdBuffer itself stays assigned, so a later call clears it again but has no camera
            /// to detach from.
            /// </summary>
            private void ReleaseCmmmandBuffer()
            {
                if (m_cmdBuffer == null)
                {
                    return;
                }

                if (m_renderCameara != null)
                {
                    m_renderCameara.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterImageEffects, m_cmdBuffer);
                }

                m_cmdBuffer.Clear();
                m_renderCameara = null;
            }
        }
    }
#endregion
}
