// The kits' calls for other mods (issue 10), made as another mod makes them: in-process, on the
// shared session, after the mod has started and a save is loaded.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ElleFen;
using HarmonyLib;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.Weather;
using S1API.Lifecycle;
using Schedule2.Game;
using StandIn;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using ZenroLix;
using Object = UnityEngine.Object;

namespace BrandIt.Tests
{
    /// <summary>
    /// Every class in the "Session" collection gets the same Session instance from xUnit, so these
    /// tests run in-process against one live game and see each other's changes. For that reason
    /// each test puts things back or reloads slot1 when it is done.
    /// </summary>
    [Collection("Session")]
    public class KitsTests
    {
        /// <summary>
        /// This is the shared session. s.Run feeds it script commands the same way the host's stdin
        /// would.
        /// </summary>
        readonly Session s;
        public KitsTests(Session session) { s = session; }

        static readonly Color Red = new Color(1f, 0f, 0f), Green = new Color(0f, 1f, 0f);
        /// <summary>
        /// Wraps a draw callback between BeginGui and EndGui and returns what was drawn as entries.
        /// Tests can then check rects, colours and text without rendering anything.
        /// </summary>
        static IReadOnlyList<GuiEntry> Gui(Action draw) { Engine.BeginGui(); draw(); return Engine.EndGui(); }

        [Fact]
        public void AShelterTurnsTheRainOffWhileTheCameraIsInsideAndBackOnExactlyAsItWas()
        {
            // The true argument also collects renderers on inactive children, so the one the game
            // keeps off is included.
            Renderer[] rain = Object.FindObjectsOfType<RainController>().SelectMany(r => r.GetComponentsInChildren<Renderer>(true)).ToArray();
            ScriptableRendererFeature[] features = ((UniversalRenderPipelineAsset)GraphicsSettings.currentRenderPipeline).m_RendererDataList[0].rendererFeatures.ToArray();
            // Single throws unless exactly one feature has "Rain" in its name and exactly one
            // other feature exists, so the test depends on there being two features.
            ScriptableRendererFeature drops = features.Single(f => f.name.Contains("Rain")), other = features.Single(f => f != drops);
            rain[1].enabled = false;   // one the game has off
            // The predicate looks only at x and z. The shelter is the 10 by 10 square around the
            // origin at any height.
            FortifyApi.AddShelter("shed", p => Mathf.Abs(p.x) < 5f && Mathf.Abs(p.z) < 5f);
            s.Run("goto 0 0 0; frame 7");
            // Inside the shelter both rain renderers and the rain feature are off, while the other
            // renderer feature is left alone.
            Assert.Equal((false, false, false, true), (rain[0].enabled, rain[1].enabled, drops.isActive, other.isActive));
            s.Run("goto 30 0 30; frame 7");
            // Outside, rain[0] and the drops come back, but rain[1] stays off. The shelter
            // restores the state it found rather than forcing everything on.
            Assert.Equal((true, false, true), (rain[0].enabled, rain[1].enabled, drops.isActive));
            s.Run("goto 0 0 0; frame 7");
            FortifyApi.RemoveShelter("shed");
            s.Run("frame 7");
            // Removing the shelter while the camera is still inside is enough to bring the rain
            // back within a few frames.
            Assert.Equal((true, true), (rain[0].enabled, drops.isActive));
            // A predicate that always returns true makes every point sheltered. That sets up the
            // check that leaving to the menu restores the rain.
            FortifyApi.AddShelter("shed", p => true);
            s.Run("frame 7");
            Assert.False(drops.isActive);
            s.Run("menu");
            Assert.Equal((true, true), (rain[0].enabled, drops.isActive));
            s.Run("load slot1; frame 7");
            // This also puts a loaded save back for the next test in the shared session.
            Assert.True(drops.isActive);   // the shelter went with the save
        }

