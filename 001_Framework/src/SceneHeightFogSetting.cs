/*
 * Publishes four height-fog values as global shader properties when enabled and after each
 * inspector edit, so any shader reading those property names sees them.
 */
using UnityEngine;

public class SceneHeightFogSetting : MonoBehaviour
{
    private int _SceneHeightFogColorID;
    private int _SceneHeightFogThreasholdID;
    private int _SceneHeightFogFeartherID;
    private int _SceneHeightFogIntensityID;
    public Color _SceneHeightFogColor = Color.black;
    public float _SceneHeightFogThreshold = 0;
    public float _SceneHeightFogFearther = 0.5f;
    public float _SceneHeightFogIntensity = 1;

    private void OnEnable()
    {
        // Shaders must declare these exact property names; the id fields only hold the resolved
        // ids.
        _SceneHeightFogColorID = Shader.PropertyToID("_SceneHeightFogColor");
        _SceneHeightFogThreasholdID = Shader.PropertyToID("_SceneHeightFogThreshold");
        _SceneHeightFogFeartherID = Shader.PropertyToID("_SceneHeightFogFearther");
        _SceneHeightFogIntensityID = Shader.PropertyToID("_SceneHeightFogIntensity");
        InitGloabalVariables();
    }

    private void OnValidate()
    {
        // Runs on inspector edits in the editor, so fog changes show at once; it can run before
        // OnEnable, which resolves the property ids first.
        OnEnable();
    }

    /// <summary>
    /// Can be called again to push changed field values at runtime, but the ids must already have
    /// been resolved by OnEnable.
    /// </summary>
    public void InitGloabalVariables()
    {
        Shader.SetGlobalColor(_SceneHeightFogColorID, _SceneHeightFogColor);
        Shader.SetGlobalFloat(_SceneHeightFogThreasholdID, _SceneHeightFogThreshold);
        Shader.SetGlobalFloat(_SceneHeightFogFeartherID, _SceneHeightFogFearther);
        Shader.SetGlobalFloat(_SceneHeightFogIntensityID, _SceneHeightFogIntensity);
    }
}
