// In-process tests of the mod's own drawing code (label redraw, hints) and of another mod's call
// (a product look registered with S1API). They share the engine's and the mod's statics, so the
// test classes don't run in parallel.
using System;
using System.Collections;
using System.Linq;
using BrandItMod;
using ElleFen;
using S1API.Products;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrandIt.Tests
{
    /// <summary>
    /// These tests call the mod's statics directly in-process, and the assembly-wide attribute
    /// stops them running alongside other test classes.
    /// </summary>
    public class LabelAndHintTests
    {
        [Fact]
        public void TheRedrawPaintsEachDesignsShapeAndColoursWhereTheDesignPutsThem()
        {
            // The pixels are cloned so the first design's result survives the second SetDesign.
            byte[] Draw(Design design) { Brand.SetDesign(design); return (byte[])Brand.Pixels.Clone(); }
            byte[] round = Draw(new Design { Shape = 0, Bg = 6, Ring = 6 });      // Round, Red
            byte[] square = Draw(new Design { Shape = 1, Bg = 15, Ring = 9 });    // Square, Blue ringed Yellow
            // (x, y) on the label from -1 to 1, y down; pixels are RGBA, top row first
            void Is(byte[] pixels, float x, float y, int colour, int alpha)
            {
                // The label's -1 to 1 range is mapped to a pixel row and column, then multiplied
                // by 4 bytes for RGBA. At y = 0.65 the row is (int)(0.825 × TexSize), and at x = 0
                // the column is TexSize / 2.
                int at = ((int)((y + 1f) * 0.5f * Brand.TexSize) * Brand.TexSize + (int)((x + 1f) * 0.5f * Brand.TexSize)) * 4;
                Assert.Equal(alpha, pixels[at + 3]);
                // A transparent pixel's colour is not checked.
                if (alpha == 0) return;
                Rgb expected = Palette.Of(colour);
                // Palette channels from 0 to 1 are scaled to 0 to 255 and rounded before they are
                // compared with the bytes.
                Assert.Equal(new[] { expected.R, expected.G, expected.B }.Select(value => (int)Math.Round(value * 255f)), new int[] { pixels[at], pixels[at + 1], pixels[at + 2] });
            }
            Is(round, 0f, 0.65f, 6, 255);      // below the name: the background
            Is(square, 0f, 0.65f, 15, 255);
            Is(round, 0.85f, 0.85f, 0, 0);     // a corner: outside the round label, on the square one's ring
            Is(square, 0.85f, 0.85f, 9, 255);
        }

        /// <summary>
        /// Runs the draw inside one frame stepped at 1/30 s. It keeps only the filled entries
        /// without text, which gives one background rect per hint.
        /// </summary>
        static Rect[] Hints(Action draw)
        {
            Engine.Step(1f / 30f);
            Engine.BeginGui();
            draw();
            var drawn = Engine.EndGui();
            Engine.EndFrame();
            return drawn.Where(entry => string.IsNullOrEmpty(entry.Text) && entry.FillColor != null).Select(entry => entry.Rect).ToArray();
        }

        [Fact]
        public void HintsInOneFrameStackWithoutOverlapAndNoneShowsWhileAMenuFreesTheCursor()
        {
            // A locked, hidden cursor counts as being in game, where hints are shown.
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;   // in game
            Rect[] two = Hints(() => { FortifyApi.Hint("[E] Brand Studio"); FortifyApi.Hint("Doesn't fit here\n(hold Left Alt to fit it in closer)"); });
            Assert.Equal(2, two.Length);
            // The two rects may stack in either order, as long as they do not overlap.
            Assert.True(two[1].yMax <= two[0].yMin || two[0].yMax <= two[1].yMin);
            Assert.Equal(two[0], Hints(() => FortifyApi.Hint("[E] Brand Studio")).Single());   // each frame starts afresh
            FortifyApi.OpenMenu("test");
            // The finally block closes the menu even if the assert fails, so later tests do not
            // start with a menu open.
            try { Assert.Empty(Hints(() => FortifyApi.Hint("[E] Brand Studio"))); }
            finally { FortifyApi.CloseMenu("test"); }
        }

        static object Look(string dictionary, string product, string pack)
        {
            // The registry keeps its dictionaries in private static fields, so they are read by
            // reflection.
            var registrations = (IDictionary)typeof(ProductPackagingContentProfileRegistry).GetField(dictionary, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            static object Get(object from, string name) => from.GetType().GetProperty(name).GetValue(from);
            foreach (object registration in registrations.Values)
                if ((string)Get(Get(registration, "Key"), "ProductId") == product && (string)Get(Get(registration, "Key"), "PackagingId") == pack) return Get(registration, "Profile");
            return null;
        }

        [Fact]
        public void AnotherModsProductLookForAPlainPackShowsInItsBrandedTwinAndNamesFollowTheBrand()
        {
            World.Boot();
            Packs.TryMake();
            var jar = new ProductPackagingContentProfile { Name = "jar look" };
            var bag = new ProductPackagingContentProfile { Name = "bag look" };
            var own = new ProductPackagingContentProfile { Name = "own branded look" };
            // The look is registered under "Jar" with a capital letter, yet it is found under
            // "wsb_jar" below.
            ProductPackagingContentProfileRegistry.Register("othermod", "ogkush", "Jar", jar);
            ProductPackagingContentProfileRegistry.RegisterForProductKind("othermod", "weed", "baggie", bag);
            ProductPackagingContentProfileRegistry.Register("othermod", "greencrack", "jar", jar);
            // The greencrack twin already has its own look, which must survive the copy from
            // "jar".
            ProductPackagingContentProfileRegistry.Register("othermod", "greencrack", "wsb_jar", own);
            ProductPackagingContentProfileRegistry.Register("othermod", "ogkush", "vial", jar);
            Engine.Step(2.1f);   // the pack pass runs at most every two seconds
            Packs.Update();
            Engine.EndFrame();
            Assert.Same(jar, Look("Registrations", "ogkush", "wsb_jar"));
            Assert.Same(bag, Look("KindRegistrations", "weed", "wsb_baggie"));
            Assert.Same(own, Look("Registrations", "greencrack", "wsb_jar"));   // a twin's own look stays
            // The vial registration produces no wsb_vial look.
            Assert.Null(Look("Registrations", "ogkush", "wsb_vial"));

            Assert.Equal("Branded Jar", Packs.OfPlain("jar").Def.Name);
            Brand.SetDesign(new Design { Name = "Acme" });
            // Once the design has a name, the branded pack is named after it instead of "Branded".
            Assert.Equal("Acme Jar", Packs.OfPlain("jar").Def.Name);
        }
    }
}
