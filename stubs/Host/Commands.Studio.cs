// The host's commands for driving and reading an on-screen menu such as the brand studio: click the
// control the last GUI pass drew with a text, read the colour it showed at a point, print the sounds
// played, the game's input state and a value of the per-save store (as another mod reads it through
// FortifyApi.GetData), and change the cash on hand (as the game's own console does). README lists them.
using System;
using System.Globalization;
using System.Linq;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Money;
using Il2CppScheduleOne.PlayerScripts;
using StandIn;
using UnityEngine;

namespace Host
{
    public static partial class Program
    {
        static partial void RegisterStudio()
        {
            On("clickon", a => ClickOn(string.Join(" ", a)));
            On("pixel", a => Pixel(F(a[0]), F(a[1])));
            On("input", a => Console.WriteLine("Input: typing " + (GameInput.IsTyping ? "on" : "off") + ", menus open: " + (PlayerCamera.Instance.ActiveUIElementCount == 0 ? "none" : string.Join(", ", PlayerCamera.Instance.ActiveUIElements))
                + ", cursor " + (Cursor.lockState == CursorLockMode.Locked ? "locked" : "free") + ", look " + (PlayerCamera.Instance.CanLook ? "on" : "off") + ", move " + (PlayerMovement.Instance.CanMove ? "on" : "off")));
            On("store", a => Console.WriteLine("Store " + a[0] + ": " + (ElleFen.FortifyApi.GetData(a[0]) ?? "(none)")));
            On("sounds", a => { foreach (PlayedSound p in Engine.Sounds) Console.WriteLine("Sound: " + p.Clip + " at " + p.Position + " volume " + p.Volume.ToString(CultureInfo.InvariantCulture)); Engine.ClearSounds(); });
            On("changecash", a => { MoneyManager.Instance.ChangeCashBalance(F(a[0]), false); Console.WriteLine("Cash: $" + World.Cash.ToString("0.##", CultureInfo.InvariantCulture)); });
        }

        /// <summary>Clicks the centre of the first label drawn with that text (else the first whose text starts with it).</summary>
        static void ClickOn(string text)
        {
            GuiEntry e = Engine.LastGui.FirstOrDefault(g => g.Text == text) ?? Engine.LastGui.FirstOrDefault(g => text.Length > 0 && g.Text.StartsWith(text, StringComparison.Ordinal));
            if (e == null) { Console.WriteLine("Not on screen: " + text); return; }
            Engine.MouseToGui(e.Rect.center.x, e.Rect.center.y);
            Engine.Click(0);
            Console.WriteLine("Clicked \"" + e.Text + "\" at (" + e.Rect.center.x + ", " + e.Rect.center.y + ")");
        }

        /// <summary>The colour at a GUI point: the topmost drawn texture there that isn't see-through.</summary>
        static void Pixel(float x, float y)
        {
            foreach (GuiEntry e in Engine.LastGui.Reverse())
            {
                if (!(e.Texture is Texture2D t) || t == null || !t.isReadable || !e.Rect.Contains(new Vector2(x, y))) continue;
                Color c = t.GetPixel((int)((x - e.Rect.x) / e.Rect.width * t.width), (int)((e.Rect.yMax - y) / e.Rect.height * t.height));
                if (c.a < 0.5f) continue;
                Console.WriteLine("Pixel at (" + x + ", " + y + "): " + (int)Math.Round(c.r * 255) + " " + (int)Math.Round(c.g * 255) + " " + (int)Math.Round(c.b * 255)
                    + (string.IsNullOrEmpty(t.name) ? "" : " in '" + t.name + "'"));
                return;
            }
            Console.WriteLine("Pixel at (" + x + ", " + y + "): nothing");
        }
    }
}
