/*
 * A plain colour triple whose brightness weights sum to one.
 */
using UnityEngine;

namespace BrandItMod;

// A stock colour.
internal struct Rgb
{
    public float R, G, B;
    public float Luma => R * 0.3f + G * 0.59f + B * 0.11f;
    public Rgb(float r, float g, float b) { R = r; G = g; B = b; }
}
