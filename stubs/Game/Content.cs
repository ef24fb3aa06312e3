// Stand-in for the game's content: the vanilla prefabs (ZNetScene's prefabs, ObjectDB's items, the piece tables) that the plug-in
// looks up or clones by name. Placeholders: the right names, the components and fields the plug-in reads, placeholder values, blank art.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;
public sealed class VanillaContent
{
    // Items: type, stack size, weight, names. Food is (health, stamina, eitr) placeholder values by kind.
    static readonly (Type type, int stack, float weight, string names)[] Items =
    {
        (Type.Material, 50, 1f, "Wood FineWood ElderBark Blackwood Resin Coal Copper Bronze BronzeNails Iron IronNails Silver BlackMetal FlametalNew Gold DeerHide TrollHide LeatherScraps WolfPelt LoxPelt Bilebag AskHide SealHide LinenThread Chitin Carapace CharredBone FreezeGland Feathers Entrails NeckTail Sap Ice WolfFang DragonTear BoneFragments Root FishRaw SerpentMeat BarleyFlour OatFlour FeastOceans_Material"),
        (Type.Material, 999, 0f, "Coins"),
        (Type.Trophy, 20, 2f, "TrophySerpent"),
        (Type.Consumable, 50, 0.5f, "Honey Raspberry Mushroom MushroomYellow MushroomMagecap MushroomJotunPuffs MushroomSmokePuff Carrot Turnip Onion Thistle Cloudberry Kale Lingonberry Vineberry Fiddleheadfern Poteitr"),
        (Type.Consumable, 10, 1f, "DeerStew FishCooked CarrotSoup BlackSoup SerpentStew OnionSoup FishWraps SeekerAspic Salad FierySvinstew SparklingShroomshake SealSoup Pancakes FishSoup TurnipStew Bread ScorchingMedley"),
        (Type.Fish, 1, 1f, "Fish1 Fish2 Fish3 Fish4_cave Fish5 Fish6 Fish7 Fish8 Fish9 Fish10 Fish11 Fish12"),
        (Type.AmmoNonEquipable, 100, 0.1f, "FishingBait FishingBaitForest FishingBaitSwamp FishingBaitCave FishingBaitPlains FishingBaitOcean FishingBaitMistlands FishingBaitAshlands FishingBaitDeepNorth"),
        (Type.Consumable, 1, 5f, "FeastOceans FeastSwamps FeastPlains FeastMistlands FeastDeepNorth"),
        (Type.Tool, 1, 2f, "Hammer Feaster"),
        (Type.Bow, 1, 1f, "FishingRod"),
        (Type.OneHandedWeapon, 1, 1.5f, "SpearChitin KnifeFlint"),
        (Type.TwoHandedWeapon, 1, 3f, "AtgeirBlackmetal AtgeirBronze"),
        (Type.Utility, 1, 1f, "BeltStrength"),
    };
    static readonly string[] Stations = { "piece_workbench", "forge", "piece_cauldron", "piece_preptable" };
    static readonly string[] Ships = { "Raft", "Karve", "VikingShip", "VikingShip_Ashlands" };
    // The game's loaded sound clips that the plug-in finds by name (a short silence each).
    const string Sounds = "Splash_Water_Small1 Splash_Water_Small2 Splash_Water_Small3 UI_Craft_Finish_01 Items_Bathtub_Bubbles_Loop Tar_Bubble_Loop Boil_CauldronBubble_Loop Amb_Caves_WaterDrop_01";

    public GameObject Holder;
    public ObjectDB Database;                      // the game's ObjectDB prefab (FejdStartup copies it; the world's ObjectDB starts from it)
    public List<GameObject> NetPrefabs = new List<GameObject>();
    public GameObject PlayerPrefab, RavenPrefab;
    readonly Dictionary<string, GameObject> _byName = new Dictionary<string, GameObject>();
    Mesh _mesh; Sprite _icon;

    public GameObject Get(string name) => _byName.TryGetValue(name, out GameObject go) ? go : null;

