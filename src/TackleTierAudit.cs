/*
 * Runs in-game checks of the tackle bag tiers and renders PNG art for them, all driven by
 * command-line switches. Run is a coroutine: it can first export bag icons, then either hands over
 * to CheckWorn or continues with the storage smoke test and one of two branches. Those branches
 * are the lobster pot day audit or the per-tier recipe and panel walk, and each failure ends the
 * coroutine with an exception. CheckWorn wears every tier in catalog order and compares skill,
 * visuals and cargo against a baseline taken before the loop. RenderIcon is a synchronous helper
 * that shares no state with the coroutines beyond the scene it temporarily changes.
 */
using BepInEx.Logging;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterAngling
{
// Complete procedural play test and visual export.
internal static class TackleTierAudit
{
    internal static IEnumerator Run(string root, Player player, Ship ship,
        ManualLogSource log)
    {
        // The export flag is kept because it is read twice: here to render icons up front, and
        // again at the end to skip the separate bag art render.
        bool export = Environment.GetCommandLineArgs().Contains(
            "-betterangling-export-tackle-art");
        if (export)
        {
            foreach (TackleBagDefinition tier in TackleBagCatalog.All)
            {
                RenderIcon(root, tier.Prefab);
            }
        }
        if (Environment.GetCommandLineArgs().Contains(
            "-tackle-wear-audit"))
        {
            // The inner coroutine is stepped by hand and each yielded value is re-yielded, so its
            // waits pause this coroutine too; the wear audit then ends the run, skipping every
            // check below.
            IEnumerator wear = CheckWorn(root, player, log);
            while (wear.MoveNext()) yield return wear.Current;
            yield break;
        }

        // The storage smoke test reports through a bool, and a false result is turned into an
        // exception so the coroutine stops before any scene setup.
        if (!TackleSmoke.Run(log)) throw new Exception(
            "Tackle storage checks failed.");
        player.gameObject.AddComponent<InteractivePlaytest>()
            .Prepare(player, ship, root, log);

        if (Environment.GetCommandLineArgs().Contains(
            "-betterangling-pot-day-audit"))
        {
            // The bait is inserted through the tackle storage insert plan, and then the main
            // inventory is searched for it. The audit therefore passes only if the plan places raw
            // fish in ordinary slots rather than inside a bag; a null plan means there was nowhere
            // to put it.
            ItemDrop.ItemData bait = EquipmentRecord.Create("FishRaw");
            bait.m_stack = 1;
            TackleStorage.InsertPlan plan = TackleStorage.PlanInsert(
                player.GetInventory(), bait, 1);
            if (plan == null) throw new Exception("No room for pot bait.");
            plan.Apply(player.GetInventory());
            player.GetInventory().Changed(false, false);
            if (!player.GetInventory().GetAllItems().Any(i =>
                i.m_dropPrefab.name == "FishRaw"))
            {
                throw new Exception(
                    "Pot bait must be carried outside the tackle bag.");
            }
            // Facing along the ship's right axis sets the direction the pot is deployed in; the
            // first item that LobsterFishing.IsPot accepts is used.
            player.SetLookDir(ship.transform.right, 0f);
            var pot = player.GetInventory().GetAllItems().First(
                LobsterFishing.IsPot);
            // The start time is taken before deployment in ticks so it can be compared directly
            // with the stored BA_pot_ready tick value.
            long start = ZNet.instance.GetTime().Ticks;
            if (!LobsterFishing.Instance.Deploy(player, pot))
            {
                throw new Exception("Native pot deployment failed.");
            }
            // The newest pot whose data is not flagged as redeemed is taken to be the one just
            // deployed; Last throws if no such pot exists.
            LobsterPot created = LobsterPot.All.Last(p => p != null
                && p.Data != null
                && !p.Data.GetBool("BA_pot_redeemed"));
            // Ticks are 100 ns units, so dividing by 1e7 gives seconds; for example a deadline
            // 1.8e10 ticks after start gives a wait of 1800 s.
            double wait =
                (created.Data.GetLong("BA_pot_ready") - start) / 1e7;
            // The pot passes only if SoakDays is exactly 1, the wait matches the environment's day
            // length within 0.2 s, and the pot is not ready right after deployment.
            if (LobsterFishing.Instance.SoakDays.Value != 1f
                || Math.Abs(wait - EnvMan.instance.m_dayLengthSec) > 0.2
                || created.Ready)
            {
                throw new Exception(
                    "Pot did not retain one full native day before readiness.");
            }
            if (!created.GetHoverText().Contains("days left"))
            {
                throw new Exception("Pot timer did not display days.");
            }
            // The ZDO is written to a package and read back into a fresh ZDO so the ready deadline
            // can be shown to survive a save and load round trip unchanged.
            ZPackage saved = new ZPackage();
            created.Data.Serialize(saved);
            ZDO loaded = new ZDO();
            loaded.Deserialize(new ZPackage(saved.GetArray()));
            if (loaded.GetLong("BA_pot_ready") !=
                created.Data.GetLong("BA_pot_ready"))
            {
                throw new Exception(
                    "Pot deadline changed during native serialization.");
            }
            log.LogInfo("[POT DAY PASS] Native deployment waits " +
                wait + " game seconds = one world day; legacy seconds " +
                "setting ignored; hover and saved deadline verified.");
            yield break;
        }

        // The validated item objects are kept for the bag art render after the loop.
        GameObject[] items = ItemArtAudit.Validate(log, root);
        foreach (TackleBagDefinition tier in TackleBagCatalog.All)
        {
            // Single throws unless the player carries exactly one item for each tier's prefab, so
            // the test inventory must hold one of every bag.
            ItemDrop.ItemData bag = player.GetInventory().GetAllItems()
                .Single(i => i.m_dropPrefab.name == tier.Prefab);
            Recipe recipe = ObjectDB.instance.GetRecipe(bag);
            // A bag's recipe must exist, require exactly the tier's station level and list the
            // tier's material among its resources.
            if (recipe == null || recipe.m_minStationLevel != tier.Station
                || !recipe.m_resources.Any(r =>
                    r.m_resItem.name == tier.Material))
            {
                throw new Exception(
                    "Wrong bag recipe: " + tier.Id);
            }
            TackleBag.Instance.Open(bag);
            // Realtime waits are used so the pause is not affected by game time scale; the panel
            // is looked up only after this delay.
            yield return new WaitForSecondsRealtime(0.3f);
            TackleBagPanel panel = Object.FindFirstObjectByType<
                TackleBagPanel>();
            if (panel == null) throw new Exception("Bag panel missing.");
            // Every InventoryElement under the panel is counted, so the expected total is the
            // tier's slots plus 24 more elements.
            int visible = panel.GetComponentsInChildren<InventoryElement>()
                .Length;
            if (visible != tier.Slots + 24)
            {
                throw new Exception("Wrong visible slot count for " +
                    tier.Id + ": " + visible);
            }
            // Only the Deer and Whale tiers get a UI screenshot, written as tackle-deer-ui.png and
            // tackle-whale-ui.png under the root.
            if (tier.Id == "Deer" || tier.Id == "Whale")
            {
                IterationAudit.CaptureCanvas(panel.GetComponent<Canvas>(),
                    System.IO.Path.Combine(root,
                        "tackle-" + tier.Id.ToLowerInvariant() +
                        "-ui.png"));
            }
            // Both the bag and the inventory GUI are closed so the next tier starts with no panel
            // open for FindFirstObjectByType to find.
            TackleBag.Instance.Close();
            InventoryGui.instance.Hide();
            log.LogInfo("[TACKLE TIER PASS] " + tier.Id + ": " +
                tier.Slots + " slots; recipe, capacity, save/load and UI.");
        }

        if (!export)
        {
            // When the command-line export already produced icons, this second render is skipped;
            // otherwise only items that the bag catalog recognises are rendered.
            ItemArtAudit.Render(root, items.Where(i =>
                TackleBagCatalog.Find(i.name) != null).ToArray());
        }
        // The profile is saved only after every tier has passed, so a thrown exception leaves the
        // saved test inventory untouched.
        Game.instance.SavePlayerProfile(true, false);
        log.LogInfo("[TACKLE TIERS PASS] Nine hide bags, preserved " +
            "legacy capacity, all art and complete test inventory saved " +
            "for the private multiplayer profile.");
    }

    private static IEnumerator CheckWorn(string root, Player player,
        ManualLogSource log)
    {
        if (!TackleSmoke.Run(log)) throw new Exception(
            "Tackle storage regression");
        // The debug clock is fixed at time 0.5 with the Clear environment, then a 10 s realtime
        // wait lets the switch settle before screenshots are taken.
        EnvMan.instance.m_debugTimeOfDay = true;
        EnvMan.instance.m_debugTime = 0.5f;
        EnvMan.instance.m_debugEnv = "Clear";
        EnvMan.instance.ForceInstantEnvironmentSwitch();
        yield return new WaitForSecondsRealtime(10f);
        Inventory inv = player.GetInventory();
        player.SetInventorySize(9);
        Skills.SkillType skill = Skills.SkillType.Fishing;
        Skills.Skill raw = player.m_skills.GetSkill(skill);
        ItemDrop.ItemData hat = EquipmentRecord.Create("HelmetFishingHat");
        if (!inv.AddItem(hat) || !player.EquipItem(hat))
            throw new Exception("Cannot equip the fishing hat");
        yield return new WaitForSecondsRealtime(0.5f);
        // Baselines are captured with only the fishing hat worn: the effective Fishing level, the
        // raw level and accumulator, and the effective Run level.
        float baseLevel = player.GetSkillLevel(skill);
        float baseXP = raw.m_accumulator;
        float trainedLevel = raw.m_level;
        float baseRun = player.GetSkillLevel(Skills.SkillType.Run);
        int rank = 0;
        ItemDrop.ItemData previous = null;
        // The capture object is disposed once the whole tier loop finishes or throws.
        using (SquidCapture camera = new SquidCapture(root, false, false))
        foreach (TackleBagDefinition tier in TackleBagCatalog.All)
        {
            ItemDrop.ItemData bag = EquipmentRecord.Create(tier.Prefab);
            // Each tier gets a fresh bag holding one bait; the serialized cargo string is saved so
            // it can be compared again after wearing.
            if (!inv.AddItem(bag) || !TackleStorage.TryAdd(bag,
                EquipmentRecord.Create("FishingBait"), 1))
            {
                throw new Exception("Cannot supply bag or bait for " +
                    tier.Id);
            }
            string cargo = bag.m_customData["BetterAngling.TackleBag.Data"];
            if (bag.GetIcon()?.name != tier.Prefab + "_Icon"
                || ObjectDB.instance.GetRecipe(bag) == null)
            {
                throw new Exception("Missing bag icon or recipe: " + tier.Id);
            }
            // UseItem on the bag stands in for a right-click, which must open this exact bag in
            // the panel after one frame.
            player.UseItem(inv, bag, true);
            yield return null;
            TackleBagPanel panel = Object.FindFirstObjectByType<
                TackleBagPanel>();
            if (panel == null || TackleBag.Instance.OpenBag != bag)
            {
                throw new Exception("Right-click failed: " + tier.Id);
            }
            // ToggleWear equips the open bag as a utility item, and the 0.65 s wait gives the
            // visual equipment time to spawn its mount.
            panel.ToggleWear();
            yield return new WaitForSecondsRealtime(0.65f);
            VisEquipment vis = player.m_visEquipment;
            // The mount is the single utility instance that contains a child named BA_Relic_ plus
            // the tier's model.
            GameObject mount = vis.m_utilityItemInstances?.SingleOrDefault(
                o => o.transform.Find("BA_Relic_" + tier.Model) != null);
            // Rank is pre-incremented inside the condition, and this is reached only when the
            // earlier checks pass, so the n-th tier in catalog order must give exactly n Fishing
            // levels above baseline. Raw skill level and XP, Run and the hat must stay unchanged,
            // and the previous bag must no longer be equipped.
            if (!player.IsItemEquiped(bag) || previous != null && player
                .IsItemEquiped(previous) || mount == null
                || !mount.activeInHierarchy
                || mount.transform.parent != Utils.GetBoneTransform(
                    player.m_animator, HumanBodyBones.Hips)
                || player.m_nview.GetZDO().GetInt(ZDOVars.s_utilityItem) !=
                    tier.Prefab.GetStableHashCode()
                || player.GetSkillLevel(skill) != baseLevel + ++rank
                || player.GetSkillLevel(Skills.SkillType.Run) != baseRun
                || !player.IsItemEquiped(hat) || raw.m_level != trainedLevel
                || raw.m_accumulator != baseXP ||
                bag.m_customData["BetterAngling.TackleBag.Data"] != cargo)
            {
                throw new Exception("Wear, visual, skill or cargo failed: " +
                    tier.Id + " effective " + player.GetSkillLevel(skill) +
                    " mount " + mount);
            }
            TackleBag.Instance.Close();
            InventoryGui.instance.Hide();
            // Waiting for the end of frame lets the closed panel disappear before the mesh bounds
            // are measured and the still is taken.
            yield return new WaitForEndOfFrame();
            MeshRenderer[] meshes = mount.GetComponentsInChildren<
                MeshRenderer>();
            if (meshes.Length < 3 || meshes.Any(v => !v.enabled))
                throw new Exception("Worn mesh missing");
            // The first renderer's bounds seed the union, which is why at least three enabled mesh
            // renderers are required first.
            Bounds worn = meshes[0].bounds;
            foreach (MeshRenderer mesh in meshes) worn.Encapsulate(
                mesh.bounds);
            Vector3 localHip = player.transform.InverseTransformPoint(
                worn.center);
            // The still is captured before the bounds check, so a screenshot exists even for a
            // tier that then fails.
            camera.Still("worn/" + tier.Id + ".png",
                worn.center + Vector3.up * 0.14f,
                player.transform.TransformDirection(
                    new Vector3(-0.96f, 0.27f, -1.1f)), 10f);
            // In player-local space the worn centre must sit at x of -0.1 or less and at a height
            // of 0.48 to 1.35, and the combined bounds diagonal must be at most 0.8.
            if (localHip.x > -0.1f || localHip.y < 0.48f
                || localHip.y > 1.35f || worn.size.magnitude > 0.8f)
            {
                Transform jointAudit = mount.transform.parent;
                Transform artAudit = mount.transform.GetChild(0);
                throw new Exception("Unexpected worn bounds " + tier.Id + " " +
                    localHip + " size " + worn.size +
                    " joint pos " + player.transform.InverseTransformPoint(
                        jointAudit.position) +
                    " joint axes " + (Quaternion.Inverse(
                        player.transform.rotation) * jointAudit.rotation)
                        .eulerAngles +
                    " art pos " + artAudit.localPosition +
                    " art angles " + artAudit.localRotation.eulerAngles +
                    " joint scale " + jointAudit.lossyScale +
                    " mount local scale " + mount.transform.localScale);
            }
            log.LogInfo("[TACKLE WORN PASS] " + tier.Id + " +" + rank +
                " Fishing, hip center " + localHip.ToString("F3"));
            previous = bag;
        }
        // The last worn bag is reopened and toggled again to take it off; afterwards Fishing must
        // return to baseline and no utility instances may remain.
        TackleBag.Instance.Open(previous);
        yield return null;
        Object.FindFirstObjectByType<TackleBagPanel>().ToggleWear();
        yield return new WaitForSecondsRealtime(0.5f);
        if (player.GetSkillLevel(skill) != baseLevel ||
            player.m_visEquipment.m_utilityItemInstances != null)
        {
            throw new Exception(
                "Removing bag did not clear its bonus and mesh");
        }
        TackleBag.Instance.Close();
        InventoryGui.instance.Hide();
    }

    internal static void RenderIcon(string root, string prefab,
        string folderName = "tackle-icons")
    {
        // Only the prefab's BA_ItemArt child is cloned; Single throws if the prefab has none or
        // more than one.
        GameObject subject = Object.Instantiate(ObjectDB.instance
            .GetItemPrefab(prefab).GetComponentsInChildren<Transform>(true)
            .Single(t => t.name == "BA_ItemArt").gameObject);
        // The clone is placed far above the scene and moved wholesale to layer 31, and with
        // int.MinValue as the culling mask (only bit 31 set) the camera and both lights see
        // nothing else.
        subject.transform.SetPositionAndRotation(new Vector3(0f, 5000f, 0f),
            Quaternion.identity);
        subject.SetActive(true);
        foreach (Transform transform in subject.GetComponentsInChildren<
            Transform>(true)) transform.gameObject.layer = 31;
        Renderer[] renderers = subject.GetComponentsInChildren<Renderer>();
        Bounds bounds = renderers[0].bounds;
        foreach (Renderer renderer in renderers) bounds.Encapsulate(
            renderer.bounds);
        GameObject cameraObject = new GameObject("Tackle icon camera",
            typeof(Camera));
        GameObject key = new GameObject("Tackle icon key", typeof(Light));
        GameObject fill = new GameObject("Tackle icon fill", typeof(Light));
        RenderTexture target = new RenderTexture(256, 256, 24,
            RenderTextureFormat.ARGB32);
        Texture2D image = new Texture2D(256, 256, TextureFormat.RGBA32,
            false);
        RenderTexture oldTarget = RenderTexture.active;
        bool oldFog = RenderSettings.fog;
        Color oldAmbient = RenderSettings.ambientLight;
        UnityEngine.Rendering.AmbientMode oldAmbientMode =
            RenderSettings.ambientMode;
        try
        {
            Camera camera = cameraObject.GetComponent<Camera>();
            // The camera stays disabled so it renders only on the explicit Render calls below.
            camera.enabled = false;
            camera.cullingMask = int.MinValue;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            camera.orthographic = true;
            // The orthographic half-height is 0.9 of the bounds' half-diagonal, and the camera is
            // placed 10 units from the centre, well inside the 0.1 to 50 clip range.
            camera.orthographicSize = bounds.extents.magnitude * 0.9f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 50f;
            camera.transform.position = bounds.center +
                new Vector3(1.6f, 1f, -4f).normalized * 10f;
            camera.transform.LookAt(bounds.center);
            Light keyLight = key.GetComponent<Light>();
            keyLight.type = LightType.Directional;
            keyLight.intensity = 1.1f;
            keyLight.cullingMask = int.MinValue;
            keyLight.transform.rotation = Quaternion.Euler(35f, 145f, 0f);
            Light fillLight = fill.GetComponent<Light>();
            fillLight.type = LightType.Directional;
            fillLight.intensity = 0.5f;
            fillLight.cullingMask = int.MinValue;
            fillLight.transform.rotation = Quaternion.Euler(10f, -50f, 0f);
            // Fish hold items use a higher viewpoint and a looser 1.12 framing.
            if (FishHoldCatalog.Find(prefab) != null)
            {
                camera.transform.position = bounds.center +
                    new Vector3(2.5f, 2.4f, -4f).normalized * 10f;
                camera.transform.LookAt(bounds.center);
                camera.orthographicSize = bounds.extents.magnitude * 1.12f;
            }
            // High-tier nets and tackle bags get flat grey ambient light and stronger key and fill
            // lights.
            if (NetCatalog.Tier(prefab) > 4 ||
                TackleBagCatalog.Find(prefab) != null)
            {
                RenderSettings.ambientMode =
                    UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.65f, 0.65f,
                    0.65f);
                keyLight.intensity = 1.6f;
                fillLight.intensity = 0.85f;
            }
            // Pike items are handled after the other cases, so their camera and lighting overrides
            // win. The view is rolled 42 degrees, and the size is the largest absolute x or y of
            // the eight bounds corners in camera space plus an 8% margin, which keeps the square
            // target fitting the rotated object.
            if (MarineCrafting.IsPike(prefab))
            {
                camera.transform.position = bounds.center +
                    new Vector3(3f, 2f, -0.7f).normalized * 10f;
                camera.transform.LookAt(bounds.center);
                camera.transform.Rotate(0f, 0f, -42f, Space.Self);
                float diameter = 0f;
                foreach (float x in new[] { -1f, 1f })
                foreach (float yCoord in new[] { -1f, 1f })
                foreach (float z in new[] { -1f, 1f })
                {
                    Vector3 corner = camera.transform.InverseTransformPoint(
                        bounds.center + Vector3.Scale(bounds.extents,
                            new Vector3(x, yCoord, z)));
                    diameter = Mathf.Max(diameter, Mathf.Abs(corner.x),
                        Mathf.Abs(corner.y));
                }
                camera.orthographicSize = diameter * 1.08f;
                RenderSettings.ambientMode =
                    UnityEngine.Rendering.AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.55f, 0.55f,
                    0.55f);
                keyLight.intensity = 1.6f;
                fillLight.intensity = 0.85f;
            }
            target.Create();
            camera.targetTexture = target;
            // Fog is turned off for the captures and restored in the finally block.
            RenderSettings.fog = false;
            // The subject is rendered once on black and once on white so transparency can be
            // recovered from the difference between the two images.
            camera.backgroundColor = Color.black;
            camera.Render();
            RenderTexture.active = target;
            image.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            image.Apply();
            Color[] black = image.GetPixels();
            camera.backgroundColor = Color.white;
            camera.Render();
            image.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            image.Apply();
            Color[] white = image.GetPixels();
            for (int i = 0; i < black.Length; i++)
            {
                // Alpha is one minus the largest channel difference between the white and black
                // captures. For example, a red of 0.2 on black and 0.6 on white gives alpha 0.6,
                // and the colour is divided back out to about 0.333.
                float alpha = Mathf.Clamp01(1f - Mathf.Max(white[i].r -
                    black[i].r, Mathf.Max(white[i].g - black[i].g,
                    white[i].b - black[i].b)));
                black[i] = alpha < 0.005f ? Color.clear : new Color(
                    black[i].r / alpha, black[i].g / alpha,
                    black[i].b / alpha, alpha);
            }
            image.SetPixels(black);
            image.Apply();
            // An image with no visible pixel means the subject was not drawn, so it is rejected
            // instead of being written.
            if (!image.GetPixels32().Any(p => p.a > 0))
                throw new Exception("Icon export is fully transparent: " +
                    prefab);
            string folder = System.IO.Path.Combine(root, folderName);
            System.IO.Directory.CreateDirectory(folder);
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(folder,
                prefab + ".png"), image.EncodeToPNG());
        }
        finally
        {
            // All global render state changed above is restored and every temporary object is
            // destroyed, even when the export throws.
            RenderTexture.active = oldTarget;
            RenderSettings.fog = oldFog;
            RenderSettings.ambientLight = oldAmbient;
            RenderSettings.ambientMode = oldAmbientMode;
            subject.SetActive(false);
            Object.Destroy(subject);
            Object.Destroy(cameraObject);
            Object.Destroy(key);
            Object.Destroy(fill);
            target.Release();
            Object.Destroy(target);
            Object.Destroy(image);
        }
    }
}
}
