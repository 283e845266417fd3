// Plays BONELAB's and MelonLoader's part with the stand-ins in stubs/ and runs the real mod,
// one command a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.XR;

namespace WeaponInspector.Example
{
    // The game's content: a magazine whose public ammo count the mod reads as a stat.
    public class Magazine : Component
    {
        /// <summary>
        /// Spawn adds a Magazine only when the spawn command names a gun, so a plain object has no
        /// ammo count at all.
        /// </summary>
        public int ammoCount;
    }

    /// <summary>
    /// Drives the mod as the game would: the constructor fires the start-up hooks once, each
    /// command changes the hands or the controllers, and time passes only in Wait, which calls
    /// Mod.OnUpdate once per simulated frame. All of it goes through static state: Hooking, Player,
    /// Time and the KeptOnLoad list.
    /// </summary>
    public class GameHost
    {
        public const string Usage = "commands: spawn NAME MASS SPEED [gun [AMMO]] | grab left|right NAME | release left|right"
            + " | press left|right | menu PAGE/.../ELEMENT [+|-] | wait SECONDS | show | quit";

        /// <summary>
        /// A fixed 60 frames a second, so Wait(0.5) runs 30 updates.
        /// </summary>
        private const float FrameTime = 1f / 60f;
        /// <summary>
        /// Maps a weapon name, in any letter case, to its child "Grip" object, which is what Grab
        /// hands to the mod. Spawning the same name again replaces the entry, and the earlier
        /// object stays where it was.
        /// </summary>
        private readonly Dictionary<string, GameObject> grips = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

        // A fresh start of the game: the player, MelonLoader with the mod, then a level.
        public GameHost(string preferencesPath)
        {
            // Time, KeptOnLoad and the hooks are static, so they are cleared first. Without this,
            // a second GameHost in the same process would find the old panel and would still fire
            // handlers from the earlier mod instance.
            Time.unscaledTime = 0f;
            UnityEngine.Object.KeptOnLoad.Clear();
            Hooking.OnGrabObject = null;
            Hooking.OnReleaseObject = null;
            Hooking.OnUIRigCreated = null;
            Hooking.OnLevelLoaded = null;

            Player.Head = new GameObject("Head").transform;
            // The head sits 1.6 units up at the origin, and Spawn places weapons at (0, 1.3, 0.4),
            // which is below and in front of it.
            Player.Head.position = new Vector3(0f, 1.6f, 0f);
            Player.LeftHand = new GameObject("LeftHand").AddComponent<Hand>();
            Player.RightHand = new GameObject("RightHand").AddComponent<Hand>();
            InputDevices.Connect(XRNode.LeftHand);
            InputDevices.Connect(XRNode.RightHand);

            // Main saves the preferences back on exit through MelonPreferences.Save.
            MelonPreferences.Load(preferencesPath);
            // The mod class is found the way MelonLoader finds it, through the assembly's
            // MelonInfo attribute, and is created with its parameterless constructor.
            MelonInfoAttribute info = typeof(WeaponInspectorMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            Mod.OnInitializeMelon();

            // The root page has to exist before OnUIRigCreated fires, so a handler that builds
            // BoneMenu pages has somewhere to add them. The level-loaded hook fires after that.
            Page.Root = new Page("Root", new Color(1f, 1f, 1f));
            Hooking.OnUIRigCreated?.Invoke();
            Hooking.OnLevelLoaded?.Invoke(new LevelInfo());
        }

        public MelonMod Mod { get; }

        /// <summary>
        /// This is null until the mod passes an object with this name to DontDestroyOnLoad.
        /// </summary>
        public GameObject Panel => (GameObject)UnityEngine.Object.KeptOnLoad.Find(kept => kept.name == "GEARVISION_UI");

        /// <summary>
        /// Takes the first TextMesh anywhere under the panel, inactive parts included.
        /// </summary>
        public TextMesh PanelText => Panel == null ? null : ((TextMesh[])Panel.GetComponentsInChildren<TextMesh>(true))[0];

        public bool PanelShown => Panel != null && Panel.activeSelf;

        public GameObject Spawn(string name, float mass, float speed, bool gun, int ammo)
        {
            var root = new GameObject(name);
            root.transform.position = new Vector3(0f, 1.3f, 0.4f);
            Rigidbody body = root.AddComponent<Rigidbody>();
            body.mass = mass;
            // The speed becomes the velocity along +z.
            body.velocity = new Vector3(0f, 0f, speed);

            if (gun)
            {
                root.AddComponent<Gun>();
                root.AddComponent<Magazine>().ammoCount = ammo;
            }

            var grip = new GameObject("Grip");
            // Passing false keeps the local position at zero, so the grip sits exactly on the
            // root.
            grip.transform.SetParent(root.transform, false);
            grips[name] = grip;
            return root;
        }

        /// <summary>
        /// An unknown name throws here, which is why Run checks grips.ContainsKey first.
        /// </summary>
        public void Grab(bool left, string weaponName) => Grab(left, grips[weaponName]);

        public void Grab(bool left, GameObject grabbed)
        {
            Hand hand = left ? Player.LeftHand : Player.RightHand;
            // The hand is filled before the hook fires, so Player.GetObjectInHand returns the grip
            // while the handler runs.
            hand.heldObject = grabbed;
            Hooking.OnGrabObject?.Invoke(grabbed, hand);
        }

        public void Release(bool left)
        {
            Hand hand = left ? Player.LeftHand : Player.RightHand;
            // The hand is emptied before the hook fires, so the handler already sees an empty
            // hand.
            hand.heldObject = null;
            Hooking.OnReleaseObject?.Invoke(hand);
        }

        // The secondary button is down for one frame, then up for one.
        public void Press(bool left)
        {
            InputDevice controller = InputDevices.GetDeviceAtXRNode(left ? XRNode.LeftHand : XRNode.RightHand);
            controller.SetFeatureValue(CommonUsages.secondaryButton, true);
            // Wait(FrameTime) runs exactly one update, so the mod gets one update with the button
            // down and one with it up.
            Wait(FrameTime);
            controller.SetFeatureValue(CommonUsages.secondaryButton, false);
            Wait(FrameTime);
        }

        // Presses the element at PAGE/.../ELEMENT under the root page; null when there is none.
        public string PressMenu(string path, bool up)
        {
            // Every name except the last is a child page walked down from the root. For example,
            // "A/B/X" presses element X on page B under page A. A path with no slash presses an
            // element on the root page itself.
            string[] names = path.Split('/');
            Page page = Page.Root;

            // A missing page leaves page null and ends the walk early.
            for (int i = 0; i < names.Length - 1 && page != null; i++)
                page = page.GetChildPage(names[i]);

            Element element = page?.Elements.Find(candidate => candidate.Name == names[names.Length - 1]);
            if (element == null)
                return null;

            // A BoolElement flips whatever the value of up is. Only number elements step up or
            // down.
            element.Press(up);

            switch (element)
            {
                case BoolElement toggle:
                    return toggle.Value ? "on" : "off";
                case NumberElement<float> number:
                    // A float is shown with at most three decimals, so 0.25 prints as "0.25" and 1
                    // prints as "1".
                    return number.Value.ToString("0.###", CultureInfo.InvariantCulture);
                case NumberElement<int> number:
                    return number.Value.ToString(CultureInfo.InvariantCulture);
                default:
                    return "pressed";
            }
        }

        public void Wait(float seconds)
        {
            // The time is rounded to whole frames but never fewer than one. So 0.001, 0 or a
            // negative time still runs a single update.
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameTime));

