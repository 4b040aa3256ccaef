/*
 * Replays a shared command buffer into the camera's current color and depth targets, once per base
 * camera. It does this through either the legacy Execute path or the render graph path. Both paths
 * read the same singleton buffer and return early when its command buffer is null, so nothing is
 * drawn until that buffer exists.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

public class PiLiXuanFengEffectFeaturePass : ScriptableRenderPass
{
    /// <summary>
    /// Carries the buffer reference into the render function, because the graph runs that lambda
    /// later with only PassData and its context.
    /// </summary>
    private class PassData
    {
        public Framework.PiLiXuanFengEffectBuffer buffer;
    }

    public PiLiXuanFengEffectFeaturePass()
    {

    }

    /// <summary>
    /// Nothing else registers the pass: before the first scene one pass is made and enqueued on
    /// each camera's renderer as that camera begins rendering (the pass itself skips overlays).
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void LigarGancho()
    {
        var pass = new PiLiXuanFengEffectFeaturePass();
        RenderPipelineManager.beginCameraRendering += (context, camera) => camera.GetUniversalAdditionalCameraData().scriptableRenderer.EnqueuePass(pass);
    }

    [System.Obsolete]
    public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
    {
        // Only base cameras replay the commands; overlay cameras stacked on top are skipped.
        if (renderingData.cameraData.renderType != CameraRenderType.Base)
        {
            return;
        }
        CommandBuffer cmd = Framework.PiLiXuanFengEffectBuffer.Instance.commandBuffer;
        if (cmd != null)
        {
            context.ExecuteCommandBuffer(cmd);
        }
        return;
    }

    public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
    {
        UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();
        if (cameraData.renderType != CameraRenderType.Base)
        {
            return;
        }
        Framework.PiLiXuanFengEffectBuffer buffer = Framework.PiLiXuanFengEffectBuffer.Instance;
        if (buffer.commandBuffer == null)
        {
            return;
        }

        UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
        using (var builder = renderGraph.AddRasterRenderPass<PassData>("PiLiXuanFengEffect", out PassData passData))
        {
            //Get Commandbuffer from Singleton Class.
            passData.buffer = buffer;

            // The commands draw over the camera's current color at slot 0 and test against its
            // current depth.
            builder.SetRenderAttachment(resourceData.activeColorTexture, 0);
            builder.SetRenderAttachmentDepth(resourceData.activeDepthTexture);
            // Keeps the graph from dropping this pass when no later pass reads what it writes.
            builder.AllowPassCulling(false);
            builder.SetRenderFunc((PassData data, RasterGraphContext context) =>
            {
                data.buffer.ExecuteRenderGraph(context.cmd);
            });
        }

    }

}
