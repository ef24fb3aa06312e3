/*
 * Builds and drives a UI panel that shows the open tackle bag's contents on the left and the
 * player's carried fish and bait on the right, each in a grid of 24 slot widgets. Initialize lays
 * out labels, buttons and slots once. Button and slot callbacks move stacks through TackleStorage
 * or change the bag's bait selection, then call Tell, which sets the status line and calls
 * Refresh. Refresh rebuilds every widget from the open bag and the local player's inventory.
 * Update repeats that every 0.2 seconds of unscaled time while the bag is open, and the carried
 * side shows one page at a time.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling
{
    public sealed class TackleBagPanel : MonoBehaviour
    {
        private static readonly Vector2 Center = new Vector2(.5f, .5f);
        /// <summary>
        /// There is a fixed pool of 24 widgets per side, and Refresh hides any stored slot beyond
        /// the bag's width times height, so at most 24 bag cells are ever shown.
        /// </summary>
        private readonly FishingItemSlot[] _stored = new FishingItemSlot[24];
        private readonly FishingItemSlot[] _carried = new FishingItemSlot[24];
        private TackleBag _owner;
        private Text _title, _summary, _bait, _message, _pages, _bagNumber;
        private Button _previous, _next, _wear;
        /// <summary>
        /// Carried items on the current page, in display order; CarriedClick indexes into this
        /// array, so it must match what the last Refresh drew.
        /// </summary>
        private ItemDrop.ItemData[] _pageItems = Array.Empty<ItemDrop.ItemData>();
        private int _page;
        /// <summary>
        /// The unscaled time at which Update next refreshes.
        /// </summary>
        private float _refreshAt;

        internal void Initialize(TackleBag owner)
        {
            _owner = owner;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // The layout scales against a 1920x1080 reference, weighting width and height equally.
            scaler.referenceResolution = new Vector2(1920, 1080); scaler.matchWidthOrHeight = .5f;
            Transform label = GUIManager.Instance.CreateWoodpanel(transform, Center, Center, Vector2.zero, 1160, 710, false).transform;
            _title = FishHoldPanel.Label(label, "TACKLE BAG", 36, new Vector2(0, 302), 500, 48);
            Button(label, "Close", new Vector2(480, 302), 130, _owner.Close);
            _bagNumber = FishHoldPanel.Label(label, "", 18, new Vector2(-390, 302), 220, 34);
            Button(label, "Next bag", new Vector2(-390, 267), 160, NextBag);
            _wear = Button(label, "Wear bag", new Vector2(397, 266), 236, ToggleWear);
            _summary = FishHoldPanel.Label(label, "", 18, new Vector2(-275, 222), 510, 32);
            FishHoldPanel.Label(label, "CARRIED FISH & BAIT", 26, new Vector2(275, 222), 510, 34);
            _bait = FishHoldPanel.Label(label, "", 18, new Vector2(0, 265), 530, 36);
            for (int i = 0; i < 24; i++) {
                int slot=i;
                // Each slot sits in column i%6, centred by subtracting 2.5, at 80 px spacing; for
                // example i=7 gives column 1, row 1, which is (-395, 78). Copying i into slot
                // gives each callback its own index. Refresh later repositions the stored slots to
                // fit the bag's real width.
                _stored[i] = new FishingItemSlot(label, new Vector2(-275 + (i % 6 - 2.5f) * 80, 158 - i / 6 * 80), r=>StoredClick(slot,r));
                _carried[i] = new FishingItemSlot(label, new Vector2(275 + (i % 6 - 2.5f) * 80, 158 - i / 6 * 80), r=>CarriedClick(slot));
            }
            FishHoldPanel.Label(label, "Click: take stack   •   Shift-click: take one", 17, new Vector2(-275, -144), 530, 28);
            FishHoldPanel.Label(label, "Right-click bait: select for your fishing rod", 17, new Vector2(-275, -174), 530, 28);
            FishHoldPanel.Label(label, "Click: store stack   •   Shift-click: store one", 17, new Vector2(275, -144), 530, 28);
            // The page buttons only change _page; Refresh clamps it into range and disables the
            // button at either end.
            _previous = Button(label, "<", new Vector2(135, -180), 64, ()=> { _page--; Refresh(); });
            _pages = FishHoldPanel.Label(label, "", 17, new Vector2(275, -180), 180, 30);
            _next = Button(label, ">", new Vector2(415, -180), 64, ()=> { _page++; Refresh(); });
            Button(label, "Take all", new Vector2(-275, -223), 220, TakeAll);
            Button(label, "Store fish & bait", new Vector2(275, -223), 260, StoreAll);
            // An empty string and null are different selections: "" is stored and shown as
            // main-inventory bait, while null removes the key, which Refresh shows as automatic
            // selection from the bag.
            Button(label, "Use inventory bait", new Vector2(-160, -274), 280, ()=>SetBait(""));
            Button(label, "Auto-select bag bait", new Vector2(160, -274), 280, ()=>SetBait(null));
            _message = FishHoldPanel.Label(label, "Fish and bait only. Full stacks stay put if they do not fit.", 17, new Vector2(0, -321), 1080, 35);
            Refresh();
        }
        private static Button Button(Transform parent,string text,Vector2 position,float width,Action action)
        {
            var button=GUIManager.Instance.CreateButton(text,parent,Center,Center,position,width,36).GetComponent<Button>();
            button.onClick.AddListener(()=>action()); return button;
        }
        /// <summary>
        /// Does nothing unless the local player is alive and still carries the open bag; a failed
        /// equip reports through Tell, which refreshes the panel as well.
        /// </summary>
        internal void ToggleWear()
        {
            Player player=Player.m_localPlayer; var bag=_owner.OpenBag;
            if(player==null||player.IsDead()||bag==null||!player.GetInventory().ContainsItem(bag)) return;
            if(player.IsItemEquiped(bag)) player.UnequipItem(bag);
            else if(!player.EquipItem(bag)) { Tell("You cannot equip the bag right now."); return; }
            Refresh();
        }
        private void NextBag()
        {
            // Bags are ordered by row, then by column, the same order Refresh uses for "Bag n /
            // m". IndexOf returns -1 if the open bag is missing, so the first bag opens. With
            // three bags and the third one open, (2+1)%3 opens the first; with one bag or none,
            // nothing happens.
            var bags=Player.m_localPlayer.GetInventory().GetAllItems().Where(TackleStorage.IsBag).OrderBy(i=>i.m_gridPos.y).ThenBy(i=>i.m_gridPos.x).ToArray();
            if(bags.Length>1) _owner.Open(bags[(Array.IndexOf(bags,_owner.OpenBag)+1)%bags.Length]);
        }
        /// <summary>
        /// This periodic refresh picks up inventory changes made outside the panel while it is
        /// open.
        /// </summary>
        private void Update() { if(_owner?.IsOpen==true&&Time.unscaledTime>=_refreshAt) { _refreshAt=Time.unscaledTime+.2f; Refresh(); } }
        private void Tell(string message) { _message.text=message; Refresh(); }
        internal void StoredClick(int slot,bool right)
        {
            // Bail out quietly when no bag is open or its contents cannot be read.
            var bag=_owner.OpenBag; if(bag==null) return; var state=TackleStorage.Read(bag); if(!state.Readable) return;
            // Widgets can outnumber the bag's cells, so slots outside the grid are ignored. Slots
            // map row by row: with width 4, slot 6 is (2,1).
            int width=state.Inventory.GetWidth(); if(slot<0||slot>=width*state.Inventory.GetHeight()) return;
            var item=state.Inventory.GetItemAt(slot%width,slot/width); if(item==null) return;
            // A right-click only selects bait and never moves items, even on items that are not
            // bait.
            if(right) { if(TackleStorage.IsBait(item)) SetBait(item.m_dropPrefab.name); return; }
            // Holding AltPlace moves one item; otherwise the whole stack moves.
            bool one=ZInput.GetButton("AltPlace");
            Tell(TackleStorage.Withdraw(Player.m_localPlayer.GetInventory(),bag,item,one?1:item.m_stack)?"Catch or bait moved to inventory.":"No room for that stack in your inventory.");
        }
        internal void CarriedClick(int slot)
        {
            // Here the slot indexes the current page's items, not a grid position; empty slots
            // past the end of the page are ignored.
            if(slot<0||slot>=_pageItems.Length) return; var item=_pageItems[slot]; bool one=ZInput.GetButton("AltPlace");
            Tell(TackleStorage.Deposit(Player.m_localPlayer.GetInventory(),_owner.OpenBag,item,one?1:item.m_stack)?"Stored in the tackle bag.":"That stack does not fit in this bag.");
        }
        private void SetBait(string name)
        {
            // The selection lives in the bag's own custom data under a fixed key, so it stays with
            // that bag item.
            var bag=_owner.OpenBag; if(name==null) bag.m_customData.Remove("BetterAngling.TackleBag.Bait"); else bag.m_customData["BetterAngling.TackleBag.Bait"]=name;
            // Changed is called on the player's inventory after the bag's data is edited.
            Player.m_localPlayer.GetInventory().Changed(); Tell(name==""?"Fishing now uses bait in your main inventory.":"Bag bait selection updated.");
        }
        private void StoreAll()
        {
            // The list is copied with ToArray first, because Deposit alters the inventory being
            // enumerated. The count covers only stacks that Deposit reported as stored.
            int stored=0; foreach(var item in Player.m_localPlayer.GetInventory().GetAllItems().Where(TackleStorage.Accepts).ToArray())
            if(TackleStorage.Deposit(Player.m_localPlayer.GetInventory(),_owner.OpenBag,item,item.m_stack)) stored++;
            Tell("Stored " + stored + " stacks. Anything that did not fit stays in your inventory.");
        }
        private void TakeAll()
        {
            // Readability is checked once here. Each entry's item is then looked up again at its
            // grid position after earlier withdrawals, and empty positions are skipped.
            var state=TackleStorage.Read(_owner.OpenBag); if(!state.Readable) return; int moved=0;
            foreach(var entry in state.Inventory.GetAllItems().ToArray())
            {
                var item=TackleStorage.Read(_owner.OpenBag).Inventory.GetItemAt(entry.m_gridPos.x,entry.m_gridPos.y);
                if(item!=null&&TackleStorage.Withdraw(Player.m_localPlayer.GetInventory(),_owner.OpenBag,item,item.m_stack)) moved++;
            }
            Tell("Took " + moved + " stacks. Anything that did not fit stays in the bag.");
        }
        internal void Refresh()
        {
            var bag=_owner.OpenBag; var player=Player.m_localPlayer; if(bag==null||player==null) return;
            var state=TackleStorage.Read(bag); int width=state.Inventory.GetWidth(), height=state.Inventory.GetHeight();
            bool worn=player.IsItemEquiped(bag);
            int bonus = TackleBagCatalog.Find(bag.m_dropPrefab.name).FishingBonus;
            // The wear button also shows the fishing bonus from the bag's catalog entry.
            _wear.GetComponentInChildren<Text>().text = (worn?"Remove bag":"Wear bag") + " (+" + bonus + " Fishing)";
            _title.text = Localization.instance.Localize(bag.m_shared.m_name).ToUpperInvariant();
            // Unreadable contents show "Contents locked", and the last step of Refresh puts
            // state.Error on the message line.
            _summary.text = state.Readable ? state.Inventory.NrOfItems()+" / "+(width*height)+" slots   •   "+TackleStorage.Weight(bag).ToString("0.0")+" weight" : "Contents locked";
            var bags=player.GetInventory().GetAllItems().Where(TackleStorage.IsBag).OrderBy(i=>i.m_gridPos.y).ThenBy(i=>i.m_gridPos.x).ToArray();
            // If the open bag is not in the list, IndexOf's -1 shows as "Bag 0 / n".
            _bagNumber.text="Bag "+(Array.IndexOf(bags,bag)+1)+" / "+bags.Length;
            bag.m_customData.TryGetValue("BetterAngling.TackleBag.Bait",out string selected);
            // This label mirrors the three states: a missing key means automatic, "" means main
            // inventory, and any other value is a prefab name shown as its localized item name,
            // falling back to the raw name if the prefab lookup fails.
            _bait.text = selected==null?"Bait: automatic from bag":selected==""?"Bait: main inventory":"Bait: " + Localization.instance.Localize(ObjectDB.instance.GetItemPrefab(selected)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name??selected);
            var allCarried=player.GetInventory().GetAllItems().Where(TackleStorage.Accepts).OrderBy(i=>i.m_gridPos.y).ThenBy(i=>i.m_gridPos.x).ToArray();
            // This is ceiling division: 25 items give (25+23)/24 = 2 pages, and zero items still
            // give 1. The clamp keeps _page valid after items leave the inventory.
            int pages=Math.Max(1,(allCarried.Length+23)/24); _page=Mathf.Clamp(_page,0,pages-1);
            _pageItems=allCarried.Skip(_page*24).Take(24).ToArray(); _pages.text="Page "+(_page+1)+" / "+pages;
            _previous.interactable=_page>0; _next.interactable=_page+1<pages;
            for(int i=0;i<24;i++) {
                bool visible=i<width*height;
                _stored[i].Element.gameObject.SetActive(visible);
                // The stored grid is re-centred for the bag's real width. With width 4, the
                // columns run from x = -395 to -155, and the rows wrap every 4 slots.
                _stored[i].Element.transform.GetComponent<RectTransform>().anchoredPosition=new Vector2(-275+(i%width-(width-1)*.5f)*80,158-i/width*80);
                var item = state.Readable && visible ? state.Inventory.GetItemAt(i%width,i/width) : null;
                // A stored item is highlighted when its prefab name equals the selected bait.
                _stored[i].Show(item,item!=null&&selected==item.m_dropPrefab.name, "Click to take stack. Shift-click to take one."+(TackleStorage.IsBait(item)?"\nRight-click to select this bait.":""));
                _carried[i].Show(i<_pageItems.Length?_pageItems[i]:null,false,"Click to store stack. Shift-click to store one.");
            }
            if(!state.Readable) _message.text=state.Error;
        }
    }
}
