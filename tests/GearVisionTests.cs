/*
 * Drives the GEARVISION mod end to end through GameHost: each test spawns or builds objects, grabs
 * and releases them with either hand, advances time with Wait, presses BoneMenu items and
 * controller buttons, then reads the hologram panel's text line by line or whether it is shown.
 * Every test starts from a fresh GameHost over its own preferences file. Persistence is checked by
 * calling MelonPreferences.Save and building a new GameHost over the same path. The expected text
 * and poses here fix the weapon kinds, the mass and impact figures, tags, favorites, panel
 * placement, fading and which object the mod inspects.
 */
using System;
using System.IO;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using WeaponInspector.Example;
using Xunit;

// The host's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeaponInspector.Tests
{
    public class GearVisionTests : IDisposable
    {
        private const string Tags = "GEARVISION/Favorites & Tags/";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp folder and no
        /// saved preferences leak between tests; Dispose deletes it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "gearvision-" + Guid.NewGuid().ToString("N"));
        private readonly string preferencesPath;
        private GameHost host;

        public GearVisionTests()
        {
            preferencesPath = Path.Combine(folder, "UserData", "MelonPreferences.cfg");
            host = new GameHost(preferencesPath);
        }

        public void Dispose()
        {
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// Trims a trailing '\r' so that "PISTOL\r\nFIREARM" and "PISTOL\nFIREARM" both give the
        /// lines PISTOL and FIREARM.
        /// </summary>
        private string[] Lines => host.PanelText.text.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();

        /// <summary>
        /// The one-second Wait outlasts the scan animation, which still shows SCANNING... at the
        /// grab and shows results by 0.75 s.
        /// </summary>
        private string[] Scan(string name, float mass, float speed, bool gun = false, int ammo = 0)
        {
            host.Spawn(name, mass, speed, gun, ammo);
            host.Grab(false, name);
            host.Wait(1f);
            return Lines;
        }

        /// <summary>
        /// Same as Scan, for an object hierarchy the test built itself rather than one spawned by
        /// the host.
        /// </summary>
        private string[] ScanObject(GameObject grabbed)
        {
            host.Grab(false, grabbed);
            host.Wait(1f);
            return Lines;
        }

        /// <summary>
        /// With worldPositionStays false, the child keeps a zero local pose and so sits exactly at
        /// its parent's position and rotation.
        /// </summary>
        private static GameObject Under(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.True((expected - actual).magnitude < 0.001f, "expected " + expected + ", got " + actual);
        }

        /// <summary>
        /// Gives the rotation of to in from's frame, which stays constant while to follows from
        /// rigidly.
        /// </summary>
        private static Quaternion RelativeRotation(GameObject from, GameObject to)
        {
            return Quaternion.Inverse(from.transform.rotation) * to.transform.rotation;
        }

        [Fact]
        public void LoadCreatesOneMenuPageWithItsPagesAndLogs()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // The stub logger writes to Console, so the load message is captured here; the finally
            // restores the console even if construction throws.
            Console.SetOut(output);
            try
            {
                host = new GameHost(preferencesPath);
            }
            finally
            {
                Console.SetOut(console);
            }

            // The constructor already built one host, so a single child shows that building a host
            // again leaves one GEARVISION page, not two.
            Page menu = Assert.Single(Page.Root.Children);
            Assert.Equal("GEARVISION", menu.Name);
            Assert.Equal(new[] { "Controls", "Hologram", "Favorites & Tags", "Offset", "Text Color", "Information" }, menu.Children.Select(page => page.Name));
            Assert.Contains("[GEARVISION] GEARVISION 0.5.0 loaded.", output.ToString());
        }

        [Fact]
        public void GrabInspectsTheWeaponRootByKind()
        {
            host.Spawn("Feather", 0f, 0f, false, 0);
            host.Grab(false, "Feather");
            // An object with zero mass and zero speed gives no panel at all.
            Assert.Null(host.Panel);

            GameObject thing = host.Spawn("Thing(Clone)", 1f, 0f, true, 12);
            Under(thing, "Slide").AddComponent<Rigidbody>().mass = 0.5f;
            host.Grab(false, "Thing(Clone)");
            host.Wait(1f);
            // The 1 kg root plus the 0.5 kg body on its child Slide gives 1.50 kg, so mass is
            // summed under the root; the name loses "(Clone)" and is upper-cased.
            Assert.Equal(new[] { "THING", "FIREARM", "", "Mass: 1.50 kg", "Speed: 0.0 m/s", "ammoCount: 12" }, Lines);

            // Spawned without a Gun component, Rifle still reads FIREARM, so the kind does not
            // come from the component alone.
            Assert.Equal("FIREARM", Scan("Rifle", 3f, 0f)[1]);
            // Impact is half mass times speed squared: 0.5 × 0.4 × 3² = 1.8 J.
            Assert.Equal(new[] { "KNIFE", "MELEE", "", "Mass: 0.40 kg", "Speed: 3.0 m/s", "Impact: 1.8 J" }, Scan("Knife", 0.4f, 3f));
            Assert.Equal("UNKNOWN", Scan("Crate", 2f, 0f)[1]);
        }

        [Fact]
        public void PanelScansStandsAtTheOffsetFacesTheHeadAndFades()
        {
            GameObject pistol = host.Spawn("Pistol", 1f, 0f, true, 12);
            pistol.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
            host.Grab(false, "Pistol");
            Assert.Equal("SCANNING...", host.PanelText.text);

            host.Wait(0.75f);
            Assert.Equal("PISTOL", Lines[0]);
            Vector3 position = host.Panel.transform.position;
            // The offset (0.12, 0.08, 0.04) is in the pistol's local space, which the 30° turn
            // checks.
            AssertNear(pistol.transform.TransformPoint(new Vector3(0.12f, 0.08f, 0.04f)), position);
            Vector3 facing = host.Panel.transform.TransformPoint(new Vector3(0f, 0f, 1f)) - position;
            // The panel's local +z points from the head toward the panel.
            AssertNear((position - Player.Head.position).normalized, facing);

            // At 3.25 s after the grab the panel is still shown; by 3.55 s it has faded out.
            host.Wait(2.5f);
            Assert.True(host.PanelShown);
            host.Wait(0.3f);
            Assert.False(host.PanelShown);
        }

        [Fact]
        public void ReleasingBothHandsFadesThePanelOrHidesItAtOnceWithoutFade()
        {
            Scan("Pistol", 1f, 0f, true, 12);
            // A second hand on the same weapon keeps the panel shown after the first hand lets go.
            host.Grab(true, "Pistol");
            host.Release(false);
            host.Wait(0.5f);
            Assert.True(host.PanelShown);

            // Releasing the last hand starts a fade: the panel is still shown at once and gone
            // within 0.5 s.
            host.Release(true);
            Assert.True(host.PanelShown);
            host.Wait(0.5f);
            Assert.False(host.PanelShown);

            // One press toggles Fade Out from its starting value, after which the panel is hidden
            // at the moment of release.
            host.PressMenu("GEARVISION/Fade Out", true);
            host.Grab(false, "Pistol");
            host.Wait(1f);
            host.Release(false);
            Assert.False(host.PanelShown);
        }

        [Fact]
        public void SupportHandButtonTogglesThePanelWhenBothHandsHoldOneWeapon()
        {
            // With Two-Hand Info Toggle on, the panel hides on its usual schedule even while both
            // hands hold the rifle.
            host.PressMenu("GEARVISION/Controls/Two-Hand Info Toggle", true);
            Scan("Rifle", 3f, 0f, true, 30);
            host.Grab(true, "Rifle");
            host.Wait(4f);
            Assert.False(host.PanelShown);

            // Only the button passed true toggles; once shown, the panel stays past 5 s until
            // pressed again.
            host.Press(false);
            Assert.False(host.PanelShown);
            host.Press(true);
            Assert.True(host.PanelShown);
            host.Wait(5f);
            Assert.True(host.PanelShown);
            host.Press(true);
            Assert.False(host.PanelShown);
        }

        [Fact]
        public void FavoriteMarkIsSavedShownHiddenAndCleared()
        {
            Scan("Pistol", 1f, 0f, true, 12);
            // Waits until the panel has hidden before marking the held pistol.
            host.Wait(5f);
            Assert.False(host.PanelShown);
            host.PressMenu(Tags + "Toggle Favorite Held", true);
            host.Release(false);
            // Pressed again with nothing held, the toggle does not unmark the pistol: the next
            // grab still shows the mark.
            host.PressMenu(Tags + "Toggle Favorite Held", true);
            host.Grab(false, "Pistol");
            host.Wait(1f);
            Assert.Equal("[ FAVORITE ]", Lines[0]);

            MelonPreferences.Save();
            host = new GameHost(preferencesPath);
            Assert.Equal("[ FAVORITE ]", Scan("Pistol", 1f, 0f, true, 12)[0]);

            // Turning Show Favorite off puts the name back on the first line; after turning it on
            // again, Clear All Favorites removes the mark.
            host.PressMenu(Tags + "Show Favorite", true);
            Assert.Equal("PISTOL", Lines[0]);
            host.PressMenu(Tags + "Show Favorite", true);
            host.PressMenu(Tags + "Clear All Favorites", true);
            Assert.Equal("PISTOL", Lines[0]);
        }

        [Fact]
        public void TagIsSavedShownAndCleared()
        {
            Scan("Minigun", 9f, 0f, true, 200);
            // The tag line appears at once, without a new grab.
            host.PressMenu(Tags + "Tag: Heavy", true);
            Assert.Contains("TAG: HEAVY", Lines);

            MelonPreferences.Save();
            host = new GameHost(preferencesPath);
            Assert.Contains("TAG: HEAVY", Scan("Minigun", 9f, 0f, true, 200));

            host.PressMenu(Tags + "Clear Held Tag", true);
            Assert.DoesNotContain("TAG: HEAVY", Lines);
        }

        [Fact]
        public void EnabledOffHidesThePanelAndIgnoresGrabs()
        {
            Scan("Pistol", 1f, 0f, true, 12);
            // Turning Enabled off hides the current panel and ignores later grabs with either
            // hand.
            host.PressMenu("GEARVISION/Enabled", true);
            Assert.False(host.PanelShown);

            host.Spawn("Knife", 0.4f, 3f, false, 0);
            host.Grab(true, "Knife");
            Assert.False(host.PanelShown);
        }

        [Fact]
        public void InformationAndScanSettingsChangeTheText()
        {
            Scan("Pistol", 1f, 0f, true, 12);
            host.PressMenu("GEARVISION/Information/Show Components", true);
            // Show Components appends a COMPONENTS section that lists the component types one per
            // line, in this order.
            Assert.Equal(new[] { "COMPONENTS", "Transform", "Rigidbody", "Gun", "Magazine" }, Lines.SkipWhile(line => line != "COMPONENTS"));

            // With Scan Animation off, results appear at the grab with no Wait.
            host.PressMenu("GEARVISION/Hologram/Scan Animation", true);
            host.Spawn("Knife", 0.4f, 3f, false, 0);
            host.Grab(false, "Knife");
            Assert.Equal("KNIFE", Lines[0]);
        }

        [Fact]
        public void TextColorAndPanelLockChangeThePanel()
        {
            GameObject pistol = host.Spawn("Pistol", 1f, 0f, true, 12);
            host.Grab(false, "Pistol");
            host.Wait(1f);
            host.PressMenu("GEARVISION/Text Color/Red", true);
            // Red sets the red channel of the text color to 0.30, checked to three decimals.
            Assert.Equal(0.30f, host.PanelText.color.r, 3);

            // With Panel Lock on, the panel keeps its rotation relative to the pistol after the
            // pistol turns 90°, within 0.001 per component.
            host.PressMenu("GEARVISION/Hologram/Panel Lock", true);
            Quaternion locked = RelativeRotation(pistol, host.Panel);
            pistol.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            host.Wait(0.1f);
            Quaternion turned = RelativeRotation(pistol, host.Panel);
            Assert.Equal(new[] { locked.x, locked.y, locked.z, locked.w }, new[] { turned.x, turned.y, turned.z, turned.w }, (a, b) => Math.Abs(a - b) < 0.001f);
        }

        [Fact]
        public void SavedTagsSkipBadTokensAndLoadTheGoodOnes()
        {
            // A token is the name's UTF-8 bytes in Base64 followed by a colon and a number.
            string Encode(string name) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(name));
            Directory.CreateDirectory(Path.GetDirectoryName(preferencesPath));
            File.WriteAllText(preferencesPath, "[GEARVISION]\nTags = garbage," + Encode("Rifle") + ":7," + Encode("Rifle") + ":x," + Encode("Pistol") + ":5\n");
            host = new GameHost(preferencesPath);

            // The test expects neither Rifle token to give a tag line, the token with no colon to
            // be skipped, and the Pistol token with 5 to show TAG: HEAVY.
            Assert.DoesNotContain(Scan("Rifle", 3f, 0f), line => line.StartsWith("TAG"));
            Assert.Contains("TAG: HEAVY", Scan("Pistol", 1f, 0f, true, 12));
        }

        [Fact]
        public void WeaponRootIsTheNearestGunElseTheFirstBodyUpElseTheGrabbedObject()
        {
            var gunTop = new GameObject("Top");
            gunTop.AddComponent<Gun>();
            GameObject frame = Under(gunTop, "Frame");
            frame.AddComponent<Rigidbody>();
            // The Gun on Top, two parents up, wins over the nearer body on Frame.
            Assert.Equal("TOP", ScanObject(Under(frame, "Handle"))[0]);

            var crate = new GameObject("Crate");
            crate.AddComponent<Rigidbody>();
            GameObject lid = Under(crate, "Lid");
            lid.AddComponent<Rigidbody>();
            // With no Gun, the first body going up, on Lid, wins over the one on Crate.
            Assert.Equal("LID", ScanObject(Under(lid, "Knob"))[0]);

            var far = new GameObject("Far");
            far.AddComponent<Gun>();
            for (int i = 0; i < 9; i++)
                far = Under(far, "Link");
            GameObject handle = Under(far, "Handle");
            Under(handle, "Weight").AddComponent<Rigidbody>();
            // Far's Gun is ten parents above Handle and is not taken, and the body on Weight lies
            // below Handle, so Handle itself is inspected.
            Assert.Equal("HANDLE", ScanObject(handle)[0]);
        }
    }
}
