/*
 * Turns a 128x128 JPEG portrait into a framed print texture on a photo card and makes every client
 * show the same image. The host calls Initialize, which applies the image locally and, in
 * multiplayer, sends the bytes through a buffered RPC so clients who join later also receive them.
 * Clients accept that RPC only when SemiFunc.MasterOnlyRPC passes, and only once. Eject stores a
 * launch velocity that FixedUpdate applies once the Rigidbody is non-kinematic, giving up after
 * one second.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace CalsaRia;

/// <summary>
/// Host-authoritative printed photo. Every client receives the same image from the host.
/// </summary>
public sealed class BooPhotoCard : MonoBehaviourPun
{
    public MeshRenderer Picture;
    private bool initialized;
    private Texture2D pictureTexture;
    private Material pictureMaterial;
    private Vector3? launchVelocity;
    private float launchDeadline;

    internal void Eject(Vector3 velocity)
    {
        launchVelocity = velocity;
        launchDeadline = Time.time + 1f;
    }

    private void FixedUpdate()
    {
        if (!launchVelocity.HasValue) return;
        if (Time.time > launchDeadline) { launchVelocity = null; return; }
        var body = GetComponent<Rigidbody>();
        if (!body || body.isKinematic) return;
        body.linearVelocity = launchVelocity.Value;
        launchVelocity = null;
    }

    internal void Initialize(byte[] jpeg)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) throw new InvalidOperationException("Only the host prints photos.");
        ApplyImage(jpeg);
        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(InitializePhotoRPC), RpcTarget.OthersBuffered, jpeg);
    }

    [PunRPC]
    private void InitializePhotoRPC(byte[] jpeg, PhotonMessageInfo info)
    {
        // initialized stops a second image from replacing the first.
        if (!SemiFunc.MasterOnlyRPC(info) || initialized) return;
        ApplyImage(jpeg);
    }

    private void ApplyImage(byte[] jpeg)
    {
        // Matches the 32768-byte limit that AvatarPhoto.Capture applies before sending.
        if (jpeg == null || jpeg.Length == 0 || jpeg.Length > 32768)
            throw new InvalidOperationException("Invalid photo payload.");
        // LoadImage replaces the 2x2 size with the decoded image's size; this texture is destroyed
        // in finally because only the composed print is kept.
        var source = new Texture2D(2, 2, TextureFormat.RGB24, false);
        try
        {
            if (!source.LoadImage(jpeg, false) || source.width != 128 || source.height != 128)
                throw new InvalidOperationException("Invalid photo dimensions.");
            pictureTexture = MakePrint(source);
            // A per-card copy, so changing its texture leaves other renderers that share the
            // original material untouched.
            pictureMaterial = new Material(Picture.sharedMaterial) { name = "Briririx individual photo" };
            pictureMaterial.mainTexture = pictureTexture;
            pictureMaterial.SetTexture("_EmissionMap", pictureTexture);
            pictureMaterial.SetColor("_EmissionColor", Color.white * .85f);
            pictureMaterial.EnableKeyword("_EMISSION");
            // Late-joining clients receive this buffered image. Keep the card readable
            // even in rooms without runtime lighting or probes.
            pictureMaterial.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            Picture.sharedMaterial = pictureMaterial;
            initialized = true;
            CoopValue.InitializePhoto(GetComponent<ValuableObject>());
        }
        finally { UnityEngine.Object.Destroy(source); }
    }

    /// <summary>
    /// Composes a 160x192 print with striped 8-pixel side borders, the 128x128 portrait at x 16 to
    /// 143 and y 48 to 175, and a row of 5x7 glyphs drawn at scale 2 near the bottom.
    /// </summary>
    private static Texture2D MakePrint(Texture2D portrait)
    {
        const int width = 160, height = 192;
        var texture = new Texture2D(width, height, TextureFormat.RGB24, false);
        var pixels = new Color32[width * height];
        Color32 paper = new(237, 225, 194, 255), frame = new(232, 165, 24, 255), ink = new(32, 30, 27, 255);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = x < 8 || x >= width - 8 ? ((x + y) / 12 % 2 == 0 ? frame : ink) : paper;

        var face = portrait.GetPixels32();
        for (int y = 0; y < 128; y++)
            for (int x = 0; x < 128; x++)
                pixels[(y + 48) * width + x + 16] = face[y * 128 + x];

        // A small original-style pixel banner, avoiding any external font asset.
        const int scale = 2;
        // Each string holds one 5x7 glyph as 35 characters, row by row from the top, where '1'
        // marks an ink pixel.
        string[] banner = {"11111100011000110001100011000110001", "01110100011000110001100011000101110",
            "11111100011000110001100011000110001", "01110100011000111111100011000110001",
            "00111010011000110001100011000110001", "01111100001000010000100001000001111",
            "01111100011000101111001010100110001", "00100001000010000100001000000000100" };
        for (int group = 0; group < banner.Length; group++)
            for (int row = 0; row < 7; row++)
                for (int col = 0; col < 5; col++)
                    if (banner[group][row * 5 + col] == '1')
                        for (int dy = 0; dy < scale; dy++)
                            for (int dx = 0; dx < scale; dx++)
                                pixels[(16 + (6 - row) * scale + dy) * width + 32 + group * 12 + col * scale + dx] = ink;

        texture.SetPixels32(pixels);
        // The second argument frees the CPU-side copy after upload.
        texture.Apply(false, true);
        return texture;
    }

    private void OnDestroy()
    {
        if (pictureTexture) Destroy(pictureTexture);
        if (pictureMaterial) Destroy(pictureMaterial);
    }
}
