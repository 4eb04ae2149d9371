/*
 * Gathers the kit's pickup prompt, logger and view and rotate keys, the last three read from other
 * classes.
 */
using MelonLoader;
using UnityEngine;

namespace ZenroLix;

/// <summary>Kit-wide conventions.</summary>
public static class Core
{
	public const string PickupLabel = "Hold Right Click";

	public static MelonLogger.Instance Log => Kit.Log;

	public static KeyCode ViewKey => ElleFen.FortifyApi.UseKey;
	public static KeyCode RotateKey => Kit.RotateKey;
}
