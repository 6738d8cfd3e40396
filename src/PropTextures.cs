/*
 * Makes Standard-shader materials from the per-material records in a model file. Each record sets
 * colour, smoothness and metalness, and a textured record loads color, metal and normal maps from
 * the folder, plus an emission map for the lantern. A record with alpha below 0.999 switches its
 * material to alpha-blended transparency.
 */
using System;
using System.IO;
using UnityEngine;

namespace CalsaRia;

internal sealed class PropTextures
{
    private readonly string folder;
    private readonly bool lantern;
    /// <summary>
    /// The first textured record's material is cached, and every later textured record returns that
    /// same object.
    /// </summary>
    private Material texturedMaterial;

    internal PropTextures(string folder, bool lantern)
    {
        this.folder = folder;
        this.lantern = lantern;
    }

    internal Material ReadMaterial(BinaryReader reader)
    {
        // Record layout: a flag byte, four colour floats, a roughness float and a metal float.
        bool textured = reader.ReadByte() != 0;
        Color color = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
            reader.ReadSingle());
        // The stored float is inverted, so 0.3 gives smoothness 0.7.
        float smoothness = 1f - reader.ReadSingle();
        float metal = reader.ReadSingle();
        // The early return comes after all fields are read so the stream stays aligned, and a
        // later textured record's colour and values are dropped.
        if (textured && texturedMaterial != null) return texturedMaterial;

        Shader standard = Shader.Find("Standard");
        if (!standard) throw new InvalidOperationException("Unity Standard shader is unavailable.");
        Material material = new(standard) { name = "Briririx " + Path.GetFileName(folder) };
        // The colour goes through Color.gamma only when the project renders in linear colour
        // space.
        material.color = QualitySettings.activeColorSpace == ColorSpace.Linear
            ? color.gamma : color;
        material.SetFloat("_Glossiness", smoothness);
        material.SetFloat("_Metallic", metal);

        if (textured)
        {
            // A white tint leaves the colour map's texels unchanged.
            material.color = Color.white;
            material.SetTexture("_MainTex", LoadTexture("color.png", false));
            material.SetTexture("_MetallicGlossMap", LoadTexture("metal.png", true));
            material.SetFloat("_GlossMapScale", 1f);
            material.EnableKeyword("_METALLICGLOSSMAP");
            material.SetTexture("_BumpMap", LoadTexture("normal.png", true));
            material.SetFloat("_BumpScale", .85f);
            material.EnableKeyword("_NORMALMAP");
            if (lantern)
            {
                material.SetTexture("_EmissionMap", LoadTexture("emission.png", false));
                material.SetColor("_EmissionColor", new Color(.75f, .56f, .34f));
                material.EnableKeyword("_EMISSION");
            }
            // The transparency setup below runs on this same object, so it also lands in the
            // cached material.
            texturedMaterial = material;
        }

        if (color.a < .999f)
        {
            material.name += " | Glass";
            material.SetOverrideTag("RenderType", "Transparent");
            material.SetFloat("_Mode", 2f);
            material.SetInt("_SrcBlend", 5); // SrcAlpha
            material.SetInt("_DstBlend", 10); // OneMinusSrcAlpha
            material.SetInt("_ZWrite", 0);
            material.EnableKeyword("_ALPHABLEND_ON");
            // Queue 3000 puts the material in the transparent queue.
            material.renderQueue = 3000;
        }
        return material;
    }

    private Texture2D LoadTexture(string name, bool linear)
    {
        // The 2x2 size is replaced by LoadImage; colour and emission maps load as sRGB, while
        // metal and normal maps load as linear.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, true, linear)
        {
            name = Path.GetFileName(folder) + " " + name, anisoLevel = 2
        };
        if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(folder, name)), false))
            throw new InvalidDataException("Cannot load Briririx texture: " + name);
        // Compression is skipped when no graphics device is present.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            texture.Compress(false);
        // The second argument marks the texture no longer readable, which drops its CPU-side copy.
        texture.Apply(false, true);
        return texture;
    }
}
