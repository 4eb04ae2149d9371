/*
 * Keeps a global list of decorative items placed in the world and runs placing, previewing, fit
 * checks, use and pickup for them every frame. Update is the per-frame entry point. When a catalog
 * item is equipped it goes to UpdatePlacing, which aims, snaps the point to the nearest property's
 * grid, tests for room with an overlap box sized from a see-through ghost copy, and places the
 * item on click. Otherwise UpdateLooking finds a placed item under the crosshair so the player can
 * use it or pick it up. Load rebuilds objects from saved records and Save writes them back, with
 * UpdateRecord copying each object's pose and state into its record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Building;
using Il2CppScheduleOne.Core.Items.Framework;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.PlayerScripts;

namespace ZenroLix;

public static class Placement
{
    /// <summary>
    /// Ray lengths for aiming while placing and while looking at an item to use it. Tile is the
    /// grid step, so snapped positions fall on multiples of 0.25 along the grid's axes.
    /// </summary>
    public const float PlaceReach = 8f;
    public const float UseReach = 3.5f;
    public const float Tile = 0.25f;

    /// <summary>
    /// One item in the world: its live object, catalog spec and saved record. UpdateRecord copies
    /// Active, Channel, Text and Extra into the record. Label, Feed, OnShip and State are not saved
    /// by this code.
    /// </summary>
    public sealed class Placed
    {
        public GameObject? Go;
        public ItemSpec Spec = null!;
        public PlacedRecord? Rec;
        public bool Active = true;
        public int Channel;
        public string? Text;
        public string? Label;
        public Camera? Feed;
        public bool OnShip;
        public Vector3[]? Extra;
        public object? State;
    }

    /// <summary>
    /// Every placed item. Version goes up on each add, remove, load or reset, so readers can tell
    /// that the list changed.
    /// </summary>
    public static readonly List<Placed> Items = new();
    public static List<Placed> All => Items;
    public static int Version;

    /// <summary>
    /// Instance IDs of property bounds colliders, rebuilt by RefreshIgnored at most every 5
    /// seconds. _blockedLogAt starts at -100 so the first dev log is never throttled.
    /// </summary>
    public static readonly HashSet<int> Ignored = new();
    public static float _ignoredRefreshAt;
    public static float _blockedLogAt = -100f;

    /// <summary>
    /// Counts live items with a catalog id, ignoring case. Entries whose object was destroyed
    /// elsewhere are not counted.
    /// </summary>
    public static int Count(string id)
    {
        int n = 0;
        foreach (var p in Items)
            if (p.Go != null && string.Equals(p.Spec.Id, id, StringComparison.OrdinalIgnoreCase)) n++;
        return n;
    }

    // -- persistence ------------------------------------------------------------------------

    public static void Load()
    {
        // Reset runs first so loading never doubles up on items already in the world, and it
        // raises removal events for them.
        Reset();
        List<PlacedRecord>? recs = null;
        try
        {
            var raw = ElleFen.FortifyApi.GetData(Kit.SaveKey);
            // A missing or empty value leaves recs null. A bad payload is logged, and nothing is
            // loaded either way.
            if (!string.IsNullOrEmpty(raw)) recs = JsonSerializer.Deserialize<List<PlacedRecord>>(raw);
        }
        catch (Exception ex) { Kit.Log?.Warning("Couldn't read the saved items (" + ex.Message + ")."); }
        if (recs == null) return;

        int n = 0;
        foreach (var r in recs)
        {
            var spec = Catalog.Get(r?.Id);
            // Some records are skipped: those whose id is gone from the catalog, whose spec has no
            // template, or whose position or rotation is missing. Save writes only live items, so
            // these records drop out on the next save.
            if (spec == null || spec.Template == null || r!.Pos == null || r.Rot == null) continue;
            // Handing the record to Create restores the active flag, channel, text and extra
            // points.
            var p = Create(spec, V(r.Pos), Q(r.Rot), r, null);
            Items.Add(p);
            n++;
            Kit.RaiseCreated(p);
        }
        // Bumped once for the whole batch, even when nothing was loaded.
        Version++;
        if (n > 0) Kit.Log?.Msg($"Put back {n} placed item(s).");
    }

    public static void Save()
    {
        try
        {
            var recs = new List<PlacedRecord>();
            foreach (var p in Items)
            {
                if (p.Go == null) continue;          // something else removed it; leave it out
                // Refreshes the record from the live object, so moves and state changes since
                // placing are saved, and it guarantees Rec is non-null.
                UpdateRecord(p);
                recs.Add(p.Rec!);
            }
            ElleFen.FortifyApi.SetData(Kit.SaveKey, JsonSerializer.Serialize(recs));
        }
        catch (Exception ex) { Kit.Log?.Warning("Couldn't save the placed items: " + ex.Message); }
    }

    public static void Reset()
    {
        // Removal events go out before the objects are destroyed, so handlers still see a live Go.
        foreach (var p in Items)
        {
            Kit.RaiseRemoved(p);
            if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        }
        Items.Clear();
        Version++;
        // The ghost is dropped too, so the next placing frame rebuilds it from the equipped spec.
        DestroyGhost();
        _hint = null;
        _ignoredRefreshAt = 0f;   // the next fit check reads the new world's property bounds
    }

    /// <summary>
    /// Go must be alive. The record is created on first use and then overwritten. Extra points are
    /// flattened to three floats each, so two points become x0,y0,z0,x1,y1,z1, and Create reverses
    /// this. When Extra is null, the record keeps its old Extra.
    /// </summary>
    public static void UpdateRecord(Placed p)
    {
        var t = p.Go!.transform;
        p.Rec ??= new PlacedRecord { Id = p.Spec.Id };
        p.Rec.Pos = F(t.position);
        p.Rec.Rot = F(t.rotation);
        p.Rec.Active = p.Active;
        p.Rec.Channel = p.Channel;
        p.Rec.Text = p.Text;
        if (p.Extra != null)
        {
            var arr = new float[p.Extra.Length * 3];
            for (int i = 0; i < p.Extra.Length; i++) { arr[i * 3] = p.Extra[i].x; arr[i * 3 + 1] = p.Extra[i].y; arr[i * 3 + 2] = p.Extra[i].z; }
            p.Rec.Extra = arr;
        }
    }

    // -- the per-frame tick -----------------------------------------------------------------

    public static string? _hint;
    public static string? Hint => _hint;

    public static void Update()
    {
        // Cleared every frame and set only by the branch that runs, so Hint always describes the
        // current frame.
        _hint = null;
        var player = Player.Local;
        var cam = GetCamera();
        // While a menu, typing, a vehicle, sleep or arrest is active, nothing is placed or picked
        // up and the ghost stays hidden.
        if (player == null || cam == null || UiBusy(player)) { HideGhost(); return; }

        string? equipped = EquippedId();
        var spec = Catalog.Get(equipped);
        if (spec != null)
        {
            // A registered custom placer takes over completely for that id and writes its own
            // hint. The built-in ghost is not used.
            if (Kit.CustomPlace.TryGetValue(spec.Id, out var custom)) { HideGhost(); custom(spec, cam, player, out _hint); return; }
            UpdatePlacing(spec, cam, player);
        }
        else
        {
            HideGhost();
            UpdateLooking(cam, player);
        }
    }

    // -- placing a held item ------------------------------------------------------------------

    public static GameObject? _ghost;
    /// <summary>
    /// _ghostId ties the ghost to the spec it was built from. _rotIndex counts wall rotate presses
    /// and _turn is extra floor yaw in degrees; both reset when the held item changes.
    /// </summary>
    public static string? _ghostId;
    public static float _ghostLift;
    public static Bounds? _ghostFit;
    public static string? LastBlocker;
    public static bool _ghostShowingValid;
    public static int _rotIndex;
    public static float _turn;
    public const float FineTurn = 15f;

    public static void UpdatePlacing(ItemSpec spec, Camera cam, Player player)
    {
        // Switching to a different item rebuilds the ghost and forgets the previous rotation.
        if (_ghostId != spec.Id) { DestroyGhost(); _rotIndex = 0; _turn = 0f; CreateGhost(spec); }
        // A positive RotateStep marks an item that turns in steps. For wall items without one, the
        // rotate key does nothing.
        bool stepped = spec.RotateStep > 0f;
        bool precise = ElleFen.FortifyApi.KeyHeld(KeyCode.LeftAlt);
        if (ElleFen.FortifyApi.KeyDown(Kit.RotateKey))
        {
            // Floor turns add 15 degrees with Alt held, otherwise RotateStep or 90. Mathf.Repeat
            // keeps _turn within 0..360, so 345 plus 30 gives 15.
            if (spec.Kind == PlaceKind.Wall) { if (stepped) _rotIndex++; }
            else _turn = Mathf.Repeat(_turn + (precise ? FineTurn : (stepped ? spec.RotateStep : 90f)), 360f);
        }
        string turnHint = spec.Kind == PlaceKind.Wall ? (stepped ? $"    [{Kit.RotateKey}] Rotate" : "")
            : (precise ? $"    [{Kit.RotateKey}] Turn {FineTurn:0}°" : $"    [{Kit.RotateKey}] Rotate");

        if (!Aim(cam, PlaceReach, player, out var hit))
        {
            HideGhost();
            _hint = spec.Kind == PlaceKind.Wall ? "Aim at a wall" : "Aim at the ground or a floor";
            return;
        }

        string? blocked = null;
        Vector3 pos; Quaternion rot;

        if (spec.Kind == PlaceKind.Wall)
        {
            var n = hit.normal;
            // A normal with more than 0.35 vertical component is a floor or ceiling, so wall items
            // refuse it.
            if (Mathf.Abs(n.y) > 0.35f) { HideGhost(); _hint = "Aim at a wall, not the floor or ceiling"; return; }
            var outward = new Vector3(n.x, 0f, n.z).normalized;
            // Offset 4 mm along the flattened normal so the item sits just in front of the wall
            // surface and faces outward.
            pos = hit.point + outward * 0.004f;
            rot = Quaternion.LookRotation(outward, Vector3.up);
            // Rolls about the facing axis by whole steps. The modulo keeps the index within one
            // turn: a 45-degree step gives 8 positions, so index 9 rolls 45 degrees.
            if (stepped) rot *= Quaternion.Euler(0f, 0f, spec.RotateStep * (_rotIndex % Mathf.Max(1, Mathf.RoundToInt(360f / spec.RotateStep))));
            if (!FitsWall(pos, rot, hit.collider, player, precise)) blocked = precise ? "Doesn't fit here" : "Doesn't fit here (hold Left Alt to fit it in closer)";
        }
        else
        {
            // Floor items need a normal y of at least 0.75, which means a surface tilted no more
            // than about 41 degrees.
            if (hit.normal.y < 0.75f) { HideGhost(); _hint = "Aim at flat ground or a floor"; return; }
            GridFrame(hit.point, out var gOrigin, out var gYaw);
            var grid = Quaternion.Euler(0f, gYaw, 0f);
            pos = hit.point;
            int turns;   // a whole number of right angles, so the item lands square on any tiling
            if (!precise)
            {
                // Snapping happens in the grid's own frame: move into grid space, round x and z to
                // 0.25, then move back. For example, local x 1.37 is 5.48 tiles, which rounds to
                // 5, giving 1.25. Height is left to GroundY.
                var l = Quaternion.Inverse(grid) * (pos - gOrigin);
                l.x = Mathf.Round(l.x / Tile) * Tile;
                l.z = Mathf.Round(l.z / Tile) * Tile;
                pos = gOrigin + grid * l;
                pos.y = GroundY(pos, hit.point.y, player);   // sit it on whatever is under its feet now, not where you aimed
            }
            // The camera yaw relative to the grid is rounded to the nearest quarter turn, so the
            // item faces roughly toward the view but stays square. With grid 10 and camera 140,
            // 130/90 rounds to 1, giving yaw 100 plus _turn.
            turns = Mathf.RoundToInt(Mathf.DeltaAngle(gYaw, cam.transform.eulerAngles.y) / 90f);
            rot = Quaternion.Euler(0f, gYaw + 90f * turns + _turn, 0f);
            // In dev mode the blocking collider's name is shown in the hint.
            if (!Fits(pos, rot, hit.collider, player, precise))
                blocked = ElleFen.FortifyApi.DevKeys ? "Doesn't fit here (" + LastBlocker + ")" : precise ? "Doesn't fit here" : "Doesn't fit here (hold Left Alt to fit it in closer)";
        }

        // The ghost is shown even when the spot is blocked, drawn in the invalid material.
        ShowGhost(pos, rot, blocked == null);
        if (blocked != null) { _hint = blocked; return; }

        string snapHint = precise ? "    Free placement" : (spec.Kind == PlaceKind.Ground ? "    [Hold Left Alt] Place freely" : "");
        _hint = "[Click] Place " + spec.Name + turnHint + snapHint;
        // Placing uses the same pos and rot that were fit-checked this frame.
        if (GameInput.GetButtonDown(GameInput.ButtonCode.PrimaryClick)) PlaceNow(spec, pos, rot);
    }

    // The nearest flat surface below a snapped point, so the item sits on what is under its own feet
    // rather than on the height the aim landed at.
    public static float GroundY(Vector3 snapped, float fallback, Player player)
    {
        // Casts down 3 units from 1.2 above the point, so it finds surfaces from 1.2 above down to
        // 1.8 below. The default mask leaves out layer 2, Ignore Raycast.
        var hits = Physics.RaycastAll(new Ray(snapped + Vector3.up * 1.2f, Vector3.down), 3f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float best = float.MaxValue, y = fallback;
        for (int i = 0; i < hits.Length; i++)
        {
            var hit = hits[i];
            // Skips property bounds, the player, the ghost and steep faces. The nearest remaining
            // hit is the highest flat surface under the start. With no hit, the fallback height is
            // kept.
            if (hit.collider == null || Ignored.Contains(hit.collider.GetInstanceID()) || hit.collider.transform.IsChildOf(player.transform)) continue;
            if (_ghost != null && hit.collider.transform.IsChildOf(_ghost.transform)) continue;
            if (hit.normal.y < 0.75f) continue;
            if (hit.distance < best) { best = hit.distance; y = hit.point.y; }
        }
        return y;
    }

    public static Placed? PlaceNow(ItemSpec spec, Vector3 pos, Quaternion rot, Vector3[]? extra = null)
    {
        // Places only while the equipped slot still holds this item. Otherwise it returns null and
        // creates nothing.
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        var slot = inv != null ? inv.equippedSlot : null;
        if (slot == null || slot.ItemInstance == null ||
            !string.Equals(slot.ItemInstance.ID, spec.Id, StringComparison.OrdinalIgnoreCase)) return null;

        var p = Create(spec, pos, rot, null, extra);
        UpdateRecord(p);
        Items.Add(p);
        Version++;
        // One unit leaves the hand only after the item is in Items.
        slot.ChangeQuantity(-1);
        // The build sound is best effort, and any failure is swallowed.
        try { NetworkSingleton<BuildManager>.Instance?.PlayBuildSound(BuildableItemDefinition.EBuildSoundType.Build, pos); } catch { }
        Kit.RaiseCreated(p);
        return p;
    }

    // Put down without taking anything out of your hand.
    public static Placed? PlaceFree(ItemSpec spec, Vector3 pos, Quaternion rot)
    {
        // Unlike PlaceNow, this checks for a template and never touches the inventory.
        if (spec?.Template == null) return null;
        var p = Create(spec, pos, rot, null);
        UpdateRecord(p);
        Items.Add(p);
        Version++;
        Kit.RaiseCreated(p);
        return p;
    }

    public static Placed Create(ItemSpec spec, Vector3 pos, Quaternion rot, PlacedRecord? rec, Vector3[]? extra = null)
    {
        // Copies the inactive template, unparents it and poses it before activating it, so its
        // components start up at the final pose. It does not add to Items or bump Version; callers
        // do that. The name prefix is what FindPlaced looks for.
        var go = UnityEngine.Object.Instantiate(spec.Template!);
        go.name = Kit.Prefix + "Placed_" + spec.Id;
        go.transform.SetParent(null, false);
        go.transform.SetPositionAndRotation(pos, rot);
        go.SetActive(true);   // the template is inactive, which silences Awake / Start / OnEnable
        var p = new Placed { Go = go, Spec = spec, Rec = rec, Extra = extra };
        if (rec != null)
        {
            p.Active = rec.Active;
            p.Channel = rec.Channel;
            p.Text = rec.Text;
            // Saved floats are regrouped in threes, and a trailing one or two floats are dropped
            // by the integer division, so 7 floats give 2 points. With fewer than 3 floats, the
            // extra argument stays.
            if (rec.Extra != null && rec.Extra.Length >= 3)
            {
                p.Extra = new Vector3[rec.Extra.Length / 3];
                for (int i = 0; i < p.Extra.Length; i++) p.Extra[i] = new Vector3(rec.Extra[i * 3], rec.Extra[i * 3 + 1], rec.Extra[i * 3 + 2]);
            }
        }
        return p;
    }

    // Two of everything, for testing.
    public static void DevGive()
    {
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        if (inv == null) return;
        // Items that have no definition or don't fit are skipped silently, and any failure moves
        // on to the next item.
        foreach (var spec in Catalog.Items)
        {
            try
            {
                var def = Registry.GetItem<ItemDefinition>(spec.Id);
                var inst = def != null ? def.GetDefaultInstance(2) : null;       // 2 = quantity
                if (inst != null && inv.CanItemFitInInventory(inst, 1)) inv.AddItemToInventory(inst);
            }
            catch { }
        }
        Kit.Log?.Msg("Dev: items given.");
    }

    // -- looking at an existing item: take it, or use it ----------------------------------------

    public static void UpdateLooking(Camera cam, Player player)
    {
        // Uses the shorter UseReach. A use handler that returns true supplies its own hint;
        // otherwise the pickup hint is shown.
        if (!PickupHold.MouseHeld()) _full = null;
        if (!Aim(cam, UseReach, player, out var hit)) return;
        var p = FindPlaced(hit.collider);
        if (p == null) return;

        string text = null!;
        if (!Kit.Use.TryGetValue(p.Spec.Id, out var handler) || !handler(p, hit, out text))
            text = $"[Hold Right Click] Pick up {p.Spec.Name}";
        _hint = text;

        // The optional CanPickUp veto stops the pickup but still leaves the hint showing.
        if (Kit.CanPickUp != null && !Kit.CanPickUp(p)) return;
        // PickupHold.Held decides, per object, when the hold counts as complete.
        if (PickupHold.Held(p.Go!)) PickUp(p);
        // The full-pockets hint stays while the button is still held on that item.
        else if (_full == p) _hint = FullHint;
    }

    /// <summary>
    /// The item a completed hold couldn't pick up because the pockets were full.
    /// </summary>
    public static Placed? _full;
    public const string FullHint = "Your inventory is full";

    public static void PickUp(Placed p)
    {
        var inv = PlayerSingleton<PlayerInventory>.Instance;
        var def = Registry.GetItem<ItemDefinition>(p.Spec.Id);
        if (inv == null || def == null) return;
        var inst = def.GetDefaultInstance(1);
        // A full inventory leaves the item in place and shows a hint instead.
        if (!inv.CanItemFitInInventory(inst, 1)) { _hint = FullHint; _full = p; return; }
        inv.AddItemToInventory(inst);
        Remove(p);
    }

    /// <summary>
    /// Raises the removal event before destroying the object, then drops the item from the list and
    /// bumps Version.
    /// </summary>
    public static void Remove(Placed p)
    {
        Kit.RaiseRemoved(p);
        if (p.Go != null) UnityEngine.Object.Destroy(p.Go);
        Items.Remove(p);
        Version++;
    }

    /// <summary>
    /// Walks up from the hit collider to the first ancestor whose name has the placed prefix, then
    /// returns the item whose object is that transform. The search stops at that first prefixed
    /// ancestor, so if no item matches it returns null.
    /// </summary>
    public static Placed? FindPlaced(Collider? col)
    {
        if (col == null) return null;
        string prefix = Kit.Prefix + "Placed_";
        for (var t = col.transform; t != null; t = t.parent)
        {
            if (!t.name.StartsWith(prefix, StringComparison.Ordinal)) continue;
            foreach (var p in Items)
                if (p.Go != null && p.Go.transform == t) return p;
            break;
        }
        return null;
    }

    // -- ghost --------------------------------------------------------------------------------

    public static void CreateGhost(ItemSpec spec)
    {
        // Bounds are measured from mesh renderers in the ghost's own space. The spec's FitLift and
        // FitBounds adjust the floor fit check later.
        if (spec.Template == null) return;
        _ghost = UnityEngine.Object.Instantiate(spec.Template);
        _ghost.name = Kit.Prefix + "Ghost";
        _ghost.transform.SetParent(null, false);
        _ghostLocalBounds = LocalBounds(_ghost);
        _ghostLift = spec.FitLift;
        _ghostFit = spec.FitBounds;
        // Removed at once rather than at frame end, so these components are already gone from the
        // preview before any of this frame's casts.
        foreach (var c in _ghost.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
        foreach (var obs in _ghost.GetComponentsInChildren<UnityEngine.AI.NavMeshObstacle>(true)) UnityEngine.Object.DestroyImmediate(obs);
        foreach (var l in _ghost.GetComponentsInChildren<Light>(true)) l.enabled = false;        // a lamp showing a preview would just throw light around
        foreach (var a in _ghost.GetComponentsInChildren<AudioSource>(true)) a.enabled = false;
        foreach (var cam in _ghost.GetComponentsInChildren<Camera>(true)) cam.enabled = false;
        SetLayer(_ghost.transform, 2);   // Ignore Raycast, so it never eats the aim
        _ghostId = spec.Id;
        // Set to false before ApplyGhostMaterial(true) runs, which records the valid state.
        _ghostShowingValid = false;
        ApplyGhostMaterial(true);
        // Stays hidden until ShowGhost has a position for it.
        _ghost.SetActive(false);
    }

    public static void ShowGhost(Vector3 pos, Quaternion rot, bool valid)
    {
        if (_ghost == null) return;
        _ghost.transform.SetPositionAndRotation(pos, rot);
        if (!_ghost.activeSelf) _ghost.SetActive(true);
        // Materials are swapped only when validity changes, not every frame.
        if (valid != _ghostShowingValid) ApplyGhostMaterial(valid);
    }

    /// <summary>
    /// Prefers the build manager's ghost materials and falls back to Models.Mat colors when those
    /// are unavailable. Every slot of every renderer gets the one material, with at least one slot
    /// even for renderers that had none.
    /// </summary>
    public static void ApplyGhostMaterial(bool valid)
    {
        _ghostShowingValid = valid;
        Material? mat = null;
        try
        {
            var bm = NetworkSingleton<BuildManager>.Instance;
            if (bm != null) mat = valid ? bm.ghostMaterial_White : bm.ghostMaterial_Red;
        }
        catch { }
        if (mat == null) mat = valid ? Models.Mat("ghost_ok", new Color(0.8f, 0.9f, 1f), 0f, 0.3f) : Models.Mat("ghost_bad", new Color(1f, 0.3f, 0.3f), 0f, 0.3f);
        foreach (var r in _ghost!.GetComponentsInChildren<Renderer>(true))
        {
            int n = Mathf.Max(1, r.sharedMaterials.Length);
            var arr = new Il2CppReferenceArray<Material>(n);
            for (int i = 0; i < n; i++) arr[i] = mat;
            r.sharedMaterials = arr;
        }
    }

    public static void HideGhost()
    {
        if (_ghost != null && _ghost.activeSelf) _ghost.SetActive(false);
    }

    public static void DestroyGhost()
    {
        // Clearing _ghostId makes the next UpdatePlacing build a fresh ghost.
        if (_ghost != null) UnityEngine.Object.Destroy(_ghost);
        _ghost = null;
        _ghostId = null;
    }

    // -- aiming -------------------------------------------------------------------------------

    // Everything the camera passes through, not just the nearest: the closest solid hit that is not a
    // trigger, not the player, not the ghost and not a property's bounds wins, wall or floor alike.
    public static bool Aim(Camera cam, float reach, Player player, out RaycastHit best)
    {
        best = default;
        // The default mask leaves out layer 2, where the ghost lives. The player, triggers and
        // property bounds are filtered in the loop. RefreshIgnored runs here, so the ignore set is
        // at most five seconds old.
        var hits = Physics.RaycastAll(new Ray(cam.transform.position, cam.transform.forward), reach, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        float bestDist = float.MaxValue;
        bool found = false;
        RefreshIgnored();
        for (int i = 0; i < hits.Length; i++)
        {
            var h = hits[i];
            if (h.collider == null || h.collider.isTrigger || Ignored.Contains(h.collider.GetInstanceID())) continue;
            var t = h.collider.transform;
            if (t.IsChildOf(player.transform)) continue;
            if (_ghost != null && t.IsChildOf(_ghost.transform)) continue;
            if (h.distance >= bestDist) continue;
            bestDist = h.distance;
            best = h;
            found = true;
        }
        return found;
    }

    // -- property grids -------------------------------------------------------------------------

    // The grid a point sits on: owned properties first, then any property close by.
    public static void GridFrame(Vector3 point, out Vector3 origin, out float yaw)
    {
        // With no property in range, origin and yaw stay zero, so snapping follows the world axes.
        origin = Vector3.zero; yaw = 0f;
        try
        {
            // Owned properties are searched within 25 units and any property within 6. The first
            // search that finds one wins.
            if (Nearest(Il2CppScheduleOne.Property.Property.OwnedProperties, point, 25f, ref origin, ref yaw)) return;
            if (Nearest(Il2CppScheduleOne.Property.Property.Properties, point, 6f, ref origin, ref yaw)) return;
        }
        catch { }
    }

    // The owned property a point sits on or closest to. Distance is to the property's own bounds rather
    // than its root.
    public static Il2CppScheduleOne.Property.Property? PropertyAt(Vector3 point, float within = 12f)
    {
        try
        {
            var list = Il2CppScheduleOne.Property.Property.OwnedProperties;
            Il2CppScheduleOne.Property.Property? best = null;
            // Only properties closer than within count, and a point inside a bounds box has
            // distance 0. Any failure gives null.
            float bestD = within;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                var prop = list[i];
                if (prop == null) continue;
                float d = DistanceToProperty(prop, point);
                if (d < bestD) { bestD = d; best = prop; }
            }
            return best;
        }
        catch { return null; }
    }

    // Nearest grid origin within reach; the search runs over the whole list and keeps the closest.
    public static bool Nearest(Il2CppSystem.Collections.Generic.List<Il2CppScheduleOne.Property.Property>? list, Vector3 point, float within, ref Vector3 origin, ref float yaw)
    {
        if (list == null) return false;
        float bestDist = within;
        bool found = false;
        for (int i = 0; i < list.Count; i++)
        {
            var prop = list[i];
            if (prop == null) continue;
            var root = prop.transform;
            float d = DistanceToProperty(prop, point);
            // Each property closer than the best so far overwrites origin and yaw, so the closest
            // one wins.
            if (d >= bestDist) continue;
            bestDist = d;
            try
            {
                var grids = prop.Grids;
                // The first building grid's transform is used as the origin when present,
                // otherwise the property root.
                if (grids != null && grids.Count > 0 && grids[0] != null) root = grids[0].transform;
            }
            catch { }
            origin = root.position;
            yaw = root.eulerAngles.y;
            found = true;
        }
        return found;
    }

    public static float DistanceToProperty(Il2CppScheduleOne.Property.Property prop, Vector3 p)
    {
        // Takes the minimum over the property's bounds boxes, which is zero inside any of them.
        // With no boxes it uses the distance to the root less 15, clamped at zero: a root 20 away
        // gives 5.
        float best = float.MaxValue;
        try
        {
            var cols = prop.propertyBoundsColliders;
            if (cols != null)
                for (int i = 0; i < cols.Length; i++)
                    if (cols[i] != null) best = Mathf.Min(best, DistanceToBox(cols[i], p));
        }
        catch { }
        // No bounds at all: roughly the yard around the root, so an item aimed at there still counts.
        if (best == float.MaxValue) best = Mathf.Max(0f, Vector3.Distance(prop.transform.position, p) - 15f);
        return best;
    }

    public static float DistanceToBox(BoxCollider box, Vector3 p)
    {
        var t = box.transform;
        // Works in the box's local space. The point is clamped to the half extents around the box
        // center, the clamped point is mapped back to world, and the distance is measured there,
        // so scale is handled by TransformPoint.
        var local = t.InverseTransformPoint(p) - box.center;
        var ext = box.size * 0.5f;
        var clamped = new Vector3(Mathf.Clamp(local.x, -ext.x, ext.x), Mathf.Clamp(local.y, -ext.y, ext.y), Mathf.Clamp(local.z, -ext.z, ext.z));
        return Vector3.Distance(p, t.TransformPoint(clamped + box.center));
    }

    // -- fit ----------------------------------------------------------------------------------

    // Mesh bounds of the ghost in its own space.
    public static Bounds _ghostLocalBounds = new(Vector3.zero, Vector3.zero);

    public static bool Fits(Vector3 pos, Quaternion rot, Collider ground, Player player, bool close = false)
    {
        // FitBounds from the spec replaces the measured mesh bounds when it is set.
        var b = _ghostFit ?? _ghostLocalBounds;
        float lift = _ghostLift;
        // With a lift, nine probes on a 3 by 3 pattern, pulled 0.15 in from the edges, find the
        // highest surface under the footprint. A rise over 1.2 refuses the spot; otherwise the
        // lift grows to clear that rise plus 0.3.
        if (lift > 0f)
        {
            float top = pos.y;
            for (int i = 0; i < 9; i++)
            {
                float dx = (i % 3 - 1) * Mathf.Max(0f, b.extents.x - 0.15f);
                float dz = (i / 3 - 1) * Mathf.Max(0f, b.extents.z - 0.15f);
                var at = pos + rot * new Vector3(b.center.x + dx, 0f, b.center.z + dz);
                top = Mathf.Max(top, GroundY(at + Vector3.up * 0.8f, pos.y, player));
            }
            if (top - pos.y > 1.2f) return false;
            lift = Mathf.Max(lift, top - pos.y + 0.3f);
        }
        // The lift never exceeds the box height less 0.3, so part of the box is always tested.
        lift = Mathf.Clamp(lift, 0f, Mathf.Max(0f, b.size.y - 0.3f));
        float shrink = close ? 0.6f : 1f;
        // The top stays at the bounds top while the bottom rises by lift plus 0.12; width and
        // depth lose 0.06 per side, or shrink to 60% with Alt. For bounds from y 0 to 1 with no
        // lift, the box spans 0.12 to 1.0.
        var half = new Vector3(Mathf.Max(0.02f, b.extents.x * shrink - 0.06f), Mathf.Max(0.02f, b.extents.y - 0.06f - lift * 0.5f), Mathf.Max(0.02f, b.extents.z * shrink - 0.06f));
        return Clear(pos + rot * (b.center + Vector3.up * (0.06f + lift * 0.5f)), half, rot, ground, player);
    }

    public static bool FitsWall(Vector3 pos, Quaternion rot, Collider wall, Player player, bool close = false)
    {
        var b = _ghostLocalBounds;
        float shrink = close ? 0.6f : 1f;
        // Width and height shrink by 0.04 per side, or to 60% with Alt, but depth does not. The
        // box is moved 0.03 along the item's facing, away from the wall.
        var half = new Vector3(Mathf.Max(0.02f, b.extents.x * shrink - 0.04f), Mathf.Max(0.02f, b.extents.y * shrink - 0.04f), Mathf.Max(0.02f, b.extents.z - 0.04f));
        return Clear(pos + rot * (b.center + Vector3.forward * 0.03f), half, rot, wall, player);
    }

    public static bool Clear(Vector3 center, Vector3 half, Quaternion rot, Collider surface, Player player)
    {
        // Any collider in the box blocks except the aimed surface, triggers, property bounds, the
        // player, terrain, and anything under a Player or NPC. The first blocker found is recorded
        // in LastBlocker.
        var cols = Physics.OverlapBox(center, half, rot, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < cols.Length; i++)
        {
            var c = cols[i];
            if (c == null || c == surface || c.isTrigger || Ignored.Contains(c.GetInstanceID()) || c.transform.IsChildOf(player.transform)) continue;
            if (c.GetIl2CppType().Name == "TerrainCollider") continue;
            try { if (c.GetComponentInParent<Player>() != null || c.GetComponentInParent<Il2CppScheduleOne.NPCs.NPC>() != null) continue; } catch { }
            LastBlocker = c.name;
            // The dev log is throttled to once every two seconds of unscaled time.
            if (ElleFen.FortifyApi.DevKeys && Time.unscaledTime - _blockedLogAt > 2f)
            {
                _blockedLogAt = Time.unscaledTime;
                Kit.Log?.Msg("Dev: no room, " + c.name + " is in the way.");
            }
            return false;
        }
        return true;
    }

    public static bool IsPropertyBounds(Collider c) => c != null && Ignored.Contains(c.GetInstanceID());

    // The properties' bounds boxes are triggers in spirit only; they are skipped by every cast.
    public static void RefreshIgnored()
    {
        // Rebuilt from all properties, owned or not. If reading fails partway, the set stays
        // partly filled until the next refresh.
        if (Time.unscaledTime < _ignoredRefreshAt) return;
        _ignoredRefreshAt = Time.unscaledTime + 5f;
        Ignored.Clear();
        try
        {
            var list = Il2CppScheduleOne.Property.Property.Properties;
            for (int i = 0; list != null && i < list.Count; i++)
            {
                var cols = list[i] != null ? list[i].propertyBoundsColliders : null;
                for (int j = 0; cols != null && j < cols.Length; j++)
                    if (cols[j] != null) Ignored.Add(cols[j].GetInstanceID());
            }
        }
        catch { }
    }

    // -- helpers ------------------------------------------------------------------------------

    public static bool UiBusy(Player player)
    {
        // Any failure in these checks counts as not busy.
        try
        {
            if (Kit.Busy != null && Kit.Busy()) return true;
            if (GameInput.IsTyping) return true;
            if (player.IsInVehicle || player.IsSleeping || player.IsArrested) return true;
            var pc = PlayerSingleton<PlayerCamera>.Instance;
            if (pc != null && pc.ActiveUIElementCount > 0) return true;
        }
        catch { }
        return false;
    }

    public static Camera GetCamera()
    {
        try
        {
            var pc = PlayerSingleton<PlayerCamera>.Instance;
            if (pc != null && pc.Camera != null) return pc.Camera;
        }
        catch { }
        // Camera.main may be null, which Update treats like having no camera and does nothing.
        return Camera.main;
    }

    public static string? EquippedId()
    {
        try
        {
            var inst = PlayerSingleton<PlayerInventory>.Instance?.equippedSlot?.ItemInstance;
            return inst == null ? null : inst.ID;
        }
        catch { return null; }
    }

    public static Bounds LocalBounds(GameObject go)
    {
        // Each mesh's 8 bounds corners are taken from mesh space through world into the root's
        // space, so the box is axis aligned in the item's own frame. Bits of i pick the sign per
        // axis: i=5 is +x, -y, +z. With no meshes the result is an empty box at the origin.
        var toLocal = go.transform.worldToLocalMatrix;
        bool any = false;
        var b = new Bounds(Vector3.zero, Vector3.zero);
        foreach (var r in go.GetComponentsInChildren<MeshRenderer>(true))
        {
            var mf = r.GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) continue;
            var mb = mf.sharedMesh.bounds;
            var m = toLocal * r.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                var corner = mb.center + Vector3.Scale(mb.extents, new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1));
                var pt = m.MultiplyPoint3x4(corner);
                if (!any) { b = new Bounds(pt, Vector3.zero); any = true; }
                else b.Encapsulate(pt);
            }
        }
        return b;
    }

    public static void SetLayer(Transform t, int layer)
    {
        t.gameObject.layer = layer;
        // Recurses into every child so the whole hierarchy ends up on the layer.
        for (int i = 0; i < t.childCount; i++) SetLayer(t.GetChild(i), layer);
    }

    /// <summary>
    /// Positions are stored as three floats and rotations as four in x, y, z, w order. V and Q read
    /// them back, falling back to zero and identity for null or short arrays.
    /// </summary>
    public static float[] F(Vector3 v) => new[] { v.x, v.y, v.z };

    public static float[] F(Quaternion q) => new[] { q.x, q.y, q.z, q.w };

    public static Vector3 V(float[] a)
    {
        if (a == null || a.Length < 3) return Vector3.zero;
        return new Vector3(a[0], a[1], a[2]);
    }

    public static Quaternion Q(float[] a)
    {
        if (a == null || a.Length < 4) return Quaternion.identity;
        return new Quaternion(a[0], a[1], a[2], a[3]);
    }
}
