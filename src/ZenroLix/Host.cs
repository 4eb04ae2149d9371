/*
 * Connects a mod to the shared Fortify code and drives it each frame. Init stores the preference
 * folder, fills Kit's settings, initializes FortifyApi and subscribes Loaded, Placement.Save and
 * Unloaded to its load, save and unload events, so it must run before a save loads. Update is
 * called every frame. It tries registration, then, while in game, advances FortifyApi, adds items
 * to shops, shows the one-time notices and updates placement. Update and DrawHint do nothing until
 * Ok is true. Each notice is remembered for the session in a static flag and across sessions in a
 * preference entry under the folder's category.
 */
using System;
using System.Text.Json;
using MelonLoader;
using UnityEngine;
using ElleFen;

namespace ZenroLix
{
    /// <summary>A mod's shell around the Fortify shared code: setup, save hooks, hints, input, and the
    /// one-time notes about Fortify Your Base and about where the items are sold.</summary>
    public static class Host
    {
        /// <summary>
        /// Gate for Update and DrawHint; while false both do nothing and Update returns false.
        /// </summary>
        public static bool Ok;
        /// <summary>
        /// Session flags that let each notice be considered at most once per run; the preference
        /// entries in TellLinkedOnce and TellWhereOnce keep the notices from repeating across runs.
        /// </summary>
        public static bool _linkedTold, _whereTold;
        /// <summary>
        /// While null, the where-to-buy notice is never shown.
        /// </summary>
        public static string WhereToBuyNote;
        public static string _linkedNote;
        public static Action _onLoaded, _onUnloaded;
        /// <summary>
        /// Name of the MelonPreferences category that holds the notice entries.
        /// </summary>
        public static string _folder;

        /// <summary>Sets up Kit and FortifyApi for the mod and hooks the load, save and unload events.</summary>
        /// <param name="linkedNote">The line to log when Fortify Your Base is linked; null means print nothing.</param>
        /// <param name="onLoaded">Run for each loaded save, after the saved placements are loaded.</param>
        /// <param name="onUnloaded">Run when the save is unloaded.</param>
        public static void Init(MelonMod mod, string folder, string title, string prefix, string linkedNote = null, Action onLoaded = null, Action onUnloaded = null)
        {
            _folder = folder;
            Kit.Log         = mod.LoggerInstance;
            Kit.Prefix      = prefix;
            Kit.Title       = title;
            // Embedded models are looked up under the mod's own namespace; for a mod in namespace
            // Foo the prefix becomes Foo.models.
            Kit.ModelResourcePrefix = mod.GetType().Namespace + ".models.";
            FortifyApi.Init(mod, folder, title);
            _linkedNote  = linkedNote;
            _onLoaded    = onLoaded;
            _onUnloaded  = onUnloaded;
            // Handlers are added with +=, so calling Init twice subscribes each of them twice.
            FortifyApi.AfterLoad    += Loaded;
            FortifyApi.BeforeSave   += Placement.Save;
            FortifyApi.Unloaded     += Unloaded;
        }

        public static void Loaded()
        {
            // Registration is reset before placements load, and the mod's callback runs after
            // Placement.Load so it can see the saved placements.
            Registration.ResetForNewScene();
            Placement.Load();
            // A throwing mod callback is only logged, so icon rendering below still starts.
            try { _onLoaded?.Invoke(); }
            catch (Exception ex) { Kit.Log?.Warning("Loading: " + ex.Message); }
            MelonCoroutines.Start(Registration.RenderIcons());
        }

        /// <summary>
        /// The mod's callback runs first and its exceptions are swallowed, so Placement and
        /// CoopMirror are reset even when it fails.
        /// </summary>
        public static void Unloaded() { try { _onUnloaded?.Invoke(); } catch { } Placement.Reset(); CoopMirror.Reset(); }