    // Builds every placeholder prefab under one inactive holder (so none wakes), kept across scene loads.
    public static VanillaContent Build()
    {
        var c = new VanillaContent { Holder = new GameObject("_VanillaPrefabs") };
        c.Holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(c.Holder);
        c._mesh = new Mesh { name = "placeholder", vertices = new[] { new Vector3(-.5f, 0, -.5f), new Vector3(.5f, 0, -.5f), new Vector3(0, .5f, .5f), new Vector3(0, 1, 0) }, triangles = new[] { 0, 1, 2, 0, 2, 3, 1, 3, 2, 0, 3, 1 } };
        c._mesh.RecalculateNormals(); c._mesh.RecalculateBounds();
        var pixel = new Texture2D(1, 1) { name = "placeholder" };
        c._icon = Sprite.Create(pixel, new Rect(0, 0, 1, 1), new Vector2(.5f, .5f)); c._icon.name = "placeholder";
        var db = c.Prefab("ObjectDB", false).AddComponent<ObjectDB>(); c.Database = db;
        foreach (var (type, stack, weight, names) in Items)
            foreach (string name in names.Split(' ')) db.m_items.Add(c.Item(name, type, stack, weight));
        c.Details();
        var loaded = new HashSet<string>(Resources.FindObjectsOfTypeAll<AudioClip>().Select(a => a.name));
        foreach (string sound in Sounds.Split(' ')) if (!loaded.Contains(sound)) AudioClip.Create(sound, 4410, 1, 44100, false);
        return c;
    }