            for (int i = 0; i < frames; i++)
            {
                // Each frame's time is set before OnUpdate runs, so the mod reads this frame's
                // delta and a clock that grows by one frame each step.
                Time.unscaledDeltaTime = FrameTime;
                Time.unscaledTime += FrameTime;
                Mod.OnUpdate();
            }
        }

        public void Show()
        {
            if (Panel == null)
            {
                Console.WriteLine("panel: not made yet");
                return;
            }

            Console.WriteLine("panel: " + (PanelShown ? "shown" : "hidden"));
            foreach (string line in PanelText.text.Split('\n'))
                Console.WriteLine("  | " + line);

            // The panel must hold a part named GEARVISION_CircleDeck and carry an AudioSource,
            // since both are read here without a null check.
            bool deckShown = Array.Find<Transform>(Panel.GetComponentsInChildren<Transform>(true), part => part.gameObject.name == "GEARVISION_CircleDeck").gameObject.activeSelf;
            Console.WriteLine("position: " + Panel.transform.position);
            Console.WriteLine("text alpha: " + PanelText.color.a.ToString("0.00", CultureInfo.InvariantCulture));
            Console.WriteLine("circle deck: " + (deckShown ? "shown" : "hidden"));
            Console.WriteLine("scan sounds: " + Panel.GetComponent<AudioSource>().oneShotsPlayed);
        }

        // Runs one command line; false when it is not a command.
        public bool Run(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0] : "";
            // Only the exact word "left" picks the left hand, and "right" is needed for side to be
            // true. Any other word makes grab, release and press fall through to the usage text.
            bool left = words.Length > 1 && words[1] == "left";
            bool side = words.Length > 1 && (left || words[1] == "right");

            int ammo = 0;
            // Numbers parse with the invariant culture, so a decimal point is needed. Ammo is
            // parsed only when there is a sixth word, so "spawn Pistol 1.2 3 gun 15" gives 15
            // rounds and "spawn Pistol 1.2 3 gun" gives 0.
            if (command == "spawn" && words.Length >= 4 && float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float mass)
                && float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float speed)
                && (words.Length < 6 || int.TryParse(words[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out ammo)))
            {
                Spawn(words[1], mass, speed, words.Length > 4 && words[4] == "gun", ammo);
            }
            else if (command == "grab" && side && words.Length == 3 && grips.ContainsKey(words[2]))
                Grab(left, words[2]);
            else if (command == "release" && side)
                Release(left);
            else if (command == "press" && side)
                Press(left);
            else if (command == "menu" && words.Length > 1)
            {
                // The path comes from the raw line after "menu ", so page and element names can
                // contain spaces. A trailing " -" steps down, and a trailing " +" or no sign steps
                // up. For example, "menu Settings/Scale -" presses Scale downward.
                string path = line.Trim().Substring(5).Trim();
                bool up = !path.EndsWith(" -");
                if (path.EndsWith(" +") || path.EndsWith(" -"))
                    path = path.Substring(0, path.Length - 2).TrimEnd();

                Console.WriteLine(path + ": " + (PressMenu(path, up) ?? "no such element"));
            }
            else if (command == "wait" && words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                Wait(seconds);
            else if (command == "show")
                Show();
            else
                return false;

            // Every recognised command returns true, even one that changed nothing, such as
            // releasing an empty hand.
            return true;
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // The path is relative to the working directory.
            var host = new GameHost(Path.Combine("UserData", "MelonPreferences.cfg"));
            string line;

            // Input ends at end of file or at a "quit" line. Blank lines are skipped without being
            // echoed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim().Length == 0)
                    continue;

                Console.WriteLine("> " + line.Trim());
                if (!host.Run(line))
                    Console.WriteLine(GameHost.Usage);
            }

            // Reached after both quit and end of input, so the preferences are saved either way.
            MelonPreferences.Save();
        }
    }
}
