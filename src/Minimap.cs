/*
 * Draws a live minimap of nearby interactables into each run HUD as a custom UI graphic. Plugin
 * checks the HUD list every half second and builds a slot, a frame and a MapView for each HUD that
 * has a body. Each LateUpdate it then calls UpdatePresentation. That call resizes the panel,
 * switches to the scoreboard overview and back, rescans interactables into a landmark list every
 * 0.4 seconds, and marks the mesh dirty. OnPopulateMesh then turns the landmarks into a panel plus
 * one textured quad each, rotated to the camera's heading and scaled by MapSettings values that
 * are read live. Glyphs loads the shared icon atlas, which Plugin owns and destroys, and writes
 * all vertices.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace MinimalMap
{
    /// <summary>
    /// Each value is both an atlas cell index and an index into MapSettings.Visible and Labels, so
    /// the numbers must stay contiguous from zero and in the same order as Labels.
    /// </summary>
    internal enum Icon
    {
        Chest = 0,
        Shrine = 1,
        Portal = 2,
        Teleporter = 3,
        Player = 4,
        Choice = 5,
        Scrapper = 6,
        Printer = 7
    }

    internal static class Glyphs
    {
        /// <summary>
        /// Every panel vertex samples this one atlas point, so the panel's look comes from vertex
        /// colour times the texel found there.
        /// </summary>
        private static readonly Vector2 WhiteUV = new Vector2(0.875f, 0.125f);
        /// <summary>
        /// The atlas is read as a 4x4 grid; with eight icons, cells 0–7 fall in the top two rows.
        /// </summary>
        private const float CellSize = 1f / 4f;

        /// <summary>
        /// Reads the embedded PNG fully into memory and decodes it into a mipmapped RGBA32 texture.
        /// If decoding fails, the texture is destroyed and an exception is thrown. A missing
        /// resource gives a null stream, which the BinaryReader constructor rejects.
        /// </summary>
        internal static Texture2D LoadAtlas()
        {
            byte[] data;
            using (Stream stream = typeof(Glyphs).Assembly.GetManifestResourceStream("MinimalMap.MapIcons.png"))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    data = reader.ReadBytes((int)stream.Length);
                }
            // LoadImage replaces the 2x2 size with the PNG's own dimensions.
            Texture2D atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true);
            if (!atlas.LoadImage(data))
            {
                UnityEngine.Object.Destroy(atlas);
                throw new InvalidDataException("Could not load the embedded map icons.");
            }
            atlas.name = "Minimal Map icons";
            atlas.wrapMode = TextureWrapMode.Clamp;
            atlas.filterMode = FilterMode.Trilinear;
            // Rebuilds the mip chain and then marks the texture non-readable, which frees the CPU
            // copy, so its pixels can't be read back later.
            atlas.Apply(true, true);
            return atlas;
        }

        /// <summary>
        /// Builds a panel with the top-right corner cut off, from three nested five-vertex
        /// outlines: a fully transparent copy of the rim colour at the edge, the rim colour 1.4
        /// pixels in, and the interior colour 2.6 pixels in. Two rings of quads join each outline
        /// to the next, which fades the rim in from nothing and then blends it into the interior. A
        /// fan then fills the innermost outline. Insets are multiplied by pixel (UI units per
        /// screen pixel), so the bands keep the same width on screen.
        /// </summary>
        internal static void Background(VertexHelper mesh, Vector2 halfSize, float pixel)
        {
            Color32 rim = new Color32(27, 34, 39, 119);
            Color32 interior = new Color32(0, 0, 0, 77);
            // Vertex i of outline k is first + 5k + i, which depends on each PanelCorners call
            // adding exactly five vertices in the same order.
            int first = mesh.currentVertCount;
            PanelCorners(mesh, halfSize, 0f, new Color32(rim.r, rim.g, rim.b, 0));
            PanelCorners(mesh, halfSize, 1.4f * pixel, rim);
            PanelCorners(mesh, halfSize, 2.6f * pixel, interior);
            for (int ring = 0; ring < 2; ring++)
            {
                // Ring 0 joins vertices first..first+4 to first+5..first+9. At i = 4, b wraps to
                // outer+0, which closes the loop, and each edge quad is split into two triangles.
                int outer = first + ring * 5;
                for (int i = 0; i < 5; i++)
                {
                    int a = outer + i;
                    int b = outer + (i + 1) % 5;
                    mesh.AddTriangle(a, b, b + 5);
                    mesh.AddTriangle(a, b + 5, a + 5);
                }
            }
            // The three triangles 0-1-2, 0-2-3 and 0-3-4 cover the inner pentagon because that
            // outline is convex.
            int inner = first + 10;
            mesh.AddTriangle(inner, inner + 1, inner + 2);
            mesh.AddTriangle(inner, inner + 2, inner + 3);
            mesh.AddTriangle(inner, inner + 3, inner + 4);
        }

        /// <summary>
        /// Adds the five corners of the rectangle shrunk by inset, in clockwise order from
        /// top-left. Only the top-right corner is cut diagonally.
        /// </summary>
        private static void PanelCorners(VertexHelper mesh, Vector2 half, float inset, Color32 color)
        {
            half -= Vector2.one * inset;
            const float corner = 6.5f;
            // Shrinking the cut by (2−√2)·inset keeps this diagonal parallel to the outer one and
            // exactly inset away from it. For example, an inset of 1.4 gives a cut of 6.5 −
            // 0.586·1.4 ≈ 5.68.
            float cut = corner - (2f - Mathf.Sqrt(2f)) * inset;
            mesh.AddVert(new Vector2(-half.x, half.y), color, WhiteUV);
            mesh.AddVert(new Vector2(half.x - cut, half.y), color, WhiteUV);
            mesh.AddVert(new Vector2(half.x, half.y - cut), color, WhiteUV);
            mesh.AddVert(new Vector2(half.x, -half.y), color, WhiteUV);
            mesh.AddVert(new Vector2(-half.x, -half.y), color, WhiteUV);
        }

        /// <summary>
        /// Adds one white-tinted quad centred on p that samples the icon's cell. Integer division
        /// picks the row, and v counts down from the top. For example, Scrapper = 6 gives u = 0.5
        /// and v = 0.75, so the quad spans 0.5–0.75 on both axes.
        /// </summary>
        internal static void Draw(VertexHelper mesh, Icon kind, Vector2 p, float scale)
        {
            int cell = (int)kind;
            float u = cell % 4 * CellSize;
            float v = 1f - cell / 4 * CellSize;
            // size is the half-width, so at scale 1 most icons are 15 units square and the player
            // arrow is 13.4.
            float size = (kind == Icon.Player ? 6.7f : 7.5f) * scale;
            int first = mesh.currentVertCount;
            mesh.AddVert(p + new Vector2(-size, size), Color.white, new Vector2(u, v));
            mesh.AddVert(p + new Vector2(size, size), Color.white, new Vector2(u + CellSize, v));
            mesh.AddVert(p + new Vector2(size, -size), Color.white, new Vector2(u + CellSize, v - CellSize));
            mesh.AddVert(p + new Vector2(-size, -size), Color.white, new Vector2(u, v - CellSize));
            mesh.AddTriangle(first, first + 1, first + 2);
            mesh.AddTriangle(first, first + 2, first + 3);
        }
    }

    /// <summary>
    /// Binds every option in the config file and derives the effective range and icon scale.
    /// MapView reads these values each frame, so edits take effect immediately.
    /// </summary>
    internal sealed class MapSettings
    {
        /// <summary>
        /// Each entry labels the Icon with the same number; the array's length also sizes Visible.
        /// </summary>
        private static readonly string[] Labels =
        {
            "Сундуки",
            "Святилища",
            "Порталы",
            "Телепортер босса",
            "Стрелка игрока",
            "Терминалы и сундуки с выбором",
            "Переработчики",
            "3D-принтеры"
        };

        internal readonly ConfigEntry<int> Range;
        internal readonly ConfigEntry<int> PanelPercent;
        internal readonly ConfigEntry<int> IconPercent;
        internal readonly ConfigEntry<bool> TabOverview;
        internal readonly ConfigEntry<int> TabRangePercent;
        internal readonly ConfigEntry<int> TabIconPercent;
        internal readonly ConfigEntry<bool>[] Visible;

        internal MapSettings(ConfigFile config)
        {
            // Every integer option goes through Integer, so each one carries an
            // AcceptableValueRange, which AddSlider later reads as its slider bounds.
            Range = Integer(config, "RangeMeters", 150, 50, 600, "Дальность от центра до ближайшего края в метрах. Уменьши значение, чтобы приблизить карту.");
            PanelPercent = Integer(config, "PanelSizePercent", 100, 60, 150, "Размер панели относительно стандартного. Правый край закреплён под таймером.");
            IconPercent = Integer(config, "IconSizePercent", 100, 50, 175, "Размер значков относительно стандартного.");
            TabOverview = config.Bind("Map", "TabOverview", true, "Отдалять карту при открытии игровой таблицы (по умолчанию Tab).");
            TabRangePercent = Integer(config, "TabRangePercent", 150, 100, 600, "Дальность обзора в процентах от обычной. При 150 м и 150% видно 225 м до ближайшего края.");
            TabIconPercent = Integer(config, "TabIconPercent", 75, 40, 100, "Размер значков в процентах от их обычного размера, пока открыта таблица.");
            Visible = new ConfigEntry<bool>[Labels.Length];
            // Adds one "Show" plus enum-name key per Icon value, so renaming an enum member
            // changes its config key.
            foreach (Icon kind in Enum.GetValues(typeof(Icon)))
                Visible[(int)kind] = config.Bind("Icons", "Show" + kind, true, "Показывать на карте: " + Labels[(int)kind] + ".");
        }

        private static ConfigEntry<int> Integer(ConfigFile config, string key, int value, int min, int max, string text)
        {
            return config.Bind("Map", key, value, new ConfigDescription(text, new AcceptableValueRange<int>(min, max)));
        }

        /// <summary>
        /// Range and percentage are multiplied as integers and then divided by 100f. For example,
        /// 150 m at 150% gives 22500 / 100 = 225 m.
        /// </summary>
        internal float RangeMeters(bool overview)
        {
            return overview ? Range.Value * TabRangePercent.Value / 100f : Range.Value;
        }

        /// <summary>
        /// With 100% icons and 75% while in overview: 1 × 75 / 100 = 0.75.
        /// </summary>
        internal float IconScale(bool overview)
        {
            float scale = IconPercent.Value / 100f;
            return overview ? scale * TabIconPercent.Value / 100f : scale;
        }

        /// <summary>
        /// NoInlining keeps the RiskOfOptions types inside this method's body, so they are resolved
        /// only when it runs, and Awake calls it only when that plugin is loaded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void RegisterMenu()
        {
            ModSettingsManager.SetModDescription("Мини-карта под шкалой сложности. Настройки применяются сразу.", Plugin.Guid, Plugin.Title);
            AddSlider(Range, "Дальность обзора", "{0} м");
            AddSlider(PanelPercent, "Размер карты", "{0}%");
            AddSlider(IconPercent, "Размер значков", "{0}%");
            AddToggle(TabOverview, "Обзор по Tab", "Обзор по Tab");
            AddSlider(TabRangePercent, "Дальность при Tab", "{0}%", "Обзор по Tab");
            AddSlider(TabIconPercent, "Значки при Tab", "{0}%", "Обзор по Tab");
            for (int i = 0; i < Visible.Length; i++)
                AddToggle(Visible[i], Labels[i], "Видимость значков");
        }

        /// <summary>
        /// The entry must come from Integer, because the slider bounds are read from its
        /// AcceptableValueRange.
        /// </summary>
        private static void AddSlider(ConfigEntry<int> entry, string label, string format, string category = "Карта")
        {
            AcceptableValueRange<int> range = (AcceptableValueRange<int>)entry.Description.AcceptableValues;
            var option = new IntSliderConfig { name = label, category = category, description = entry.Description.Description, min = range.MinValue, max = range.MaxValue, formatString = format };
            ModSettingsManager.AddOption(new IntSliderOption(entry, option), Plugin.Guid, Plugin.Title);
        }

        private static void AddToggle(ConfigEntry<bool> entry, string label, string category)
        {
            var option = new CheckBoxConfig { name = label, category = category, description = entry.Description.Description };
            ModSettingsManager.AddOption(new CheckBoxOption(entry, option), Plugin.Guid, Plugin.Title);
        }
    }

    /// <summary>
    /// Stores the world position at scan time, so an object that moves is drawn up to one scan
    /// interval late.
    /// </summary>
    internal struct Landmark
    {
        internal readonly Vector3 Position;
        internal readonly Icon Kind;

        internal Landmark(Component source, Icon kind)
        {
            Position = source.transform.position;
            Kind = kind;
        }
    }

    /// <summary>
    /// A UI graphic that draws the panel and landmarks as a single mesh. Initialize must run before
    /// the first rebuild; OnPopulateMesh draws nothing while settings is null.
    /// </summary>
    public sealed class MapView : MaskableGraphic
    {
        /// <summary>
        /// Both collections are cleared at the start of each Scan. markedShops makes a multishop
        /// group appear only once per scan.
        /// </summary>
        private readonly List<Landmark> landmarks = new List<Landmark>(128);
        private readonly HashSet<MultiShopController> markedShops = new HashSet<MultiShopController>();
        private MapSettings settings;
        private RectTransform frame;
        private bool overview;
        private LayoutElement slotLayout;
        private int panelPercent;
        private float nextScan;
        private Texture2D iconAtlas;
        internal HUD Hud { get; private set; }
        internal GameObject Slot { get; private set; }

        /// <summary>
        /// Falls back to the default texture when the atlas is missing or has been destroyed.
        /// </summary>
        public override Texture mainTexture => iconAtlas ? iconAtlas : base.mainTexture;

        /// <summary>
        /// Hud, Slot, frame and settings must all be set before UpdateSize, which reads them. The
        /// view stretches to fill the frame, ignores raycasts so it never blocks HUD clicks, and is
        /// marked dirty so the next rebuild uses the atlas.
        /// </summary>
        internal void Initialize(HUD hud, GameObject slot, RectTransform mapFrame, MapSettings mapSettings, Texture2D atlas)
        {
            Hud = hud;
            Slot = slot;
            frame = mapFrame;
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = rectTransform.offsetMax = Vector2.zero;
            settings = mapSettings;
            slotLayout = slot.GetComponent<LayoutElement>();
            UpdateSize();
            iconAtlas = atlas;
            raycastTarget = false;
            SetAllDirty();
        }

        /// <summary>
        /// The slot height is 104 × scale + 8, where 8 covers the frame's 4-unit top and bottom
        /// offsets: 100% gives 112 and 150% gives 164. The left anchor is 1 − scale with the right
        /// anchor at 1. At 60% the frame fills the right 60% of the slot; at 150% it reaches half a
        /// slot-width past the slot's left edge.
        /// </summary>
        private void UpdateSize()
        {
            panelPercent = settings.PanelPercent.Value;
            float scale = panelPercent / 100f;
            float height = 104f * scale + 8f;
            // Under a layout group, height has to go through the LayoutElement. Otherwise
            // sizeDelta sets it directly, with width 0 because the anchors stretch horizontally.
            if (slotLayout)
                slotLayout.minHeight = slotLayout.preferredHeight = height;
            else
                ((RectTransform)Slot.transform).sizeDelta = new Vector2(0f, height);
            frame.anchorMin = new Vector2(1f - scale, 0f);
            frame.offsetMin = new Vector2(0f, 4f);
            frame.offsetMax = new Vector2(0f, -4f);
        }

        /// <summary>
        /// Destroys the slot and also this object directly, since in overview mode the map is
        /// parented to the scoreboard rather than inside the slot.
        /// </summary>
        internal void Remove()
        {
            if (Slot)
                Destroy(Slot);
            Destroy(gameObject);
        }

        /// <summary>
        /// Plugin calls this every LateUpdate. It resizes when the panel percentage has changed,
        /// switches between HUD and overview parenting, and throttles rescans.
        /// </summary>
        internal void UpdatePresentation()
        {
            if (panelPercent != settings.PanelPercent.Value)
                UpdateSize();
            // Overview turns on only when it is enabled, a body exists, the slot is shown, and the
            // scoreboard is actually visible.
            bool tab = settings.TabOverview.Value && Hud.targetBodyObject && Slot.activeSelf
                && Hud.scoreboardPanel && Hud.scoreboardPanel.activeInHierarchy;
            if (tab != overview)
            {
                overview = tab;
                if (overview)
                {
                    // Keeping world position avoids a jump at the moment of reparenting. Centred
                    // anchors make sizeDelta equal to the map's size.
                    rectTransform.SetParent(Hud.scoreboardPanel.transform, true);
                    rectTransform.anchorMin = rectTransform.anchorMax = Vector2.one * 0.5f;
                }
                else
                {
                    // Reparenting without keeping world position keeps whatever local rotation,
                    // scale and offsets the scoreboard parenting left behind, so all of them are
                    // reset to stretch-fill the frame.
                    rectTransform.SetParent(frame, false);
                    rectTransform.localRotation = Quaternion.identity;
                    rectTransform.localScale = Vector3.one;
                    rectTransform.anchorMin = Vector2.zero;
                    rectTransform.anchorMax = Vector2.one;
                    rectTransform.offsetMin = rectTransform.offsetMax = Vector2.zero;
                    rectTransform.anchoredPosition3D = Vector3.zero;
                }
            }
            if (overview)
            {
                // On every overview frame the map copies the frame's size, world position and
                // rotation, so it covers the same screen area as the HUD panel.
                rectTransform.sizeDelta = frame.rect.size;
                rectTransform.SetPositionAndRotation(frame.position, frame.rotation);
            }
            // With no body or while inactive, nothing is rescanned or dirtied, and the last mesh
            // remains.
            if (!Hud.targetBodyObject || !isActiveAndEnabled)
                return;
            // Unscaled time keeps the 0.4 s scan cadence independent of the game's time scale.
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + 0.4f;
                Scan(Hud.targetBodyObject.GetComponent<Interactor>());
            }
            SetVerticesDirty();
        }

        /// <summary>
        /// Rebuilds the landmark list from InstanceTracker's lists of purchases, scrappers, timed
        /// chests, portal interactions and the teleporter. Destroyed entries are skipped by their
        /// Unity null checks.
        /// </summary>
        private void Scan(Interactor viewer)
        {
            landmarks.Clear();
            markedShops.Clear();
            foreach (PurchaseInteraction purchase in InstanceTracker.GetInstancesList<PurchaseInteraction>())
            {
                // Purchases that have a lockGameObject set are left off the map.
                if (purchase && !purchase.lockGameObject)
                    AddPurchase(purchase);
            }
            foreach (PickupPickerController picker in InstanceTracker.GetInstancesList<PickupPickerController>())
            {
                // Scrappers are found through their PickupPickerController and confirmed by an
                // attached ScrapperController.
                if (picker && picker.GetComponent<ScrapperController>())
                    landmarks.Add(new Landmark(picker, Icon.Scrapper));
            }
            // Timed chests need the body's Interactor to ask for interactability, so with no
            // Interactor none are listed.
            if (viewer)
            {
                foreach (TimedChestController timed in InstanceTracker.GetInstancesList<TimedChestController>())
                {
                    if (timed && timed.GetInteractability(viewer) == Interactability.Available)
                        landmarks.Add(new Landmark(timed, Icon.Chest));
                }
            }
            foreach (GenericInteraction generic in InstanceTracker.GetInstancesList<GenericInteraction>())
            {
                if (!generic || generic.interactability == Interactability.Disabled)
                    continue;
                string token = generic.contextToken;
                // A portal is any GenericInteraction that is not Disabled and whose context token
                // starts with "PORTAL_", compared ordinally so the current culture cannot affect
                // the match.
                if (token != null && token.StartsWith("PORTAL_", StringComparison.Ordinal))
                    landmarks.Add(new Landmark(generic, Icon.Portal));
            }
            TeleporterInteraction teleporter = TeleporterInteraction.instance;
            // Only the single tracked teleporter is added, and only while it is active and
            // enabled.
            if (teleporter && teleporter.isActiveAndEnabled)
                landmarks.Add(new Landmark(teleporter, Icon.Teleporter));
        }

        /// <summary>
        /// Checks run in order, and the order matters. "FAN_CONTEXT" purchases are dropped.
        /// Duplicator terminals are added as printers before the availability check, so they show
        /// even when unavailable. Unavailable purchases then stop here. Multishop terminals become
        /// one Choice per group. The rest are shrines, option chests or chests, and anything else
        /// is ignored.
        /// </summary>
        private void AddPurchase(PurchaseInteraction purchase)
        {
            string token = purchase.contextToken;
            if (token == "FAN_CONTEXT")
                return;
            if (token != null && token.StartsWith("DUPLICATOR_", StringComparison.Ordinal)
                && purchase.GetComponent<ShopTerminalBehavior>())
            {
                landmarks.Add(new Landmark(purchase, Icon.Printer));
                return;
            }
            if (!purchase.available)
                return;
            if (token == "MULTISHOP_TERMINAL_CONTEXT")
            {
                ShopTerminalBehavior behavior = purchase.GetComponent<ShopTerminalBehavior>();
                if (!behavior || behavior.NetworkhasBeenPurchased)
                    return;
                // The server-side controller reference is tried first, then a parent search.
                // HashSet.Add returns false for a group already marked, so three terminals sharing
                // one controller yield a single icon at the controller's position.
                MultiShopController group = behavior.serverMultiShopController;
                if (!group)
                    group = behavior.GetComponentInParent<MultiShopController>();
                if (group && markedShops.Add(group))
                    landmarks.Add(new Landmark(group, Icon.Choice));
                return;
            }
            if (purchase.isShrine)
                landmarks.Add(new Landmark(purchase, Icon.Shrine));
            else if (purchase.GetComponent<OptionChestBehavior>())
                landmarks.Add(new Landmark(purchase, Icon.Choice));
            else if (purchase.GetComponent<ChestBehavior>())
                landmarks.Add(new Landmark(purchase, Icon.Chest));
        }

        /// <summary>
        /// Projects the world XZ plane onto the panel, rotated so the camera's forward direction
        /// points up. With yaw 90° (facing +X), up = (1,0) and right = (0,−1), so an object 10 m
        /// along +X maps to (0, 10·unitsPerMeter), straight up.
        /// </summary>
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (!Hud || !Hud.targetBodyObject || !Hud.cameraRigController || settings == null)
                return;
            Camera camera = Hud.cameraRigController.sceneCam;
            if (!camera)
                return;
            Vector3 origin = Hud.targetBodyObject.transform.position;
            float yaw = camera.transform.eulerAngles.y * Mathf.Deg2Rad;
            Vector2 up = new Vector2(Mathf.Sin(yaw), Mathf.Cos(yaw));
            Vector2 right = new Vector2(up.y, -up.x);
            Vector2 half = rectTransform.rect.size * 0.5f;
            float scale = settings.IconScale(overview);
            // Reserves room for an icon's half-size plus 2 units, so icons at the edge stay inside
            // the panel. For example, a 104-unit-tall panel at scale 1 leaves 52 − 9 = 43
            // vertically.
            Vector2 availableHalf = half - Vector2.one * (7f * scale + 2f);
            // When the panel is smaller than one icon, the mesh stays empty, including the
            // background.
            if (availableHalf.x <= 0f || availableHalf.y <= 0f)
                return;
            // Range is measured to the nearest edge. With fit 43 and 150 m, unitsPerMeter ≈ 0.287.
            float fit = Mathf.Min(availableHalf.x, availableHalf.y);
            float unitsPerMeter = fit / settings.RangeMeters(overview);
            Canvas root = canvas.rootCanvas;
            // RectTransformUtility expects a null camera for screen-space-overlay canvases.
            Camera uiCamera = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : Hud.cameraRigController.uiCam;
            Vector2 frameCentre = RectTransformUtility.WorldToScreenPoint(uiCamera, rectTransform.position);
            Vector2 unitRight = RectTransformUtility.WorldToScreenPoint(uiCamera, rectTransform.TransformPoint(Vector3.right));
            // Projects one local unit to the screen to find how many screen pixels it covers, then
            // inverts that. A unit covering 2 pixels gives pixel = 0.5, so the 1.4-pixel rim inset
            // is 0.7 units. The clamp keeps the result between 0.125 and about 1.33 units.
            float pixel = 1f / Mathf.Clamp((unitRight - frameCentre).magnitude, 0.75f, 8f);
            Glyphs.Background(mesh, half, pixel);
            foreach (Landmark item in landmarks)
            {
                if (!settings.Visible[(int)item.Kind].Value)
                    continue;
                Vector2 delta = new Vector2(item.Position.x - origin.x, item.Position.z - origin.z);
                Vector2 point = new Vector2(Vector2.Dot(delta, right), Vector2.Dot(delta, up)) * unitsPerMeter;
                // edge is the larger axis ratio against the available box; above 1, the icon lies
                // outside. For example, (86, 20) in a 43×43 box gives edge = 2.
                float edge = Mathf.Max(Mathf.Abs(point.x) / availableHalf.x, Mathf.Abs(point.y) / availableHalf.y);
                if (edge > 1f)
                {
                    // Objective references stay at the nearest map edge.
                    if (item.Kind != Icon.Teleporter && item.Kind != Icon.Portal)
                        continue;
                    // Dividing by edge slides the icon back along its direction onto the border:
                    // (86, 20) becomes (43, 10).
                    point /= edge;
                }
                // Stops adding landmark quads near the 16-bit vertex limit of a UI mesh, leaving
                // room for the four-vertex player quad added afterwards.
                if (mesh.currentVertCount > 64500)
                    break;
                Glyphs.Draw(mesh, item.Kind, point, scale);
            }
            // The player arrow is drawn last, at the centre and without rotation, because the map
            // itself already turns with the camera.
            if (settings.Visible[(int)Icon.Player].Value)
                Glyphs.Draw(mesh, Icon.Player, Vector2.zero, scale);
        }
    }

    /// <summary>
    /// Soft dependency: if Risk of Options is installed it loads first, but this plugin also runs
    /// without it.
    /// </summary>
    [BepInDependency(OptionsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(Guid, Title, "1.5.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "local.ror2.minimalmap";
        internal const string Title = "Minimal Map";
        internal const string OptionsGuid = "com.rune580.riskofoptions";
        /// <summary>
        /// One view per HUD, kept to detect stale entries and to avoid attaching a second view to
        /// the same HUD.
        /// </summary>
        private readonly List<MapView> views = new List<MapView>();
        private MapSettings settings;
        private float nextHudCheck;
        private Texture2D iconAtlas;

        private void Awake()
        {
            // The atlas and settings are created once and shared by every view; the options menu
            // is registered only when Risk of Options is loaded.
            iconAtlas = Glyphs.LoadAtlas();
            settings = new MapSettings(Config);
            if (Chainloader.PluginInfos.ContainsKey(OptionsGuid))
                settings.RegisterMenu();
        }

        private void Update()
        {
            // HUD bookkeeping runs at most every 0.5 s of unscaled time.
            if (Time.unscaledTime < nextHudCheck)
                return;
            nextHudCheck = Time.unscaledTime + 0.5f;
            // Iterates backwards so RemoveAt doesn't skip the next entry. A view whose HUD or slot
            // is gone has its remaining objects destroyed and is dropped. The slot is hidden
            // outside a run or without a body.
            for (int i = views.Count - 1; i >= 0; i--)
            {
                MapView view = views[i];
                if (!view || !view.Hud || !view.Slot)
                {
                    if (view)
                        view.Remove();
                    views.RemoveAt(i);
                    continue;
                }
                view.Slot.SetActive(Run.instance && view.Hud.targetBodyObject);
            }
            if (!Run.instance)
                return;
            // Attaches a view to each HUD that has a body and game-mode UI and doesn't have a view
            // yet. A failed Attach is retried on the next check.
            foreach (HUD hud in HUD.readOnlyInstanceList)
            {
                if (!hud || !hud.targetBodyObject || !hud.gameModeUiInstance)
                    continue;
                bool exists = false;
                foreach (MapView view in views)
                {
                    if (view.Hud == hud)
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    MapView view = Attach(hud);
                    if (view)
                        views.Add(view);
                }
            }
        }

        /// <summary>
        /// Runs every frame, after gameplay updates, so size, parenting and mesh follow the current
        /// state; dead views are skipped here and removed in Update.
        /// </summary>
        private void LateUpdate()
        {
            foreach (MapView view in views)
            {
                if (view && view.Hud && view.Slot)
                    view.UpdatePresentation();
            }
        }

        /// <summary>
        /// Prefers the "RightInfoBar" when it has a VerticalLayoutGroup, inserting the slot as its
        /// first child. Otherwise it hangs the slot under the difficulty bar, then under
        /// gameModeUiRoot. Returns null when no parent is found.
        /// </summary>
        private MapView Attach(HUD hud)
        {
            Transform root = hud.gameModeUiInstance.transform;
            Transform rightBar = root.Find("RightInfoBar");
            VerticalLayoutGroup group = rightBar ? rightBar.GetComponent<VerticalLayoutGroup>() : null;
            Transform parent = rightBar;
            if (!group)
            {
                DifficultyBarController difficulty = root.GetComponentInChildren<DifficultyBarController>(true);
                parent = difficulty ? difficulty.transform : hud.gameModeUiRoot;
            }
            if (!parent)
                return null;
            GameObject slot = new GameObject("MinimalMapSlot", typeof(RectTransform));
            slot.layer = parent.gameObject.layer;
            RectTransform slotRect = (RectTransform)slot.transform;
            slotRect.SetParent(parent, false);
            if (group)
            {
                slot.AddComponent<LayoutElement>();
                // Being the first sibling puts the map above the group's other entries.
                slotRect.SetAsFirstSibling();
            }
            else
            {
                // Anchors span the parent's bottom edge, and the pivot is at the top, so the slot
                // hangs downward from that edge by the height UpdateSize sets.
                slotRect.anchorMin = Vector2.zero;
                slotRect.anchorMax = new Vector2(1f, 0f);
                slotRect.pivot = new Vector2(0.5f, 1f);
                slotRect.anchoredPosition = Vector2.zero;
            }
            GameObject frame = new GameObject("MinimalMapFrame", typeof(RectTransform));
            frame.layer = slot.layer;
            RectTransform frameRect = (RectTransform)frame.transform;
            frameRect.SetParent(slotRect, false);
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.pivot = Vector2.one * 0.5f;
            // These 4-unit insets match the 8 units UpdateSize adds to the slot height; UpdateSize
            // later sets the frame's left anchor.
            frameRect.offsetMin = new Vector2(0f, 4f);
            frameRect.offsetMax = new Vector2(0f, -4f);
            // A Graphic needs a CanvasRenderer to draw, so it is added when the object is created,
            // before MapView.
            GameObject map = new GameObject("MinimalMap", typeof(RectTransform), typeof(CanvasRenderer));
            map.layer = slot.layer;
            map.transform.SetParent(frameRect, false);
            MapView view = map.AddComponent<MapView>();
            view.Initialize(hud, slot, frameRect, settings, iconAtlas);
            return view;
        }

        /// <summary>
        /// Tears down every live view and then destroys the shared atlas, which views reference
        /// only through mainTexture.
        /// </summary>
        private void OnDestroy()
        {
            foreach (MapView view in views)
            {
                if (view)
                    view.Remove();
            }
            if (iconAtlas)
                Destroy(iconAtlas);
        }
    }
}
