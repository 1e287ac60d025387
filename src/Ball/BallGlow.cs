using System;
using UnityEngine;

namespace CreaturesCatch.Ball;

/// <summary>
/// The ball's ambient light. An empty ball stays dim - a lamp you can carry - while a full one
/// breathes, its core brightening and dimming with the held creature's heartbeat; while a
/// resting ball is healing, the beat quickens and the light swells. The light is a child of the
/// prefab, so it shines from every dropped ball, not just one carried; the material colour
/// mirrors it so the glass glows with it.
/// </summary>
public sealed class BallGlow : MonoBehaviour
{
    /// <summary>
    /// The ball's contents are checked once per this many seconds, not every frame.
    /// </summary>
    private const float StateSeconds = 1f;
    private const float EmissionScale = 0.6f;

    private static readonly Color Violet = new Color(0.62f, 0.3f, 1f);
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int MainColor = Shader.PropertyToID("_Color");

    private ItemDrop itemDrop;
    private BallRest rest;
    private Light glow;
    private Renderer[] renderers = Array.Empty<Renderer>();
    private MaterialPropertyBlock block;
    private float nextState;
    private bool full;
    private bool resting;

    private void Awake()
    {
        itemDrop = GetComponent<ItemDrop>();
        rest = GetComponent<BallRest>();

        var lightObject = new GameObject("cc_glow");
        lightObject.transform.SetParent(transform, false);
        glow = lightObject.AddComponent<Light>();
        glow.type = LightType.Point;
        glow.color = Violet;
        glow.range = 2.5f;
        glow.shadows = LightShadows.None;

        // Only mesh and skinned mesh renderers take the glow, so any other renderer on the prefab
        // keeps its own look.
        renderers = Array.FindAll(GetComponentsInChildren<Renderer>(true),
            r => r is MeshRenderer || r is SkinnedMeshRenderer);
        foreach (var renderer in renderers)
        {
            foreach (var material in renderer.sharedMaterials)
            {
                if (material != null && material.HasProperty(EmissionColor))
                {
                    // The emission keyword is a material-wide switch, set on the shared materials;
                    // the per-renderer property block below only supplies the colours.
                    material.EnableKeyword("_EMISSION");
                }
            }
        }

        // One block is reused for every renderer and frame, so Update allocates nothing.
        block = new MaterialPropertyBlock();
    }

    private void Update()
    {
        if (glow == null || block == null)
        {
            return;
        }

        // The contents change on catch, release and healing, so read them once a
        // second rather than every frame.
        if (Time.time >= nextState)
        {
            // nextState starts at zero, so the first Update reads the contents at once instead of
            // showing an empty ball for a second.
            nextState = Time.time + StateSeconds;
            full = itemDrop != null && BallData.Read(itemDrop.m_itemData.m_customData) != null;
            resting = full && rest != null && rest.CanRest();
        }

        // Full balls breathe with the held creature's lub-dub (see BallGlowRules).
        float intensity = BallGlowRules.Intensity(Time.time, full, resting);
        glow.intensity = intensity;

        // The material gets the same light so the glass itself glows with it.
        Color emission = Violet * (intensity * EmissionScale);
        Color tint = CaptureBallItem.Tint * BallGlowRules.GlassBrightness(full);
        // The constructed tint has alpha 1, and an empty ball's 0.4 brightness would scale that to
        // 0.4 as well, so alpha is restored to keep the glass opaque.
        tint.a = 1f;
        foreach (var renderer in renderers)
        {
            // Reading the block first keeps any other values already on it; the block overrides
            // the colours without creating material instances.
            renderer.GetPropertyBlock(block);
            block.SetColor(EmissionColor, emission);
            block.SetColor(MainColor, tint);
            renderer.SetPropertyBlock(block);
        }
    }
}