        /// <summary>Call this from the mod's OnUpdate; false while not ready or not in game.</summary>
        public static bool Update()
        {
            if (!Ok) return false;
            // Registration is attempted every frame, even before the in-game check below.
            try { Registration.TryRegister(); } catch { }
            if (!FortifyApi.InGame) return false;
            FortifyApi.Frame();
            try { StuckInput.Update(); } catch { }

            // With a link and a note, the note is logged once per session and the in-game notice
            // is shown once ever; TryAddToShops gets true in this case and false otherwise.
            if (FortifyApi.Linked && _linkedNote != null)
            {
                if (!_linkedTold)
                {
                    _linkedTold = true;
                    Kit.Log?.Msg(_linkedNote);
                    TellLinkedOnce();
                }
                Registration.TryAddToShops(true);
            }
            else Registration.TryAddToShops(false);

            // Waits for DataReady; the flag is set even when the notice is skipped because the
            // linked notice covers it, so the check is not repeated.
            if (!_whereTold && WhereToBuyNote != null && FortifyApi.DataReady)
            {
                _whereTold = true;
                if (!FortifyApi.Linked || _linkedNote == null) TellWhereOnce();
            }
            try
            {
                Placement.Update();
                // A CoopMirror failure is swallowed here, but a Placement failure skips CoopMirror
                // for that frame.
                try { CoopMirror.Update(); } catch { }
            }
            catch (Exception ex)
            {
                // Logged only on frames divisible by 600, such as 600 and 1200, so an error that
                // repeats every frame does not flood the log.
                if (Time.frameCount % 600 == 0) Kit.Log?.Warning("Placement: " + ex.Message);
            }

            // Needs dev keys enabled, Left Alt held and Kit.DevGiveKey pressed this frame.
            if (FortifyApi.DevKeys && FortifyApi.KeyHeld(KeyCode.LeftAlt)
                && FortifyApi.KeyDown(Kit.DevGiveKey))
                Placement.DevGive();
            return true;
        }

        /// <summary>The linked notice, shown once and remembered in this mod's preferences.</summary>
        public static void TellLinkedOnce()
        {
            try
            {
                // Gets or creates the category and the entry, so the first call on a fresh setup
                // creates LinkedNoticeShown as false.
                var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                var shown = cat.GetEntry<bool>("LinkedNoticeShown")
                            ?? cat.CreateEntry("LinkedNoticeShown", false, "Linked notice shown",
                                "Set once the in-game note about Fortify Your Base has been shown.");
                if (shown.Value) return;
                // The flag is set before Notify and saved after it; if Notify throws, the catch
                // skips the save and the flag holds for this run only.
                shown.Value = true;
                FortifyApi.Notify(Kit.Title, LinkedInGameNote);
                MelonPreferences.Save();
            }
            catch { }
        }

        /// <summary>The where-to-buy notice, shown once and remembered in this mod's preferences.</summary>
        public static void TellWhereOnce()
        {
            try
            {
                var cat = MelonPreferences.GetCategory(_folder) ?? MelonPreferences.CreateCategory(_folder, Kit.Title);
                var shown = cat.GetEntry<bool>("WhereNoticeShown")
                            ?? cat.CreateEntry("WhereNoticeShown", false, "Where-to-buy notice shown",
                                "Set once the in-game note about where the items are sold has been shown.");
                if (shown.Value) return;
                shown.Value = true;
                FortifyApi.Notify(Kit.Title, WhereToBuyNote);
                MelonPreferences.Save();
            }
            catch { }
        }

        public static string LinkedInGameNote =
            "Fortify Your Base already sells these at the hardware stores.";

        /// <summary>Draws the placement hint, then the hint for holding a placed item.</summary>
        public static void DrawHint()
        {
            // Hints are drawn only in game, and any drawing exception is swallowed.
            if (!Ok || !FortifyApi.InGame) return;
            try
            {
                FortifyApi.Hint(Placement.Hint);
                PickupHold.Draw();
            }
            catch { }
        }
    }
}