    GameObject Prefab(string name, bool net = true, string material = null)
    {
        var go = new GameObject(name); go.transform.SetParent(Holder.transform, false); _byName[name] = go;
        if (!net) return go;
        go.AddComponent<ZNetView>().m_persistent = true;
        NetPrefabs.Add(go);
        Model(go, "model", material ?? name.ToLowerInvariant());
        return go;
    }
    GameObject Model(GameObject parent, string name, params string[] materials)
    {
        var model = new GameObject(name); model.transform.SetParent(parent.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = _mesh;
        model.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(m => new Material(Shader.Find("Standard")) { name = m }).ToArray();
        return model;
    }
    static T Child<T>(GameObject parent, string name) where T : Component { var go = new GameObject(name); go.transform.SetParent(parent.transform, false); return go.AddComponent<T>(); }

    GameObject Item(string name, Type type, int stack, float weight)
    {
        GameObject go = Prefab(name);
        go.AddComponent<Rigidbody>(); go.AddComponent<BoxCollider>(); go.AddComponent<ZSyncTransform>();
        go.transform.Find("model").SetParent(Child<Transform>(go, "attach"), false);   // what an item stand shows
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        var s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant(); s.m_description = s.m_name + "_description"; s.m_itemType = type;
        s.m_maxStackSize = stack; s.m_weight = weight; s.m_icons = new[] { _icon }; s.m_value = type == Type.Trophy ? 0 : 1;
        if (type == Type.Consumable) { s.m_food = 20; s.m_foodStamina = 20; s.m_foodBurnTime = 1200; s.m_foodRegen = 2; }
        if (type == Type.AmmoNonEquipable) s.m_ammoType = "fishingbait";
        if (type is Type.Tool or Type.Bow or Type.OneHandedWeapon or Type.TwoHandedWeapon or Type.Utility) { s.m_useDurability = true; s.m_maxQuality = 4; }
        return go;
    }

    // The components and fields each special prefab carries.
    void Details()
    {
        var holder = Holder.transform;
        PieceTable Table(string name) => Prefab(name, false).AddComponent<PieceTable>();
        PieceTable hammer = Table("_HammerPieceTable"), feaster = Table("_FeasterPieceTable");
        Shared("Hammer").m_buildPieces = hammer; Shared("Feaster").m_buildPieces = feaster;
        Shared("Hammer").m_skillType = Skills.SkillType.None;
        Shared("FishingRod").m_ammoType = "fishingbait"; Shared("FishingRod").m_animationState = ItemDrop.ItemData.AnimationState.FishingRod; Shared("FishingRod").m_skillType = Skills.SkillType.Fishing;
        foreach (string bait in Items.First(i => i.type == Type.AmmoNonEquipable).names.Split(' ')) Shared(bait).m_ammoType = "fishingbait";
        GameObject floatPrefab = Prefab("FishingFloat"); floatPrefab.AddComponent<Rigidbody>(); floatPrefab.AddComponent<FishingFloat>(); floatPrefab.AddComponent<LineConnect>(); floatPrefab.AddComponent<Floating>();
        Shared("FishingRod").m_attack.m_attackProjectile = floatPrefab; Shared("FishingRod").m_attack.m_attackType = Attack.AttackType.Projectile;
        GameObject spear = Prefab("projectile_chitinspear"); spear.AddComponent<Rigidbody>().isKinematic = true; spear.AddComponent<Projectile>(); spear.AddComponent<LODGroup>();   // the projectile flies itself (m_vel, m_gravity): its body is kinematic
        var harpooned = ScriptableObject.CreateInstance<SE_Harpooned>(); harpooned.name = "Harpooned"; harpooned.m_name = "$se_harpooned_name"; harpooned.m_icon = _icon; Database.m_StatusEffects.Add(harpooned);
        spear.GetComponent<Projectile>().m_statusEffect = "Harpooned";
        Shared("SpearChitin").m_skillType = Skills.SkillType.Spears; Shared("SpearChitin").m_secondaryAttack.m_attackProjectile = spear; Shared("SpearChitin").m_secondaryAttack.m_attackType = Attack.AttackType.Projectile; Shared("SpearChitin").m_damages.m_pierce = 30;
        Shared("SpearChitin").m_attack.m_attackAnimation = "spear_poke";
        Shared("KnifeFlint").m_skillType = Skills.SkillType.Knives; Shared("KnifeFlint").m_damages.m_pierce = 10; Shared("KnifeFlint").m_attack.m_attackAnimation = "knife_stab"; Shared("KnifeFlint").m_secondaryAttack.m_attackAnimation = "knife_secondary";
        foreach (string atgeir in new[] { "AtgeirBlackmetal", "AtgeirBronze" }) { Shared(atgeir).m_skillType = Skills.SkillType.Polearms; Shared(atgeir).m_damages.m_pierce = 40; Shared(atgeir).m_animationState = ItemDrop.ItemData.AnimationState.Atgeir; Shared(atgeir).m_attack.m_attackAnimation = "atgeir_attack"; Shared(atgeir).m_secondaryAttack.m_attackAnimation = "atgeir_secondary"; }
        foreach (string thrust in new[] { "SpearChitin", "KnifeFlint", "AtgeirBlackmetal", "AtgeirBronze" }) Shared(thrust).m_attack.m_maxYAngle = 90f;   // the thrust aims up or down with the look, down to the feet
        var strength = ScriptableObject.CreateInstance<SE_Stats>(); strength.name = "BeltStrength"; strength.m_name = "$se_beltstrength_name"; strength.m_addMaxCarryWeight = 150; strength.m_icon = _icon;
        Shared("BeltStrength").m_equipStatusEffect = strength; Database.m_StatusEffects.Add(strength);
        foreach (string fish in Items.First(i => i.type == Type.Fish).names.Split(' '))
        {
            GameObject go = Get(fish); var f = go.AddComponent<Fish>();
            f.m_name = "$animal_" + fish.ToLowerInvariant(); f.m_pickupItem = go;
            // Every fish here bites only on the plain FishingBait, at a chance of 1. In the game,
            // most kinds of fish take the bait of their own biome instead.
            f.m_baits.Add(new Fish.BaitSetting { m_bait = Get("FishingBait").GetComponent<ItemDrop>(), m_chance = 1f });
        }
        foreach (string name in Items.First(i => i.names.StartsWith("FeastOceans ")).names.Split(' '))
        {
            GameObject go = Get(name);
            var piece = go.AddComponent<Piece>(); piece.m_name = Shared(name).m_name; piece.m_category = Piece.PieceCategory.Feasts; piece.m_icon = _icon;
            piece.m_resources = new[] { new Piece.Requirement { m_resItem = Get("FeastOceans_Material").GetComponent<ItemDrop>(), m_amount = 1 } };
            Child<BoxCollider>(go, "collider");
            var feast = go.AddComponent<Feast>(); feast.m_eatStacks = 10; feast.m_foodItem = go.GetComponent<ItemDrop>();
            for (int i = 1; i <= 10; i++) feast.m_feastParts.Add(new Feast.FeastLevel { m_onAboveEquals = Model(go.transform.Find("attach/model").gameObject, "Serving " + i, "feast"), m_threshold = i / 10f });
            feaster.m_pieces.Add(go);
        }
        foreach (string name in Stations)
        {
            GameObject go = Prefab(name);
            Piece piece = MakePiece(go, name, global::Piece.PieceCategory.Crafting); hammer.m_pieces.Add(go);
            var station = go.AddComponent<CraftingStation>(); station.m_name = "$" + name; station.m_icon = _icon;
            station.m_roofCheckPoint = Child<Transform>(go, "roofcheck"); station.m_connectionPoint = Child<Transform>(go, "connection");
        }
        foreach (var (station, count) in new[] { ("forge", 5), ("piece_cauldron", 6), ("piece_workbench", 3) })   // enough for the plug-in's highest level at each
            for (int i = 1; i <= count; i++)
            {
                string name = station + "_ext" + i;
                GameObject go = Prefab(name);
                MakePiece(go, name, global::Piece.PieceCategory.Crafting); hammer.m_pieces.Add(go);
                go.AddComponent<StationExtension>().m_craftingStation = Get(station).GetComponent<CraftingStation>();
            }
        foreach (string name in new[] { "itemstand", "itemstandh" })
        {
            GameObject stand = Prefab(name);
            MakePiece(stand, name, global::Piece.PieceCategory.Furniture); hammer.m_pieces.Add(stand);
            var itemStand = stand.AddComponent<ItemStand>(); itemStand.m_name = "$piece_" + name; itemStand.m_attachOther = Child<Transform>(stand, "attach_other");
            if (name == "itemstandh") { itemStand.m_orientationType = ItemStand.Orientation.Floor; itemStand.m_attachOther.localPosition = new Vector3(0, .1f, 0); continue; }
            itemStand.m_attachOther.localPosition = new Vector3(0, 0, .05f); itemStand.m_attachOther.localRotation = Quaternion.Euler(0, 180, 0);
        }
        foreach (string name in Ships) MakeShip(name);
        MakeCreature("Serpent"); MakeCreature("Seal");
        MakePlayer();
        GameObject gull = Prefab("Seagal"); gull.AddComponent<ZSyncTransform>();
        var bird = gull.AddComponent<RandomFlyingBird>(); bird.m_flyingModel = Model(gull, "flying", "seagal"); bird.m_flyingModel.AddComponent<Animator>(); bird.m_landedModel = Model(gull, "landed", "seagal");
        RavenPrefab = Prefab("Raven", false);
        var raven = Child<Raven>(RavenPrefab, "Hugin"); raven.m_visual = Model(raven.gameObject, "visual", "raven"); raven.m_visual.AddComponent<Animator>();
        var munin = Child<Raven>(RavenPrefab, "Munin"); munin.m_isMunin = true; munin.m_visual = Model(munin.gameObject, "visual", "raven");
        GameObject field = Prefab("ForceField", false); Model(field, "sphere", "forcefield").AddComponent<SphereCollider>().radius = 10f;
    }
    ItemDrop.ItemData.SharedData Shared(string name) => Get(name).GetComponent<ItemDrop>().m_itemData.m_shared;
    Piece MakePiece(GameObject go, string name, Piece.PieceCategory category)
    {
        var piece = go.AddComponent<Piece>(); piece.m_name = "$" + name; piece.m_category = category; piece.m_icon = _icon;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Get("Wood").GetComponent<ItemDrop>(), m_amount = 10, m_recover = true } };
        go.AddComponent<WearNTear>(); go.AddComponent<BoxCollider>();
        return piece;
    }
    void MakeShip(string name)
    {
        GameObject go = Prefab(name, true, "ship_wood");
        go.transform.Find("model").GetComponent<MeshRenderer>().sharedMaterials = new[] { "ship_wood", "ship_rope", "ship_iron" }.Select(m => new Material(Shader.Find("Standard")) { name = m }).ToArray();
        var body = go.AddComponent<Rigidbody>(); body.mass = name == "Raft" ? 500 : 1000; body.linearDamping = 0.05f; body.angularDamping = 0.05f; body.centerOfMass = new Vector3(0, -1, 0);   // ballast under the waterline
        go.AddComponent<ZSyncTransform>().m_syncBodyVelocity = true;
        MakePiece(go, name, global::Piece.PieceCategory.Misc);
        go.GetComponent<WearNTear>().m_health = name == "Raft" ? 300 : name == "Karve" ? 500 : name == "VikingShip" ? 800 : 900;   // hull health, larger ships stronger
        var size = name == "Raft" ? new Vector3(2.5f, 0.8f, 4f) : name == "Karve" ? new Vector3(2.5f, 1.2f, 7.5f) : new Vector3(4f, 1.5f, 16f);
        var floater = Child<BoxCollider>(go, "FloatCollider"); floater.size = size; floater.isTrigger = true;
        var hull = go.GetComponent<BoxCollider>(); hull.size = size; hull.center = new Vector3(0, size.y / 2, 0);
        var controls = Child<ShipControlls>(go, "rudder"); controls.m_hoverText = "$piece_ship_rudder"; controls.m_attachPoint = Child<Transform>(controls.gameObject, "attachpoint");
        controls.transform.localPosition = new Vector3(0, 1, -size.z / 2 + 0.5f);
        var ship = go.AddComponent<Ship>(); ship.m_floatCollider = floater; ship.m_shipControlls = controls; ship.m_controlGuiPos = controls.transform;
        if (name != "Raft") { ship.m_mastObject = Model(go, "mast", "ship_wood"); ship.m_sailObject = Model(ship.m_mastObject, "Sail", "ship_sail"); }
        ship.m_rudderObject = controls.gameObject;
    }
    void MakeCreature(string name)
    {
        GameObject go = Prefab(name, true, name.ToLowerInvariant());
        go.AddComponent<Rigidbody>(); go.AddComponent<CapsuleCollider>(); go.AddComponent<ZSyncTransform>(); go.AddComponent<ZSyncAnimation>();
        var visual = Model(go, "Visual", name.ToLowerInvariant()); visual.AddComponent<Animator>(); visual.AddComponent<LODGroup>();
        Model(visual, "hitbox", "hitbox").AddComponent<BoxCollider>();
        var character = go.AddComponent<Character>(); character.m_name = "$enemy_" + name.ToLowerInvariant(); character.m_health = 600; character.m_faction = Character.Faction.SeaMonsters;
        character.m_canSwim = true; character.m_flying = false;
        go.AddComponent<MonsterAI>().m_fleeIfLowHealth = name == "Serpent" ? 0.5f : 0f;   // a badly wounded serpent swims off
        var drop = go.AddComponent<CharacterDrop>(); drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get("SerpentMeat"), m_amountMin = 2, m_amountMax = 3 }); drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = Get("TrophySerpent"), m_chance = 0.33f });
    }
    void MakePlayer()
    {
        GameObject go = Prefab("Player", true, "player");
        PlayerPrefab = go;
        go.GetComponent<ZNetView>().m_persistent = false;
        go.AddComponent<Rigidbody>(); var capsule = go.AddComponent<CapsuleCollider>(); capsule.height = 1.85f; capsule.radius = 0.4f; capsule.center = new Vector3(0, 0.925f, 0);
        go.AddComponent<ZSyncTransform>(); go.AddComponent<ZSyncAnimation>();
        var visual = new GameObject("Visual"); visual.transform.SetParent(go.transform, false); var animator = visual.AddComponent<Animator>();
        Transform armature = Child<Transform>(visual, "Armature"), hips = Child<Transform>(armature.gameObject, "Hips"); hips.localPosition = new Vector3(0, 1, 0);
        Transform chest = Child<Transform>(hips.gameObject, "Chest"); chest.localPosition = new Vector3(0, 0.35f, 0);
        var body = Child<SkinnedMeshRenderer>(visual, "body"); body.sharedMesh = _mesh; body.sharedMaterial = new Material(Shader.Find("Standard")) { name = "player" };
        visual.AddComponent<CharacterAnimEvent>();
        var equipment = go.AddComponent<VisEquipment>(); equipment.m_isPlayer = true; equipment.m_bodyModel = body;
        equipment.m_models = new[] { new VisEquipment.PlayerModel { m_mesh = _mesh, m_baseMaterial = body.sharedMaterial }, new VisEquipment.PlayerModel { m_mesh = _mesh, m_baseMaterial = body.sharedMaterial } };
        equipment.m_rightHand = Child<Transform>(chest.gameObject, "RightHand_Attach"); equipment.m_leftHand = Child<Transform>(chest.gameObject, "LeftHand_Attach");
        equipment.m_backTool = Child<Transform>(chest.gameObject, "BackTool_attach"); equipment.m_backMelee = Child<Transform>(chest.gameObject, "BackOneHanded_attach");
        go.AddComponent<Skills>();
        go.AddComponent<Player>().m_name = "Human";
    }
}