        [Fact]
        public void ATreeClearingHidesTheTreesInsideAndPutsThemBack()
        {
            Texture2D trees = Object.FindObjectOfType<InstancingManager>().BackedInstanceObjects[0].PositionData;
            // Each tree uses four floats in the texture's raw bytes, so i % 4 == 3 picks out the
            // shown flag of each tree in order.
            float[] Shown() => MemoryMarshal.Cast<byte, float>((byte[])trees.GetRawTextureData()).ToArray().Where((v, i) => i % 4 == 3).ToArray();   // x, y, z, shown
            GameObject[] standing = Object.FindObjectsOfType<FoliageRustleSound>().Select(r => r.gameObject).ToArray();
            bool[] Active() => standing.Select(g => g.activeSelf).ToArray();
            // A clearing of radius 8 centred at (0, 0, 9) covers the first two trees in the
            // texture, as the next lines check.
            FortifyApi.AddTreeClearing("lot", new Vector3(0f, 0f, 9f), 8f);
            Assert.Contains("Trees: 2 tree(s) cleared off the lot (2 trunk(s)).", s.Run("frame"));
            // Hidden trees have their shown flag set to 0 in place, and every other tree keeps 1.
            Assert.Equal(new[] { 0f, 0f, 1f, 1f, 1f, 1f }, Shown());
            Assert.Equal(new[] { false, false, true, true, true, true, true }, Active());   // the bush stands
            FortifyApi.RemoveTreeClearing("lot");
            s.Run("frame");
            // Removing the clearing writes 1 back for every tree and reactivates every rustle
            // object.
            Assert.All(Shown(), a => Assert.Equal(1f, a));
            Assert.All(Active(), Assert.True);
            FortifyApi.AddTreeClearing("lot", new Vector3(0f, 0f, 9f), 8f);
            s.Run("frame; menu");
            // Leaving to the menu undoes a clearing that was still in place, just as removing it
            // does.
            Assert.All(Shown(), a => Assert.Equal(1f, a));
            // Reloads so the next test in the shared session starts with a save loaded.
            s.Run("load slot1; frame");
        }

        [Fact]
        public void APinnedNpcStandsStillAndPrefixedNpcsStayDrawnFarOff()
        {
            NPC chloe = World.FindNpc("chloe_bowers"), beth = World.FindNpc("beth_penn");
            NPCMovement legs = chloe.Movement;
            // Gives Chloe a destination six units ahead so she is walking when the pin is applied.
            legs.SetDestination(chloe.transform.position + new Vector3(0f, 0f, 6f));
            s.Run("frame 10");
            Vector3 at = chloe.transform.position;
            FortifyApi.Pin(chloe.gameObject, true);
            s.Run("frame 10");
            // Both warps are called while she is pinned. Her position still equals at afterwards,
            // so neither one moved her.
            legs.Warp(Vector3.zero);
            legs.Warp_Client(null, Vector3.zero);
            // While she is pinned, IsNPCPositionValid reports true even for (999, 0, 0). Once she
            // is unpinned it reports false for that point, as the check below shows.
            Assert.Equal((at, Vector3.zero, false, true), (chloe.transform.position, legs.Velocity, chloe.Avatar.Animation.IsWalking, legs.IsNPCPositionValid(new Vector3(999f, 0f, 0f))));
            FortifyApi.Pin(chloe.gameObject, false);
            s.Run("frame 10");
            Assert.Equal((true, false), (chloe.Avatar.Animation.IsWalking, legs.IsNPCPositionValid(new Vector3(999f, 0f, 0f))));
            // After unpinning she walks on toward her destination, so she is no longer at at.
            Assert.NotEqual(at, chloe.transform.position);

            // Another mod's Init gives a prefix; on this shared copy its load, save and leave handlers are there already.
            NPC kyle = World.FindNpc("kyle_cooper");
            kyle.Avatar._cullingRange = 200f; kyle.Avatar._visibilityRangeSqr = 40000f;   // already drawn further off
            // The prefixes "chloe_" and "kyle_" mark which NPCs have their draw range raised. Beth
            // matches neither prefix.
            FortifyApi.Init(s.Mod, "BrandIt", "Brand It", "chloe_", "kyle_");
            // Init has just subscribed these handlers a second time. Removing one subscription of
            // each leaves the single one the session already had.
            GameLifecycle.OnLoadComplete -= FortifyApi.OnLoaded; GameLifecycle.OnSaveStart -= FortifyApi.OnSaving; GameLifecycle.OnPreSceneChange -= FortifyApi.OnLeaving;
            s.Run("wait 2.1");
            // Chloe's range is raised to 130, and the squared range follows it at 130 × 130 =
            // 16900. Beth, who has no prefix, keeps 50.
            Assert.Equal((130f, 16900f, 50f), (chloe.Avatar._cullingRange, chloe.Avatar._visibilityRangeSqr, beth.Avatar._cullingRange));
            Assert.Equal((200f, 40000f), (kyle.Avatar._cullingRange, kyle.Avatar._visibilityRangeSqr));   // raised only, never lowered

            // Pins Chloe again, then shows that leaving for the menu releases every pin.
            FortifyApi.Pin(chloe.gameObject, true);
            s.Run("menu");
            Assert.Empty(Pins.Held);
            s.Run("load slot1; frame");
        }

