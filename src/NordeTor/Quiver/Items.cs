/*
 * Turns a marked copy of a base-prefab item into a quiver whose three arrow stacks live in a
 * private one-row inventory, saved as base64 under the item's custom data. Each quiver item gets a
 * State from For, cached in weak tables keyed both by item and by inventory, so the add hook can
 * tell a quiver's inventory apart and refuse anything but arrows. The hooks for use, equip,
 * unequip and equipped checks route quivers to Enable or Disable and stored stacks to Select,
 * which equips a stack as the bow's ammo. Tick settles which quiver is active and publishes its
 * slots on the player's ZDO. EnsureRecipe builds the crafting recipe, and the craft hooks mark
 * each newly crafted item.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using EldeBex;
using HarmonyLib;
using UnityEngine;
using Carrier = EldeBex.Carrier.Items;

namespace NordeTor.Quiver {
internal static class Items {
 /// <summary>
 /// Per-item record: Valid is set only after a load passes every check, and Loading is true only
 /// while For is loading.
 /// </summary>
 internal sealed class State {
  internal ItemDrop.ItemData Item;
  internal Inventory Inventory;
  internal bool Valid, Loading;
  /// <summary>
  /// Earliest time For may rebuild a state whose load failed.
  /// </summary>
  internal DateTime RetryAfter;
  // Nothing is saved while invalid or still loading, so unreadable saved data is never replaced.
  internal void Save(){if(!Valid||Loading)return;var p=new ZPackage();Inventory.Save(p);Item.m_customData[Data]=p.GetBase64();}
 }
 static readonly ConditionalWeakTable<ItemDrop.ItemData,State> states=new ConditionalWeakTable<ItemDrop.ItemData,State>();
 /// <summary>
 /// Reverse map from a quiver's inventory to its state; For removes the old inventory's entry
 /// before registering a new one.
 /// </summary>
 static readonly ConditionalWeakTable<Inventory,State> inventories=new ConditionalWeakTable<Inventory,State>();
 /// <summary>
 /// One prefab key and one count key per slot, indexed by the slot's grid x.
 /// </summary>
 internal static readonly string[] NetSlots={"NordeTor.Quiver.Visible.v10","NordeTor.Quiver.Visible.v11","NordeTor.Quiver.Visible.v12"},
  NetCounts={"NordeTor.Quiver.Visible.v10Count","NordeTor.Quiver.Visible.v11Count","NordeTor.Quiver.Visible.v12Count"};
 internal const int Capacity=3;
 /// <summary>
 /// Marker's presence makes an item a quiver, and Wanted holds "1" while the player has it
 /// selected.
 /// </summary>
 internal const string Marker="NordeTor.Quiver.Item.v1",Wanted="NordeTor.Quiver.Equipped.v1",Data="NordeTor.Quiver.Inventory.v1",Net="NordeTor.Quiver.Visible.v1",
  Name="Quiver",Description="Equip from a backpack slot. Stores three stacks of arrows. Right-click a stored stack or use Alt+1-3 to load it as the bow's ammo. Picked-up arrows return here when there is room. Cannot be worn with the javelin carrier or lantern arm.";
 /// <summary>
 /// The quiver in use, or null; Enable and Tick keep at most one.
 /// </summary>
 internal static State Active;
 /// <summary>
 /// assigning stands the Equip hook down during AssignAmmo; db is the ObjectDB the recipe was added
 /// to.
 /// </summary>
 static Recipe recipe;static ObjectDB db;static GameObject cache;static bool assigning;
 /// <summary>
 /// -1 never matches a config value, so the first UpdateCosts after Dispose always writes.
 /// </summary>
 static int lastScraps=-1,lastHide=-1,lastWood=-1,lastStation=-1;
 internal static bool Is(ItemDrop.ItemData item)=>item?.m_customData!=null&&item.m_customData.ContainsKey(Marker);
 // The ammo type of a game prefab, looked up as ArcheryFeatures looks up BoltBone's.
 static string AmmoType(string prefab)=>ObjectDB.instance?ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_ammoType:null;
 /// <summary>
 /// Any ammo whose type differs from BoltBone's counts as an arrow; without an ObjectDB the
 /// comparison is against null.
 /// </summary>
 internal static bool Arrow(ItemDrop.ItemData item)=>item?.m_shared!=null&&item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Ammo&&item.m_shared.m_ammoType!=AmmoType("BoltBone");
 internal static bool ArrowType(string type)=>!string.IsNullOrEmpty(type)&&type==AmmoType("ArrowWood");
 internal static bool Owned(Inventory inv)=>inv!=null&&inventories.TryGetValue(inv,out _);
 /// <summary>
 /// Prefix on inventory adds: it passes through for other inventories and during a load; otherwise
 /// an ItemData or ItemDrop argument that is not an arrow sets the result to false and skips the
 /// add.
 /// </summary>
 internal static bool AllowAdd(Inventory __instance,object[] __args,ref bool __result){
  if(__instance==null||!inventories.TryGetValue(__instance,out var state)||state.Loading)return true;
  foreach(object arg in __args){var item=arg as ItemDrop.ItemData??(arg as GameObject)?.GetComponent<ItemDrop>()?.m_itemData;if(item!=null&&!Arrow(item)){__result=false;return false;}}
  return true;
 }
 internal static bool Selected(ItemDrop.ItemData item)=>Is(item)&&item.m_customData.TryGetValue(Wanted,out var v)&&v=="1";
 /// <summary>
 /// Only the local, living player's own item in a backpack slot can be enabled.
 /// </summary>
 static bool Eligible(Player p,ItemDrop.ItemData item)=>p&&p==Player.m_localPlayer&&!p.IsDead()&&p.GetInventory().ContainsItem(item)&&BackpackBridge.IsBackpackSlot(p,item);
 /// <summary>
 /// Example: a load fails at time t; calls before t+5 s get the same invalid state, and later calls
 /// build a fresh inventory and try again.
 /// </summary>
 internal static State For(ItemDrop.ItemData item){
  // A failed load is retried at most every five seconds; Loading lets restored items in unchecked and blocks Save.
  if(states.TryGetValue(item,out var state)){if(state.Valid||state.Loading||DateTime.UtcNow<state.RetryAfter)return state;inventories.Remove(state.Inventory);}else{state=new State{Item=item};states.Add(item,state);}
  // The new inventory is registered with Loading set before the load, so AllowAdd lets restored
  // items through.
  state.Inventory=new Inventory(Name,null,Capacity,1);inventories.Add(state.Inventory,state);state.Loading=true;state.Valid=false;state.RetryAfter=DateTime.UtcNow.AddSeconds(5);
  // Stacks load into a separate inventory first, so a partial load never reaches state.Inventory.
  try{var restored=new Inventory("Quiver restore",null,Capacity,1);
  // The saved data must be format 110 with at most Capacity stacks, and every stack must load, so a missing arrow prefab fails the load.
  if(item.m_customData.TryGetValue(Data,out var encoded)&&!string.IsNullOrEmpty(encoded)){var bytes=Convert.FromBase64String(encoded);if(bytes.Length<6||BitConverter.ToInt32(bytes,0)!=110)throw new InvalidOperationException("Unsupported saved quiver format.");int saved=BitConverter.ToUInt16(bytes,4);if(saved>Capacity)throw new InvalidOperationException("Too many saved quiver stacks.");restored.Load(new ZPackage(encoded));if(restored.GetAllItems().Count!=saved)throw new InvalidOperationException("One or more stored arrow prefabs are unavailable.");}
  // Each stack must be an arrow with at least one item, sit in row 0 within the three columns, and
  // hold a column no other stack holds.
  var slots=new HashSet<int>();foreach(var restoredItem in restored.GetAllItems())if(!Arrow(restoredItem)||restoredItem.m_stack<1||restoredItem.m_gridPos.y!=0||restoredItem.m_gridPos.x<0||restoredItem.m_gridPos.x>=Capacity||!slots.Add(restoredItem.m_gridPos.x))throw new InvalidOperationException("Invalid quiver contents; original saved data retained.");
  // Cleared so no stored stack starts out as equipped ammo; the list is filled directly instead of
  // through AddItem.
  foreach(var restoredItem in restored.GetAllItems()){restoredItem.m_equipped=false;state.Inventory.GetAllItems().Add(restoredItem);}
  // After a failure Valid stays false, the inventory stays empty and Data is left as it was;
  // finally clears Loading either way.
  Changed(state.Inventory);state.Valid=true;}catch(Exception ex){Plugin.Instance?.Warn("Quiver inventory could not load; saved contents will not be overwritten. Will retry. "+ex);}finally{state.Loading=false;}
  var captured=state;
  // The change handler is attached only after a successful load, so the load itself writes nothing back.
  if(state.Valid)state.Inventory.m_onChanged+=()=>{captured.Save();var p=Player.m_localPlayer;if(p&&p.GetInventory().ContainsItem(captured.Item))Changed(p.GetInventory());};
  return state;
 }
 internal static void Changed(Inventory inventory){InventoryRefresh.Notify(inventory);}
 /// <summary>
 /// Skips non-quivers and items already carrying the quiver's name and description.
 /// </summary>
 internal static void Decorate(ItemDrop.ItemData item){
  if(!Is(item)||item.m_shared==null||item.m_shared.m_name==Name&&item.m_shared.m_description==Description)return;
  // SharedData is shared by every item of the base prefab, so it is cloned before renaming.
  item.m_shared=(ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(item.m_shared,null);
  // Makes the quiver a single, non-stacking material of weight 1.5, without durability or equip
  // effect.
  var shared=item.m_shared;shared.m_name=Name;shared.m_description=Description;shared.m_icons=new[]{Model.Icon()};shared.m_itemType=ItemDrop.ItemData.ItemType.Material;shared.m_questItem=false;shared.m_equipStatusEffect=null;shared.m_useDurability=false;shared.m_maxStackSize=1;shared.m_maxQuality=1;shared.m_weight=1.5f;
 }
 /// <summary>
 /// A new quiver starts out deselected.
 /// </summary>
 static void Mark(ItemDrop.ItemData item){item.m_customData[Marker]="1";item.m_customData[Wanted]="0";Decorate(item);}
 /// <summary>
 /// Saves and unloads the active quiver, then deselects every quiver in the local inventory.
 /// </summary>
 internal static void Disable(){if(Active!=null){Active.Save();ClearAmmo(Active);Active.Item.m_equipped=false;Active.Item.m_customData[Wanted]="0";Active=null;}var p=Player.m_localPlayer;if(p)foreach(var item in p.GetInventory().GetAllItems())if(Is(item)){item.m_customData[Wanted]="0";item.m_equipped=false;}}
 /// <summary>
 /// Leaves the selection unchanged when the item is not eligible or its data cannot load.
 /// </summary>
 static void Enable(Player p,ItemDrop.ItemData item){
  if(!Eligible(p,item)){p?.Message(MessageHud.MessageType.Center,"Move the quiver into a backpack slot first.");return;}
  var state=For(item);if(!state.Valid){p.Message(MessageHud.MessageType.Center,"Quiver saved data could not be loaded; check the log.");return;}
  // The carrier, any other quiver and the lantern arm are turned off first, so at most one is in use.
  Carrier.Disable();Disable();Carrier.ClearArm(p);item.m_customData[Wanted]="1";Active=state;item.m_equipped=true;Tick();
 }
 /// <summary>
 /// Prefix on use: returning false skips the game's own handling. Using a backpack-slot lantern arm
 /// that is not yet selected turns the quiver off, using a quiver toggles it, and using a stored
 /// stack loads it as ammo.
 /// </summary>
 internal static bool Use(Humanoid __instance,ItemDrop.ItemData item){
  if(!(__instance is Player p)||p!=Player.m_localPlayer)return true;
  if(Carrier.Arm(item)){if(!Carrier.ArmSelected(item)&&BackpackBridge.IsBackpackSlot(p,item))Disable();return true;}
  if(Is(item)){if(Selected(item))Disable();else Enable(p,item);return false;}
  if(Active!=null&&Active.Inventory.ContainsItem(item)){Select(item.m_gridPos.x);return false;}
  return true;
 }
 /// <summary>
 /// __result reports whether the quiver became active or the stored stack became the ammo.
 /// </summary>
 internal static bool Equip(Humanoid __instance,ItemDrop.ItemData item,ref bool __result){
  if(assigning||!(__instance is Player p)||p!=Player.m_localPlayer)return true;
  if(Carrier.Arm(item)){if(BackpackBridge.IsBackpackSlot(p,item))Disable();return true;}
  if(Is(item)){Enable(p,item);__result=Active!=null&&Active.Item==item;return false;}
  if(Active!=null&&Active.Inventory.ContainsItem(item)){Select(item.m_gridPos.x);__result=p.GetAmmoItem()==item;return false;}
  return true;
 }
 /// <summary>
 /// A quiver that is not the active one is only deselected.
 /// </summary>
 internal static bool Unequip(Humanoid __instance,ItemDrop.ItemData item){if(__instance!=Player.m_localPlayer)return true;if(Is(item)){if(Active?.Item==item)Disable();else{item.m_customData[Wanted]="0";item.m_equipped=false;}return false;}return true;}
 /// <summary>
 /// Only the local player's active quiver reports itself as equipped.
 /// </summary>
 internal static void IsEquipped(Humanoid __instance,ItemDrop.ItemData item,ref bool __result){if(Is(item))__result=__instance==Player.m_localPlayer&&Active?.Item==item;}
 // Unlike the carrier's spears, arrows stay in the quiver: the slot's stack becomes the bow's ammo.
 internal static void Select(int slot){var p=Player.m_localPlayer;var item=Active?.Inventory.GetItemAt(slot,0);if(p&&Arrow(item))AssignAmmo(p,item);}
 // EquipItem runs with the Equip hook stood down, since that hook routes quiver items back to Select.
 internal static void AssignAmmo(Humanoid character,ItemDrop.ItemData item){
  // The previous ammo is unequipped first; an item already equipped as ammo needs nothing.
  var old=character.GetAmmoItem();if(old==item&&item.m_equipped)return;if(old!=null&&old!=item)character.UnequipItem(old,false);
  assigning=true;try{character.EquipItem(item,false);}finally{assigning=false;}
 }
 // Turning the quiver off leaves no ammo equipped from it.
 static void ClearAmmo(State state){var p=Player.m_localPlayer;if(!p)return;foreach(var item in state.Inventory.GetAllItems())if(item.m_equipped||p.GetAmmoItem()==item){p.UnequipItem(item,false);item.m_equipped=false;}}
 /// <summary>
 /// 48 is KeyCode.Alpha0, so hotbar index 1 matches a shortcut whose main key is Alpha1; a pressed
 /// match skips the hotbar use.
 /// </summary>
 internal static bool Hotbar(Player __instance,int __0){if(__instance!=Player.m_localPlayer||Active==null||!Plugin.Instance||ArcheryFeatures.BetterArcheryLoaded)return true;foreach(ConfigEntry<KeyboardShortcut> k in Plugin.Instance.Keys)if((int)k.Value.MainKey==48+__0&&k.Value.IsPressed())return false;return true;}
 /// <summary>
 /// With no local player, the active quiver is saved and dropped.
 /// </summary>
 internal static void Tick(){
  var p=Player.m_localPlayer;if(!p){if(Active!=null){Active.Save();Active=null;}return;}
  State active=null;bool armSelected=p.GetInventory().GetAllItems().Exists(each=>Carrier.ArmSelected(each)&&BackpackBridge.IsBackpackSlot(p,each));
  // Only the first quiver that is selected, eligible and loaded becomes active; none while a backpack-slot lantern arm is selected.
  foreach(var item in p.GetInventory().GetAllItems())if(Is(item)){Decorate(item);bool selected=active==null&&!armSelected&&Selected(item)&&Eligible(p,item)&&For(item).Valid;item.m_equipped=selected;if(selected)active=For(item);}
  // On a switch, the outgoing quiver is saved and its ammo unequipped.
  if(Active!=active){if(Active!=null){Active.Save();ClearAmmo(Active);}Active=active;}
  // Only the owner of the player's ZDO publishes, and each value is written only when it differs.
  var view=p.GetComponent<ZNetView>();var zdo=view?view.GetZDO():null;
  if(view&&view.IsOwner()&&zdo!=null){bool shown=Active!=null;if(zdo.GetBool(Net)!=shown)zdo.Set(Net,shown);
  // Each slot is written only when it differs; an empty slot publishes an empty prefab and count 0.
  for(int i=0;i<Capacity;i++){var item=Active?.Inventory.GetItemAt(i,0);string prefab=item?.m_dropPrefab?item.m_dropPrefab.name:"";int count=item==null?0:Math.Min(3,item.m_stack);if(zdo.GetString(NetSlots[i])!=prefab)zdo.Set(NetSlots[i],prefab);if(zdo.GetInt(NetCounts[i])!=count)zdo.Set(NetCounts[i],count);}
  }
 }
 internal static void Flush(){Active?.Save();}
 /// <summary>
 /// On the local player's death, the quiver's contents are saved before its ammo is unequipped.
 /// </summary>
 internal static void Death(Player __instance){if(__instance==Player.m_localPlayer){Flush();if(Active!=null)ClearAmmo(Active);}}
 /// <summary>
 /// Every quiver in a freshly loaded inventory gets the quiver's shared data again.
 /// </summary>
 internal static void Loaded(Inventory __instance){foreach(var item in __instance.GetAllItems())Decorate(item);}
 // The weight includes every stored stack; a quiver that failed to load adds nothing.
 internal static void Weight(ItemDrop.ItemData __instance,ref float __result){if(!Is(__instance))return;var state=For(__instance);if(!state.Valid)return;foreach(var item in state.Inventory.GetAllItems())__result+=item.GetWeight();}
 /// <summary>
 /// Needs both ObjectDB and ZNetScene; with the same database and a live recipe, only the costs are
 /// refreshed.
 /// </summary>
 internal static void EnsureRecipe(){
  var odb=ObjectDB.instance;if(!odb||!ZNetScene.instance)return;
  if(db==odb&&recipe){UpdateCosts();return;}
  var service=odb.GetItemPrefab("Wishbone");var station=ZNetScene.instance.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
  // Every prefab the recipe names must exist before anything is built.
  if(!service||!station||!odb.GetItemPrefab("LeatherScraps")||!odb.GetItemPrefab("DeerHide")||!odb.GetItemPrefab("FineWood"))return;
  // Removes any recipe left in an earlier database before taking the new one.
  Dispose();db=odb;
  cache=new GameObject("QuiverRecipeCache");cache.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(cache);
  // The crafted item is a hidden copy of the base prefab whose item data is marked, so the recipe yields a quiver.
  var item=new GameObject("Wishbone");item.SetActive(false);item.transform.SetParent(cache.transform,false);
  // The crafted item's drop prefab is the base prefab, which is how AfterCraft recognises new
  // quivers by prefab name.
  var drop=item.AddComponent<ItemDrop>();drop.m_itemData=service.GetComponent<ItemDrop>().m_itemData.Clone();drop.m_itemData.m_dropPrefab=service;drop.m_itemData.m_customData=new Dictionary<string,string>();Mark(drop.m_itemData);
  recipe=ScriptableObject.CreateInstance<Recipe>();recipe.name="Recipe_NordeTor_Quiver";recipe.m_item=drop;recipe.m_amount=1;recipe.m_enabled=true;recipe.m_craftingStation=recipe.m_repairStation=station;UpdateCosts();
  // The known-recipe list is refreshed through reflection so the local player sees the recipe at
  // once.
  db.m_recipes.Add(recipe);var player=Player.m_localPlayer;if(player)AccessTools.Method(typeof(Player),"UpdateKnownRecipesList").Invoke(player,null);
 }
 /// <summary>
 /// Rebuilds the requirements only when a configured cost or station level has changed.
 /// </summary>
 static void UpdateCosts(){var plugin=Plugin.Instance;int scraps=plugin.Scraps.Value,hide=plugin.Hide.Value,wood=plugin.Wood.Value,level=plugin.StationLevel.Value;if(scraps==lastScraps&&hide==lastHide&&wood==lastWood&&level==lastStation)return;recipe.m_minStationLevel=level;recipe.m_resources=new[]{Cost("LeatherScraps",scraps),Cost("DeerHide",hide),Cost("FineWood",wood)};lastScraps=scraps;lastHide=hide;lastWood=wood;lastStation=level;}
 /// <summary>
 /// Relies on EnsureRecipe having checked that the named prefab exists.
 /// </summary>
 static Piece.Requirement Cost(string name,int amount){return new Piece.Requirement{m_resItem=db.GetItemPrefab(name).GetComponent<ItemDrop>(),m_amount=amount};}
 // Only new base-prefab items made by this recipe are marked.
 internal static void BeforeCraft(InventoryGui __instance,Player player,out HashSet<ItemDrop.ItemData> __state){__state=recipe&&AccessTools.Field(typeof(InventoryGui),"m_craftRecipe").GetValue(__instance)==recipe&&player?new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()):null;}
 /// <summary>
 /// Marks items absent from the snapshot taken before the craft whose drop prefab is the base
 /// prefab.
 /// </summary>
 internal static void AfterCraft(Player player,HashSet<ItemDrop.ItemData> __state){if(!player||__state==null)return;foreach(var item in player.GetInventory().GetAllItems())if(!__state.Contains(item)&&item.m_dropPrefab&&item.m_dropPrefab.name=="Wishbone")Mark(item);Changed(player.GetInventory());}
 /// <summary>
 /// Resetting the last costs to -1 makes the next recipe write its costs again.
 /// </summary>
 internal static void Dispose(){if(db&&recipe)db.m_recipes.Remove(recipe);if(recipe)UnityEngine.Object.Destroy(recipe);if(cache)UnityEngine.Object.Destroy(cache);recipe=null;cache=null;db=null;lastScraps=lastHide=lastWood=lastStation=-1;}
}
}
