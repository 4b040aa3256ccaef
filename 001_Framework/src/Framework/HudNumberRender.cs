/*
 * Lazily created singleton that owns a command buffer for HUD numbers, a HUDRender and a scratch
 * list. On leaving the game it detaches the buffer from the camera it was added to, clears it and
 * empties the mesh lists for the next session.
 */
using UnityEngine.Events;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using MinoNo.Render;
namespace Framework
{
    public class HUDNumberRender
    {
        private bool m_bKeep1334x750 = true;
        private float m_fScreenScaleX;
        private float m_fScreenScaleY;
        /// <summary>
        /// True only while s_cmdBuffer is attached to m_renderCamera; ReleaseCmmmandBuffer reads it
        /// to know whether there is anything to detach.
        /// </summary>
        private bool m_bAddCommandBuffer = false;
        private float m_fDurationTime = 2;
        private Camera m_renderCamera;
        private CSBetterList<int> m_tempNumb;
        private HUDRender m_MeshRender;
        public CommandBuffer s_cmdBuffer;

        private static HUDNumberRender s_pHUDNumberRenderIns = null;

        public static HUDNumberRender Instance
        {
            get
            {
                if (s_pHUDNumberRenderIns == null)
                {
                    s_pHUDNumberRenderIns = new HUDNumberRender();
                }
                return s_pHUDNumberRenderIns;
            }
        }

        private HUDNumberRender()
        {
            m_tempNumb = new CSBetterList<int>();
            m_MeshRender = new HUDRender();

            m_fScreenScaleX = 1;
            m_fScreenScaleY = 1;

            // The buffer is created once here and reused across sessions; leaving the game clears
            // it rather than discarding it.
            s_cmdBuffer = new CommandBuffer();
        }

        public void OnLeaveGame()
        {
            ReleaseCmmmandBuffer();
            m_MeshRender.Release();
        }

        /// <summary>
        /// Returns at once unless the buffer was added, so a second call does nothing. Otherwise
        /// the flag is reset first, then the buffer is removed from the camera's AfterImageEffects
        /// event and cleared.
        /// </summary>
        private void ReleaseCmmmandBuffer()
        {
            if (!m_bAddCommandBuffer)
            {
                return;
            }
            m_bAddCommandBuffer = false;

            if (m_renderCamera != null)
            {
                m_renderCamera.RemoveCommandBuffer(UnityEngine.Rendering.CameraEvent.AfterImageEffects, s_cmdBuffer);
            }
            m_renderCamera = null;
            s_cmdBuffer.Clear();
        }
    }
}
