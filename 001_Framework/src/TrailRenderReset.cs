/*
 * Clears this object's trail when the component is disabled, so re-enabling starts a fresh trail.
 */
using UnityEngine;

public class TrailRenderReset : MonoBehaviour
{
    private void OnDisable()
    {
        TrailRenderer trailRenderer = this.GetComponent<TrailRenderer>();
        if (trailRenderer != null)
        {
            trailRenderer.Clear();
        }
    }
}
