/*
 * Registers the hunt story's custom prefabs, items, harpoon recipe and buildable Pequod once
 * vanilla prefabs exist, and provides the in-world behaviours for the clue scenes, the ship's
 * visuals and its chart. HuntStoryAssets.Register runs from the PrefabManager event behind a
 * one-time flag. Learn and RefreshAvailability later teach the recipe and enable the ship piece as
 * HuntClue progress advances. A Harmony postfix hides the harpoon recipe until the Prophecy clue.
 * HuntClueScene, PequodVisual and PequodChart read networked ZDO values and forward player actions
 * to HuntStory.Send, while PequodVisual copies vanilla ship motion onto the custom art every
 * frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterAngling;

/// <summary>
/// Static references filled by Register so that Learn, RefreshAvailability and the recipe patch can
/// reach them; they stay null until Register has run.
/// </summary>
internal static class HuntStoryAssets
{
    /// <summary>
    /// The Harpoon name is also what the recipe patch and PequodChart.UseItem compare prefab names
    /// against to recognise the restored harpoon.
    /// </summary>
    internal const string Wreck = "BA_PequodWreck", Coffin = "BA_QueequegCoffin",
        Harpoon = "BA_AhabsHarpoon", Pequod = "BA_Pequod", BrokenHarpoon = "BA_AhabsBrokenHarpoon";
    internal static Recipe HarpoonRecipe;
    internal static GameObject ShipPrefab;
    /// <summary>
    /// Keeps Register from building everything a second time if OnVanillaPrefabsAvailable fires
    /// more than once.
    /// </summary>
    private static bool registered;

    /// <summary>
    /// Register needs vanilla prefabs such as forge, VikingShip and the cloned items, so it is
    /// hooked to this event rather than called directly.
    /// </summary>
    internal static void RegisterEvents() => PrefabManager.OnVanillaPrefabsAvailable += Register;
    internal static void UnregisterEvents() => PrefabManager.OnVanillaPrefabsAvailable -= Register;

    private static void Register()
    {
        if (registered) return;
        registered = true;
        HuntRelicArt.RegisterCoin();
        // The empty prefab's own renderer and collider are switched off because HuntClueScene
        // builds its art and colliders at Start; the ZNetView is marked persistent and distant so
        // the scene keeps a ZDO that Start and Interact can read.
        foreach (string name in new[] { Wreck, Coffin })
        {
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            prefab.GetComponent<Renderer>().enabled = false;
            prefab.GetComponent<Collider>().enabled = false;
            prefab.GetComponent<ZNetView>().m_persistent = prefab.GetComponent<ZNetView>().m_distant = true;
            prefab.AddComponent<HuntClueScene>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        // Cloned from BoneFragments, then made unstackable (stack 1), weight 2 and value 0.
        CustomItem broken = new(BrokenHarpoon, "BoneFragments");
        var brokenShared = broken.ItemDrop.m_itemData.m_shared;
        brokenShared.m_name = "Ahab's broken harpoon";
        brokenShared.m_description = "A bent iron head and a shaft snapped in two. The old binding still holds. Take both pieces to a level-3 forge to restore Ahab's harpoon.";
        brokenShared.m_maxStackSize = 1; brokenShared.m_weight = 2f; brokenShared.m_value = 0;
        brokenShared.m_icons = new[] { FittingItemArt.LoadIcon(BrokenHarpoon) };
        // The relic art is built onto the prefab that MarineItemArt.Replace returns, not onto the
        // original item prefab.
        var brokenPrefab = MarineItemArt.Replace(broken.ItemPrefab);
        HuntRelicArt.Build(brokenPrefab, "ahabs-broken-harpoon", Vector3.zero, 1f);
        ItemManager.Instance.AddItem(broken);

        // Cloned from SpearChitin with quality capped at 1 and damage replaced by 10 pierce only.
        CustomItem item = new(Harpoon, "SpearChitin");
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_name = "Ahab's restored harpoon";
        shared.m_description = "Twelve twisted rods, blood-dark barbs and old rope. Equip it when speaking to Ishmael, then bind the Pequod's course at her mast. A key to the White Whale's court, not a stronger weapon.";
        shared.m_maxQuality = 1;
        shared.m_damages = new HitData.DamageTypes { m_pierce = 10 };
        shared.m_weight = 3f;
        var harpoonPrefab = MarineItemArt.Replace(item.ItemPrefab);
        // The same harpoon art is reused for the harpoon bound to the Pequod's mast in
        // PequodVisual.Start.
        BuildHarpoon(harpoonPrefab);
        shared.m_icons = new[] { FittingItemArt.LoadIcon(Harpoon) };
        ItemManager.Instance.AddItem(item);

        // Needs a level-3 forge and consumes the broken harpoon (1, no per-level increase) plus 12
        // Iron, 4 Silver, 6 LinenThread and 2 BA_WhaleTooth.
        HarpoonRecipe = ScriptableObject.CreateInstance<Recipe>();
        HarpoonRecipe.name = "Recipe_" + Harpoon;
        HarpoonRecipe.m_item = item.ItemDrop;
        HarpoonRecipe.m_amount = 1;
        HarpoonRecipe.m_enabled = true;
        HarpoonRecipe.m_minStationLevel = 3;
        // The forge prefab must already be loaded here; otherwise GetComponent is called on a null
        // result.
        HarpoonRecipe.m_craftingStation = PrefabManager.Instance.GetPrefab("forge").GetComponent<CraftingStation>();
        HarpoonRecipe.m_resources = new[] { new Piece.Requirement { m_resItem = broken.ItemDrop, m_amount = 1, m_amountPerLevel = 0 } }
            .Concat(Costs(new[] { ("Iron", 12), ("Silver", 4), ("LinenThread", 6), ("BA_WhaleTooth", 2) })).ToArray();
        ItemManager.Instance.AddRecipe(new CustomRecipe(HarpoonRecipe, false, false));

        // Each RequirementConfig passes true as its last argument, so these materials are marked
        // as recoverable.
        PieceConfig config = new()
        {
            Name = "Pequod", Description = "A reconstructed whaling vessel. Bind Ahab's harpoon to her mast and begin the three-day pursuit in the Ocean.",
            PieceTable = "Hammer", CraftingStation = "piece_workbench",
            Requirements = new[]
            {
                new RequirementConfig("FineWood", 100, 0, true), new RequirementConfig("Iron", 40, 0, true),
                new RequirementConfig("ElderBark", 40, 0, true), new RequirementConfig("DeerHide", 20, 0, true), new RequirementConfig("BA_WhaleTooth", 4, 0, true)
            }
        };
        CustomPiece ship = new(Pequod, "VikingShip", config);
        ShipPrefab = ship.PiecePrefab;
        Piece piece = ShipPrefab.GetComponent<Piece>();
        // Placement reach is raised to at least 12 while keeping any larger value inherited from
        // VikingShip.
        piece.m_extraPlacementDistance = Math.Max(12, piece.m_extraPlacementDistance);
        piece.m_icon = FittingItemArt.LoadIcon(Pequod);
        // The piece starts unbuildable; RefreshAvailability and Learn switch it on once the
        // Harpoon clue is reached.
        piece.m_enabled = false;
        // The components go onto the prefab, so every placed Pequod gets all three.
        ShipPrefab.AddComponent<PequodVisual>();
        ShipPrefab.AddComponent<PequodBreaker>();
        ShipPrefab.AddComponent<PursuitHull>();
        PieceManager.Instance.AddPiece(ship);
    }

    /// <summary>
    /// Each name must resolve to a loaded prefab carrying an ItemDrop; m_amountPerLevel stays at
    /// its default.
    /// </summary>
    private static Piece.Requirement[] Costs((string, int)[] costs) =>
        costs.Select(c => new Piece.Requirement { m_resItem = PrefabManager.Instance.GetPrefab(c.Item1).GetComponent<ItemDrop>(), m_amount = c.Item2 }).ToArray();

    /// <summary>
    /// Changes the shared prefab's Piece, so the setting affects every player using it on this
    /// client; it does nothing before Register.
    /// </summary>
    internal static void RefreshAvailability(bool ready)
    {
        if (ShipPrefab != null) ShipPrefab.GetComponent<Piece>().m_enabled = ready;
    }

    /// <summary>
    /// Only the local player is taught, and nothing happens when none exists, such as on a
    /// dedicated server.
    /// </summary>
    internal static void Learn(HuntClue clue)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // Clues are compared by enum order, so every clue from Prophecy on teaches the recipe and
        // every clue from Harpoon on unlocks the ship.
        if (clue >= HuntClue.Prophecy && HarpoonRecipe != null) player.AddKnownRecipe(HarpoonRecipe);
        if (clue >= HuntClue.Harpoon && ShipPrefab != null)
        {
            // The shared piece is enabled before it is added to the known pieces, so the ship can
            // actually be built once learned.
            RefreshAvailability(true);
            player.AddKnownPiece(ShipPrefab.GetComponent<Piece>());
        }
    }

    internal static void BuildHarpoon(Transform root) => HuntRelicArt.Build(root, "ahabs-harpoon", Vector3.zero, 1f);

    /// <summary>
    /// Approximates a circle in the local XY plane with 20 straight rods of 18° each; the last rod
    /// ends at 2π, which closes the loop back at angle 0.
    /// </summary>
    internal static void Ring(FittingItemArt.Shape shape, Vector3 center, float radius, float thickness)
    {
        const int steps = 20;
        for (int i = 0; i < steps; i++)
        {
            float a = i * Mathf.PI * 2 / steps, b = (i + 1) * Mathf.PI * 2 / steps;
            shape.Rod(center + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * radius,
                center + new Vector3(Mathf.Cos(b), Mathf.Sin(b), 0) * radius, thickness);
        }
    }

    /// <summary>
    /// Destroys, once each and including inactive children, only the shared meshes whose names
    /// start with the scene object's name and an underscore; meshes with other names are left
    /// alone.
    /// </summary>
    internal static void ReleaseSceneMeshes(GameObject scene) =>
        scene.GetComponentsInChildren<MeshFilter>(true).Select(m => m.sharedMesh)
            .Where(m => m != null && m.name.StartsWith(scene.name + "_")).Distinct().ToList().ForEach(UnityEngine.Object.Destroy);

    /// <summary>
    /// Paints a 128×128 sprite for either the ship or the harpoon. Pixels are indexed y*128+x, and
    /// Unity's SetPixels fills rows from the bottom, so larger y means higher in the image.
    /// </summary>
    private static Sprite Icon(bool ship)
    {
        Texture2D texture = new(128, 128, TextureFormat.RGBA32, false) { name = ship ? "Pequod_Icon" : "Ahab_Icon", filterMode = FilterMode.Bilinear };
        Color[] pixels = new Color[128 * 128];
        void Dot(int x, int y, Color color, int radius)
        {
            // Fills a disc of the given radius, skipping any pixel that falls outside the texture.
            for (int dy = -radius; dy <= radius; dy++) for (int dx = -radius; dx <= radius; dx++)
                if (dx * dx + dy * dy <= radius * radius && x + dx >= 0 && x + dx < 128 && y + dy >= 0 && y + dy < 128)
                    pixels[(y + dy) * 128 + x + dx] = color;
        }
        void Line(int x, int y, int xx, int yy, Color color, int width)
        {
            // Steps along the longer axis using integer interpolation. Example: (22,15)→(99,107)
            // gives 92 steps, and step 46 lands on (60,61). Max(1, steps) avoids division by zero
            // when both ends coincide.
            int steps = Math.Max(Math.Abs(xx - x), Math.Abs(yy - y));
            for (int i = 0; i <= steps; i++) Dot(x + (xx - x) * i / Math.Max(1, steps), y + (yy - y) * i / Math.Max(1, steps), color, width);
        }

        Color wood = new(0.42f, 0.24f, 0.10f), metal = new(0.64f, 0.65f, 0.6f), gold = new(0.91f, 0.62f, 0.2f);
        if (ship)
        {
            // Hull rows 27–45 narrow toward the bottom. Row 27 is inset by (45-27)/2=9 and runs
            // from 24 to 104, while row 45 runs from 15 to 113.
            for (int y = 27; y < 46; y++) Line(15 + (45 - y) / 2, y, 113 - (45 - y) / 2, y, wood, 2);
            Line(65, 43, 65, 113, wood, 3);
            for (int y = 62; y < 105; y++) Line(32, y, 97, y, new Color(0.17f, 0.2f, 0.22f), 1);
            Line(30, 108, 99, 108, metal, 2); Dot(65, 54, gold, 6); Line(18, 49, 6, 60, metal, 3); Line(108, 48, 122, 58, metal, 3);
        }
        else
        {
            Line(22, 15, 99, 107, new Color(0.08f, 0.06f, 0.035f), 5);
            Line(22, 15, 99, 107, wood, 3);
            Line(83, 88, 110, 121, metal, 3);
            Line(104, 115, 84, 109, metal, 3);
            Line(104, 115, 103, 95, metal, 3);
            // Seven short gold strokes, each shifted 2 pixels along the shaft.
            for (int i = 0; i < 7; i++) Line(69 + i * 2, 78 + i * 2, 76 + i * 2, 72 + i * 2, gold, 1);
        }

        texture.SetPixels(pixels); texture.Apply();
        // Pivot is centred and the sprite uses 100 pixels per unit.
        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 128, 128), Vector2.one * .5f, 100f);
        sprite.name = (ship ? Pequod : Harpoon) + "_Icon";
        return sprite;
    }
}

[HarmonyPatch(typeof(Player), nameof(Player.GetAvailableRecipes))]
internal static class HuntStoryRecipePatch
{
    /// <summary>
    /// Recipes are matched by the name of the item they produce, so any recipe making the restored
    /// harpoon is filtered out, not just HarpoonRecipe.
    /// </summary>
    private static void Postfix(ref List<Recipe> available)
    {
        // The recipe is removed when the story is off, when there is no story instance, or before
        // the Prophecy clue, even if the player already knows it.
        if (HuntStory.Instance?.Enabled != true || HuntStory.Instance.Local.Clue < HuntClue.Prophecy)
            available.RemoveAll(r => r.m_item?.gameObject.name == HuntStoryAssets.Harpoon);
    }
}

/// <summary>
/// Drives both clue scenes. Start picks the wreck or coffin from the ZDO prefab hash and builds its
/// art. Each frame the coffin lid is animated toward a ZDO flag, and Interact forwards the chosen
/// action to HuntStory.
/// </summary>
public sealed class HuntClueScene : MonoBehaviour, Hoverable, Interactable, IDestructible
{
    /// <summary>
    /// Stays null when Start finds no ZDO; Interact then refuses every use.
    /// </summary>
    private string? kind;
    /// <summary>
    /// Networked coffin flag; Open reads it so every client animates the lid the same way.
    /// </summary>
    internal const string LidOpenKey = "eh_coffinLidOpen";
    private static readonly Vector3 HingeAxis = new Vector3(-0.25F, 0F, 1.79F).normalized;
    private Transform? lidHinge;
    private ZDO? coffinState;
    private float lidAngle;
    private GameObject? iron, shaft, takeTarget;
    /// <summary>
    /// Key in the local player's m_customData whose presence means the broken harpoon has already
    /// been taken; it is computed from the world UID.
    /// </summary>
    private string? claimKey;
    private bool Open => coffinState != null && coffinState.GetBool(LidOpenKey, false);
    /// <summary>
    /// Cached statically, so the embedded JSON is parsed only once for all wrecks; it maps anchor
    /// names to x,y,z arrays.
    /// </summary>
    private static Dictionary<string, float[]>? wreckLadder;

    private static void BuildWreckLadder(Transform wreck)
    {
        // Requires each key used below (climb, lookout, descend, deck) to be present with at least
        // three values.
        Vector3 Anchor(string key) { float[] p = wreckLadder![key]; return new Vector3(p[0], p[1], p[2]); }
        if (wreckLadder == null)
        using (Stream stream = typeof(HuntClueScene).Assembly.GetManifestResourceStream("BetterAngling.HuntRelics.pequod-wreck-ladder.json")!)
        using (StreamReader reader = new StreamReader(stream))
            wreckLadder = JsonConvert.DeserializeObject<Dictionary<string, float[]>>(reader.ReadToEnd());
        PequodShipArt.AddLookoutLadder(wreck, "Climb to the wreck lookout", Anchor("climb"),
            new Vector3(0.76F, 1.25F, 0.24F), Anchor("lookout"), 180F, false);
        PequodShipArt.AddLookoutLadder(wreck, "Return to the wreck deck", Anchor("descend"),
            new Vector3(0.32F, 0.68F, 0.32F), Anchor("deck"), 0F, true);
        PequodWreckDeck.Build(wreck, Anchor("lookout"), Anchor("deck"));
    }

    private void Start()
    {
        ZDO? zdo = GetComponent<ZNetView>().GetZDO();
        if (zdo == null) return;
        // Any prefab other than the wreck is treated as the coffin.
        kind = zdo.GetPrefab() == HuntStoryAssets.Wreck.GetStableHashCode() ? "wreck" : "coffin";

        // Flat parchment meshes still get a usable hit box because the collider height is at least
        // 0.08. For example, a mesh 0.01 tall gets a box 0.08 tall.
        if (kind == "wreck") { gameObject.layer = LayerMask.NameToLayer("piece"); GameObject root = HuntRelicArt.Build(transform, "pequod-wreck", Vector3.zero, 1f); BuildWreckLadder(root.transform);
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>()) if (f.name == "Illustrated voyage parchment")
            {
                Bounds b = f.sharedMesh.bounds;
                BoxCollider collider = f.gameObject.AddComponent<BoxCollider>();
                collider.center = b.center; collider.size = new Vector3(b.size.x, Mathf.Max(.08F, b.size.y), b.size.z);
            }
            return; }

        gameObject.layer = LayerMask.NameToLayer("piece"); GameObject chest = HuntRelicArt.Build(transform, "queequeg-coffin", Vector3.zero, 1f);
        // Lid, clips and fluke are later reparented under this hinge with world positions kept, so
        // they stay in place and then rotate about the hinge.
        var hinge = new GameObject("Lid hinge").transform; hinge.SetParent(chest.transform, false);
        hinge.localPosition = new Vector3(-0.4687877F, 0.203F, 0); lidHinge = hinge; coffinState = zdo;
        claimKey = CoffinHarpoon.Receipt(ZNet.instance.GetWorldUID());
        // The built art must contain these child names, or .gameObject is read from a null Find
        // result.
        iron = chest.transform.Find("Ahab's broken iron").gameObject; shaft = chest.transform.Find("Splintered ash").gameObject;
        // A separate take target with two box colliders over the iron and the shaft carries
        // CoffinHarpoon; RefreshContents turns it on and off.
        takeTarget = new GameObject("Take Ahab's broken harpoon"); takeTarget.layer = gameObject.layer; takeTarget.transform.SetParent(chest.transform, false);
        takeTarget.AddComponent<CoffinHarpoon>();
        foreach (Bounds b in new[] { new Bounds(new Vector3(.05F, .12F, -.58F), new Vector3(.27F, .09F, .72F)),
                              new Bounds(new Vector3(.275F, .12F, .43F), new Vector3(.24F, .09F, 1.12F)) })
        { BoxCollider collider = takeTarget.AddComponent<BoxCollider>(); collider.center = b.center; collider.size = b.size; }
        // Only the lid's mesh collider is convex.
        foreach (MeshFilter filter in chest.GetComponentsInChildren<MeshFilter>()) if (filter.name is "Scrimshaw lid" or "Sealed oak body" or "Fedallah's note")
        {
            MeshCollider collider = filter.gameObject.AddComponent<MeshCollider>();
            collider.sharedMesh = filter.sharedMesh; collider.convex = filter.name == "Scrimshaw lid"; }
        // Runs after the collider loop, so the lid's collider moves with the hinge.
        foreach (MeshFilter filter in chest.GetComponentsInChildren<MeshFilter>()) if (filter.name is "Scrimshaw lid" or "Hammered iron clips" or "Amber fluke") filter.transform.SetParent(hinge, true);
        // The lid snaps straight to its current state, so a coffin loaded already open does not
        // swing.
        chest.AddComponent<CoffinFlotation>(); SetLidAngle(Open ? 102F : 0F); RefreshContents();
    }

    /// <summary>
    /// Requires lidHinge, which only coffins set.
    /// </summary>
    private void SetLidAngle(float angle)
    {
        lidAngle = angle; lidHinge!.localRotation = Quaternion.AngleAxis(angle, HingeAxis);
    }

    /// <summary>
    /// Iron and shaft hide once claimed. The take target appears only when the item is unclaimed,
    /// the lid is flagged open and the lid has passed 65°, about 0.55 s into the 118°/s swing.
    /// SetActive is called only when the state changes.
    /// </summary>
    private void RefreshContents()
    {
        var player = Player.m_localPlayer;
        // With no local player nothing counts as claimed, so the contents show.
        bool claimed = player != null && player.m_customData.ContainsKey(claimKey!);
        if (iron!.activeSelf != !claimed) { iron.SetActive(!claimed); shaft!.SetActive(!claimed); }
        bool takeable = !claimed && Open && lidAngle > 65F;
        if (takeTarget!.activeSelf != takeable) takeTarget.SetActive(takeable);
    }

    /// <summary>
    /// Wrecks skip this because lidHinge is null. A full 102° swing takes about 0.86 s, and
    /// contents refresh every frame so a claim shows at once.
    /// </summary>
    private void Update()
    {
        if (lidHinge == null) return;
        float target = Open ? 102F : 0F;
        if (lidAngle != target) SetLidAngle(Mathf.MoveTowards(lidAngle, target, 118F * Time.deltaTime));
        RefreshContents();
    }

    internal static void Doubloon(Transform parent, Vector3 point, float size, Material gold, Material pale)
    {
        // Scale is size/0.24, so the 0.24 that PequodVisual passes gives scale 1.
        float s = size / .24F;
        GameObject piece = new GameObject("Pequod doubloon mount");
        piece.transform.SetParent(parent, false);
        piece.transform.localPosition = point;
        piece.transform.localScale = Vector3.one * s;
        piece.layer = LayerMask.NameToLayer("piece");
        GameObject relic = HuntRelicArt.Build(piece.transform, "doubloon", Vector3.zero, 1f);
        HuntRelicArt.Build(piece.transform, "doubloon-nail", Vector3.zero, 1f);
        // Only a mount on a Ship gets a collider and PequodDoubloon; elsewhere the coin is purely
        // decorative.
        if (parent.GetComponent<Ship>() != null)
        {
            piece.AddComponent<BoxCollider>().size = new Vector3(.48F, .48F, .09F);
            piece.AddComponent<PequodDoubloon>().Initialize(relic);
        }
    }

    public string GetHoverName() => kind == "wreck" ? "Remains of the Pequod" : "Queequeg's carved coffin";
    public float GetHoverOffset() => 0F;
    /// <summary>
    /// Open can only be true for coffins, since only they set coffinState, so the wreck always
    /// offers Examine.
    /// </summary>
    public string GetHoverText() => Localization.instance.Localize(GetHoverName()
        + "\n[<color=yellow><b>$KEY_Use</b></color>]" + (Open ? " Read Fedallah's note\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Close lid" : " Examine"));
    /// <summary>
    /// Holding is ignored. A closed scene sends its kind ("wreck" or "coffin"), and an open coffin
    /// sends coffin_close on alt and coffin_note otherwise. The third argument is true only for
    /// wreck and coffin_note.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ZDO? zdo = GetComponent<ZNetView>().GetZDO();
        if (hold || zdo == null || kind == null) return false;
        string action = Open ? alt ? "coffin_close" : "coffin_note" : kind;
        HuntStory.Instance?.Send(action, zdo.m_uid, action == "wreck" || action == "coffin_note");
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    /// <summary>
    /// Implements IDestructible but ignores every hit, so the scene takes no damage.
    /// </summary>
    public void Damage(HitData hit) { }
    public DestructibleType GetDestructibleType() => DestructibleType.Default;
    /// <summary>
    /// Frees the meshes generated under this object's name.
    /// </summary>
    private void OnDestroy() => HuntStoryAssets.ReleaseSceneMeshes(gameObject);
}

/// <summary>
/// Copies vanilla ship state onto the Pequod's custom art: bound harpoon, boarding ropes, sail yaw
/// and height, and rudder.
/// </summary>
public sealed class PequodVisual : MonoBehaviour
{
    private GameObject? boundHarpoon;
    internal GameObject? BoardingRopes { get; set; }
    internal Transform? HuginLanding { get; set; }
    internal Transform? SailYaw { get; set; }
    internal Transform? Canvas { get; set; }
    internal Transform? Jib { get; set; }
    internal Transform? Rudder { get; set; }
    /// <summary>
    /// Four fixed slots.
    /// </summary>
    internal readonly Chair[] RailGrips = new Chair[4];
    private Ship ship = null!;
    private Quaternion mastRest;

    /// <summary>
    /// Runs only when ZNetView initialisation is suppressed, as for a placement ghost. It builds
    /// the preview art with furled sails at 0.055 height and disables the component so Start and
    /// LateUpdate never run.
    /// </summary>
    private void Awake()
    {
        if (!ZNetView.m_forceDisableInit) return;
        PequodShipArt.Build(this, true); Canvas!.localScale = Jib!.localScale = new Vector3(1F, .055F, 1F);
        enabled = false;
    }

    private void Start()
    {
        ship = GetComponent<Ship>();
        // The mast's rotation relative to the ship at spawn; ApplyMotion divides it out so only
        // later mast turning is shown.
        mastRest = Quaternion.Inverse(transform.rotation) * ship.m_mastObject.transform.rotation;
        PequodShipArt.Build(this, false);
        HuntClueScene.Doubloon(transform, PequodShipArt.CoinPoint, .24F, null, null);
        boundHarpoon = new GameObject("Ahab's bound harpoon");
        boundHarpoon.transform.SetParent(transform, false);
        boundHarpoon.transform.localPosition = new Vector3(.35F, 2.1F, .53F);
        boundHarpoon.transform.localRotation = Quaternion.Euler(-90, 0, 0);
        HuntStoryAssets.BuildHarpoon(boundHarpoon.transform);
    }

    private void LateUpdate() => ApplyMotion();

    internal void ApplyMotion()
    {
        if (ship == null) return;
        ZDO? zdo = ship.m_nview?.GetZDO();
        // Without a ZDO the harpoon stays hidden.
        if (boundHarpoon != null) boundHarpoon.SetActive(zdo?.GetBool("eh_courseBound", false) ?? false);
        // Boarding ropes show while the BA_eternal_ship string is non-empty.
        bool escaping = !string.IsNullOrEmpty(zdo?.GetString("BA_eternal_ship", ""));
        if (BoardingRopes != null && BoardingRopes.activeSelf != escaping) BoardingRopes.SetActive(escaping);
        if (SailYaw != null) SailYaw.localRotation = Quaternion.Inverse(transform.rotation) * ship.m_mastObject.transform.rotation * Quaternion.Inverse(mastRest);
        // Sail position, clamped to 0–1, maps to a height of 0.055–1. For example, 0.5 gives
        // 0.5275.
        float amount = Mathf.Lerp(.055F, 1F, Mathf.Clamp01(ship.m_sailPosition));
        if (Canvas != null) Canvas.localScale = new Vector3(1, amount, 1);
        if (Jib != null) Jib.localScale = new Vector3(1, amount, 1);
        if (Rudder != null) Rudder.localRotation = ship.m_rudderObject.transform.localRotation;
    }
}

/// <summary>
/// Interactive chart on the Pequod. It reports lead-line soundings, announces hunting waters and
/// routes bind, sail, abort, status and arena-repair requests. Ship must be assigned before use.
/// </summary>
public sealed class PequodChart : MonoBehaviour, Hoverable, Interactable
{
    internal Ship Ship = null!;
    private const string NoBottom = "No bottom! These are hunting waters.";
    private bool heardDeep, takingSoundings;
    private float nextSounding;

    /// <summary>
    /// Hunting waters are simply Ocean biome; the result is false while no WorldGenerator exists.
    /// </summary>
    internal static bool HuntingWaters(Vector3 point) =>
        WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(point) == Heightmap.Biome.Ocean;

    /// <summary>
    /// Outside the Ocean, depth is water level minus ground height. For example, water level 30 and
    /// ground 15 give 15 &gt; 10, so the long-line message is returned.
    /// </summary>
    internal static string Sounding(Vector3 point)
    {
        if (HuntingWaters(point)) return NoBottom;
        if (WorldGenerator.instance != null && ZoneSystem.instance != null &&
            ZoneSystem.instance.m_waterLevel - WorldGenerator.instance.GetHeight(point) > 10F)
            return "The line runs long, but this is still coastal water. Stand farther out.";
        return "The lead brings up sand. Stand farther out.";
    }

    public string GetHoverName() => "Pequod voyage chart";
    public float GetHoverOffset() => 0F;
    /// <summary>
    /// True only while recovery is in the arena stage and this ship's BA_eternal_ship value equals
    /// the recovery id.
    /// </summary>
    private bool InArena => EternalHunt.Instance?.Recovery?.Stage == "arena" &&
        Ship.GetComponent<ZNetView>().GetZDO()?.GetString("BA_eternal_ship", "") == EternalHunt.Instance.Recovery!.Id;
    private void Update()
    {
        // Throttled to once per unscaled second, so pausing or time scale does not change the
        // rate.
        if (Time.unscaledTime < nextSounding) return;
        nextSounding = Time.unscaledTime + 1F;
        Player? player = Player.m_localPlayer;
        HuntStory? story = HuntStory.Instance;
        // Any failed condition resets takingSoundings, so the next deep reading after resuming
        // announces again.
        if (player == null || Ship == null || !Ship.IsPlayerInBoat(player) || story?.Enabled != true ||
            story.Local.Clue < HuntClue.Harpoon || story.Local.Voyage != null || InArena ||
            !HuntStory.AtLastSighting(story.Local.Sites, Ship.transform.position)) { takingSoundings = false; return; }
        bool deep = HuntingWaters(Ship.transform.position);
        // The call is made once per stretch of deep water. A second consecutive deep tick finds
        // takingSoundings and heardDeep both true and stays silent.
        if (deep)
        {
            if (!takingSoundings || !heardDeep)
                player.Message(MessageHud.MessageType.TopLeft, "The leadsman calls, “No bottom! These are hunting waters.”");
        }
        takingSoundings = true; heardDeep = deep;
    }
    public string GetHoverText()
    {
        // Later lines override this: an active voyage replaces the whole action with Read course,
        // and outside the arena the lead-line prefix appears only when there is no voyage.
        string action = InArena
            ? "[<color=yellow><b>$KEY_Use</b></color>] Patch hull (hammer)"
            : "[<color=yellow><b>$KEY_Use</b></color>]" + (Ship.GetComponent<ZNetView>().GetZDO()?.GetBool("eh_courseBound", false) ?? false ? " Begin pursuit" :
                ((HuntStory.Instance != null && HuntStory.AtLastSighting(HuntStory.Instance.Local.Sites, Ship.transform.position) && HuntingWaters(Ship.transform.position))
                    ? " Bind harpoon and begin pursuit" : " Bind harpoon"));
        if (!InArena && HuntStory.Instance?.Local.Voyage == null) action = "Lead line — " + Sounding(Ship.transform.position) + "\n" + action;
        if (!InArena && HuntStory.Instance?.Local.Voyage != null) action = "[<color=yellow><b>$KEY_Use</b></color>]" + " Read course";
        if (!InArena) action += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Abandon pursuit";
        return Localization.instance.Localize(GetHoverName() + "\n" + action);
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold) return false;
        ZDO? zdo = Ship.GetComponent<ZNetView>().GetZDO();
        // In the arena, a repair is requested only with a hammer in the right hand; the
        // interaction counts as handled either way.
        if (InArena) { if (user.m_rightItem?.m_dropPrefab?.name == "Hammer") EternalHunt.Instance!.RequestRepair(false);
            else user.Message(MessageHud.MessageType.Center, "Equip a hammer to patch the hull."); return true; }
        if (!alt && HuntStory.Instance?.Local.Voyage != null) { HuntStory.Instance!.Send("status", ZDOID.None); return true; }
        // Alt abandons the pursuit; otherwise a bound course sails and an unbound one binds.
        HuntStory.Instance?.Send(alt ? "abort" : (zdo.GetBool("eh_courseBound", false) ? "sail" : "bind"), zdo.m_uid);
        return true;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // Only the restored harpoon is accepted, and it always sends bind whatever the current
        // bound state.
        if (item?.m_dropPrefab?.name != HuntStoryAssets.Harpoon) return false;
        HuntStory.Instance?.Send("bind", Ship.GetComponent<ZNetView>().GetZDO().m_uid);
        return true;
    }
}
