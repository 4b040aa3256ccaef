/*
 * Keeps static HUD state: scale factors and a cached main camera that is looked up only while a
 * game session is active. OnEnterGame opens the session and tries the lookup, and OnLeaveGame
 * closes it and drops the cache.
 */
using UnityEngine;
using UnityEngine.Rendering;
using MinoNo.Render;
using UnityEngine.Rendering.Universal;
namespace Framework
{
    public class HUDMesh
    {
        public static float s_fCameraScale = 0.8f;          // 字体之间camera偏移缩放
        public static float s_fCameraScaleX = 0.8f;          // 字体之间camera偏移缩放
        public static float s_fCameraScaleY = 0.8f;          // 字体之间camera偏移缩放
        public static float s_fNumberScale = 1;         

        private static Camera s_mainCamera = null;
        public static bool s_bEnterGame = false;

        public static void OnEnterGame()
        {
            s_bEnterGame = true;
            GetHUDMainCamera();
        }

        public static void OnLeaveGame()
        {
            s_bEnterGame = false;
            s_mainCamera = null;
        }

        /// <summary>
        /// Returns null outside a session. Inside one, it retries Camera.main on each call until a
        /// camera tagged MainCamera turns up, then keeps returning that cached camera.
        /// </summary>
        public static Camera GetHUDMainCamera()
        {
            if (s_mainCamera == null && s_bEnterGame)
            {
                Camera mainCamera = Camera.main;
                if (mainCamera != null && mainCamera.tag == "MainCamera")
                {
                    s_mainCamera = mainCamera;
                }
            }

            return s_mainCamera;
        }
    }
}
