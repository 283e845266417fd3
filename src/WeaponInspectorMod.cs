/*
 * Shows a floating hologram panel beside objects the player grabs, listing name, kind, mass,
 * speed, energy and a few stats read by reflection. BoneLib grab and release hooks pass the object
 * to InspectWeapon, which builds a WeaponInfo; ShowInspector turns it into text on a panel that is
 * built once and kept across levels. OnUpdate then moves, rotates, animates and fades that panel
 * each frame until HideInspector clears the shared state. Settings are MelonPreferences entries
 * edited through a BoneMenu page tree, and favorites and tags are kept per cleaned item name and
 * saved into two string preferences. A two-hand mode lets the support hand's secondary button pin
 * the panel open while both hands hold the same item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using Hand = Il2CppSLZ.Marrow.Hand;
using InputDevice = UnityEngine.XR.InputDevice;
using InputDevices = UnityEngine.XR.InputDevices;
using XRNode = UnityEngine.XR.XRNode;
using CommonUsages = UnityEngine.XR.CommonUsages;

[assembly: MelonInfo(typeof(WeaponInspector.WeaponInspectorMod), "GEARVISION", "0.5.0", "GEARVISION")]

namespace WeaponInspector
{
    /// <summary>
    /// MelonLoader runs one instance of this mod. The hook handlers, menu callbacks and per-frame
    /// update all read and write the same fields below, so clearing a field in one path, such as
    /// currentTarget, changes what the others do on the next frame.
    /// </summary>
    public class WeaponInspectorMod : MelonMod
    {
        /// <summary>
        /// Chosen in InspectWeapon, where Firearm takes precedence over Melee. The panel shows the
        /// member name in upper case, so renaming a member changes the displayed text.
        /// </summary>
        private enum WeaponKind { Firearm, Melee, Unknown }
        /// <summary>
        /// Saved to the Tags preference as its integer value, so member order is part of the save
        /// format. None (0) is never stored, and LoadTags accepts only values 1 through
        /// Experimental.
        /// </summary>
        private enum GearTag { None, Sidearm, Primary, Melee, Utility, Heavy, Experimental }

        /// <summary>
        /// Snapshot taken once when the panel is shown and never refreshed, so Speed and Impact
        /// describe the moment of the grab or toggle.
        /// </summary>
        private class WeaponInfo
        {
            /// <summary>
            /// Root object that the panel follows. It is also compared against trackedTwoHandWeapon
            /// to tell whether a grab belongs to the same item.
            /// </summary>
            public GameObject Anchor;
            /// <summary>
            /// Cleaned object name. It is also the key for favorites and tags, so every copy with
            /// the same cleaned name shares them.
            /// </summary>
            public string Name;
            public WeaponKind Kind;
            public float Mass;
            public float Speed;
            /// <summary>
            /// Kinetic energy, 0.5 * Mass * Speed². For example, 2 kg moving at 3 m/s gives 0.5 * 2
            /// * 9 = 9 J.
            /// </summary>
            public float Impact;
            /// <summary>
            /// Capped at 5 reflected stat lines; Components holds at most 8 distinct component type
            /// names.
            /// </summary>
            public List<string> ExtraStats = new List<string>();
            public List<string> Components = new List<string>();
        }

        private GameObject inspectorRoot;
        private TextMesh inspectorText;
        private TextMesh hologramGlowText;
        /// <summary>
        /// Object the panel follows. When it is null or its Unity object has been destroyed,
        /// UpdateInspector hides the panel.
        /// </summary>
        private GameObject currentTarget;
        private WeaponInfo currentWeaponInfo;
        /// <summary>
        /// Target of the favorite and tag menu buttons. Hiding does not clear it; only releasing
        /// both hands does, so the buttons still act on an item whose panel has already faded.
        /// </summary>
        private string currentWeaponName;
        /// <summary>
        /// Unscaled time at which the timed fade starts. Setting it to the current time starts the
        /// fade at once.
        /// </summary>
        private float showUntil;
        private float currentAlpha;
        /// <summary>
        /// True from ShowInspector until an immediate hide, including while the panel fades out.
        /// </summary>
        private bool visible;
        /// <summary>
        /// Set while the panel was opened by the two-hand button. It holds alpha at 1 and keeps the
        /// timer from fading the panel.
        /// </summary>
        private bool manualInfoVisible;
        /// <summary>
        /// Button state from the previous frame, so the toggle fires only on the frame the button
        /// goes down.
        /// </summary>
        private bool supportSecondaryWasPressed;
        /// <summary>
        /// Anchor of the item whose primary hand is recorded in primaryHandIsLeft. Cleared in
        /// OnReleaseObject once neither hand holds that item.
        /// </summary>
        private GameObject trackedTwoHandWeapon;
        private bool primaryHandKnown;
        private bool primaryHandIsLeft;

        // Circular hologram deck.
        private GameObject circleDeckRoot;
        private LineRenderer outerCircle;
        private LineRenderer innerCircle;
        private LineRenderer circlePointer;
        /// <summary>
        /// One material instance shared by both rings, the pointer and the cone. It stays null if
        /// neither shader is found, and the renderers then keep their default material.
        /// </summary>
        private Material hologramLineMaterial;
        /// <summary>
        /// Accumulated spin angle in degrees, reset to 0 on every show.
        /// </summary>
        private float circleRotation;

        // Static projection cone under the circle deck.
        private GameObject coneRoot;
        private MeshFilter coneMeshFilter;
        private MeshRenderer coneRenderer;

        // GEARVISION presentation animations.
        private bool swooshActive;
        private float swooshStartTime;
        private const float SwooshDuration = 0.28f;
        private AudioSource scanAudioSource;
        private AudioClip scanAudioClip;
        private float hologramPulseTimer;
        private float flickerMultiplier = 1f;
        private float flickerCountdown;
        private float flickerEndTime;
        /// <summary>
        /// Panel rotation relative to the target, so the locked panel turns with the weapon.
        /// </summary>
        private Quaternion lockedLocalRotation;
        private bool hasLockedRotation;
        /// <summary>
        /// Complete panel text. The scan animation reveals a growing prefix of it.
        /// </summary>
        private string fullInspectorText = "";
        private bool scanActive;
        private float scanStartTime;
        private float nextScanUpdate;
        /// <summary>
        /// -1 can never equal a real count, so the first scan update always redraws.
        /// </summary>
        private int lastScanCharacterCount = -1;
        private const float ScanDuration = 0.70f;
        /// <summary>
        /// About 0.033 s, which limits the text rebuilds during a scan to roughly 30 per second.
        /// </summary>
        private const float ScanRefreshInterval = 1f / 30f;
        /// <summary>
        /// -1 makes the first LoadSelectedFont call load a font even if index 0 is selected.
        /// </summary>
        private int loadedFontIndex = -1;
        /// <summary>
        /// Each row is a fallback list of OS font names passed together to
        /// CreateDynamicFontFromOSFont. The FontIndex preference (0-4) picks the row.
        /// </summary>
        private readonly string[][] availableFonts = new[]
        {
            new[] { "Arial", "Liberation Sans", "Roboto" },
            new[] { "Roboto", "Arial", "Liberation Sans" },
            new[] { "Times New Roman", "Liberation Serif", "serif" },
            new[] { "Courier New", "Liberation Mono", "monospace" },
            new[] { "Verdana", "Arial", "Roboto" }
        };

        /// <summary>
        /// Most settings are read through .Value at the point of use, so a menu change usually
        /// shows on the next frame. Some callbacks also push the value at once.
        /// </summary>
        private MelonPreferences_Category settingsCategory;
        private MelonPreferences_Entry<bool> enabled;
        private MelonPreferences_Entry<float> displayDuration;
        private MelonPreferences_Entry<float> fadeDuration;
        private MelonPreferences_Entry<bool> fadeEnabled;
        private MelonPreferences_Entry<float> textSize;
        private MelonPreferences_Entry<float> offsetX;
        private MelonPreferences_Entry<float> offsetY;
        private MelonPreferences_Entry<float> offsetZ;
        private MelonPreferences_Entry<float> textRed;
        private MelonPreferences_Entry<float> textGreen;
        private MelonPreferences_Entry<float> textBlue;
        private MelonPreferences_Entry<bool> showSpeed;
        private MelonPreferences_Entry<bool> showImpact;
        private MelonPreferences_Entry<bool> showComponents;
        /// <summary>
        /// Stored as a float because the menu edits it with a float slider. It is rounded both when
        /// set and when used.
        /// </summary>
        private MelonPreferences_Entry<float> fontIndex;
        private MelonPreferences_Entry<bool> panelLock;
        private MelonPreferences_Entry<bool> scanAnimation;
        /// <summary>
        /// Clamped to 0-3 wherever it is read, so an out-of-range saved value still picks a valid
        /// level.
        /// </summary>
        private MelonPreferences_Entry<int> flickerStrength;
        private MelonPreferences_Entry<bool> circleDeckEnabled;
        private MelonPreferences_Entry<float> circleSpinSpeed;
        private MelonPreferences_Entry<bool> swooshAnimation;
        private MelonPreferences_Entry<bool> scanSound;
        private MelonPreferences_Entry<float> scanSoundVolume;
        private MelonPreferences_Entry<bool> twoHandInfoToggle;
        private MelonPreferences_Entry<bool> showFavoriteMarker;
        private MelonPreferences_Entry<bool> showTags;
        /// <summary>
        /// Comma-separated Base64 tokens. Tags add ":" and the integer GearTag value to each token.
        /// </summary>
        private MelonPreferences_Entry<string> favoritesData;
        private MelonPreferences_Entry<string> tagsData;
        private Font currentFont;
        /// <summary>
        /// Case-insensitive, so "Pistol" and "PISTOL" count as the same favorite.
        /// </summary>
        private readonly HashSet<string> favoriteWeapons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GearTag> weaponTags = new Dictionary<string, GearTag>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Matched as substrings of lower-cased object and component type names by ContainsWord.
        /// </summary>
        private readonly string[] firearmWords = new[]
        {
            "gun", "pistol", "rifle", "shotgun", "revolver", "smg", "carbine", "firearm", "blaster", "launcher"
        };

        /// <summary>
        /// Consulted only when no firearm evidence was found, because Firearm takes precedence in
        /// InspectWeapon.
        /// </summary>
        private readonly string[] meleeWords = new[]
        {
            "knife", "blade", "sword", "katana", "axe", "hatchet", "machete", "bat", "club", "hammer", "crowbar", "spear", "dagger", "melee"
        };

        /// <summary>
        /// Preferences must exist before favorites and tags are loaded from them, and before the
        /// menu reads their values. Page.Root may not exist yet this early, so the UI-rig and
        /// level-load hooks retry the menu build.
        /// </summary>
        public override void OnInitializeMelon()
        {
            CreatePreferences();
            LoadFavorites();
            LoadTags();
            Hooking.OnGrabObject += OnGrabObject;
            Hooking.OnReleaseObject += OnReleaseObject;
            Hooking.OnUIRigCreated += OnUIRigCreated;
            Hooking.OnLevelLoaded += OnLevelLoaded;
            TryCreateBoneMenu();
            LoggerInstance.Msg("GEARVISION 0.5.0 loaded.");
        }

        /// <summary>
        /// The two-hand toggle runs first, so a panel it opens is positioned and drawn in the same
        /// frame.
        /// </summary>
        public override void OnUpdate()
        {
            UpdateTwoHandInfoToggle();
            UpdateInspector();
        }

        /// <summary>
        /// Each entry has a default value under the GEARVISION category. The menu ranges in
        /// TryCreateBoneMenu do not constrain values already saved.
        /// </summary>
        private void CreatePreferences()
        {
            settingsCategory = MelonPreferences.CreateCategory("GEARVISION", "GEARVISION");

            enabled = settingsCategory.CreateEntry("Enabled", true);
            displayDuration = settingsCategory.CreateEntry("DisplayDuration", 3.0f);
            fadeDuration = settingsCategory.CreateEntry("FadeDuration", 0.45f);
            fadeEnabled = settingsCategory.CreateEntry("FadeEnabled", true);
            textSize = settingsCategory.CreateEntry("TextSize", 0.006f);
            offsetX = settingsCategory.CreateEntry("OffsetX", 0.12f);
            offsetY = settingsCategory.CreateEntry("OffsetY", 0.08f);
            offsetZ = settingsCategory.CreateEntry("OffsetZ", 0.04f);
            textRed = settingsCategory.CreateEntry("TextRed", 0.25f);
            textGreen = settingsCategory.CreateEntry("TextGreen", 0.95f);
            textBlue = settingsCategory.CreateEntry("TextBlue", 1.0f);
            showSpeed = settingsCategory.CreateEntry("ShowSpeed", true);
            showImpact = settingsCategory.CreateEntry("ShowImpact", true);
            showComponents = settingsCategory.CreateEntry("ShowComponents", false);
            fontIndex = settingsCategory.CreateEntry("FontIndex", 0f);
            panelLock = settingsCategory.CreateEntry("PanelLock", false);
            scanAnimation = settingsCategory.CreateEntry("ScanAnimation", true);
            flickerStrength = settingsCategory.CreateEntry("FlickerStrength", 1);
            circleDeckEnabled = settingsCategory.CreateEntry("CircleDeck", true);
            circleSpinSpeed = settingsCategory.CreateEntry("CircleSpinSpeed", 90f);
            swooshAnimation = settingsCategory.CreateEntry("SwooshAnimation", true);
            scanSound = settingsCategory.CreateEntry("ScanSound", true);
            scanSoundVolume = settingsCategory.CreateEntry("ScanSoundVolume", 0.45f);
            twoHandInfoToggle = settingsCategory.CreateEntry("TwoHandInfoToggle", false);
            showFavoriteMarker = settingsCategory.CreateEntry("ShowFavoriteMarker", true);
            showTags = settingsCategory.CreateEntry("ShowTags", true);
            favoritesData = settingsCategory.CreateEntry("Favorites", "");
            tagsData = settingsCategory.CreateEntry("Tags", "");
        }

        private void OnUIRigCreated() => TryCreateBoneMenu();
        private void OnLevelLoaded(BoneLib.LevelInfo levelInfo) => TryCreateBoneMenu();

        /// <summary>
        /// Safe to call repeatedly: it returns early while Page.Root is missing or once a
        /// GEARVISION page exists. Any exception during the build is only logged, which can leave a
        /// partly built page.
        /// </summary>
        private void TryCreateBoneMenu()
        {
            try
            {
                if (Page.Root == null)
                    return;

                if (Page.Root.GetChildPage("GEARVISION") != null)
                    return;

                var color = new Color(0.15f, 0.80f, 1.0f);
                var root = Page.Root.CreatePage("GEARVISION", color, maxElements: 8);

                // Turning the mod off also drops a pinned panel and hides it immediately, without
                // a fade.
                root.CreateBool("Enabled", color, enabled.Value, value =>
                {
                    enabled.Value = value;

                    if (!value)
                    {
                        manualInfoVisible = false;
                        HideInspector(immediate: true);
                    }
                });

                // Float arguments are start value, step, minimum and maximum. Here the display
                // time moves in 0.5 s steps between 0.25 and 10 s.
                root.CreateFloat("Display Time", color, displayDuration.Value, 0.25f, 0.5f, 10.0f, value => displayDuration.Value = value);
                // With fading off, UpdateInspector holds alpha at 1 and the panel no longer times
                // out. Restoring alpha here also brings back a panel that was mid-fade.
                root.CreateBool("Fade Out", color, fadeEnabled.Value, value =>
                {
                    fadeEnabled.Value = value;
                    if (!value && visible)
                        currentAlpha = 1f;
                });
                root.CreateFloat("Fade Time", color, fadeDuration.Value, 0.05f, 0.05f, 3.0f, value => fadeDuration.Value = value);
                root.CreateFloat("Text Size", color, textSize.Value, 0.001f, 0.002f, 0.030f, value => textSize.Value = value);
                // The slider is a float, so it is rounded to a whole row index before the font is
                // reloaded.
                root.CreateFloat("Font 0-4", color, fontIndex.Value, 1f, 0f, 4f, value =>
                {
                    fontIndex.Value = Mathf.Round(value);
                    LoadSelectedFont();
                });

                var controlsPage = root.CreatePage("Controls", color, maxElements: 0);
                // Resetting the edge state stops a button already held down from counting as a new
                // press once the mode changes.
                controlsPage.CreateBool("Two-Hand Info Toggle", color, twoHandInfoToggle.Value, value =>
                {
                    twoHandInfoToggle.Value = value;
                    supportSecondaryWasPressed = false;

                    if (!value && manualInfoVisible)
                    {
                        manualInfoVisible = false;
                        HideInspector(immediate: true);
                    }
                });

                var hologramPage = root.CreatePage("Hologram", color, maxElements: 8);
                // OnPanelLockChanged either snapshots the current rotation or goes back to facing
                // the head.
                hologramPage.CreateBool("Panel Lock", color, panelLock.Value, value =>
                {
                    panelLock.Value = value;
                    OnPanelLockChanged();
                });
                hologramPage.CreateBool("Scan Animation", color, scanAnimation.Value, value =>
                {
                    scanAnimation.Value = value;
                });
                // Reschedules the next dropout, so the new strength applies without waiting out a
                // delay picked at the old strength.
                hologramPage.CreateInt("Flicker 0-3", color, flickerStrength.Value, 1, 0, 3, value =>
                {
                    flickerStrength.Value = value;
                    ResetFlicker();
                });
                hologramPage.CreateBool("Circle Deck", color, circleDeckEnabled.Value, value =>
                {
                    circleDeckEnabled.Value = value;
                    UpdateCircleVisibility();
                });
                hologramPage.CreateFloat("Circle Spin Speed", color, circleSpinSpeed.Value, 15f, -360f, 360f, value => circleSpinSpeed.Value = value);
                hologramPage.CreateBool("Swoosh Animation", color, swooshAnimation.Value, value => swooshAnimation.Value = value);
                hologramPage.CreateBool("Scan Sound", color, scanSound.Value, value => scanSound.Value = value);
                // Pushes the volume into the existing AudioSource at once. PlayScanSound also
                // applies it again, clamped, before each play.
                hologramPage.CreateFloat("Scan Volume", color, scanSoundVolume.Value, 0.05f, 0f, 1f, value =>
                {
                    scanSoundVolume.Value = value;
                    if (scanAudioSource != null)
                        scanAudioSource.volume = value;
                });

                var favoritesTagsPage = root.CreatePage("Favorites & Tags", color, maxElements: 7);
                // Favorites and tags act on currentWeaponName, the last shown item, and each
                // button does nothing if no item has been shown yet.
                favoritesTagsPage.CreateFunction("Toggle Favorite Held", color, ToggleFavoriteHeld);
                favoritesTagsPage.CreateBool("Show Favorite", color, showFavoriteMarker.Value, value =>
                {
                    showFavoriteMarker.Value = value;
                    RefreshCurrentDisplay();
                });
                favoritesTagsPage.CreateBool("Show Tags", color, showTags.Value, value =>
                {
                    showTags.Value = value;
                    RefreshCurrentDisplay();
                });
                // Each tag button overwrites any earlier tag. Clear Held Tag passes None, which
                // SetCurrentTag treats as removal.
                favoritesTagsPage.CreateFunction("Tag: Sidearm", color, () => SetCurrentTag(GearTag.Sidearm));
                favoritesTagsPage.CreateFunction("Tag: Primary", color, () => SetCurrentTag(GearTag.Primary));
                favoritesTagsPage.CreateFunction("Tag: Melee", color, () => SetCurrentTag(GearTag.Melee));
                favoritesTagsPage.CreateFunction("Tag: Utility", color, () => SetCurrentTag(GearTag.Utility));
                favoritesTagsPage.CreateFunction("Tag: Heavy", color, () => SetCurrentTag(GearTag.Heavy));
                favoritesTagsPage.CreateFunction("Tag: Experimental", color, () => SetCurrentTag(GearTag.Experimental));
                favoritesTagsPage.CreateFunction("Clear Held Tag", color, () => SetCurrentTag(GearTag.None));
                favoritesTagsPage.CreateFunction("Clear All Favorites", color, ClearAllFavorites);
                favoritesTagsPage.CreateFunction("Clear All Tags", color, ClearAllTags);

                // Offsets are in the target's local space and are applied through TransformPoint
                // in UpdateInspectorPosition.
                var offsetPage = root.CreatePage("Offset", color);
                offsetPage.CreateFloat("X", color, offsetX.Value, 0.01f, -1.0f, 1.0f, value => offsetX.Value = value);
                offsetPage.CreateFloat("Y", color, offsetY.Value, 0.01f, -1.0f, 1.0f, value => offsetY.Value = value);
                offsetPage.CreateFloat("Z", color, offsetZ.Value, 0.01f, -1.0f, 1.0f, value => offsetZ.Value = value);

                var colorPage = root.CreatePage("Text Color", color);
                // Colour slider changes repaint the text, glow, rings and cone at once through
                // ApplyInspectorVisuals.
                colorPage.CreateFloat("Red", color, textRed.Value, 0.05f, 0f, 1f, value =>
                {
                    textRed.Value = value;
                    ApplyInspectorVisuals();
                });
                colorPage.CreateFloat("Green", color, textGreen.Value, 0.05f, 0f, 1f, value =>
                {
                    textGreen.Value = value;
                    ApplyInspectorVisuals();
                });
                colorPage.CreateFloat("Blue", color, textBlue.Value, 0.05f, 0f, 1f, value =>
                {
                    textBlue.Value = value;
                    ApplyInspectorVisuals();
                });

                var informationPage = root.CreatePage("Information", color);
                // These toggles rebuild the visible text at once and cancel any scan in progress.
                informationPage.CreateBool("Show Speed", color, showSpeed.Value, value =>
                {
                    showSpeed.Value = value;
                    RefreshCurrentDisplay();
                });
                informationPage.CreateBool("Show Impact", color, showImpact.Value, value =>
                {
                    showImpact.Value = value;
                    RefreshCurrentDisplay();
                });
                informationPage.CreateBool("Show Components", color, showComponents.Value, value =>
                {
                    showComponents.Value = value;
                    RefreshCurrentDisplay();
                });
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("BoneMenu setup failed: " + e.Message);
            }
        }
        /// <summary>
        /// Runs every frame and closes a pinned panel as soon as either hand is empty or the hands
        /// hold different items. When both hands hold the same root, a fresh press of the support
        /// hand's secondary button opens or closes a pinned panel.
        /// </summary>
        private void UpdateTwoHandInfoToggle()
        {
            if (!enabled.Value || !twoHandInfoToggle.Value)
            {
                supportSecondaryWasPressed = false;
                return;
            }

            GameObject left;
            GameObject right;

            try
            {
                // These calls can throw, for example before the player rig exists. Returning here
                // keeps the previous edge state.
                left = Player.GetObjectInHand(Player.LeftHand);
                right = Player.GetObjectInHand(Player.RightHand);
            }
            catch
            {
                return;
            }

            // Either hand being empty cancels the edge state and drops a pinned panel.
            if (left == null || right == null)
            {
                supportSecondaryWasPressed = false;

                if (manualInfoVisible)
                {
                    manualInfoVisible = false;
                    HideInspector(immediate: true);
                }

                return;
            }

            GameObject leftRoot = FindWeaponRoot(left);
            GameObject rightRoot = FindWeaponRoot(right);

            if (leftRoot == null || rightRoot == null)
            {
                supportSecondaryWasPressed = false;
                return;
            }

            // The panel toggle only works while both hands hold the same item.
            if (leftRoot != rightRoot)
            {
                supportSecondaryWasPressed = false;

                if (manualInfoVisible)
                {
                    manualInfoVisible = false;
                    HideInspector(immediate: true);
                }

                return;
            }

            // If the grab hook never recorded this item, the right hand is assumed to be the
            // primary, which makes the left hand the support hand.
            if (trackedTwoHandWeapon != leftRoot)
            {
                trackedTwoHandWeapon = leftRoot;
                primaryHandIsLeft = false;
                primaryHandKnown = true;
            }

            if (!primaryHandKnown)
                return;

            bool supportHandIsLeft = !primaryHandIsLeft;
            bool secondaryPressed = GetSecondaryFaceButton(supportHandIsLeft);

            // Only the transition from up to down toggles, so holding the button does not open and
            // close the panel every frame.
            if (secondaryPressed && !supportSecondaryWasPressed)
            {
                if (manualInfoVisible)
                {
                    manualInfoVisible = false;
                    HideInspector(immediate: true);
                }
                else
                {
                    try
                    {
                        WeaponInfo info = InspectWeapon(leftRoot);
                        manualInfoVisible = true;
                        ShowInspector(info.Anchor, info);

                        // Keep the manually opened panel active afterwards.
                        manualInfoVisible = true;
                    }
                    catch (Exception e)
                    {
                        LoggerInstance.Warning("Two-hand GEARVISION toggle failed: " + e.Message);
                        manualInfoVisible = false;
                    }
                }
            }

            supportSecondaryWasPressed = secondaryPressed;
        }
        /// <summary>
        /// Reads the secondary button of the XR controller at the given hand node. An invalid
        /// device, an unsupported feature or any exception all read as not pressed.
        /// </summary>
        private bool GetSecondaryFaceButton(bool leftHand)
        {
            try
            {
                InputDevice device = InputDevices.GetDeviceAtXRNode(
                    leftHand ? XRNode.LeftHand : XRNode.RightHand
                );

                if (!device.isValid)
                    return false;

                if (device.TryGetFeatureValue(CommonUsages.secondaryButton, out bool pressed))
                    return pressed;
            }
            catch
            {
            }

            return false;
        }
        /// <summary>
        /// Toggles membership for the last shown item, saves at once and rebuilds the panel text so
        /// the favorite marker updates.
        /// </summary>
        private void ToggleFavoriteHeld()
        {
            if (string.IsNullOrWhiteSpace(currentWeaponName))
                return;

            if (favoriteWeapons.Contains(currentWeaponName))
                favoriteWeapons.Remove(currentWeaponName);
            else
                favoriteWeapons.Add(currentWeaponName);

            SaveFavorites();
            RefreshCurrentDisplay();
        }

        private void ClearAllFavorites()
        {
            favoriteWeapons.Clear();
            SaveFavorites();
            RefreshCurrentDisplay();
        }

        /// <summary>
        /// Sets or removes the tag of the last shown item, saves at once and refreshes the panel.
        /// </summary>
        private void SetCurrentTag(GearTag tag)
        {
            if (string.IsNullOrWhiteSpace(currentWeaponName))
                return;

            if (tag == GearTag.None)
                weaponTags.Remove(currentWeaponName);
            else
                weaponTags[currentWeaponName] = tag;

            SaveTags();
            RefreshCurrentDisplay();
        }

        private void ClearAllTags()
        {
            weaponTags.Clear();
            SaveTags();
            RefreshCurrentDisplay();
        }

        /// <summary>
        /// Names are stored as Base64 of their UTF-8 bytes. The Base64 alphabet has no comma or
        /// colon, so names containing those characters survive the comma join. For example,
        /// "Pistol" is stored as "UGlzdG9s".
        /// </summary>
        private void SaveFavorites()
        {
            var encoded = new List<string>();
            foreach (var item in favoriteWeapons)
                encoded.Add(EncodeString(item));
            favoritesData.Value = string.Join(",", encoded);
        }

        /// <summary>
        /// Rebuilds the set from the preference. Tokens that fail to decode come back as "" and are
        /// skipped by the whitespace check.
        /// </summary>
        private void LoadFavorites()
        {
            favoriteWeapons.Clear();
            string raw = favoritesData.Value;
            if (string.IsNullOrWhiteSpace(raw))
                return;

            foreach (var token in raw.Split(','))
            {
                string decoded = DecodeString(token);
                if (!string.IsNullOrWhiteSpace(decoded))
                    favoriteWeapons.Add(decoded);
            }
        }

        /// <summary>
        /// Each token is the encoded name, a colon and the tag number. For example, "Pistol" tagged
        /// Sidearm becomes "UGlzdG9s:1".
        /// </summary>
        private void SaveTags()
        {
            var encoded = new List<string>();
            foreach (var pair in weaponTags)
                encoded.Add(EncodeString(pair.Key) + ":" + ((int)pair.Value).ToString());
            tagsData.Value = string.Join(",", encoded);
        }

        private void LoadTags()
        {
            weaponTags.Clear();
            string raw = tagsData.Value;
            if (string.IsNullOrWhiteSpace(raw))
                return;

            foreach (var token in raw.Split(','))
            {
                // A result of 0 or less means there is no colon or the name part is empty, so the
                // token is skipped.
                int split = token.LastIndexOf(':');
                if (split <= 0)
                    continue;

                string weapon = DecodeString(token.Substring(0, split));
                string tagText = token.Substring(split + 1);
                // Only values 1 through Experimental are accepted, so None and unknown numbers are
                // dropped.
                if (int.TryParse(tagText, out int tagIndex) && tagIndex > 0 && tagIndex <= (int)GearTag.Experimental)
                    weaponTags[weapon] = (GearTag)tagIndex;
            }
        }

        /// <summary>
        /// Returns "" when encoding throws, for example on a null string.
        /// </summary>
        private string EncodeString(string value)
        {
            try
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value);
                return Convert.ToBase64String(bytes);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns "" for text that is not valid Base64.
        /// </summary>
        private string DecodeString(string value)
        {
            try
            {
                byte[] bytes = Convert.FromBase64String(value);
                return System.Text.Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Entry point for automatic panels. It inspects the grabbed object, records which hand is
        /// primary for a newly grabbed item, and shows a timed panel.
        /// </summary>
        private void OnGrabObject(GameObject grabbedObject, Hand hand)
        {
            if (!enabled.Value)
                return;

            if (grabbedObject == null)
                return;

            try
            {
                WeaponInfo info = InspectWeapon(grabbedObject);

                // Objects with no weapon evidence and a mass of 0.01 kg or less get no panel.
                if (info.Kind == WeaponKind.Unknown && info.Mass <= 0.01f)
                    return;

                // The BoneLib Hand is compared with the player's left hand object to find which
                // side gripped.
                bool gripIsLeft = hand == Player.LeftHand;

                // Important: with a two-handed grip, the first hand to grab is
                // the primary hand. We ignore the second grab so the scan does
                // not steal the primary hand assignment.
                if (trackedTwoHandWeapon != info.Anchor)
                {
                    trackedTwoHandWeapon = info.Anchor;
                    primaryHandIsLeft = gripIsLeft;
                    primaryHandKnown = true;
                }

                // A grab always replaces a pinned panel with a timed one.
                manualInfoVisible = false;
                ShowInspector(info.Anchor, info);
            }
            catch (Exception e)
            {
                LoggerInstance.Warning("Weapon inspection failed: " + e.Message);
            }
        }

        /// <summary>
        /// The released hand is not used; both hands are re-read after the release instead.
        /// Tracking is cleared only when neither hand still holds the tracked root, so letting go
        /// with the support hand keeps the primary assignment.
        /// </summary>
        private void OnReleaseObject(Hand hand)
        {
            try
            {
                GameObject leftObject = Player.GetObjectInHand(Player.LeftHand);
                GameObject rightObject = Player.GetObjectInHand(Player.RightHand);

                GameObject leftRoot = leftObject != null ? FindWeaponRoot(leftObject) : null;
                GameObject rightRoot = rightObject != null ? FindWeaponRoot(rightObject) : null;

                if (trackedTwoHandWeapon != null &&
                    leftRoot != trackedTwoHandWeapon &&
                    rightRoot != trackedTwoHandWeapon)
                {
                    trackedTwoHandWeapon = null;
                    primaryHandKnown = false;
                    supportSecondaryWasPressed = false;
                }

                // Releasing everything closes the panel.
                if (leftObject == null && rightObject == null)
                {
                    // With both hands empty the menu buttons lose their target.
                    // HideInspector(false) fades the panel unless it was pinned or fading is off,
                    // in which case it hides at once.
                    currentWeaponName = null;
                    manualInfoVisible = false;
                    HideInspector(immediate: false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resolves the item root, sums masses and takes the fastest body speed, then scans
        /// components to classify the item and gather type names and stats.
        /// </summary>
        private WeaponInfo InspectWeapon(GameObject grabbedObject)
        {
            var info = new WeaponInfo();

            GameObject root = FindWeaponRoot(grabbedObject);
            if (root == null)
                root = grabbedObject;

            info.Anchor = root;
            info.Name = CleanName(root.name);

            // The true argument includes inactive children, so disabled parts still add their
            // mass.
            Rigidbody[] bodies = root.GetComponentsInChildren<Rigidbody>(true);
            float totalMass = 0f;
            float maxSpeed = 0f;

            if (bodies != null)
            {
                foreach (Rigidbody body in bodies)
                {
                    if (body == null)
                        continue;

                    // Negative masses count as zero. Speed is the fastest single body, not an
                    // average.
                    totalMass += Mathf.Max(0f, body.mass);
                    maxSpeed = Mathf.Max(maxSpeed, body.velocity.magnitude);
                }
            }

            info.Mass = totalMass;
            info.Speed = maxSpeed;
            // For example, two bodies of 1.5 kg and 0.5 kg with the faster moving at 4 m/s give
            // 0.5 * 2 * 16 = 16 J.
            info.Impact = 0.5f * totalMass * maxSpeed * maxSpeed;

            bool gunFound = false;
            bool typeSaysFirearm = ContainsWord(info.Name, firearmWords);
            bool typeSaysMelee = ContainsWord(info.Name, meleeWords);

            // Only the first 48 components in GetComponentsInChildren order are examined, which
            // bounds the reflection work in ExtractInterestingStats.
            Component[] components = root.GetComponentsInChildren<Component>(true);
            var seenComponents = new HashSet<string>();

            if (components != null)
            {
                int limit = Mathf.Min(components.Length, 48);

                for (int i = 0; i < limit; i++)
                {
                    Component component = components[i];

                    if (component == null)
                        continue;

                    string typeName = component.GetType().Name;

                    if (component is Gun)
                        gunFound = true;

                    if (ContainsWord(typeName, firearmWords))
                        typeSaysFirearm = true;

                    if (ContainsWord(typeName, meleeWords))
                        typeSaysMelee = true;

                    // HashSet.Add returns false for repeats, so each type name is listed once, up
                    // to 8 names.
                    if (seenComponents.Count < 8 && seenComponents.Add(typeName))
                        info.Components.Add(typeName);

                    // Stats come from components in order until 5 lines are collected across all
                    // of them.
                    if (info.ExtraStats.Count < 5)
                        ExtractInterestingStats(component, info.ExtraStats);
                }
            }

            // A Gun component or a firearm word anywhere outranks melee words, so a rifle with a
            // bayonet part still reads as Firearm.
            if (gunFound || typeSaysFirearm)
                info.Kind = WeaponKind.Firearm;
            else if (typeSaysMelee)
                info.Kind = WeaponKind.Melee;
            else
                info.Kind = WeaponKind.Unknown;

            return info;
        }

        /// <summary>
        /// Walks from the grabbed object up through at most 10 transforms, the object itself and 9
        /// ancestors. The first one with a Gun wins. Otherwise it returns the first transform found
        /// with a Rigidbody, which is the one nearest the grabbed object, and failing that the
        /// grabbed object itself. It returns null only for null input.
        /// </summary>
        private GameObject FindWeaponRoot(GameObject grabbedObject)
        {
            if (grabbedObject == null)
                return null;

            Transform current = grabbedObject.transform;
            Transform highestBody = null;

            for (int i = 0; i < 10 && current != null; i++)
            {
                Gun gun = current.GetComponent<Gun>();
                if (gun != null)
                    return gun.gameObject;

                if (highestBody == null && current.GetComponent<Rigidbody>() != null)
                    highestBody = current;

                current = current.parent;
            }

            if (highestBody != null)
                return highestBody.gameObject;

            return grabbedObject;
        }

        /// <summary>
        /// Reads up to 40 public instance properties, then up to 40 public instance fields, adding
        /// lines whose names match IsInterestingStat until output holds 5.
        /// </summary>
        private void ExtractInterestingStats(Component component, List<string> output)
        {
            if (component == null || output.Count >= 5)
                return;

            Type type = component.GetType();
            BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;

            try
            {
                PropertyInfo[] properties = type.GetProperties(flags);
                int propertyLimit = Math.Min(properties.Length, 40);

                for (int i = 0; i < propertyLimit && output.Count < 5; i++)
                {
                    PropertyInfo property = properties[i];

                    // Write-only properties and indexers are skipped, because GetValue on them
                    // would throw or need arguments.
                    if (!property.CanRead)
                        continue;

                    if (property.GetIndexParameters().Length != 0)
                        continue;

                    string lower = property.Name.ToLowerInvariant();
                    if (!IsInterestingStat(lower))
                        continue;

                    Type valueType = property.PropertyType;
                    // Only primitives, strings and enums pass, so ToString gives a short value
                    // rather than a type name.
                    if (!valueType.IsPrimitive && valueType != typeof(string) && !valueType.IsEnum)
                        continue;

                    // Reading a property runs its getter. An exception ends the whole property
                    // loop through the catch below but keeps the lines already added.
                    object value = property.GetValue(component, null);
                    AddStat(output, property.Name, value);
                }
            }
            catch
            {
            }

            if (output.Count >= 5)
                return;

            try
            {
                FieldInfo[] fields = type.GetFields(flags);
                int fieldLimit = Math.Min(fields.Length, 40);

                for (int i = 0; i < fieldLimit && output.Count < 5; i++)
                {
                    FieldInfo field = fields[i];
                    string lower = field.Name.ToLowerInvariant();

                    if (!IsInterestingStat(lower))
                        continue;

                    Type valueType = field.FieldType;
                    if (!valueType.IsPrimitive && valueType != typeof(string) && !valueType.IsEnum)
                        continue;

                    object value = field.GetValue(component);
                    AddStat(output, field.Name, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expects a lower-cased name and matches substrings, so "maxroundsperminute" qualifies
        /// through "round". A Rigidbody's velocity also matches but is a Vector3, so the type
        /// filter drops it.
        /// </summary>
        private bool IsInterestingStat(string name)
        {
            return name.Contains("ammo")
                || name.Contains("round")
                || name.Contains("capacity")
                || name.Contains("rpm")
                || name.Contains("firerate")
                || name.Contains("fire_rate")
                || name.Contains("velocity")
                || name.Contains("muzzle")
                || name.Contains("firemode")
                || name.Contains("fire_mode")
                || name.Contains("caliber");
        }

        /// <summary>
        /// Skips nulls, blank text and values longer than 24 characters, and avoids duplicate
        /// lines. For example, a field "fire_rate" holding 600 becomes "fire rate: 600".
        /// </summary>
        private void AddStat(List<string> output, string name, object value)
        {
            if (value == null)
                return;

            string text = value.ToString();
            if (string.IsNullOrWhiteSpace(text) || text.Length > 24)
                return;

            string line = name.Replace("_", " ") + ": " + text;

            if (!output.Contains(line))
                output.Add(line);
        }

        /// <summary>
        /// Case-insensitive substring test, so a word inside a longer one also counts; "Combat"
        /// contains "bat".
        /// </summary>
        private bool ContainsWord(string value, string[] words)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            string lower = value.ToLowerInvariant();

            foreach (string word in words)
            {
                if (lower.Contains(word))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Removes every "(Clone)", so "Pistol(Clone)" becomes "Pistol". Blank names become
        /// "Unknown Item", which then shares favorites and tags across all such objects.
        /// </summary>
        private string CleanName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return "Unknown Item";

            return name.Replace("(Clone)", "").Trim();
        }

        /// <summary>
        /// Steps run in order: state and timers are set before visibility, because
        /// UpdateCircleVisibility reads visible; the swoosh start time is set before the first
        /// position; and the rotation is snapshotted only after the panel has been placed and
        /// turned toward the head.
        /// </summary>
        private void ShowInspector(GameObject target, WeaponInfo info)
        {
            EnsureInspectorExists();

            currentTarget = target;
            currentWeaponInfo = info;
            currentWeaponName = info.Name;
            fullInspectorText = BuildInspectorText(info);
            currentAlpha = 1f;
            hologramPulseTimer = 0f;
            circleRotation = 0f;
            ResetFlicker();
            // Fading starts displayDuration seconds from now, measured in unscaled time so slow
            // motion does not stretch it.
            showUntil = Time.unscaledTime + displayDuration.Value;
            visible = true;

            inspectorRoot.SetActive(true);
            UpdateCircleVisibility();

            if (swooshAnimation.Value)
            {
                swooshActive = true;
                swooshStartTime = Time.unscaledTime;
            }
            else
            {
                swooshActive = false;
            }

            UpdateInspectorPosition();
            FaceInspectorTowardsHead();
            CaptureLockedRotation();

            if (scanAnimation.Value)
            {
                StartScanAnimation();
            }
            else
            {
                SetDisplayedText(fullInspectorText);
                PlayScanSound();
            }

            ApplyInspectorVisuals();
        }

        /// <summary>
        /// Builds the panel hierarchy once. DontDestroyOnLoad keeps it across level loads, so later
        /// shows reuse the same objects.
        /// </summary>
        private void EnsureInspectorExists()
        {
            if (inspectorRoot != null)
                return;

            inspectorRoot = new GameObject("GEARVISION_UI");
            UnityEngine.Object.DontDestroyOnLoad(inspectorRoot);

            var textObject = new GameObject("InspectorText");
            textObject.transform.SetParent(inspectorRoot.transform, false);

            inspectorText = textObject.AddComponent<TextMesh>();

            // Upper Left anchor so the lines start at the top-left corner.
            inspectorText.anchor = TextAnchor.UpperLeft;
            inspectorText.alignment = TextAlignment.Left;
            inspectorText.fontSize = 48;
            inspectorText.characterSize = textSize.Value;
            inspectorText.richText = false;
            // With the upper-left anchor, the text block starts 0.055 units above the panel root
            // and runs downward.
            textObject.transform.localPosition = new Vector3(0f, 0.055f, 0f);

            var glowObject = new GameObject("HologramGlow");
            glowObject.transform.SetParent(inspectorRoot.transform, false);
            // The glow copy sits slightly right of, below and behind the main text along the
            // panel's forward axis, so it reads as a soft halo.
            glowObject.transform.localPosition = new Vector3(0.0015f, 0.0535f, 0.001f);

            hologramGlowText = glowObject.AddComponent<TextMesh>();
            hologramGlowText.anchor = TextAnchor.UpperLeft;
            hologramGlowText.alignment = TextAlignment.Left;
            hologramGlowText.fontSize = 48;
            // The glow text is 1.5% larger than the main text; ApplyInspectorVisuals keeps this
            // ratio when the size changes.
            hologramGlowText.characterSize = textSize.Value * 1.015f;
            hologramGlowText.richText = false;

            // Must run after both TextMeshes exist, because LoadSelectedFont assigns the font to
            // the glow text as well.
            LoadSelectedFont();
            CreateCircleDeck();

            // A spatialBlend of 0 plays the scan sound as 2D, at the same volume wherever the
            // panel is.
            scanAudioSource = inspectorRoot.AddComponent<AudioSource>();
            scanAudioSource.playOnAwake = false;
            scanAudioSource.loop = false;
            scanAudioSource.spatialBlend = 0f;
            scanAudioSource.volume = scanSoundVolume.Value;

            CreateScanSound();
        }

        /// <summary>
        /// Builds the shared line material, two rings, a radial pointer and the cone under the deck
        /// root. The material must exist before the rings are made, because CreateRing assigns it
        /// as each ring is built.
        /// </summary>
        private void CreateCircleDeck()
        {
            // Spinning display under the text panel. The deck is a child of
            // GEARVISION_UI, so it hides together with the panel.
            circleDeckRoot = new GameObject("GEARVISION_CircleDeck");
            circleDeckRoot.transform.SetParent(inspectorRoot.transform, false);
            // Places the deck below and to the right of the text and scales it by 1.25, so the
            // ring radii below appear 25% larger.
            circleDeckRoot.transform.localPosition = new Vector3(0.085f, -0.075f, 0.004f);
            circleDeckRoot.transform.localRotation = Quaternion.identity;
            circleDeckRoot.transform.localScale = new Vector3(1.25f, 1.25f, 1.25f);

            // Falls back to a second shader. If neither is found, the rings, pointer and cone keep
            // their default materials.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
                shader = Shader.Find("Unlit/Color");

            if (shader != null)
                hologramLineMaterial = new Material(shader);

            // The outer ring is 0.075 in radius with 32 points; the inner ring is 0.052 with 24
            // points and is drawn thinner.
            outerCircle = CreateRing("OuterRing", 0.075f, 32, 0.0018f);
            innerCircle = CreateRing("InnerRing", 0.052f, 24, 0.0013f);

            var pointerObject = new GameObject("CirclePointer");
            pointerObject.transform.SetParent(circleDeckRoot.transform, false);

            circlePointer = pointerObject.AddComponent<LineRenderer>();
            circlePointer.useWorldSpace = false;
            circlePointer.positionCount = 2;
            circlePointer.startWidth = 0.0017f;
            circlePointer.endWidth = 0.001f;
            // The pointer spans the gap between the inner and outer radii along local +X, and it
            // spins together with the outer ring.
            circlePointer.SetPosition(0, new Vector3(0.052f, 0f, 0f));
            circlePointer.SetPosition(1, new Vector3(0.075f, 0f, 0f));

            if (hologramLineMaterial != null)
                circlePointer.sharedMaterial = hologramLineMaterial;

            CreateHologramCone();
            UpdateCircleVisibility();
        }

        /// <summary>
        /// Lays the points evenly around a circle in the local XY plane. With 32 segments each step
        /// is 2π/32, or 11.25°.
        /// </summary>
        private LineRenderer CreateRing(string name, float radius, int segments, float width)
        {
            var ringObject = new GameObject(name);
            ringObject.transform.SetParent(circleDeckRoot.transform, false);

            LineRenderer ring = ringObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = false;
            // A looped line joins the last point back to the first, so the circle needs no
            // duplicate closing point.
            ring.loop = true;
            ring.positionCount = segments;
            ring.startWidth = width;
            ring.endWidth = width;

            for (int i = 0; i < segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                float x = Mathf.Cos(angle) * radius;
                float y = Mathf.Sin(angle) * radius;
                ring.SetPosition(i, new Vector3(x, y, 0f));
            }

            if (hologramLineMaterial != null)
                ring.sharedMaterial = hologramLineMaterial;

            return ring;
        }

        /// <summary>
        /// Builds a downward cone: an apex 0.045 below the deck and a 16-point base of radius 0.052
        /// matching the inner ring, drawn as a triangle fan.
        /// </summary>
        private void CreateHologramCone()
        {
            coneRoot = new GameObject("GEARVISION_HologramCone");
            coneRoot.transform.SetParent(circleDeckRoot.transform, false);
            coneRoot.transform.localPosition = new Vector3(0f, -0.004f, 0.002f);
            coneRoot.transform.localRotation = Quaternion.identity;
            coneRoot.transform.localScale = Vector3.one;

            coneMeshFilter = coneRoot.AddComponent<MeshFilter>();
            coneRenderer = coneRoot.AddComponent<MeshRenderer>();

            if (hologramLineMaterial != null)
                coneRenderer.sharedMaterial = hologramLineMaterial;

            const int segments = 16;
            const float baseRadius = 0.052f;
            const float depth = 0.045f;

            Mesh mesh = new Mesh();
            mesh.name = "GEARVISION_ConeMesh";

            var vertices = new Vector3[segments + 1];
            vertices[0] = new Vector3(0f, -depth, 0f);

            for (int i = 0; i < segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                // Unlike the rings in XY, the base ring lies in the local XZ plane at y = 0.
                vertices[i + 1] = new Vector3(
                    Mathf.Cos(angle) * baseRadius,
                    0f,
                    Mathf.Sin(angle) * baseRadius
                );
            }

            var triangles = new int[segments * 3];
            for (int i = 0; i < segments; i++)
            {
                // The modulo wraps the last triangle back to the first base vertex; for i = 15,
                // next is 0, giving triangle (0, 16, 1).
                int next = (i + 1) % segments;
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = i + 1;
                triangles[i * 3 + 2] = next + 1;
            }

            mesh.vertices = vertices;
            mesh.triangles = triangles;
            // Normals are needed for lighting, and bounds are needed so the renderer is not culled
            // incorrectly.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            coneMeshFilter.sharedMesh = mesh;
        }

        /// <summary>
        /// The deck shows only when it is enabled and the panel is visible.
        /// </summary>
        private void UpdateCircleVisibility()
        {
            if (circleDeckRoot != null)
                circleDeckRoot.SetActive(circleDeckEnabled.Value && visible);
        }

        /// <summary>
        /// Spin speed is in degrees per second. At the default 90, after 0.5 s the outer ring and
        /// pointer are at 45° and the inner ring is at -29.25°.
        /// </summary>
        private void UpdateCircleDeck()
        {
            if (circleDeckRoot == null || !circleDeckEnabled.Value)
                return;

            circleRotation += circleSpinSpeed.Value * Time.unscaledDeltaTime;

            if (outerCircle != null)
                outerCircle.transform.localRotation = Quaternion.Euler(0f, 0f, circleRotation);

            if (circlePointer != null)
                circlePointer.transform.localRotation = Quaternion.Euler(0f, 0f, circleRotation);

            // The inner ring counter-rotates.
            if (innerCircle != null)
                innerCircle.transform.localRotation = Quaternion.Euler(0f, 0f, -circleRotation * 0.65f);
        }

        /// <summary>
        /// Synthesises a 0.24 s mono chirp at 22050 Hz, which is 5292 samples, sweeping from 520 to
        /// 1050 Hz under a sine envelope.
        /// </summary>
        private void CreateScanSound()
        {
            try
            {
                const int sampleRate = 22050;
                int sampleCount = Mathf.RoundToInt(sampleRate * 0.24f);
                var samples = new float[sampleCount];
                float phase = 0f;

                for (int i = 0; i < sampleCount; i++)
                {
                    // Progress runs from 0 up to just below 1 across the clip, driving both the
                    // frequency sweep and the envelope.
                    float progress = i / (float)sampleRate / 0.24f;
                    float frequency = Mathf.Lerp(520f, 1050f, progress);
                    // Accumulating phase keeps the waveform continuous while the frequency
                    // changes, which a direct sin(2πft) would not.
                    phase += Mathf.PI * 2f * frequency / sampleRate;

                    float envelope = Mathf.Sin(Mathf.PI * progress);
                    float tone = Mathf.Sin(phase);
                    float harmonic = Mathf.Sin(phase * 2f) * 0.18f;
                    // The peak is at most (1 + 0.18) * 0.22, about 0.26, well inside the -1 to 1
                    // sample range.
                    samples[i] = (tone + harmonic) * envelope * 0.22f;
                }

                // The clip is created non-streamed with a single channel, then filled with the
                // samples and set on the shared source.
                scanAudioClip = AudioClip.Create("GEARVISION_Scan", sampleCount, 1, sampleRate, false);
                scanAudioClip.SetData(samples, 0);
                scanAudioSource.clip = scanAudioClip;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing if sound is off or the source or clip failed to build. The volume is
        /// clamped to 0-1 before each play.
        /// </summary>
        private void PlayScanSound()
        {
            if (!scanSound.Value || scanAudioSource == null || scanAudioClip == null)
                return;

            scanAudioSource.Stop();
            scanAudioSource.volume = Mathf.Clamp01(scanSoundVolume.Value);
            scanAudioSource.PlayOneShot(scanAudioClip);
        }

        /// <summary>
        /// Loads the selected OS font onto both text meshes. It returns early if the panel does not
        /// exist yet or the same row is already loaded.
        /// </summary>
        private void LoadSelectedFont()
        {
            if (inspectorText == null)
                return;

            // For example, a saved 4.6 rounds to 5 and clamps to row 4.
            int selected = Mathf.Clamp(Mathf.RoundToInt(fontIndex.Value), 0, availableFonts.Length - 1);

            if (selected == loadedFontIndex && currentFont != null)
                return;

            try
            {
                // The whole row is passed, so the first installed name in the list is used, at
                // size 48.
                Font newFont = Font.CreateDynamicFontFromOSFont(availableFonts[selected], 48);

                if (newFont == null)
                    return;

                currentFont = newFont;
                inspectorText.font = currentFont;
                hologramGlowText.font = currentFont;

                Renderer renderer = inspectorText.GetComponent<Renderer>();
                Renderer glowRenderer = hologramGlowText.GetComponent<Renderer>();

                // The renderers must use the font's own material, or the new glyph atlas would not
                // be drawn.
                if (currentFont.material != null)
                {
                    if (renderer != null)
                        renderer.sharedMaterial = currentFont.material;
                    if (glowRenderer != null)
                        glowRenderer.sharedMaterial = currentFont.material;
                }

                loadedFontIndex = selected;
            }
            catch
            {
                // Keep TextMesh default font if OS font loading fails.
            }
        }

        /// <summary>
        /// Setting nextScanUpdate to 0 makes the first UpdateScanAnimation call draw immediately.
        /// </summary>
        private void StartScanAnimation()
        {
            scanActive = true;
            scanStartTime = Time.unscaledTime;
            nextScanUpdate = 0f;
            lastScanCharacterCount = -1;

            SetDisplayedText("SCANNING...");
            PlayScanSound();
        }

        /// <summary>
        /// Reveals the text over 0.7 s below a SCANNING... header. For example, 200 characters at
        /// 0.35 s gives progress 0.5 and shows the first 100 characters.
        /// </summary>
        private void UpdateScanAnimation()
        {
            if (!scanActive)
                return;

            float now = Time.unscaledTime;
            if (now < nextScanUpdate)
                return;

            nextScanUpdate = now + ScanRefreshInterval;

            float progress = Mathf.Clamp01((now - scanStartTime) / ScanDuration);
            int visibleCharacters = Mathf.FloorToInt(fullInspectorText.Length * progress);

            // If the character count has not changed, the text mesh is not rebuilt.
            if (visibleCharacters == lastScanCharacterCount)
                return;

            lastScanCharacterCount = visibleCharacters;

            // At full progress the header is dropped and the complete text is shown.
            if (progress >= 1f)
            {
                scanActive = false;
                SetDisplayedText(fullInspectorText);
                return;
            }

            string revealed = "";
            if (visibleCharacters > 0)
                revealed = fullInspectorText.Substring(0, Mathf.Min(visibleCharacters, fullInspectorText.Length));

            SetDisplayedText("SCANNING...\n\n" + revealed);
        }

        /// <summary>
        /// Keeps the main text and its glow copy identical.
        /// </summary>
        private void SetDisplayedText(string text)
        {
            if (inspectorText != null)
                inspectorText.text = text;

            if (hologramGlowText != null)
                hologramGlowText.text = text;
        }

        /// <summary>
        /// Only acts while a panel is showing. Enabling the lock snapshots the current pose;
        /// disabling it turns the panel back toward the head at once.
        /// </summary>
        private void OnPanelLockChanged()
        {
            if (!visible || currentTarget == null)
                return;

            if (panelLock.Value)
            {
                CaptureLockedRotation();
            }
            else
            {
                hasLockedRotation = false;
                FaceInspectorTowardsHead();
            }
        }

        /// <summary>
        /// Stores the panel rotation in the target's frame: inverse(target) * panel.
        /// ApplyPanelRotation multiplies it back by the live target rotation.
        /// </summary>
        private void CaptureLockedRotation()
        {
            if (currentTarget == null || inspectorRoot == null)
                return;

            lockedLocalRotation = Quaternion.Inverse(currentTarget.transform.rotation) * inspectorRoot.transform.rotation;
            hasLockedRotation = true;
        }

        /// <summary>
        /// The locked path needs a snapshot taken during a show. Until one exists, the panel faces
        /// the head even with the lock on.
        /// </summary>
        private void ApplyPanelRotation()
        {
            if (panelLock.Value && hasLockedRotation)
            {
                inspectorRoot.transform.rotation = currentTarget.transform.rotation * lockedLocalRotation;
            }
            else
            {
                FaceInspectorTowardsHead();
            }
        }

        /// <summary>
        /// Points the panel's forward axis along the line from the head to the panel, keeping world
        /// up. Below a 1 cm separation, that is 0.0001 squared, the rotation is left unchanged.
        /// </summary>
        private void FaceInspectorTowardsHead()
        {
            Transform head = Player.Head;

            if (head == null || inspectorRoot == null)
                return;

            Vector3 direction = inspectorRoot.transform.position - head.position;

            if (direction.sqrMagnitude <= 0.0001f)
                return;

            inspectorRoot.transform.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
        }

        /// <summary>
        /// Schedules the next dropout and ends any current one.
        /// </summary>
        private void ResetFlicker()
        {
            flickerCountdown = GetNextFlickerDelay();
            flickerMultiplier = 1f;
            flickerEndTime = 0f;
        }

        /// <summary>
        /// Stronger levels give shorter random gaps. Level 0 returns 9999 s, which in effect never
        /// fires.
        /// </summary>
        private float GetNextFlickerDelay()
        {
            int strength = Mathf.Clamp(flickerStrength.Value, 0, 3);

            switch (strength)
            {
                case 1:
                    return UnityEngine.Random.Range(1.2f, 2.4f);
                case 2:
                    return UnityEngine.Random.Range(0.6f, 1.3f);
                case 3:
                    return UnityEngine.Random.Range(0.25f, 0.70f);
                default:
                    return 9999f;
            }
        }

        /// <summary>
        /// Between dropouts the multiplier is 1 and the countdown drains with unscaled frame time;
        /// when it runs out, brightness dips for a short time and a new delay is drawn. For
        /// example, level 2 dims to 58% for 40 ms every 0.6-1.3 s.
        /// </summary>
        private void UpdateFlicker()
        {
            int strength = Mathf.Clamp(flickerStrength.Value, 0, 3);

            if (strength <= 0)
            {
                flickerMultiplier = 1f;
                return;
            }

            float now = Time.unscaledTime;

            // During a dropout the multiplier is held and the countdown is paused.
            if (now < flickerEndTime)
                return;

            flickerMultiplier = 1f;
            flickerCountdown -= Time.unscaledDeltaTime;

            if (flickerCountdown > 0f)
                return;

            // Mild brightness dropouts, based on the 0-3 intensity.
            if (strength == 1)
            {
                flickerMultiplier = 0.78f;
                flickerEndTime = now + 0.025f;
            }
            else if (strength == 2)
            {
                flickerMultiplier = 0.58f;
                flickerEndTime = now + 0.040f;
            }
            else
            {
                flickerMultiplier = 0.35f;
                flickerEndTime = now + 0.055f;
            }

            flickerCountdown = GetNextFlickerDelay();
        }

        /// <summary>
        /// Per-frame driver: it follows the target, rotates, advances the scan, flicker and spin,
        /// then works out alpha. A pinned panel or disabled fading keeps alpha at 1; otherwise,
        /// after showUntil, alpha falls to zero and the panel hides.
        /// </summary>
        private void UpdateInspector()
        {
            if (!visible || inspectorRoot == null)
                return;

            // Unity's == null is also true for a destroyed target, so a despawned item closes the
            // panel.
            if (!enabled.Value || currentTarget == null)
            {
                manualInfoVisible = false;
                HideInspector(immediate: true);
                return;
            }

            // The position is set before the rotation because facing the head uses the panel's new
            // position.
            UpdateInspectorPosition();
            ApplyPanelRotation();
            UpdateScanAnimation();
            UpdateFlicker();
            UpdateCircleDeck();

            if (manualInfoVisible)
            {
                currentAlpha = 1f;
            }
            else if (fadeEnabled.Value)
            {
                if (Time.unscaledTime > showUntil)
                {
                    float duration = Mathf.Max(0.05f, fadeDuration.Value);
                    // Alpha drops by frameTime / duration each frame. With the default 0.45 s at
                    // 90 fps, that is about 0.025 per frame, so about 41 frames to reach zero.
                    currentAlpha = Mathf.MoveTowards(currentAlpha, 0f, Time.unscaledDeltaTime / duration);

                    if (currentAlpha <= 0.001f)
                    {
                        HideInspector(immediate: true);
                        return;
                    }
                }
            }
            else
            {
                currentAlpha = 1f;
            }

            ApplyInspectorVisuals();
        }

        /// <summary>
        /// Places the panel at the offset in the target's local space. During the swoosh it moves
        /// from a point near the weapon out to that offset.
        /// </summary>
        private void UpdateInspectorPosition()
        {
            if (currentTarget == null || inspectorRoot == null)
                return;

            Vector3 endOffset = new Vector3(offsetX.Value, offsetY.Value, offsetZ.Value);
            Vector3 localOffset = endOffset;

            if (swooshActive && swooshAnimation.Value)
            {
                float progress = Mathf.Clamp01((Time.unscaledTime - swooshStartTime) / SwooshDuration);
                // Smoothstep, 3p² - 2p³, so the motion eases in and out.
                float smooth = progress * progress * (3f - 2f * progress);

                // Start closer to the weapon and arc outward to the normal offset.
                Vector3 startOffset = new Vector3(endOffset.x * 0.12f, endOffset.y * 0.55f, endOffset.z * 0.55f);
                // The arc adds up to 0.018 sideways at mid-flight, on the side of the offset's X
                // sign. With the defaults (0.12, 0.08, 0.04), the start is (0.0144, 0.044, 0.022),
                // and at p = 0.5 the offset is (0.0852, 0.062, 0.031).
                float arc = Mathf.Sin(progress * Mathf.PI) * 0.018f;
                float direction = endOffset.x >= 0f ? 1f : -1f;

                localOffset = Vector3.Lerp(startOffset, endOffset, smooth);
                localOffset.x += arc * direction;

                if (progress >= 1f)
                    swooshActive = false;
            }

            // TransformPoint also applies the target's scale, so the same offset sits farther out
            // on a scaled-up item.
            inspectorRoot.transform.position = currentTarget.transform.TransformPoint(localOffset);
        }

        /// <summary>
        /// Reapplies the text size and the combined brightness. This runs every frame from
        /// UpdateInspector and also from menu callbacks.
        /// </summary>
        private void ApplyInspectorVisuals()
        {
            if (inspectorText == null)
                return;

            inspectorText.characterSize = textSize.Value;
            hologramGlowText.characterSize = textSize.Value * 1.015f;

            // The pulse timer advances on every call, including calls from menu callbacks.
            hologramPulseTimer += Time.unscaledDeltaTime;

            // A subtle 1.6 second breath cycle, clamped between easily readable
            // values. The underlying colour sliders remain authoritative.
            float pulsePhase = hologramPulseTimer % 1.6f;
            float pulse;

            // A triangle wave between 0.82 and 1.0. For example, at 0.4 s into the cycle the pulse
            // is 0.82 + 0.18 * 0.5 = 0.91.
            if (pulsePhase < 0.8f)
                pulse = Mathf.Lerp(0.82f, 1.00f, pulsePhase / 0.8f);
            else
                pulse = Mathf.Lerp(1.00f, 0.82f, (pulsePhase - 0.8f) / 0.8f);

            // For example, full alpha, a pulse of 0.91 and a level-2 dropout of 0.58 render at
            // about 0.53.
            float renderedAlpha = currentAlpha * pulse * flickerMultiplier;
            SetInspectorColor(renderedAlpha);
        }

        /// <summary>
        /// Colours every part from the three sliders at fixed fractions of one clamped alpha: text
        /// 100%, glow 22%, outer ring 55%, inner ring 30%, pointer 80% and cone 16%.
        /// </summary>
        private void SetInspectorColor(float alpha)
        {
            float clampedAlpha = Mathf.Clamp01(alpha);

            var colour = new Color(
                textRed.Value,
                textGreen.Value,
                textBlue.Value,
                clampedAlpha
            );

            inspectorText.color = colour;

            // The glow is a lightened version of the text colour. The default (0.25, 0.95, 1.0)
            // gives (0.325, 0.815, 1.0).
            var glowColour = new Color(
                Mathf.Clamp01(textRed.Value * 0.7f + 0.15f),
                Mathf.Clamp01(textGreen.Value * 0.7f + 0.15f),
                Mathf.Clamp01(textBlue.Value * 0.9f + 0.10f),
                clampedAlpha * 0.22f
            );
            hologramGlowText.color = glowColour;

            var ringColour = new Color(textRed.Value, textGreen.Value, textBlue.Value, clampedAlpha * 0.55f);

            if (outerCircle != null)
            {
                outerCircle.startColor = ringColour;
                outerCircle.endColor = ringColour;
            }

            if (innerCircle != null)
            {
                Color innerColour = ringColour;
                innerColour.a = clampedAlpha * 0.30f;
                innerCircle.startColor = innerColour;
                innerCircle.endColor = innerColour;
            }

            if (circlePointer != null)
            {
                var pointerColour = ringColour;
                pointerColour.a = clampedAlpha * 0.8f;
                circlePointer.startColor = pointerColour;
                circlePointer.endColor = pointerColour;
            }

            if (coneRenderer != null && coneRenderer.sharedMaterial != null)
            {
                var deckColour = new Color(
                    textRed.Value,
                    textGreen.Value,
                    textBlue.Value,
                    clampedAlpha * 0.16f
                );

                // The cone mesh has no vertex colours, so its tint is set through the material
                // colour.
                coneRenderer.sharedMaterial.color = deckColour;
            }
        }

        /// <summary>
        /// Rebuilds the text for the item already shown without rescanning it. Any scan in progress
        /// is cut short so the new text appears in full.
        /// </summary>
        private void RefreshCurrentDisplay()
        {
            if (currentWeaponInfo == null || !visible)
                return;

            fullInspectorText = BuildInspectorText(currentWeaponInfo);
            scanActive = false;
            SetDisplayedText(fullInspectorText);
        }

        /// <summary>
        /// An immediate hide resets the animation state and deactivates the panel. A soft hide
        /// becomes immediate when the panel is pinned or fading is off; otherwise it only moves
        /// showUntil to now, and UpdateInspector fades the panel while it keeps following the
        /// target.
        /// </summary>
        private void HideInspector(bool immediate)
        {
            if (inspectorRoot == null)
                return;

            if (immediate)
            {
                visible = false;
                currentAlpha = 0f;
                currentTarget = null;
                currentWeaponInfo = null;
                scanActive = false;
                swooshActive = false;
                hasLockedRotation = false;
                manualInfoVisible = false;

                if (scanAudioSource != null)
                    scanAudioSource.Stop();

                if (circleDeckRoot != null)
                    circleDeckRoot.SetActive(false);

                inspectorRoot.SetActive(false);
            }
            else
            {
                if (manualInfoVisible)
                {
                    manualInfoVisible = false;
                    HideInspector(immediate: true);
                    return;
                }

                if (!fadeEnabled.Value)
                {
                    HideInspector(immediate: true);
                    return;
                }

                showUntil = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Lines in order: an optional favorite marker, the upper-case name and kind, an optional
        /// tag, a blank line, mass, speed and impact, the reflected stats, then an optional
        /// component list. For example, a favorite knife tagged Melee starts "[ FAVORITE ]",
        /// "KNIFE", "MELEE", "TAG: MELEE".
        /// </summary>
        private string BuildInspectorText(WeaponInfo info)
        {
            StringBuilder sb = new StringBuilder(320);

            bool isFavorite = favoriteWeapons.Contains(info.Name);
            GearTag tag = GearTag.None;
            // TryGetValue leaves tag at None when the item has no saved tag.
            weaponTags.TryGetValue(info.Name, out tag);

            if (isFavorite && showFavoriteMarker.Value)
                sb.AppendLine("[ FAVORITE ]");

            sb.AppendLine(info.Name.ToUpperInvariant());
            sb.AppendLine(info.Kind.ToString().ToUpperInvariant());

            if (tag != GearTag.None && showTags.Value)
            {
                sb.Append("TAG: ");
                sb.AppendLine(tag.ToString().ToUpperInvariant());
            }

            sb.AppendLine();

            sb.Append("Mass: ");
            sb.Append(info.Mass.ToString("0.00"));
            sb.AppendLine(" kg");

            if (showSpeed.Value)
            {
                sb.Append("Speed: ");
                sb.Append(info.Speed.ToString("0.0"));
                sb.AppendLine(" m/s");
            }

            // Impact is omitted for firearms even when the setting is on.
            if (showImpact.Value && info.Kind != WeaponKind.Firearm)
            {
                sb.Append("Impact: ");
                sb.Append(info.Impact.ToString("0.0"));
                sb.AppendLine(" J");
            }

            foreach (string stat in info.ExtraStats)
                sb.AppendLine(stat);

            if (showComponents.Value && info.Components.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("COMPONENTS");

                foreach (string component in info.Components)
                    sb.AppendLine(component);
            }

            // TrimEnd drops the trailing line break left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }
    }
}