        [Fact]
        public void TheRestOfFortifyApiServesAnotherMod()
        {
            FortifyApi.SetData("kit.kept", "yes");
            FortifyApi.SetData("kit.blank", null);
            s.Run("save; menu; load slot1; frame");
            // A null value is saved and comes back as "", while a key that was never set returns
            // null.
            Assert.Equal(("yes", "", null), (FortifyApi.GetData("kit.kept"), FortifyApi.GetData("kit.blank"), FortifyApi.GetData("kit.never")));

            FortifyApi.Notify("Other", "Hello");
            // The sender's name comes first in the notification text, and an icon is attached.
            Assert.Equal(("Other: Hello", true), (World.Notifications[^1].ToString(), World.Notifications[^1].Icon != null));

            PlayerCamera cam = PlayerCamera.Instance;
            FortifyApi.OpenMenu("other");
            // An open menu is listed in ActiveUIElements and stops the camera from looking and the
            // player from moving. CloseMenu reverses all three.
            Assert.Equal((true, false, false), (cam.ActiveUIElements.Contains("other"), cam.CanLook, PlayerMovement.Instance.CanMove));
            // Hints draw nothing at all while any menu is open.
            Assert.Empty(Gui(() => FortifyApi.Hint("Hidden while a menu is open")));
            FortifyApi.CloseMenu("other");
            Assert.Equal((false, true, true), (cam.ActiveUIElements.Contains("other"), cam.CanLook, PlayerMovement.Instance.CanMove));
            Assert.Contains(Gui(() => FortifyApi.Hint("Shown")), e => e.Text == "Shown");

            s.Run("hold Q; frame");
            FortifyApi.Typing(true);
            // While Typing is on, KeyHeld hides Q even though the script still holds it.
            Assert.Equal((true, false), (GameInput.IsTyping, FortifyApi.KeyHeld(KeyCode.Q)));
            FortifyApi.Typing(false);
            Assert.Equal((false, true), (GameInput.IsTyping, FortifyApi.KeyHeld(KeyCode.Q)));
            Keys.MarkTextBox();   // another mod's text box has the keys for two more frames
            s.Run("frame 2");
            // Two frames after MarkTextBox, the held Q is still hidden.
            Assert.False(Keys.Held(KeyCode.Q));
            // One more frame ends the text box's hold. T then reads as both down and held in the
            // same frame it was pressed.
            s.Run("frame; release Q; press T; frame");
            Assert.Equal((true, true), (Keys.Down(KeyCode.T), Keys.Held(KeyCode.T)));
            // Parse trims spaces and ignores case, so " f5 " gives F5. Text that names no key
            // gives the fallback.
            Assert.Equal((KeyCode.F5, KeyCode.E), (Keys.Parse(" f5 ", KeyCode.E), Keys.Parse("nope", KeyCode.E)));
            Engine.Step(global::Host.Program.FrameTime);   // a frame open, as in a mod's OnUpdate
            Engine.Type("hi");
            // The typed text can be read only inside an open frame, and EndFrame closes it.
            Assert.Equal("hi", Keys.Typed(false));
            Engine.EndFrame();

            var input = GameInput.Instance.PlayerInput;
            // Turning the game keys off twice and then on once is enough to reactivate them, so
            // the calls are not counted.
            FortifyApi.GameKeys(false); FortifyApi.GameKeys(false);
            Assert.Equal((false, true), (input.inputIsActive, FortifyApi.GameKeysOff));
            FortifyApi.GameKeys(true);
            Assert.True(input.inputIsActive);
            input.DeactivateInput();   // the game's own
            // The game turned input off itself, so GameKeys(true) leaves it off. It only undoes
            // its own deactivation.
            FortifyApi.GameKeys(true);
            Assert.False(input.inputIsActive);
            // Restores the game's input for the tests that follow.
            input.ActivateInput();

            var drawn = Gui(() => { FortifyApi.UiFill(new Rect(10, 10, 100, 20), Red); FortifyApi.UiFrame(new Rect(10, 40, 100, 20), Green, 3f); FortifyApi.UiText(new Rect(10, 70, 100, 20), "Words", 20, Color.white); });
            // The fill is entry 0, the frame's edges come next, and the text is entry 5. The
            // frame's bottom edge sits at 40 + 20 − 3 = 57 with height 3.
            Assert.Equal((Red, new Rect(10, 57, 100, 3), "Words", 20), (drawn[0].FillColor.Value, drawn[2].Rect, drawn[5].Text, drawn[5].FontSize));
            var go = new Rect(300, 300, 120, 40);
            bool off = true, first = false, again = true;
            // (360, 320) lies inside go, which spans 300 to 420 across and 300 to 340 down.
            s.Run("click 360 320; frame");
            Gui(() => { off = FortifyApi.UiButton(go, "Off", enabled: false); first = FortifyApi.UiButton(go, "Go"); again = FortifyApi.UiButton(go, "Go"); });
            // A disabled button never reports the click. Of two enabled buttons on the same rect
            // in one frame, only the first gets it.
            Assert.Equal((false, true, false), (off, first, again));

            Material red = FortifyApi.Mat("kit_red", Red, 0.5f), glow = FortifyApi.Glow("kit_glow", Color.white);
            // Materials are cached by name. A second call with "kit_red" returns the first
            // material and ignores the new colour and metallic values.
            Assert.Same(red, FortifyApi.MakeMat("kit_red", Color.black, 0f, 0f, null));
            Assert.Equal(("FYBA_kit_red", Red, 0.5f, FortifyApi.LitShader()), (red.name, red.GetColor("_BaseColor"), red.GetFloat("_Metallic"), red.shader));
            // Glow turns on _EMISSION and scales its colour by 2.5. Emissive, below, keeps the
            // emission colour it is given.
            Assert.Equal(("Universal Render Pipeline/Lit", true, Color.white * 2.5f), (red.shader.name, glow.IsKeywordEnabled("_EMISSION"), glow.GetColor("_EmissionColor")));
            Assert.Equal(Green, FortifyApi.Emissive("kit_lamp", Color.gray, Green).GetColor("_EmissionColor"));
            var root = new GameObject("kit_root");
            GameObject part = FortifyApi.Part(root.transform, PrimitiveType.Cube, new Vector3(1, 2, 3), Vector3.one, red, name: "Block");
            Assert.Equal(("Block", root.transform, new Vector3(1, 2, 3), red), (part.name, part.transform.parent, part.transform.localPosition, part.GetComponent<MeshRenderer>().sharedMaterial));
            // Part adds no collider unless collider is true.
            Assert.Null(part.GetComponent<Collider>());
            Assert.NotNull(FortifyApi.Part(root.transform, PrimitiveType.Cube, Vector3.zero, Vector3.one, red, collider: true).GetComponent<Collider>());

            // The companion's calls do nothing without it.
            FortifyApi.LogEvent("raid", "barn", 2, "won"); FortifyApi.ReserveArea("lot", Vector3.zero, 5f); FortifyApi.AddBuildArea("lot", p => true);
            FortifyApi.RemoveBuildArea("lot"); FortifyApi.ReleaseFoodTruck("lot"); FortifyApi.DevView(Vector3.zero, Vector3.one); FortifyApi.DevViewEnd();
            // Without the companion, these calls report false, false, false and an empty song
            // list.
            Assert.Equal((false, false, false, 0), (FortifyApi.Linked, FortifyApi.ParkFoodTruck("lot", Vector3.zero, 0f), FortifyApi.FoodTruckParkedBy("lot"), FortifyApi.YourSongs.Count));
        }

