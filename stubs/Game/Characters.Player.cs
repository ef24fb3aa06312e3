// Stand-in for the game's Player class: local player, stamina, food, skills, known recipes, custom data, attach, teleport, hover and interact, placing pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDoodadController { void OnUseStop(Player player); bool IsValid(); }

public class Player : Humanoid
{
    public class Food { public string m_name = ""; public ItemDrop.ItemData m_item; public float m_time, m_health, m_stamina, m_eitr; public bool CanEatAgain() => m_time < m_item.m_shared.m_foodBurnTime / 2f; }
    public static Player m_localPlayer; public static bool m_localPlayerExists; public static List<Player> s_players = new List<Player>();
    public static List<Player> GetAllPlayers() => s_players;
    public static Player GetClosestPlayer(Vector3 point, float maxRange) { Player best = null; float bestDist = maxRange; foreach (Player p in s_players) { float d = Vector3.Distance(p.transform.position, point); if (d < bestDist) { best = p; bestDist = d; } } return best; }
    public static bool IsPlayerInRange(Vector3 point, float range) { foreach (Player p in s_players) if (Vector3.Distance(p.transform.position, point) < range) return true; return false; }
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_baseHP = 25f, m_baseStamina = 50f, m_stamina = 50f, m_maxStamina = 50f, m_staminaRegen = 5f, m_staminaRegenDelay = 1f, m_staminaRegenTimer, m_jumpStaminaUsage = 10f, m_healthRegenTimer;
    public Skills m_skills; public List<Food> m_foods = new List<Food>();
    public HashSet<string> m_knownRecipes = new HashSet<string>(), m_knownMaterial = new HashSet<string>(), m_knownStations = new HashSet<string>(); public List<string> m_shownTutorials = new List<string>();
    public bool m_godMode, m_noPlacementCost, m_debugFly, m_crouchToggled, m_dodgeInvincible, m_enableAutoPickup = true;
    public bool m_teleporting, m_distantTeleport; public float m_teleportTimer, m_teleportCooldown = 10f; public Vector3 m_teleportFromPos, m_teleportTargetPos; public Quaternion m_teleportTargetRot = Quaternion.identity;
    public IDoodadController m_doodadController; public CraftingStation m_currentStation; public Piece m_hoveringPiece;
    public float m_maxCarryWeight = 300f, m_maxInteractDistance = 5f, m_autoPickupRange = 2f, m_lastHoverInteractTime, m_maxPlaceDistance = 5f; public GameObject m_tombstone;
    public Piece m_buildPiece;   // the piece chosen from the build tool's menu, which the attack places
    // Layers the hover and interact ray hits: all of them here.
    public int m_interactMask = -1;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public new void Awake()
    {
        base.Awake();
        s_players.Add(this); m_faction = Faction.Players;
        m_skills = GetComponent<Skills>(); if (m_skills == null) m_skills = gameObject.AddComponent<Skills>(); m_skills.m_player = this;
        if (m_zanim == null) m_zanim = gameObject.AddComponent<ZSyncAnimation>();
        if (m_nview != null && m_nview.GetZDO() != null) OnRegisterRPCs();
    }
    [NonSerialized] bool m_playerRegistered;
    protected override void OnRegisterRPCs()
    {
        if (m_playerRegistered || m_nview == null || m_nview.GetZDO() == null) return;
        m_playerRegistered = true;
        m_nview.Register<float>("UseStamina", RPC_UseStamina);
        m_nview.Register<Vector3, Quaternion, bool>("RPC_TeleportTo", (sender, pos, rot, distant) => TeleportTo(pos, rot, distant));
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_maxHealth, 0f) <= 0f) SetMaxHealth(m_baseHP);
    }
    protected override void OnDestroyed() { s_players.Remove(this); if (m_localPlayer == this) { m_localPlayer = null; m_localPlayerExists = false; } }
    public void SetLocalPlayer() { m_localPlayer = this; m_localPlayerExists = true; }
    public void SetPlayerID(long playerID, string name) { if (m_nview == null || m_nview.GetZDO() == null) return; m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID); m_nview.GetZDO().Set(ZDOVars.s_playerName, name); }
    public long GetPlayerID() { EnsurePlayerID(); return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) : 0L; }
    public string GetPlayerName() { EnsurePlayerID(); return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, "...") : ""; }
    void EnsurePlayerID()
    {
        if (this != m_localPlayer || m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L) != 0L) return;
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile != null) SetPlayerID(profile.GetPlayerID(), profile.GetName());
    }
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool forceShow = false)
    {
        if (this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon, forceShow);
    }
    protected override void CustomUpdate(float dt) { if (this == m_localPlayer && m_nview != null && m_nview.IsValid()) UpdateHover(); }
    protected override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateTeleport(dt); UpdateFood(dt, false); UpdateStats(dt); UpdateCrouch(dt); AutoPickup(dt);
        if (m_doodadController != null && !m_doodadController.IsValid()) StopDoodadControl();
    }
    // --- cheats and states ---
    public override bool InGodMode() => m_godMode;
    public void SetGodMode(bool godMode) { m_godMode = godMode; }
    public bool NoCostCheat() => m_noPlacementCost;
    public void SetNoPlacementCost(bool value) { m_noPlacementCost = value; }
    public override bool IsDebugFlying() => m_debugFly;
    public override bool IsDodgeInvincible() => m_dodgeInvincible;
    public override bool IsCrouching() => m_crouchToggled;
    public override bool IsTeleporting() => m_teleporting;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrouch(float dt)
    {
        if (m_crouchToggled && (IsSwimming() || m_attached || !IsOnGround() && !m_groundContact)) m_crouchToggled = false;
        if (m_zanim != null) m_zanim.SetBool("crouching", m_crouchToggled);
    }
    // --- stamina, food, health ---
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public bool HaveStamina(float amount = 0f) => m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() ? m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_maxStamina) > amount : m_stamina > amount;
    public void AddStamina(float v) { m_stamina = Mathf.Clamp(m_stamina + v, 0f, m_maxStamina); }
    public void UseStamina(float v)
    {
        if (v == 0f || m_nview == null || !m_nview.IsValid()) return;
        v *= Game.m_staminaRate;
        if (m_nview.IsOwner()) RPC_UseStamina(0L, v); else m_nview.InvokeRPC("UseStamina", v);
    }
    void RPC_UseStamina(long sender, float v) { if (v == 0f) return; m_stamina = Mathf.Max(0f, m_stamina - v); m_staminaRegenTimer = m_staminaRegenDelay; }
    void UpdateStats(float dt)
    {
        if (m_staminaRegenTimer > 0f) m_staminaRegenTimer -= dt;
        else if (m_stamina < m_maxStamina) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt * (IsSwimming() ? 0f : 1f));
        m_healthRegenTimer += dt;
        if (m_healthRegenTimer >= 10f) { m_healthRegenTimer = 0f; float regen = 0f; foreach (Food f in m_foods) regen += f.m_item.m_shared.m_foodRegen; if (regen > 0f) Heal(regen, false); }
        if (m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_stamina, m_stamina);
    }
    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        foreach (Food f in m_foods) if (f.m_item.m_shared.m_name == item.m_shared.m_name) { if (f.CanEatAgain()) return true; if (showMessages) Message(MessageHud.MessageType.Center, "$msg_nomore"); return false; }
        foreach (Food f in m_foods) if (f.CanEatAgain()) return true;
        if (m_foods.Count >= 3) { if (showMessages) Message(MessageHud.MessageType.Center, "$msg_isfull"); return false; }
        return true;
    }
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, true)) return false;
        ItemDrop.ItemData.SharedData s = item.m_shared;
        Food food = m_foods.Find(f => f.m_item.m_shared.m_name == s.m_name);
        if (food == null) { if (m_foods.Count >= 3) m_foods.RemoveAt(m_foods.FindIndex(f => f.CanEatAgain())); food = new Food(); m_foods.Add(food); }
        food.m_name = item.m_dropPrefab != null ? item.m_dropPrefab.name : s.m_name; food.m_item = item; food.m_time = s.m_foodBurnTime; food.m_health = s.m_food; food.m_stamina = s.m_foodStamina; food.m_eitr = s.m_foodEitr;
        UpdateFood(0f, true);
        return true;
    }
    void UpdateFood(float dt, bool forceUpdate)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--) { m_foods[i].m_time -= dt; if (m_foods[i].m_time <= 0f) m_foods.RemoveAt(i); }
        float hp = m_baseHP, stamina = m_baseStamina;
        foreach (Food f in m_foods) { float burn = Mathf.Max(1f, f.m_item.m_shared.m_foodBurnTime); float k = Mathf.Pow(Mathf.Clamp01(f.m_time / burn), 0.3f); hp += f.m_health * k; stamina += f.m_stamina * k; }
        if (forceUpdate || Mathf.Abs(hp - GetMaxHealth()) > 0.01f) SetMaxHealth(hp);
        m_maxStamina = stamina; if (m_stamina > m_maxStamina) m_stamina = m_maxStamina;
    }
    public override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        bool food = item.m_shared.m_food > 0f || item.m_shared.m_foodStamina > 0f;
        if (food && !EatFood(item)) return true;
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true);
        inventory.RemoveItem(item, 1);
        return true;
    }
    // --- skills ---
    public Skills GetSkills() => m_skills;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) { if (skill != Skills.SkillType.None) m_skills.RaiseSkill(skill, value); }
    public float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    // --- known recipes, pieces and items ---
    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe == null || recipe.m_item == null) return;
        string name = recipe.m_item.m_itemData.m_shared.m_name;
        if (m_knownRecipes.Add(name)) Message(MessageHud.MessageType.TopLeft, "$msg_newrecipe", 0, recipe.m_item.m_itemData.GetIcon());
    }
    public void AddKnownPiece(Piece piece) { if (piece != null && m_knownRecipes.Add(piece.m_name)) Message(MessageHud.MessageType.TopLeft, "$msg_newpiece", 0, piece.m_icon); }
    public void AddKnownItem(ItemDrop.ItemData item) { if (item != null && m_knownMaterial.Add(item.m_shared.m_name)) { Message(MessageHud.MessageType.TopLeft, "$msg_newitem", 0, item.GetIcon()); UpdateKnownRecipesList(); } }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; if (station != null) m_knownStations.Add(station.m_name); }
    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance == null) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
        {
            if (r == null || r.m_item == null || !r.m_enabled || m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name)) continue;
            if (r.m_craftingStation != null && !m_knownStations.Contains(r.m_craftingStation.m_name)) continue;
            bool known = true;
            foreach (Piece.Requirement req in r.m_resources) if (req.m_resItem != null && !m_knownMaterial.Contains(req.m_resItem.m_itemData.m_shared.m_name)) { known = false; break; }
            if (known) AddKnownRecipe(r);
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (ObjectDB.instance == null) return;
        foreach (Recipe r in ObjectDB.instance.m_recipes)
        {
            if (r == null || r.m_item == null || !r.m_enabled) continue;
            if (!m_noPlacementCost && !m_knownRecipes.Contains(r.m_item.m_itemData.m_shared.m_name)) continue;
            if (r.m_craftingStation != null && !m_noPlacementCost && (m_currentStation == null || m_currentStation.m_name != r.m_craftingStation.m_name)) continue;
            available.Add(r);
        }
    }
    // --- tutorials ---
    public bool HaveSeenTutorial(string name) => m_shownTutorials.Contains(name);
    public void SetSeenTutorial(string name) { if (!string.IsNullOrEmpty(name) && !m_shownTutorials.Contains(name)) m_shownTutorials.Add(name); }
    // --- attach and ships ---
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip, string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached || attachPoint == null) return;
        m_attached = true; m_attachedToShip = onShip; m_attachPoint = attachPoint; m_detachOffset = detachOffset; m_attachAnimation = attachAnimation ?? ""; m_attachColliderRoot = colliderRoot;
        if (m_zanim != null && m_attachAnimation != "") m_zanim.SetBool(m_attachAnimation, true);
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("inBed", isBed);
        SetCollisionsWith(colliderRoot, true);
        if (hideWeapons) HideHandItems(false, true);
        if (m_body != null) UpdateAttached();
    }
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) { transform.position = m_attachPoint.TransformPoint(m_detachOffset); if (m_body != null) m_body.position = transform.position; }
        SetCollisionsWith(m_attachColliderRoot, false);
        if (m_zanim != null && m_attachAnimation != "") m_zanim.SetBool(m_attachAnimation, false);
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set("inBed", false);
        m_attached = false; m_attachedToShip = false; m_attachPoint = null; m_attachColliderRoot = null;
        if (m_body != null) m_body.linearVelocity = Vector3.zero;
    }
    void SetCollisionsWith(GameObject root, bool ignore) { if (root == null || m_collider == null) return; foreach (Collider c in root.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(m_collider, c, ignore); }
    public void StopDoodadControl() { if (m_doodadController == null) return; IDoodadController c = m_doodadController; m_doodadController = null; if (c.IsValid()) c.OnUseStop(this); }
    // --- teleport ---
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_nview == null || !m_nview.IsValid()) return false;
        if (!m_nview.IsOwner()) { m_nview.InvokeRPC("RPC_TeleportTo", pos, rot, distantTeleport); return false; }
        if (IsTeleporting() || m_teleportCooldown < 2f) return false;
        m_teleporting = true; m_distantTeleport = distantTeleport; m_teleportTimer = 0f; m_teleportCooldown = 0f;
        m_teleportFromPos = transform.position; m_teleportTargetPos = pos; m_teleportTargetRot = rot;
        return true;
    }
    void UpdateTeleport(float dt)
    {
        if (!m_teleporting) { m_teleportCooldown += dt; return; }
        m_teleportCooldown = 0f; m_teleportTimer += dt;
        if (m_teleportTimer <= 2f) return;
        Vector3 pos = m_teleportTargetPos;
        if ((m_teleportTimer > 8f || !m_distantTeleport) && (ZNetScene.instance == null || ZNetScene.instance.IsAreaReady(pos)))
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground) && pos.y < ground) pos.y = ground;
            m_teleporting = false;
        }
        transform.position = pos; transform.rotation = m_teleportTargetRot;
        if (m_body != null) { m_body.position = pos; m_body.rotation = m_teleportTargetRot; m_body.linearVelocity = Vector3.zero; }
        m_maxAirAltitude = pos.y; SetLookDir(m_teleportTargetRot * Vector3.forward);
    }
    // --- hover, interact and controls ---
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    public Piece GetHoveringPiece() => InPlaceMode() ? m_hoveringPiece : null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHover()
    {
        m_hoveringPiece = null;
        if (InPlaceMode()) { FindHoverObject(out GameObject piece, out _); m_hoveringPiece = piece != null ? piece.GetComponentInParent<Piece>() : null; }
        if (InPlaceMode() || IsDead() || m_doodadController != null) { m_hovering = null; m_hoveringCreature = null; }
        else FindHoverObject(out m_hovering, out m_hoveringCreature);
    }
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null; hoverCreature = null;
        Vector3 origin = GetEyePoint();
        RaycastHit[] hits = Physics.RaycastAll(origin, m_lookDir, 50f, m_interactMask);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit h in hits)
        {
            if (h.collider == null || h.collider.transform.IsChildOf(transform)) continue;
            if (h.collider.attachedRigidbody != null && h.collider.attachedRigidbody.gameObject == gameObject) continue;
            if (hoverCreature == null) { Character c = h.collider.GetComponentInParent<Character>(); if (c != null && c != this) hoverCreature = c; }
            if (Vector3.Distance(origin, h.point) < m_maxInteractDistance) hover = h.collider.gameObject;
            break;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || IsDead()) return;
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        if (interactable.Interact(this, hold, alt)) { Vector3 d = go.transform.position - transform.position; d.y = 0f; SetLookDir(d); if (m_zanim != null) m_zanim.SetTrigger("interact"); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Repair(ItemDrop.ItemData toolItem, Piece repairPiece)
    {
        if (!InPlaceMode()) return;
        Piece piece = GetHoveringPiece(); if (piece == null) return;
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear == null || !wear.Repair()) return;
        if (m_zanim != null) m_zanim.SetTrigger(toolItem.m_shared.m_attack.m_attackAnimation);
        Message(MessageHud.MessageType.TopLeft, piece.m_name + " $msg_repaired");
        UseStamina(toolItem.m_shared.m_attack.m_attackStamina);
    }
    // A piece's or recipe's resources: whether the inventory holds them, and taking them (neither under the no-cost cheat).
    public bool HaveRequirements(Piece.Requirement[] resources) => m_noPlacementCost || resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(1));
    public void ConsumeResources(Piece.Requirement[] resources) { if (!m_noPlacementCost) foreach (var r in resources) if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(1)); }
    public void SetSelectedPiece(Piece piece) { m_buildPiece = piece; }
    // Places the chosen piece of the tool in hand on the ground where the look meets it within reach, paying its resources.
    public bool PlacePiece(Piece piece)
    {
        if (!InPlaceMode() || !m_rightItem.m_shared.m_buildPieces.m_pieces.Contains(piece.gameObject) || ZoneSystem.instance == null || !HaveRequirements(piece.m_resources)) return false;
        Vector3 eye = GetEyePoint();
        // This stub only walks the look ray from 1 up to m_maxPlaceDistance in steps of 0.25 and
        // drops the piece onto the terrain height at the first point at or under the ground. The
        // game's Player instead places pieces through a placement preview with its own placement
        // checks, none of which exist here.
        for (float d = 1f; d <= m_maxPlaceDistance; d += 0.25f)
        {
            Vector3 point = eye + m_lookDir * d;
            if (!ZoneSystem.instance.GetGroundHeight(point, out float ground) || point.y > ground) continue;
            point.y = ground;
            ConsumeResources(piece.m_resources);
            Vector3 facing = m_lookDir; facing.y = 0f;
            Instantiate(piece.gameObject, point, facing.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(facing) : transform.rotation);
            return true;
        }
        return false;
    }
    /// <summary>
    /// In this stub the block, blockHold, autoRun and dodge arguments are ignored, so none of them
    /// has any effect; the game's Player uses them to raise the shield, keep running on its own and
    /// start a dodge roll.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (IsDead()) { m_moveDir = Vector3.zero; return; }
        if (m_attached && (jump || movedir.sqrMagnitude > 0.01f)) { AttachStop(); jump = false; }
        Vector3 look = m_lookDir; look.y = 0f; look = look.sqrMagnitude > 1e-6f ? look.normalized : transform.forward;
        m_moveDir = look * movedir.z + Vector3.Cross(Vector3.up, look) * movedir.x; m_run = run; m_attackHold = attackHold;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (jump && IsOnGround() && !IsSwimming() && HaveStamina(m_jumpStaminaUsage)) { UseStamina(m_jumpStaminaUsage); ForceJump(GetVelocity() + Vector3.up * m_jumpForce, true); }
        if (attack && InPlaceMode()) { if (m_buildPiece != null) PlacePiece(m_buildPiece); else if (GetHoveringPiece() != null) Repair(m_rightItem, GetHoveringPiece()); }
        else if (attack || attackHold) StartAttack(null, false);
        else if (secondaryAttack || secondaryAttackHold) StartAttack(null, true);
    }
    void AutoPickup(float dt)
    {
        if (!m_enableAutoPickup || IsTeleporting() || IsDead()) return;
        Vector3 center = transform.position + Vector3.up;
        foreach (Collider c in Physics.OverlapSphere(center, m_autoPickupRange))
        {
            ItemDrop drop = c != null ? c.GetComponentInParent<ItemDrop>() : null;
            // A drop already taken (its network object gone, the object destroyed at the end of the frame) is skipped.
            if (drop == null || !drop.m_autoPickup || drop.m_nview == null || !drop.m_nview.IsValid() || !drop.CanPickup(true) || !m_inventory.CanAddItem(drop.m_itemData)) continue;
            Pickup(drop.gameObject, true, true);
        }
    }
    protected override void OnPickedUp(ItemDrop.ItemData item) { AddKnownItem(item); Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, item.m_stack, item.GetIcon()); }
    // --- death ---
    protected override void OnDied()
    {
        if (m_nview != null && m_nview.GetZDO() != null) m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        CreateTombStone(); m_foods.Clear(); m_skills.OnDeath();
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy(); else Destroy(gameObject);
    }
    void CreateTombStone()
    {
        if (m_tombstone == null || m_inventory.NrOfItems() == 0) return;
        UnequipAllItems();
        GameObject go = Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        Container container = go.GetComponent<Container>(); if (container != null) container.GetInventory().MoveAll(m_inventory);
        TombStone stone = go.GetComponent<TombStone>(); if (stone != null) stone.Setup(GetPlayerName(), GetPlayerID());
    }
    // --- save ---
    public void Save(ZPackage pkg)
    {
        pkg.Write(1); pkg.Write(GetMaxHealth()); pkg.Write(GetHealth()); pkg.Write(m_maxStamina); pkg.Write(m_stamina);
        WriteSet(pkg, m_knownRecipes); WriteSet(pkg, m_knownMaterial); WriteSet(pkg, m_knownStations); WriteSet(pkg, m_shownTutorials);
        pkg.Write(m_customData.Count); foreach (KeyValuePair<string, string> kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
        m_inventory.Save(pkg); m_skills.Save(pkg);
    }
    public void Load(ZPackage pkg)
    {
        // This stub reads the leading version number and discards it, so it can only read back the
        // layout its own Save writes; the game's Player branches on that number to read older save
        // layouts.
        pkg.ReadInt(); float max = pkg.ReadSingle(), hp = pkg.ReadSingle(); m_maxStamina = pkg.ReadSingle(); m_stamina = pkg.ReadSingle();
        SetMaxHealth(max); SetHealth(hp);
        ReadSet(pkg, m_knownRecipes); ReadSet(pkg, m_knownMaterial); ReadSet(pkg, m_knownStations); List<string> tutorials = new List<string>(); ReadSet(pkg, tutorials); m_shownTutorials = tutorials;
        m_customData.Clear(); int n = pkg.ReadInt(); for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_customData[k] = pkg.ReadString(); }
        m_inventory.Load(pkg); m_skills.Load(pkg);
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems()) if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
    }
    static void WriteSet(ZPackage pkg, ICollection<string> set) { pkg.Write(set.Count); foreach (string s in set) pkg.Write(s); }
    static void ReadSet(ZPackage pkg, ICollection<string> set) { set.Clear(); int n = pkg.ReadInt(); for (int i = 0; i < n; i++) set.Add(pkg.ReadString()); }
}
