/*
 * Renders a 128x128 JPEG portrait of an avatar by copying its mesh and skinned mesh renderers into
 * a temporary stage far from the scene and photographing them once with a disabled camera. Skinned
 * meshes are baked into new meshes at their current pose, while static meshes are shared. Every
 * copy sits on layer 30, and the camera and light cull to that layer only, so nothing else in the
 * world appears. The finally block restores the active render texture and destroys or releases
 * what was created, whether the capture succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace CalsaRia;

/// <summary>Renders a small portrait of the last carrier's avatar visuals.</summary>
internal static class AvatarPhoto
{
    internal static byte[] Capture(PlayerAvatar avatar)
    {
        // Unity's bool conversion treats destroyed objects as false, so a destroyed avatar or
        // visuals root is rejected here too.
        if (!avatar || !avatar.playerAvatarVisuals)
            throw new InvalidOperationException("The last carrier has no avatar visuals.");

        var stage = new GameObject("Briririx temporary portrait");
        var bakedMeshes = new List<Mesh>();
        RenderTexture target = null; Texture2D image = null; Camera camera = null;
        // Saved so the finally block can put back whatever render target was active before
        // ReadPixels needed this one.
        RenderTexture previousTarget = RenderTexture.active;
        try
        {
            // Use real rendered avatar materials without copying gameplay behaviors.
            var renderers = avatar.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true)
                .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer).ToArray();
            if (renderers.Length == 0) throw new InvalidOperationException("Avatar portrait has no meshes.");
            Vector3 head = avatar.playerAvatarVisuals.headLookAtTransform.position;
            // Each copy is offset by the head position so the head lands on this point; for
            // example, a renderer 0.3 below the head ends up at (2000, 1999.7, 2000).
            Vector3 far = new(2000f, 2000, 2000);
            int copied = 0;
            foreach (var renderer in renderers)
            {
                Mesh mesh;
                // Bakes the current pose into a new mesh; these meshes are tracked in bakedMeshes
                // because they are created here and must be destroyed, unlike the shared meshes of
                // static renderers.
                if (renderer is SkinnedMeshRenderer skinned) { mesh = new Mesh(); skinned.BakeMesh(mesh); bakedMeshes.Add(mesh); }
                else
                {
                    var filter = renderer.GetComponent<MeshFilter>();
                    // Renderers without a usable mesh are skipped and do not count toward copied.
                    if (!filter || !filter.sharedMesh) continue;
                    mesh = filter.sharedMesh;
                }
                var child = new GameObject(renderer.name) { layer = 30 };
                child.transform.SetParent(stage.transform, false);
                child.transform.position = renderer.transform.position - head + far;
                child.transform.rotation = renderer.transform.rotation;
                // lossyScale works as local scale here because the stage parent is unscaled.
                child.transform.localScale = renderer.transform.lossyScale;
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                var childRenderer = child.AddComponent<MeshRenderer>();
                childRenderer.sharedMaterials = renderer.sharedMaterials;
                childRenderer.shadowCastingMode = ShadowCastingMode.On;
                // Carries over the renderer's per-object property overrides so the copy matches
                // the live avatar.
                var block = new MaterialPropertyBlock(); renderer.GetPropertyBlock(block);
                childRenderer.SetPropertyBlock(block);
                copied++;
            }
            if (copied == 0) throw new InvalidOperationException("Avatar portrait contains no usable mesh.");

            var cameraObject = new GameObject("Briririx portrait camera");
            cameraObject.transform.SetParent(stage.transform, false);
            // Disabled so it never draws on its own; the single Render call below is its only
            // frame.
            camera = cameraObject.AddComponent<Camera>(); camera.enabled = false;
            camera.clearFlags = CameraClearFlags.SolidColor; camera.backgroundColor = new Color(.12f, .15f, .19f);
            camera.cullingMask = 1 << 30; camera.fieldOfView = 42f; camera.nearClipPlane = .02f; camera.farClipPlane = 4f;
            // Placed 0.95 in front of the head along the avatar's facing and slightly above it,
            // looking just below the head, so the framing does not depend on where the avatar
            // stands.
            camera.transform.position = far + avatar.transform.forward * .95f + Vector3.up * .08f;
            camera.transform.LookAt(far - Vector3.up * .06f);

            var light = new GameObject("Briririx portrait light"); light.transform.SetParent(stage.transform, false);
            var sun = light.AddComponent<Light>(); sun.type = LightType.Directional; sun.cullingMask = 1 << 30;
            sun.intensity = 1.3f; sun.transform.rotation = camera.transform.rotation * Quaternion.Euler(25f, -25f, 0f);

            // Renders once into a temporary 128x128 texture with a 24-bit depth buffer, then makes
            // it active because ReadPixels reads from the active render texture.
            target = RenderTexture.GetTemporary(128, 128, 24); camera.targetTexture = target; camera.Render();
            RenderTexture.active = target; image = new Texture2D(128, 128, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 128, 128), 0, 0); image.Apply(false, false);
            byte[] jpeg = image.EncodeToJPG(65);
            // The transport cap is 32 KiB; never transmit an over-budget or oversized portrait.
            if (jpeg.Length == 0 || jpeg.Length > 32768)
                throw new InvalidOperationException("Portrait encoder returned an invalid payload.");
            return jpeg;
        }
        finally
        {
            RenderTexture.active = previousTarget;
            if (camera) camera.targetTexture = null;
            stage.SetActive(false);
            // Destroying the stage also removes the copies, camera and light parented under it;
            // deactivating it first keeps them from rendering before the deferred Destroy takes
            // effect.
            UnityEngine.Object.Destroy(stage);
            if (target) RenderTexture.ReleaseTemporary(target);
            if (image) UnityEngine.Object.Destroy(image);
            foreach (var mesh in bakedMeshes) UnityEngine.Object.Destroy(mesh);
        }
    }
}
