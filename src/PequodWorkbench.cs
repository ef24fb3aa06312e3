/*
 * Adds a workbench fitting at Mount on a ship and handles installing it, crafting at it and
 * repairing the hull from it. Interacting with the bare fitting opens a 6-second window. During
 * that window, Update waits for ExpeditionAuthority on the ship, then charges 10 Wood and writes
 * the installed flag into the ship's ZDO. Refresh runs every frame, so any client seeing that flag
 * builds the bench model with a CraftingStation copied from the stock workbench. With a hammer in
 * hand, using the fitting repairs the hull, and two Harmony patches route hammer hover and repair
 * to it. PequodWreckDeck builds the walkable colliders and plank visuals for the wreck, and
 * WreckDeckMesh frees the runtime mesh those colliders use.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    public sealed class PequodWorkbench : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Stored on the ship's ZDO and also read by PequodBattleHammer.
        /// </summary>
        internal const string InstalledKey = "BA_pequod_workbench";
        /// <summary>
        /// Position in ship-local space; both Harmony patches measure their 3.5-unit range from
        /// this point.
        /// </summary>
        internal static readonly Vector3 Mount = new Vector3(-0.20f, 0.79f, -5.83f);
        private const int WoodCost = 10;

        private Ship ship;
        private ZNetView view;
        private BoxCollider target;
        private CraftingStation station;
        /// <summary>
        /// A pending install request. Only one is tracked at a time, and it lapses at deadline,
        /// measured in unscaled time.
        /// </summary>
        private Player installer;
        private float deadline;

        /// <summary>
        /// Null when the view is missing or invalid. Installed and InTrial then both read as false.
        /// </summary>
        private ZDO Data
        {
            get
            {
                if (view == null || !view.IsValid()) return null;
                return view.GetZDO();
            }
        }

        internal bool Installed => Data?.GetBool(InstalledKey, false) ?? false;
        /// <summary>
        /// Any non-empty BA_eternal_ship value counts as being in a trial.
        /// </summary>
        private bool InTrial => !string.IsNullOrEmpty(Data?.GetString("BA_eternal_ship", ""));

        /// <summary>
        /// Before install, the collider is a thin plate for the player to target; Refresh enlarges
        /// it once the bench exists.
        /// </summary>
        internal static void Build(Transform parent, Ship ship)
        {
            var root = new GameObject("Aft workbench fitting",
                typeof(BoxCollider));
            root.transform.SetParent(parent, false);
            root.transform.localPosition = Mount;
            root.layer = parent.gameObject.layer;
            var fitting = root.AddComponent<PequodWorkbench>();
            fitting.ship = ship;
            fitting.view = ship.GetComponent<ZNetView>();
            fitting.target = root.GetComponent<BoxCollider>();
            fitting.target.size = new Vector3(1.94f, 0.09f, 1.04f);
            fitting.Refresh();
        }

        /// <summary>
        /// Does nothing until the flag is set, and does nothing again once station exists. That
        /// makes it cheap to call every frame, and it picks up installs made by other clients.
        /// </summary>
        private void Refresh()
        {
            if (!Installed || station != null) return;
            GameObject bench = HuntRelicArt.Build(transform,
                "pequod-workbench", Vector3.zero, 1f);
            // Copies the stock workbench's name, icon, build range, basic recipes and effects. It
            // sets a 3.5 use distance to match Near and requires neither fire nor roof.
            CraftingStation original = PrefabManager.Instance
                .GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            station = bench.AddComponent<CraftingStation>();
            station.m_name = original.m_name;
            station.m_icon = original.m_icon;
            station.m_rangeBuild = original.m_rangeBuild;
            station.m_useDistance = 3.5f;
            station.m_roofCheckPoint = bench.transform;
            station.m_connectionPoint = bench.transform;
            station.m_craftRequireFire = false;
            station.m_craftRequireRoof = false;
            station.m_showBasicRecipies = original.m_showBasicRecipies;
            station.m_craftItemEffects = original.m_craftItemEffects;
            station.m_repairItemDoneEffects = original.m_repairItemDoneEffects;
            // Grows the collider from the install plate to cover the whole bench.
            target.center = new Vector3(0f, 0.49f, 0.03f);
            target.size = new Vector3(1.94f, 0.94f, 1.15f);
        }

        /// <summary>
        /// Accepts only the live local player, aboard this ship, within 3.5 units, with valid ship
        /// data.
        /// </summary>
        private bool Near(Player p) => p != null && p == Player.m_localPlayer &&
            !p.IsDead() && !p.IsTeleporting() && Data != null &&
            ship.IsPlayerInBoat(p) &&
            Vector3.Distance(p.transform.position, transform.position) < 3.5f;

        /// <summary>
        /// Compares the drop prefab's name of the right-hand item with "Hammer".
        /// </summary>
        internal static bool Hammer(Player p)
            => p?.m_rightItem?.m_dropPrefab?.name == "Hammer";

        public string GetHoverName()
            => Installed ? "Shipwright’s workbench" : "Aft workbench fitting";

        public float GetHoverOffset() => Installed ? 0.85f : 0.05f;

        public string GetHoverText()
        {
            string action = !Installed ? "Install workbench (10 Wood)" :
                Hammer(Player.m_localPlayer) ? "Repair hull" : "Use workbench";
            return Localization.instance.Localize(
                GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player p = user as Player;
            // Hold interactions are ignored. Out of range, the interaction is refused.
            if (hold || !Near(p)) return false;
            if (Installed)
            {
                // Refresh runs first, so station is built before it is used.
                Refresh();
                if (!Hammer(p))
                    return station.Interact(p, false, false);
                // During a trial, the repair is delegated to EternalHunt. Otherwise the ship's
                // WearNTear repairs directly, and the result picks the message.
                if (InTrial)
                    EternalHunt.Instance?.RequestRepair(true);
                else
                    p.Message(MessageHud.MessageType.Center,
                        ship.GetComponent<WearNTear>().Repair()
                            ? "You repaired the Pequod’s hull."
                            : "The hull needs no repair.");
                return true;
            }
            // Only the first press records an installer. Repeated presses within the window
            // neither replace it nor extend the deadline.
            if (installer == null)
            {
                installer = p;
                deadline = Time.unscaledTime + 6f;
            }
            return true;
        }

        private void Update()
        {
            Refresh();
            if (installer == null) return;
            Player p = installer;
            ExpeditionAuthority authority = ExpeditionAuthority.For(ship.gameObject);
            // The request is dropped on timeout, when the player leaves range, or once the bench
            // is installed. Release is called on the way out.
            if (Time.unscaledTime > deadline || !Near(p) || Installed)
            {
                authority.Release(p);
                installer = null;
                return;
            }
            // Retries every frame until the authority is acquired or the request is dropped.
            if (!authority.TryAcquire(p)) return;
            // Cleared before the work, so one request installs at most once.
            installer = null;
            try
            {
                // Checked again while holding the authority, in case another client installed it
                // in the meantime.
                if (Installed) return;
                Inventory inventory = p.GetInventory();
                // Uses the Wood prefab's shared item name, which is the key inventory counts match
                // on.
                string wood = ObjectDB.instance.GetItemPrefab("Wood")
                    .GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
                // With the no-cost cheat on, both the check and the removal are skipped.
                if (!p.NoCostCheat() && inventory.CountItems(wood) < WoodCost)
                {
                    p.Message(MessageHud.MessageType.Center,
                        "You need 10 Wood for the workbench.");
                    return;
                }
                if (!p.NoCostCheat()) inventory.RemoveItem(wood, WoodCost);
                // Writes the flag and then builds the bench locally right away. The finally block
                // releases the authority on every path.
                Data.Set(InstalledKey, true);
                Refresh();
                p.Message(MessageHud.MessageType.Center,
                    "Workbench secured to the aft deck.");
            }
            finally { authority.Release(p); }
        }
    }

    /// <summary>
    /// Runs after UpdateHover. While a place-mode hammer is held near the fitting's mount on the
    /// local ship, the fitting becomes the hover target.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateHover")]
    internal static class PequodFittingHover
    {
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer ||
                !__instance.InPlaceMode() ||
                !PequodWorkbench.Hammer(__instance) ||
                __instance.IsDead() || __instance.m_doodadController != null) return;
            Ship ship = Ship.GetLocalShip();
            PequodVisual visual;
            if (ship == null ||
                !ship.TryGetComponent(out visual) ||
                Vector3.Distance(__instance.transform.position,
                    ship.transform.TransformPoint(PequodWorkbench.Mount)) >= 3.5f)
                return;

            // m_hovering is replaced only when the found object carries a PequodWorkbench.
            __instance.FindHoverObject(out GameObject unusedHover,
                out Character unusedCharacter);
            if (unusedHover != null &&
                unusedHover.TryGetComponent(out PequodWorkbench _))
                __instance.m_hovering = unusedHover;
        }
    }

    /// <summary>
    /// Returning true lets Player.Repair run unchanged. Returning false skips it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Repair")]
    internal static class PequodBattleHammer
    {
        private static bool Prefix(Player __instance)
        {
            Piece piece = __instance.GetHoveringPiece();
            // Only ship pieces with a PequodVisual, an installed bench, and a non-empty
            // BA_eternal_ship are intercepted.
            if (piece == null || !piece.TryGetComponent(out PequodVisual _))
                return true;
            ZDO data = piece.GetComponent<ZNetView>()?.GetZDO();
            if (data?.GetBool(PequodWorkbench.InstalledKey, false) != true ||
                string.IsNullOrEmpty(data.GetString("BA_eternal_ship", "")))
                return true;
            // Within 3.5 units of the mount, the trial repair is requested. Farther away, the
            // player is only told to use the bench. In both cases the normal repair is skipped.
            if (Vector3.Distance(__instance.transform.position,
                    piece.transform.TransformPoint(PequodWorkbench.Mount)) < 3.5f)
                EternalHunt.Instance?.RequestRepair(true);
            else
                __instance.Message(MessageHud.MessageType.Center,
                    "Use the aft workbench to patch the hull.");
            return false;
        }
    }

    internal static class PequodWreckDeck
    {
        /// <summary>
        /// Deck height at (x, z) on a tilted plane. For example, Deck(0,0) = 1.21 and Deck(2,0) =
        /// 1.035.
        /// </summary>
        private static float Deck(float x, float z) => 1.21f - .0875f * x + .0665f * z;
        internal static void Build(Transform wreck, Vector3 lookout,
            Vector3 deckLanding)
        {
            // Each entry gives a z position along the hull (x component) and a deck half-width (y
            // component).
            Vector2[] u = {
                new Vector2(-8.55f,.48f), new Vector2(-7.4f,1.36f),
                new Vector2(-5f,1.94f), new Vector2(-2f,2.14f),
                new Vector2(3f,2.14f), new Vector2(6.8f,1.68f),
                new Vector2(8.2f,.88f), new Vector2(9.45f,.18f) };
            var vertices = new System.Collections.Generic.List<Vector3>();
            var triangles = new System.Collections.Generic.List<int>();
            for (int i = 0; i < u.Length; i++)
            {
                float z = u[i].x, x = u[i].y;
                int n = vertices.Count;
                // Four vertices per station: both deck edges on the Deck plane, and a narrower
                // keel pair at a quarter of the width, 0.45 below it.
                vertices.Add(new Vector3(-x, Deck(-x, z), z));
                vertices.Add(new Vector3(x, Deck(x, z), z));
                vertices.Add(new Vector3(-x * .25f, -.45f + .0665f * z, z));
                vertices.Add(new Vector3(x * .25f, -.45f + .0665f * z, z));
                if (i == 0) continue;
                // Six triangles join each station to the previous one: two for the deck and two
                // for each side.
                triangles.AddRange(new[] { n - 4, n, n - 3, n - 3, n,
                    n + 1, n - 2, n, n - 4, n - 2, n + 2, n, n - 3, n + 1,
                    n - 1, n - 1, n + 1, n + 3 });
            }
            var surface = new GameObject("Wreck deck");
            surface.transform.SetParent(wreck, false);
            surface.layer = wreck.gameObject.layer;
            Mesh mesh = new Mesh { name = "Pequod walkable hull" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            // The mesh is only used as a collider, with no renderer. WreckDeckMesh keeps a
            // reference so it can be destroyed later.
            surface.AddComponent<MeshCollider>().sharedMesh = mesh;
            surface.AddComponent<WreckDeckMesh>().Mesh = mesh;
            // The plank material is taken from the wreck's "Sun bleached oak" child renderer.
            Material oak = wreck.Find("Sun bleached oak")
                .GetComponent<MeshRenderer>().sharedMaterial;
            // Seven visual planks at x from -1.08 to 1.08 in 0.36 steps, each running from z -3.8
            // to 4.2 along the Deck plane.
            for (int i = 0; i < 7; i++)
            {
                float x = (i - 3) * .36f;
                Board(wreck, oak, "Salvaged deck plank", new Vector3(x, Deck(x, -3.8f), -3.8f),
                    new Vector3(x, Deck(x, 4.2f), 4.2f), .35f, false);
            }
            // The gangplank runs from a low outboard point up to the deck edge, then inward across
            // the deck.
            Vector3 lop = new Vector3(-7.35f, -.34f, .95f),
                rim = new Vector3(-3.25f, Deck(-2.14f, .95f) + .055f, .95f),
                trunk = new Vector3(-1.45f, Deck(-1.45f, .95f) + .04f, .95f);
            // Four boards per span, spaced 0.38 apart along z: offsets -0.57, -0.19, 0.19 and
            // 0.57.
            for (int i = 0; i < 4; i++)
            {
                Vector3 lateral = Vector3.forward * ((i - 1.5f) * .38f);
                Board(wreck, oak, "Washed-up gangplank", lop + lateral, rim + lateral, .37f, false);
                Board(wreck, oak, "Gangplank bridge", rim + lateral, trunk + lateral, .37f, false);
            }
            // One invisible 1.52-wide collider per span covers all four 0.37-wide boards, which
            // together are about 1.51 wide.
            Board(wreck, null, "Gangplank footing", lop, rim, 1.52f, true);
            Board(wreck, null, "Gangplank bridge footing", rim, trunk, 1.52f, true);
            Landing(wreck, "Lookout footing", lookout, new Vector3(1.29f, .12f, 1.38f));
            Landing(wreck, "Ladder footing", deckLanding,
                new Vector3(.99f, .12f, 2.48f));
        }
        /// <summary>
        /// The box is centered 0.1 below feet with a height of 0.12, so its top sits 0.04 below
        /// feet.
        /// </summary>
        private static void Landing(Transform wreck, string name, Vector3 feet,
            Vector3 size)
        {
            var b = new GameObject(name);
            b.transform.SetParent(wreck, false);
            b.layer = wreck.gameObject.layer;
            b.transform.localPosition = feet - Vector3.up * .1f;
            var box = b.AddComponent<BoxCollider>();
            box.size = size;
        }
        /// <summary>
        /// Stretches a unit cube between start and end, 0.12 thick and width wide. It is shifted
        /// 0.06 down its own up axis so its top face lies on the start–end line. Colliding boards
        /// are empty objects with a box collider; visual boards are cubes with their collider
        /// disabled.
        /// </summary>
        private static void Board(Transform parent, Material wood, string name,
            Vector3 start, Vector3 end, float width, bool collision)
        {
            GameObject b = collision ? new GameObject(name, typeof(BoxCollider)) :
                GameObject.CreatePrimitive(PrimitiveType.Cube);
            b.name = name;
            b.transform.SetParent(parent, false);
            b.layer = parent.gameObject.layer;
            Quaternion rotation = Quaternion.LookRotation(end - start, Vector3.up);
            b.transform.localRotation = rotation;
            b.transform.localPosition = (start + end) * .5f -
                rotation * Vector3.up * .06f;
            b.transform.localScale = new Vector3(width, .12f, (end - start).magnitude);
            if (!collision)
            {
                b.GetComponent<Collider>().enabled = false;
                b.GetComponent<MeshRenderer>().sharedMaterial = wood;
            }
        }
    }

    /// <summary>
    /// A Mesh created at runtime is not freed with its GameObject, so it is destroyed here
    /// explicitly.
    /// </summary>
    internal sealed class WreckDeckMesh : MonoBehaviour
    {
        internal Mesh Mesh;
        private void OnDestroy()
        { if (Mesh != null) Destroy(Mesh); }
    }
}
