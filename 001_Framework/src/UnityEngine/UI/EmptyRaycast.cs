/*
 * A UI graphic that builds an empty mesh, so it draws nothing yet remains a Graphic for raycasts.
 */
using UnityEngine;
using UnityEngine.UI;

namespace UnityEngine.UI
{
    public class EmptyRaycast : MaskableGraphic
    {
        public EmptyRaycast()
        {
            useLegacyMeshGeneration = false;
        }

        protected override void OnPopulateMesh(VertexHelper toFill)
        {
            toFill.Clear();
        }
    }
}
