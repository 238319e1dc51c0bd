/*
 * Spawns pickup particles and a squash-and-stretch bounce on Vasya. Create adds a full-board child
 * holding two particle layers, one for beer drops and one for pancake crumbs. Emit pushes a burst
 * into the matching layer and restarts the bounce timer. Update advances both layers and the
 * bounce with unscaled time, so they keep running when Time.timeScale is zero.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BoozeVasya.Integration;

public sealed class PickupEffects : MonoBehaviour
{
    private PickupParticleGraphic? beer;
    private PickupParticleGraphic? crumbs;
    private RectTransform? player;
    private RectTransform? overlay;
    private readonly System.Random random = new();
    private float reactionStrength;
    /// <summary>
    /// 0.42 is the bounce length; at or above that value the bounce is over, so a new component
    /// starts at rest.
    /// </summary>
    private float reactionAge = .42f;

    public static PickupEffects Create(RectTransform board, Texture pancake, RectTransform player, RectTransform overlay)
    {
        var root = new GameObject("PickupEffects", typeof(RectTransform), typeof(PickupEffects));
        root.transform.SetParent(board, false);
        RectTransform rect = root.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var effects = root.GetComponent<PickupEffects>();
        effects.player = player;
        effects.overlay = overlay;
        effects.beer = effects.Layer("BeerDrops", null);
        effects.crumbs = effects.Layer("PancakeCrumbs", pancake);
        return effects;
    }

    private PickupParticleGraphic Layer(string name, Texture? texture)
    {
        var gameObject = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(PickupParticleGraphic));
        gameObject.transform.SetParent(transform, false);
        RectTransform rect = gameObject.GetComponent<RectTransform>();
        // The top-left pivot and the 480 by 720 size match the board, so particle positions share
        // the game's top-left origin.
        rect.pivot = new Vector2(0f, 1f);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(480f, 720f);
        rect.anchoredPosition = Vector2.zero;
        PickupParticleGraphic graphic = gameObject.GetComponent<PickupParticleGraphic>();
        graphic.Texture = texture;
        graphic.raycastTarget = false;
        return graphic;
    }

    public void Emit(bool pancake, Vector2 position)
    {
        // Pancakes give 7 larger particles and a stronger bounce; beer gives 9 smaller amber
        // drops. A negative y velocity throws particles upward, because y grows downward here.
        reactionAge = 0f;
        reactionStrength = pancake ? .15f : .12f;
        PickupParticleGraphic layer = pancake ? crumbs! : beer!;
        int count = pancake ? 7 : 9;
        for (int i = 0; i < count; i++)
        {
            float spread = (float)random.NextDouble();
            layer.Emit(new PickupParticleGraphic.Particle
            {
                Position = position + new Vector2(-8f, 10f),
                Velocity = new Vector2((spread - .5f) * 150f, -45f - (float)random.NextDouble() * 95f),
                Life = (pancake ? .42f : .32f) + (float)random.NextDouble() * .18f,
                Size = (pancake ? 7f : 4f) + (float)random.NextDouble() * 4f,
                Angle = (float)random.NextDouble() * 360f,
                Spin = ((float)random.NextDouble() - .5f) * 400f,
                Tint = pancake ? Color.white : Color.Lerp(new Color(1f, .72f, .12f, .8f), new Color(1f, .94f, .45f, .85f), spread),
                UV = new Vector2(.4f + (float)random.NextDouble() * .2f, .4f + (float)random.NextDouble() * .2f)
            });
        }
    }

    public void Clear()
    {
        beer!.Clear();
        crumbs!.Clear();
        reactionAge = .42f;
        // Setting the age to its limit makes Advance report no bounce, and resetting both scales
        // to 1 undoes any bounce still in progress.
        player!.localScale = overlay!.localScale = Vector3.one;
    }

    private void Update() => Advance(Time.unscaledDeltaTime);

    public void Advance(float dt)
    {
        beer!.Advance(dt);
        crumbs!.Advance(dt);
        reactionAge = Mathf.Min(.42f, reactionAge + dt);
        // A damped sine. For a pancake at age 0.065, sin(1.56) ≈ 1 and exp(-0.455) ≈ 0.63, so the
        // bounce is about 0.095 and the scale is about 1.095 wide by 0.92 tall. The bounce starts
        // and ends at scale 1.
        float bounce = reactionAge >= .42f ? 0f :
            reactionStrength * Mathf.Exp(-7f * reactionAge) * Mathf.Sin(reactionAge * 24f);
        Vector3 scale = new(1f + bounce, 1f - bounce * .8f, 1f);
        overlay!.localScale = scale;
        player!.localScale = scale;
    }
}
