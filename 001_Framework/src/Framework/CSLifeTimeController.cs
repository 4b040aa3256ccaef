/*
 * Holds static callback hooks that callers assign. Update runs them in a fixed order: the three
 * buffer hooks, then roleHeadUpdate. OnDestory runs only roleHeadRelease.
 */
using System;

namespace Framework
{
    public class CSLifeTimeController 
    {
        public static CSLifeTimeController Instance = new CSLifeTimeController();

        public static Action piLiXuanFengBuffer = null;
        public static Action xiFengCiBuffer = null;
        public static Action commonEffectBuffer = null;

        public static Action roleHeadUpdate = null;
        public static Action roleHeadRelease = null;
        

        /// <summary>
        /// A hook that is not set is skipped, and a hook with several subscribers runs all of them.
        /// </summary>
        public void Update()
        {
            if (piLiXuanFengBuffer != null)
            {
                piLiXuanFengBuffer();
            }
            if (xiFengCiBuffer != null)
            {
                xiFengCiBuffer();
            }
            if (commonEffectBuffer != null)
            {
                commonEffectBuffer();
            }
            if(roleHeadUpdate != null)
            {
                roleHeadUpdate();
            }
        }

        /// <summary>
        /// The hooks stay assigned after this runs; nothing here clears them.
        /// </summary>
        public void OnDestory()
        {
            if (roleHeadRelease != null)
            {
                roleHeadRelease();
            }
        }
    }
}
