/*
 * Runs the map plugin against a scene written as text and prints what it shows. Play strips
 * remarks and blank lines and builds a Host. The Host's constructor loads the plugin, with the
 * options plugin unless the scene says nooptions, and assembles a canvas, HUD, camera rig, player
 * body and Run. Play then passes each line to Run and ends with End. Lines move the player, turn
 * the camera, set options, toggle the scoreboard or the HUD's target, place interactables, or
 * Draw, which steps frames and reads the map's icon quads from its CanvasRenderer. All printing
 * goes to Output, and roots lists what End destroys after checking what the plugin left.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MinimalMap.Example
{
    /// <summary>
    /// Plays the host's part: loads the plugin as the mod loader does, builds a HUD and a world as
    /// the game does, runs frames as the engine does, and prints what the map drew.
    /// </summary>
    public sealed class Host
    {
        // The icon atlas's cells, left to right from the top; cell 15 is the white background.
        private static readonly string[] Cells = { "chest", "shrine", "portal", "teleporter", "player", "choice", "scrapper", "printer" };
        /// <summary>
        /// Read from the plugin's BepInPlugin attribute; it keys both Chainloader.PluginInfos and
        /// ModSettingsManager.Mods, so End and the option lookups find the plugin by it.
        /// </summary>
        private static readonly string Guid = typeof(Plugin).GetCustomAttribute<BepInPlugin>().GUID;
        /// <summary>
        /// Every parentless object Make creates, plus each loaded plugin's object; End destroys
        /// these, and their children go with them.
        /// </summary>
        private readonly List<GameObject> roots = new List<GameObject>();
        private readonly GameObject canvas;
        private readonly GameObject bar;
        private readonly GameObject difficulty;
        private readonly GameObject body;
        private readonly Camera sceneCamera;

        public Host(bool withOptions, bool withBar)
        {
            // Both registries are static, so they are emptied first; otherwise a second Host in
            // the same process would still see the previous scene's plugins and options page.
            Chainloader.PluginInfos.Clear();
            ModSettingsManager.Mods.Clear();
            // The options plugin is started first, so its entry is already in PluginInfos when the
            // map plugin is added.
            Chainloader.Start(withOptions ? new[] { typeof(RiskOfOptionsPlugin), typeof(Plugin) } : new[] { typeof(Plugin) });
            roots.AddRange(Chainloader.PluginInfos.Values.Select(info => info.Instance.gameObject));
            // Printed right after loading, so the list shows the options as they stand before any
            // scene line runs.
            PrintOptions();

            // Only the bar's and the difficulty bar's sizes are read, so only they are given one.
            canvas = Make("Canvas", null, typeof(RectTransform), typeof(Canvas));
            GameObject hud = Make("HUD", canvas, typeof(RectTransform));
            GameObject gameModeUi = Make("GameModeUi", hud, typeof(RectTransform));
            // With the bar, the difficulty bar is placed inside it and FindSlot looks in the bar;
            // without it, the difficulty bar hangs from GameModeUi and FindSlot looks in the
            // difficulty bar.
            if (withBar)
            {
                bar = Make("RightInfoBar", gameModeUi, typeof(RectTransform), typeof(VerticalLayoutGroup));
                ((RectTransform)bar.transform).sizeDelta = new Vector2(240f, 400f);
            }
            difficulty = Make("DifficultyBar", withBar ? bar : gameModeUi, typeof(RectTransform), typeof(DifficultyBarController));
            ((RectTransform)difficulty.transform).sizeDelta = new Vector2(240f, 40f);
            GameObject scoreboard = Make("ScoreboardPanel", hud, typeof(RectTransform));
            // The scoreboard starts hidden; a "tab on" line shows it, and Draw reports ",
            // overview" when the map sits under it.
            scoreboard.SetActive(false);

            GameObject rig = Make("CameraRig", null, typeof(CameraRigController));
            var cameras = rig.GetComponent<CameraRigController>();
            // The scene camera is kept so that "yaw" lines can turn it.
            cameras.sceneCam = sceneCamera = Make("SceneCamera", rig, typeof(Camera)).GetComponent<Camera>();
            cameras.uiCam = Make("UICamera", rig, typeof(Camera)).GetComponent<Camera>();
            // The player's body: "player" lines move it and "body off" takes it away from the HUD.
            body = Make("Body", null, typeof(Interactor));

            // The HUD's Awake registers it as soon as it is added, before these fields are filled;
            // all of them are set before the first frame runs.
            Hud = hud.AddComponent<HUD>();
            Hud.gameModeUiInstance = gameModeUi;
            Hud.gameModeUiRoot = hud.transform;
            Hud.scoreboardPanel = scoreboard;
            Hud.cameraRigController = cameras;
            Hud.targetBodyObject = body;
            // Added last; its Awake makes Run.instance non-null, and it stays so until End
            // destroys this root.
            Make("Run", null, typeof(Run));
        }

        public HUD Hud { get; }
        public StringWriter Output { get; } = new StringWriter();

        /// <summary>Runs a whole scene: its lines, then the end, and returns what was printed.</summary>
        public static string Play(string scene)
        {
            // Everything from the first '#' is dropped and lines left empty are skipped: "chest 3
            // 4 used # open" becomes "chest 3 4 used", and a line holding only a remark
            // disappears.
            string[] lines = scene.Split('\n').Select(line => line.Split('#')[0].Trim()).Where(line => line.Length > 0).ToArray();
            // These two flags are read from the whole scene first, because the plugin and the bar
            // are built in the constructor, before any line runs.
            var host = new Host(!lines.Contains("nooptions"), !lines.Contains("nobar"));
            foreach (string line in lines)
                host.Run(line);
            host.End();
            return host.Output.ToString();
        }

        public static void Main(string[] args)
        {
            // args[0] is the path of the scene file; the printed result goes to standard output.
            Console.Write(Play(File.ReadAllText(args[0])));
        }

        public void Run(string line)
        {
            // Runs of spaces give no empty words, and Play never passes an empty line, so words[0]
            // exists.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "nooptions":
                case "nobar":
                    // Read before anything was loaded.
                    break;
                case "player":
                    // At reads words[1] as x and words[2] as z, with y at 0: "player 5 -2" puts
                    // the body at (5, 0, -2).
                    body.transform.position = At(words);
                    break;
                case "yaw":
                    // Only the local y angle is set, so "yaw 90" turns the camera to 90 degrees,
                    // replacing any earlier yaw.
                    sceneCamera.transform.localRotation = Quaternion.Euler(0f, Number(words[1]), 0f);
                    break;
                case "option":
                    // The name is every word between the first and the last, so it may hold
                    // spaces: "option A B 2" sets the option named "A B" to "2".
                    SetOption(string.Join(" ", words, 1, words.Length - 2), words[words.Length - 1]);
                    break;
                case "tab":
                    // Any word but "on" hides the scoreboard.
                    Hud.scoreboardPanel.SetActive(words[1] == "on");
                    break;
                case "body":
                    // Any word but "on" leaves the HUD with no target body.
                    Hud.targetBodyObject = words[1] == "on" ? body : null;
                    break;
                case "draw":
                    Draw();
                    break;
                default:
                    // Any other first word names an object to place.
                    Place(words);
                    break;
            }
        }

        /// <summary>Destroys the plugin, tells whether any map object outlived it, then clears the scene.</summary>
        public void End()
        {
            // Only the plugin's object is destroyed here; its OnDestroy runs at once, so the check
            // below shows what that left behind.
            Object.Destroy(Chainloader.PluginInfos[Guid].Instance.gameObject);
            // The slot is looked for where FindSlot expects it, and a MapView anywhere under the
            // canvas, inactive ones included.
            bool left = FindSlot() || canvas.transform.GetComponentInChildren<MapView>(true);
            Output.WriteLine(left ? "map objects left" : "no map objects left");
            // The host's own objects are destroyed only after the check, so the check sees just
            // what the plugin left.
            foreach (GameObject root in roots)
                Object.Destroy(root);
        }

        private void PrintOptions()
        {
            // There is no page when the options plugin was not loaded ("nooptions") or the plugin
            // added none.
            if (!ModSettingsManager.Mods.TryGetValue(Guid, out ModOptions page))
            {
                Output.WriteLine("options: none");
                return;
            }
            Output.WriteLine("options: " + page.Description);
            foreach (BaseOption option in page.Options)
                Output.WriteLine($"  [{option.Config.category}] {option.Config.name}: {option.Shown}");
        }

        private void SetOption(string name, string value)
        {
            // With no page the conditional chain gives null; otherwise the first option whose
            // config name matches exactly is taken.
            BaseOption option = ModSettingsManager.Mods.GetValueOrDefault(Guid)?.Options.Find(candidate => candidate.Config.name == name);
            if (option == null)
                Output.WriteLine($"option {name}: not in the menu");
            else
                option.Set(value);
        }

        private void Place(string[] words)
        {
            // The flags may stand anywhere after the coordinates: "chest 1 2 locked used" is a
            // used, locked chest.
            bool used = words.Contains("used");
            bool locked = words.Contains("locked");
            // Placed objects are roots, so End destroys them.
            GameObject item = Make(words[0], null);
            item.transform.position = At(words);
            switch (words[0])
            {
                case "chest":
                    item.AddComponent<ChestBehavior>();
                    Purchase(item, "CHEST_CONTEXT", used, locked);
                    break;
                case "shrine":
                    // A shrine is a PurchaseInteraction alone, told apart only by isShrine.
                    Purchase(item, "SHRINE_CONTEXT", used, locked).isShrine = true;
                    break;
                case "optionchest":
                    item.AddComponent<OptionChestBehavior>();
                    Purchase(item, "OPTION_CHEST_CONTEXT", used, locked);
                    break;
                case "printer":
                    item.AddComponent<ShopTerminalBehavior>();
                    Purchase(item, "DUPLICATOR_CONTEXT", used, locked);
                    break;
                case "fan":
                    Purchase(item, "FAN_CONTEXT", used, locked);
                    break;
                case "multishop":
                    MultiShopController shop = item.AddComponent<MultiShopController>();
                    // Three terminals at local x -2, 0 and 2 share the one controller.
                    for (int i = -1; i <= 1; i++)
                    {
                        GameObject terminal = Make("Terminal", item);
                        terminal.transform.localPosition = new Vector3(2f * i, 0f, 0f);
                        var behavior = terminal.AddComponent<ShopTerminalBehavior>();
                        behavior.serverMultiShopController = shop;
                        // A used shop is one whose terminals were bought.
                        behavior.NetworkhasBeenPurchased = used;
                        // Each terminal's purchase stays available; whether the shop was used is
                        // carried only by NetworkhasBeenPurchased, while a lock goes on every
                        // terminal.
                        Purchase(terminal, "MULTISHOP_TERMINAL_CONTEXT", false, locked);
                    }
                    break;
                case "scrapper":
                    item.AddComponent<ScrapperController>();
                    // A used scrapper is one whose PickupPickerController is disabled.
                    item.AddComponent<PickupPickerController>().enabled = !used;
                    break;
                case "timedchest":
                    // With opened set, GetInteractability gives Disabled.
                    item.AddComponent<TimedChestController>().opened = used;
                    break;
                case "portal":
                    var portal = item.AddComponent<GenericInteraction>();
                    portal.contextToken = "PORTAL_SHOP_CONTEXT";
                    portal.interactability = used ? Interactability.Disabled : Interactability.Available;
                    break;
                case "teleporter":
                    // Disabling the component marks a used teleporter; its Awake has still made it
                    // TeleporterInteraction.instance.
                    item.AddComponent<TeleporterInteraction>().enabled = !used;
                    break;
                default:
                    // Play does not catch this, so an unknown line ends the whole scene with no
                    // output.
                    throw new FormatException("Unknown scene line: " + string.Join(" ", words));
            }
        }

        /// <summary>
        /// Used makes the purchase unavailable, and locked adds a child named "Lock" as its lock
        /// object; the component is returned so a caller can set more on it, as the shrine does.
        /// </summary>
        private PurchaseInteraction Purchase(GameObject item, string token, bool used, bool locked)
        {
            var purchase = item.AddComponent<PurchaseInteraction>();
            purchase.contextToken = token;
            purchase.available = !used;
            if (locked)
                purchase.lockGameObject = Make("Lock", item);
            return purchase;
        }

        /// <summary>Runs half a second of frames, then prints the slot and each icon the map drew.</summary>
        private void Draw()
        {
            // Five steps of 0.1 s; each frame runs Update and LateUpdate and rebuilds dirty
            // graphics, so the map's mesh is current when read.
            for (int i = 0; i < 5; i++)
                Engine.Frame(0.1);
            Transform slot = FindSlot();
            MapView map = canvas.transform.GetComponentInChildren<MapView>(true);
            // activeSelf is read, not activeInHierarchy, so a slot that is active under a hidden
            // parent still counts as shown.
            if (!slot || !slot.gameObject.activeSelf || !map)
            {
                Output.WriteLine("map: hidden");
                return;
            }
            Vector2 panel = map.rectTransform.rect.size;
            string overview = map.transform.parent == Hud.scoreboardPanel.transform ? ", overview" : "";
            // The slot's parent name tells whether it went into RightInfoBar or DifficultyBar;
            // slot height and panel size come from the plain rect model.
            Output.WriteLine($"map: {slot.parent.gameObject.name}, slot {Text(((RectTransform)slot).rect.size.y)}, panel {Text(panel.x)}x{Text(panel.y)}{overview}");
            UIVertex[] vertices = map.GetComponent<CanvasRenderer>().vertices;
            for (int i = 0; i < vertices.Length; i++)
            {
                // An icon is a quad of four vertices from its top-left corner, clockwise.
                UIVertex corner = vertices[i];
                // The atlas is a 4 by 4 grid: u picks the column, and v, counted down from the
                // top, the row. uv (0.3, 0.8) gives column 1, row 0, cell 1, a shrine; uv (0.1,
                // 0.4) gives row 2, cell 8, which has no name.
                int cell = (int)MathF.Floor(corner.uv0.x * 4f) + 4 * (int)MathF.Floor((1f - corner.uv0.y) * 4f);
                // A vertex in an unnamed cell is stepped past on its own, one at a time.
                if (cell >= Cells.Length)
                    continue;
                // From the top-left corner, i + 1 is the top-right and i + 2 the bottom-right:
                // corners (10, 20), (30, 20) and (30, 0) give centre (20, 10) and width 20.
                Vector3 opposite = vertices[i + 2].position;
                float width = vertices[i + 1].position.x - corner.position.x;
                Output.WriteLine($"  {Cells[cell]} {Text((corner.position.x + opposite.x) / 2f)} {Text((corner.position.y + opposite.y) / 2f)} {Text(width)}");
                // With the loop's own increment, this moves on to the next quad's first vertex.
                i += 3;
            }
        }

        /// <summary>
        /// The slot is only looked for as a direct child named MinimalMapSlot; with no bar, bar is
        /// null and tests false, so the difficulty bar is searched.
        /// </summary>
        private Transform FindSlot() => (bar ? bar : difficulty).transform.Find("MinimalMapSlot");

        /// <summary>
        /// Children are set under their parent without keeping world position, so they start at
        /// local zero; each listed component is added in order, and its Awake runs then.
        /// </summary>
        private GameObject Make(string name, GameObject parent, params Type[] components)
        {
            var made = new GameObject(name, components);
            if (parent)
                made.transform.SetParent(parent.transform, false);
            else
                roots.Add(made);
            return made;
        }

        private static Vector3 At(string[] words) => new Vector3(Number(words[1]), 0f, Number(words[2]));

        /// <summary>
        /// Parsed with the invariant culture, so "1.5" reads the same whatever the machine's
        /// locale.
        /// </summary>
        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        // One decimal, with no "-0.0".
        private static string Text(float value) => (MathF.Round(value, 1) + 0f).ToString("0.0", CultureInfo.InvariantCulture);
    }
}