        /// <summary>
        /// A minimal S1API NPC. Each new Courier() creates one more game NPC with the same id.
        /// </summary>
        sealed class Courier : S1API.Entities.NPC { public Courier() : base("kit_courier", "Cory", "Courier") { } }

        [Fact]
        public void TheItemKitServesAnotherMod()
        {
            NPC courier = new Courier().gameObject.GetComponent<NPC>(), near = new Courier().gameObject.GetComponent<NPC>();
            courier.Region = near.Region = EMapRegion.Downtown;
            courier.transform.position = new Vector3(26f, 0f, 2.5f);
            near.transform.position = new Vector3(17f, 0f, -0.5f);
            // Keep links each courier to its nearest known NPCs, and each link is made on both
            // sides.
            Locals.Keep(new List<NPC> { courier, near }, "Other");
            NPC[] linked = { World.FindNpc("ludwig_meyer"), World.FindNpc("chloe_bowers"), World.FindNpc("kyle_cooper") };   // two nearest, one known
            Assert.Equal(linked, courier.RelationData.Connections.ToArray());
            Assert.Equal(new[] { World.FindNpc("chloe_bowers"), World.FindNpc("kyle_cooper") }, near.RelationData.Connections.ToArray());   // its two nearest hold one known: no third
            Assert.All(linked, n => Assert.Contains(courier, n.RelationData.Connections.ToArray()));

            StorageMenu menu = StorageMenu.Instance;
            StorageGrid.Patch(new Harmony("kits.other"));
            menu.Open("Crate", "", new Il2CppSystem.Collections.Generic.List<ItemSlot>());
            // Columns is called while the menu is open, so it applies to this opening only: 4
            // columns, with the close button moved to -480.
            StorageGrid.Columns(menu, 4, 20);
            Assert.Equal((4, new Vector2(0f, -480f)), (menu.SlotGridLayout.constraintCount, menu.CloseButtonContainer.anchoredPosition));
            menu.Close();
            // Closing restores the 5 columns and the close button's place.
            Assert.Equal((5, new Vector2(0f, -120f)), (menu.SlotGridLayout.constraintCount, menu.CloseButtonContainer.anchoredPosition));
            StorageGrid.Columns(menu, 4, 20);
            menu.Open("Crate", "", new Il2CppSystem.Collections.Generic.List<ItemSlot>());
            // Columns called while the menu was closed has no effect on the next Open.
            Assert.Equal(5, menu.SlotGridLayout.constraintCount);
            menu.Close();

            GameObject lamp = Models.NewRoot("kit_lamp");
            Models.Box(lamp.transform, new Vector3(0f, 0.5f, 0f), new Vector3(0.4f, 1f, 0.4f), Models.SteelDark);
            GameObject top = Models.Box(lamp.transform, new Vector3(0f, 1.1f, 0f), new Vector3(0.2f, 0.2f, 0.2f), Models.SteelDark);
            Light glow = Models.AddPointLight(top.transform, "Glow", Vector3.up, 2f, 1f, Color.white);
            GameObject rod = Models.Rod(lamp.transform, new Vector3(0f, 1.5f, 0f), 0.05f, 1f, Models.LensWarm);
            // Combine merges the meshes of boxes that share a material into one child named
            // Combined_ plus the material's name.
            Models.Combine(lamp.transform);
            Models.MeshColliders(lamp, "Combined");
            Transform merged = lamp.transform.Find("Combined_bi_steel_dark");
            // A new root hangs under Models.Root and starts inactive. The rod is scaled from a
            // radius of 0.05 and a length of 1 to (0.1, 0.5, 0.1).
            Assert.Equal((Models.Root, false, 3, new Vector3(0.1f, 0.5f, 0.1f)), (lamp.transform.parent, lamp.activeInHierarchy, lamp.transform.childCount, rod.transform.localScale));
            Assert.True(glow != null && top.GetComponent<MeshFilter>() == null);   // the light under a merged box stays; the box's mesh is merged
            Assert.Null(rod.GetComponent<Collider>());
            // The merged mesh holds the two steel boxes at 24 vertices each, which gives 48.
            // MeshColliders put a MeshCollider on it.
            Assert.Equal((48, true, true), (merged.GetComponent<MeshFilter>().sharedMesh.vertexCount, merged.GetComponent<MeshCollider>() != null, Models.LedRed.IsKeywordEnabled("_EMISSION")));
            AudioClip hum = Sfx.Create("kit_hum", 4, 1, 8000, false);
            // SetData returns true when it fills a clip and false for a null clip.
            Assert.Equal((true, false), (Sfx.SetData(hum, new[] { 0.5f, -0.5f, 0.25f, 0f }, 0), Sfx.SetData(null, new float[1], 0)));
            Light bulb = Models.AddPointLight(lamp.transform, "Bulb", Vector3.up, 6f, 2f, Color.white);
            AudioSource sound = Models.AddAudio(lamp.transform, "Hum", Vector3.zero, hum, true, false, 0.8f, 10f);
            Models.NavBlock(lamp, Vector3.up, Vector3.one);
            Assert.Equal((LightType.Point, 6f, hum, 0.4f, 1f, true), (bulb.type, bulb.range, sound.clip, sound.volume, sound.spatialBlend, lamp.GetComponent<UnityEngine.AI.NavMeshObstacle>().carving));
            Texture2D icon = Models.FallbackIcon(Red).texture;
            // The fallback icon is transparent at its corner, partly clear at (8, 8) and solid
            // colour at its centre.
            Assert.Equal((0f, 0.55f, Red), (icon.GetPixel(0, 0).a, (float)Math.Round(icon.GetPixel(8, 8).a, 2), icon.GetPixel(32, 32)));

            GameObject desk = GltfLoader.LoadEmbedded("BI_Studio.glb", lamp.transform);
            Assert.Equal(new[] { "bi_glb_bi_label", "bi_glb_bi_screen" }, desk.GetComponentInChildren<MeshRenderer>(true).sharedMaterials.Select(m => m.name));
            Mesh box = desk.GetComponentInChildren<MeshFilter>(true).sharedMesh;   // the file's first corner is (-0.7, 0.76, 0.35), its screen (20, 21, 22), (20, 22, 23)
            Assert.Equal(new Vector3(-0.7f, 0.76f, -0.35f), box.vertices[0]);   // Z mirrored
            Assert.Equal(new[] { 20, 22, 21, 20, 23, 22 }, box.GetTriangles(1).ToArray());   // winding flipped
            // 24 zero bytes are not a valid glTF file, so Load throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => GltfLoader.Load(new byte[24], "junk", null));

            var made = new List<Placement.Placed>();
            var gone = new List<Placement.Placed>();
            Kit.Created += made.Add; Kit.Removed += gone.Add;
            Placement.Placed placed = Placement.PlaceFree(Catalog.Get("bi_studio"), new Vector3(2f, 0f, -2f), Quaternion.identity);
            // Count ignores the case of the id. PropertyAt finds the property around a point near
            // the origin and null for the far point below.
            Assert.Equal((placed, 1, World.Property), (made.Single(), Placement.Count("BI_STUDIO"), Placement.PropertyAt(placed.Go.transform.position)));
            Assert.Null(Placement.PropertyAt(new Vector3(200f, 0f, 200f)));
            // A CanPickUp that returns false stops the right-button hold from picking the studio
            // up. Setting it back to null allows the pickup.
            Kit.CanPickUp = p => false;
            s.Run("goto 2 0 -5; aim 2 0.5 -2; mousedown right; wait 1");
            Assert.Equal(1, Placement.Count("bi_studio"));
            Kit.CanPickUp = null;
            s.Run("mouseup right; mousedown right; wait 1; mouseup right");
            Assert.Equal((0, placed), (Placement.Count("bi_studio"), gone.Single()));
            // A CustomPlace entry replaces the placing check for that item and supplies the hint
            // shown while it is equipped.
            Kit.CustomPlace["bi_studio"] = (ItemSpec spec, Camera c, Player pl, out string hint) => { hint = "Custom " + spec.Name; return true; };
            s.Run("equip bi_studio; frame");
            Assert.Equal("Custom Brand Studio", Placement.Hint);
            // Unhooks everything set above so later tests in the shared session see the default
            // placing.
            Kit.CustomPlace.Remove("bi_studio"); Kit.Created -= made.Add; Kit.Removed -= gone.Add;
            s.Run("equip -1");

            s.Run("hold J; frame");
            Assert.True(InputUtil.Held(KeyCode.J));
            InputUtil.Suppressed = true;
            // Suppressed hides held keys until it is set back to false.
            Assert.False(InputUtil.Held(KeyCode.J));
            InputUtil.Suppressed = false;
            Keys.MarkTextBox();
            // MarkTextBox hides keys from InputUtil just as it does from Keys, and Parse trims and
            // ignores case.
            Assert.Equal((false, KeyCode.F1), (InputUtil.Held(KeyCode.J), InputUtil.Parse(" f1 ", KeyCode.E)));
            s.Run("frame 3");
            // Once the text box's frames have passed, the held J shows again.
            Assert.True(InputUtil.Held(KeyCode.J));
            s.Run("release J");

            // Writable reports true only for the first member. It reports false for the other two
            // named members and for a member that does not exist.
            Assert.Equal((true, false, false, false), (Statics.Writable<NPCMovement>("WalkableArea"), Statics.Writable<DealCompletionPopup>("BonusLines"), Statics.Writable<NPCMovement>("_velocity"), Statics.Writable<NPC>("Nothing")));
        }
    }
}
