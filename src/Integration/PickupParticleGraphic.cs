/*
 * A UI graphic that draws up to 64 simple particles as its own mesh. Emit writes into a ring
 * buffer, and Advance moves live particles and marks the mesh dirty. OnPopulateMesh then rebuilds
 * triangles for every live particle: drops for untextured layers, and crumbs that sample the
 * texture otherwise.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace BoozeVasya.Integration;

public sealed class PickupParticleGraphic : MaskableGraphic
{
    public struct Particle
    {
        public Vector2 Position;
        public Vector2 Velocity;
        public Vector2 UV;
        public Color Tint;
        public float Age;
        public float Life;
        public float Size;
        public float Angle;
        public float Spin;
    }

    public Texture? Texture;

    /// <summary>
    /// A fixed ring of 64 slots; once all are used, Emit overwrites the oldest. A zeroed slot has
    /// Life 0 and counts as dead.
    /// </summary>
    private readonly Particle[] particles = new Particle[64];
    private int next;

    public override Texture mainTexture => Texture ? Texture : Texture2D.whiteTexture;

    public void Emit(Particle particle)
    {
        particles[next] = particle;
        next = (next + 1) % particles.Length;
        SetVerticesDirty();
    }

    public void Clear()
    {
        Array.Clear(particles, 0, particles.Length);
        next = 0;
        SetVerticesDirty();
    }

    public void Advance(float dt)
    {
        bool changed = false;
        for (int i = 0; i < particles.Length; i++)
        {
            Particle p = particles[i];
            if (p.Life <= 0f || p.Age >= p.Life)
            {
                continue;
            }
            // The step is clamped to the remaining life, so Age ends exactly at Life. Gravity is
            // 260 downward, so the position gains v·t plus ½·260·t².
            float step = Mathf.Min(dt, p.Life - p.Age);
            p.Position += p.Velocity * step + new Vector2(0f, 130f * step * step);
            p.Velocity.y += 260f * step;
            p.Age += step;
            p.Angle += p.Spin * step;
            particles[i] = p;
            changed = true;
        }
        if (changed)
        {
            SetVerticesDirty();
        }
    }

    private static readonly Vector2[] Drop = {
        new(0f, 1f), new(-.5f, .1f), new(-.45f, -.5f),
        new(0f, -.7f), new(.45f, -.5f), new(.5f, .1f)
    };
    private static readonly Vector2[] Crumb = { new(-.6f, -.4f), new(.65f, -.25f), new(-.15f, .7f) };

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        foreach (Particle source in particles)
        {
            Particle p = source;
            if (p.Life <= 0f || p.Age >= p.Life)
            {
                continue;
            }
            // age runs from 0 to 1 over the particle's life. Size shrinks to 65 percent and alpha
            // falls with (1 - age)², so at half life alpha is a quarter.
            float age = p.Age / p.Life;
            float size = p.Size * (1f - .35f * age);
            Color color = p.Tint;
            color.a *= (1f - age) * (1f - age);
            float sin = Mathf.Sin(p.Angle * Mathf.Deg2Rad);
            float cos = Mathf.Cos(p.Angle * Mathf.Deg2Rad);
            Vector2[] shape = Texture ? Crumb : Drop;
            int start = mesh.currentVertCount;
            foreach (Vector2 v in shape)
            {
                Vector2 scaled = v * size;
                Vector2 rotated = new(scaled.x * cos - scaled.y * sin, scaled.x * sin + scaled.y * cos);
                // y is negated because the layer's pivot is top-left and UI y grows upward.
                // Textured crumbs sample a small patch around their UV, while drops use the white
                // texture.
                mesh.AddVert(
                    new Vector3(p.Position.x + rotated.x, -p.Position.y + rotated.y, 0f),
                    color,
                    Texture ? p.UV + v * .14f : Vector2.zero);
            }
            // A triangle fan from the first vertex: the 6-point drop makes 4 triangles and the
            // 3-point crumb makes 1.
            for (int i = 1; i < shape.Length - 1; i++)
            {
                mesh.AddTriangle(start, start + i, start + i + 1);
            }
        }
    }
}
