/*
 * On start, puts this particle system's renderer one sorting order above the closest Canvas on
 * this object or its parents, so the particles draw over that canvas.
 */
using UnityEngine;

namespace Framework
{
    public class ParticleOrderlayerSet : MonoBehaviour
    {
        // Start is called before the first frame update
        void Start()
        {
            ParticleSystem ps = GetComponent<ParticleSystem>();
            if (ps)
            {
                Renderer render = ps.GetComponent<Renderer>();
                Canvas canvas = GetComponentInParent<Canvas>();
                render.sortingOrder = canvas.sortingOrder + 1;
            }
        }
    }
}
