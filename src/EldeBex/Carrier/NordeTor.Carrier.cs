/*
 * Turns a marked crafted item into a three-slot spear holder for the local player. Each marked
 * item gets a State whose private one-row Inventory is restored from, and saved back to, Base64
 * text in the item's custom data. For builds that state lazily and caches it in weak tables. Tick
 * picks at most one Active carrier, keeps the equipped flags in line and mirrors the slot contents
 * into the player's network object. The static handlers use Harmony's parameter conventions to
 * redirect use, equip, add, weight and hotbar calls for carriers and stored spears, while
 * EnsureRecipe and the craft hooks add the recipe and mark each crafted result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using NordeTor.Quiver;
using UnityEngine;

namespace EldeBex.Carrier {
internal static class Items {
 /// <summary>
 /// Per-carrier load state. Valid becomes true only after a full restore, and Loading is true while
 /// For fills Inventory. Save writes nothing in either case, so stored data that failed to load is
 /// never replaced by an empty inventory.
 /// </summary>
 internal sealed class State {
  internal ItemDrop.ItemData Item;
  internal Inventory Inventory;
  internal ItemDrop.ItemData LegacyFourth;
  internal bool Valid, Loading;
  internal DateTime RetryAfter;
  internal void Save(){
   if(!Valid || Loading)return;var p=new ZPackage();
   // A stack that did not fit the three slots is saved through a temporary four-wide inventory so
   // the stored text still holds it; three stored stacks plus LegacyFourth save as four items.
   if(LegacyFourth==null)Inventory.Save(p);else{var temp=new Inventory("Javelin carrier upgrade recovery",null,4,1);temp.GetAllItems().AddRange(Inventory.GetAllItems());temp.GetAllItems().Add(LegacyFourth);temp.Save(p);}
   Item.m_customData[Data]=p.GetBase64();
  }
 }
 /// <summary>
 /// Maps each carrier item to its State, so repeated For calls reuse one inventory; entries
 /// disappear once the item is collected.
 /// </summary>
 static readonly ConditionalWeakTable<ItemDrop.ItemData,State> states=new ConditionalWeakTable<ItemDrop.ItemData,State>();
 /// <summary>
 /// Reverse map from a carrier's inventory to its State, used by Owned and AllowAdd to recognise
 /// carrier inventories.
 /// </summary>
 static readonly ConditionalWeakTable<Inventory,State> inventories=new ConditionalWeakTable<Inventory,State>();
 /// <summary>
 /// Per-slot network keys indexed 0 to Capacity-1; Tick writes each slot's prefab name, count,
 /// quality and variant under them.
 /// </summary>
 internal static readonly string[] NetSlots={"EldeBex.Carrier.Visible.v10","EldeBex.Carrier.Visible.v11","EldeBex.Carrier.Visible.v12"},
  NetCounts={"EldeBex.Carrier.Visible.v10Count","EldeBex.Carrier.Visible.v11Count","EldeBex.Carrier.Visible.v12Count"},
  NetQuality={"EldeBex.Carrier.Visible.v10Q","EldeBex.Carrier.Visible.v11Q","EldeBex.Carrier.Visible.v12Q"},
  NetVariant={"EldeBex.Carrier.Visible.v10V","EldeBex.Carrier.Visible.v11V","EldeBex.Carrier.Visible.v12V"};
 internal const int Capacity=3;
 /// <summary>
 /// Marker identifies a carrier item, Wanted is "1" while the player has chosen to wear it, Data
 /// holds the saved inventory and Net flags whether a carrier is shown.
 /// </summary>
 internal const string Marker="EldeBex.Carrier.Item.v1",Wanted="EldeBex.Carrier.Equipped.v1",Data="EldeBex.Carrier.Inventory.v1",Net="EldeBex.Carrier.Visible.v1";
 internal static State Active;
 static Recipe recipe;static ObjectDB db;static GameObject cache;
 /// <summary>
 /// Cost values last applied by UpdateCosts; -1 forces the first update and is restored by Dispose.
 /// </summary>
 static int lastScraps=-1,lastHide=-1,lastWood=-1,lastStation=-1;
 internal static bool Is(ItemDrop.ItemData item)=>item?.m_customData!=null&&item.m_customData.ContainsKey(Marker);
 internal static bool Spear(ItemDrop.ItemData item)=>item?.m_shared!=null&&item.m_shared.m_skillType==Skills.SkillType.Spears&&item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.OneHandedWeapon;
 internal static bool Owned(Inventory inv)=>inv!=null&&inventories.TryGetValue(inv,out _);
 /// <summary>
 /// Prefix for adds to a carrier inventory. An argument that is an item, or a GameObject with an
 /// ItemDrop, that is not a one-handed spear sets the result to false and skips the original. Adds
 /// made during a restore pass because Loading is set.
 /// </summary>
 internal static bool AllowAdd(Inventory __instance,object[] __args,ref bool __result){
  if(__instance==null||!inventories.TryGetValue(__instance,out var state)||state.Loading)return true;
  foreach(object arg in __args){var item=arg as ItemDrop.ItemData??(arg as GameObject)?.GetComponent<ItemDrop>()?.m_itemData;if(item!=null&&!Spear(item)){__result=false;return false;}}
  return true;
 }
 internal static bool Selected(ItemDrop.ItemData item)=>Is(item)&&item.m_customData.TryGetValue(Wanted,out var v)&&v=="1";
 /// <summary>
 /// True only for the living local player when the item is in their inventory and BackpackBridge
 /// reports it in a backpack slot.
 /// </summary>
 static bool Eligible(Player p,ItemDrop.ItemData item)=>p&&p==Player.m_localPlayer&&!p.IsDead()&&p.GetInventory().ContainsItem(item)&&BackpackBridge.IsBackpackSlot(p,item);
 internal static State For(ItemDrop.ItemData item){
  // A cached state is returned if it loaded, is loading, or failed less than five seconds ago.
  // Otherwise the old inventory's mapping is dropped and loading is tried again; a load that
  // failed at time T is retried on the first call after T+5s.
  if(states.TryGetValue(item,out var state)){if(state.Valid||state.Loading||DateTime.UtcNow<state.RetryAfter)return state;inventories.Remove(state.Inventory);}else{state=new State{Item=item};states.Add(item,state);}
  state.Inventory=new Inventory("Javelin carrier",null,Capacity,1);state.LegacyFourth=null;inventories.Add(state.Inventory,state);state.Loading=true;state.Valid=false;state.RetryAfter=DateTime.UtcNow.AddSeconds(5);
  // One column wider than Capacity, so a stack saved in column 3 can still be read.
  try{var restored=new Inventory("Javelin carrier restore",null,Capacity+1,1);
  // Before Load, the bytes must number at least 6, start with the Int32 110 and hold a UInt16
  // stack count of at most 4 at offset 4. If Load yields fewer items than that count, the load
  // aborts.
  if(item.m_customData.TryGetValue(Data,out var encoded)&&!string.IsNullOrEmpty(encoded)){var bytes=Convert.FromBase64String(encoded);if(bytes.Length<6||BitConverter.ToInt32(bytes,0)!=110)throw new InvalidOperationException("Unsupported saved carrier format.");int saved=BitConverter.ToUInt16(bytes,4);if(saved>Capacity+1)throw new InvalidOperationException("Too many saved carrier stacks.");restored.Load(new ZPackage(encoded));if(restored.GetAllItems().Count!=saved)throw new InvalidOperationException("One or more stored spear prefabs are unavailable.");}
  // Each stack must be a spear with a stack of at least 1, lie in row 0 at a column from 0 to 3,
  // and use its column only once. Any breach throws, so Valid stays false and Save leaves the
  // stored text alone.
  var slots=new HashSet<int>();foreach(var restoredItem in restored.GetAllItems())if(!Spear(restoredItem)||restoredItem.m_stack<1||restoredItem.m_gridPos.y!=0||restoredItem.m_gridPos.x<0||restoredItem.m_gridPos.x>=Capacity+1||!slots.Add(restoredItem.m_gridPos.x))throw new InvalidOperationException("Invalid carrier contents; original saved data retained.");
  foreach(var restoredItem in restored.GetAllItems())restoredItem.m_equipped=false;PartitionRestored(restored.GetAllItems(),state);
  Changed(state.Inventory);state.Valid=true;}catch(Exception ex){Plugin.Instance?.Warn("Javelin carrier inventory could not load; saved contents will not be overwritten. Will retry. "+ex);}finally{state.Loading=false;}
  var captured=state;
  // The change handler is attached only after a successful load. Each later change saves the
  // carrier and, while the player still carries it, refreshes the player's inventory.
  if(state.Valid)state.Inventory.m_onChanged+=()=>{captured.Save();var p=Player.m_localPlayer;if(p&&p.GetInventory().ContainsItem(captured.Item))Changed(p.GetInventory());};
  return state;
 }
 /// <summary>
 /// Stacks in columns 0-2 go straight in. A column-3 stack moves to the first free column, or
 /// becomes LegacyFourth if none is free. Stacks at 0 and 3 end at 0 and 1; stacks at 0, 1, 2 and 3
 /// leave the column-3 stack as LegacyFourth.
 /// </summary>
 internal static void PartitionRestored(List<ItemDrop.ItemData> restored,State state){
  foreach(var item in restored)if(item.m_gridPos.x<Capacity)state.Inventory.GetAllItems().Add(item);
  foreach(var item in restored)if(item.m_gridPos.x>=Capacity){int free=-1;for(int i=0;i<Capacity;i++)if(state.Inventory.GetItemAt(i,0)==null){free=i;break;}if(free>=0){item.m_gridPos=new Vector2i(free,0);state.Inventory.GetAllItems().Add(item);}else state.LegacyFourth=item;}
 }
 internal static void Changed(Inventory inventory){InventoryRefresh.Notify(inventory);}
 /// <summary>
 /// Gives the carrier its own shallow copy of the shared data, so renaming it and turning it into a
 /// single-stack material does not change every item that shares the original data. The early
 /// return skips recloning once the name and description already match.
 /// </summary>
 internal static void Decorate(ItemDrop.ItemData item){
  if(!Is(item)||item.m_shared==null)return;
  if(item.m_shared.m_name=="Javelin carrier"&&item.m_shared.m_description=="Equip from a backpack slot. Stores three spears. Right-click a stored spear or use Alt+1-3 to equip it. Picked-up spears return here when there is room. Cannot be worn with the quiver or lantern arm.")return;
  item.m_shared=(ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(item.m_shared,null);
  var shared=item.m_shared;shared.m_name="Javelin carrier";shared.m_description="Equip from a backpack slot. Stores three spears. Right-click a stored spear or use Alt+1-3 to equip it. Picked-up spears return here when there is room. Cannot be worn with the quiver or lantern arm.";shared.m_icons=new[]{Model.Icon()};shared.m_itemType=ItemDrop.ItemData.ItemType.Material;shared.m_questItem=false;shared.m_equipStatusEffect=null;shared.m_useDurability=false;shared.m_maxStackSize=1;shared.m_maxQuality=1;shared.m_weight=2.5f;
 }
 static void Mark(ItemDrop.ItemData item){item.m_customData[Marker]="1";item.m_customData[Wanted]="0";Decorate(item);}
 /// <summary>
 /// Recognises a lantern-arm item by a custom-data key that contains both "LanternArm" and "Item",
 /// ignoring case, or by its shared name.
 /// </summary>
 internal static bool Arm(ItemDrop.ItemData item){if(item==null)return false;foreach(var key in item.m_customData.Keys)if(key.IndexOf("LanternArm",StringComparison.OrdinalIgnoreCase)>=0&&key.IndexOf("Item",StringComparison.OrdinalIgnoreCase)>=0)return true;return item.m_shared.m_name=="NordeTor Lantern Arm";}
 /// <summary>
 /// Selected if any key containing "Equipped" holds "1"; otherwise it falls back to the item's
 /// equipped flag.
 /// </summary>
 internal static bool ArmSelected(ItemDrop.ItemData item){if(!Arm(item))return false;foreach(var e in item.m_customData)if(e.Key.IndexOf("Equipped",StringComparison.OrdinalIgnoreCase)>=0&&e.Value=="1")return true;return item.m_equipped;}
 internal static void ClearArm(Player p){
  // The keys are copied to a list first because the dictionary is written inside the loop.
  foreach(var item in p.GetInventory().GetAllItems())if(Arm(item)){p.UnequipItem(item,false);foreach(string key in new List<string>(item.m_customData.Keys))if(key.IndexOf("Equipped",StringComparison.OrdinalIgnoreCase)>=0)item.m_customData[key]="0";item.m_equipped=false;}
 }
 /// <summary>
 /// Saves and releases the active carrier, then clears Wanted and the equipped flag on every
 /// carrier the local player holds.
 /// </summary>
 internal static void Disable(){if(Active!=null){Active.Save();ClearAmmo(Active);Active.Item.m_equipped=false;Active.Item.m_customData[Wanted]="0";Active=null;}var p=Player.m_localPlayer;if(p)foreach(var item in p.GetInventory().GetAllItems())if(Is(item)){item.m_customData[Wanted]="0";item.m_equipped=false;}}
 static void Enable(Player p,ItemDrop.ItemData item){
  if(!Eligible(p,item)){p?.Message(MessageHud.MessageType.Center,"Move the carrier into a backpack slot first.");return;}
  var state=For(item);if(!state.Valid){p.Message(MessageHud.MessageType.Center,"Javelin carrier saved data could not be loaded; check the log.");return;}
  // The quiver, any other carrier and the lantern arm are switched off before this carrier is
  // marked wanted; Tick then confirms it as Active.
  NordeTor.Quiver.Items.Disable();Disable();ClearArm(p);item.m_customData[Wanted]="1";Active=state;item.m_equipped=true;Tick();
 }
 /// <summary>
 /// Returning false skips the original use. Using an unselected lantern arm in a backpack slot
 /// turns the carrier off, using a carrier toggles it, and using a stored spear draws it.
 /// </summary>
 internal static bool Use(Humanoid __instance,ItemDrop.ItemData item){
  if(!(__instance is Player p)||p!=Player.m_localPlayer)return true;
  if(Arm(item)){if(!ArmSelected(item)&&BackpackBridge.IsBackpackSlot(p,item))Disable();return true;}
  if(Is(item)){if(Selected(item))Disable();else Enable(p,item);return false;}
  if(Active!=null&&Active.Inventory.ContainsItem(item)){Select(item.m_gridPos.x);return false;}
  return true;
 }
 internal static bool Equip(Humanoid __instance,ItemDrop.ItemData item,ref bool __result){
  if(!(__instance is Player p)||p!=Player.m_localPlayer)return true;
  if(Arm(item)){if(BackpackBridge.IsBackpackSlot(p,item))Disable();return true;}
  // Reports success only if Enable actually made this item Active.
  if(Is(item)){Enable(p,item);__result=Active!=null&&Active.Item==item;return false;}
  if(Active!=null&&Active.Inventory.ContainsItem(item)){Select(item.m_gridPos.x);__result=true;return false;}
  return true;
 }
 /// <summary>
 /// Unequipping the active carrier disables it fully; an inactive carrier only has its flags
 /// cleared.
 /// </summary>
 internal static bool Unequip(Humanoid __instance,ItemDrop.ItemData item){if(__instance!=Player.m_localPlayer)return true;if(Is(item)){if(Active?.Item==item)Disable();else{item.m_customData[Wanted]="0";item.m_equipped=false;}return false;}return true;}
 /// <summary>
 /// Postfix: a carrier counts as equipped only for the local player, and only while it is the
 /// Active one.
 /// </summary>
 internal static void IsEquipped(Humanoid __instance,ItemDrop.ItemData item,ref bool __result){if(Is(item))__result=__instance==Player.m_localPlayer&&Active?.Item==item;}
 /// <summary>
 /// Draws the stack in the given Active slot. A free place for one item is required, and the
 /// carrier is saved after the move.
 /// </summary>
 internal static void Select(int slot){
  var p=Player.m_localPlayer;var item=Active?.Inventory.GetItemAt(slot,0);if(!p||item==null)return;
  if(p.InAttack()||p.IsDrawingBow()){p.Message(MessageHud.MessageType.Center,"Finish the current attack first.");return;}
  Inventory inv=p.GetInventory();
  if(!inv.CanAddItem(item,1))p.Message(MessageHud.MessageType.Center,"Free one player inventory slot to draw a spear.");
  else{inv.MoveItemToThis(Active.Inventory,item);if(inv.ContainsItem(item))p.EquipItem(item,false);Active.Save();}
 }
 /// <summary>
 /// Moves the overflow stack into the player's inventory, whole, when there is room. It is cleared
 /// and saved only after AddItem succeeds.
 /// </summary>
 static void ReturnLegacyFourth(Player p,State state){
  var item=state.LegacyFourth;if(item==null||!state.Valid||p.IsDead()||p.IsTeleporting())return;
  var inventory=p.GetInventory();
  if(!inventory.CanAddItem(item,item.m_stack))return;
  if(inventory.AddItem(item)){state.LegacyFourth=null;state.Save();Changed(inventory);}
 }
 /// <summary>
 /// While a carrier is active, the hotbar call for index __0 is skipped when a configured shortcut
 /// whose main key code is 48+__0 is held; index 1 matches code 49, Unity's KeyCode.Alpha1.
 /// </summary>
 internal static bool Hotbar(Player __instance,int __0){if(__instance!=Player.m_localPlayer||Active==null||!Plugin.Instance)return true;foreach(ConfigEntry<KeyboardShortcut> k in Plugin.Instance.Keys)if((int)k.Value.MainKey==48+__0&&k.Value.IsPressed())return false;return true;}
 static void ClearAmmo(State state){}
 /// <summary>
 /// With no local player, the active carrier is saved and dropped.
 /// </summary>
 internal static void Tick(){
  var p=Player.m_localPlayer;if(!p){if(Active!=null){Active.Save();Active=null;}return;}
  // An active quiver, or a selected lantern arm in a backpack slot, keeps any carrier from
  // becoming active.
  State active=null;bool armSelected=NordeTor.Quiver.Items.Active!=null;
  foreach(var each in p.GetInventory().GetAllItems())if(ArmSelected(each)&&BackpackBridge.IsBackpackSlot(p,each))armSelected=true;
  // Only the first carrier that is selected, eligible and loaded becomes active; every other
  // carrier has its equipped flag cleared.
  foreach(var item in p.GetInventory().GetAllItems())if(Is(item)){Decorate(item);bool selected=active==null&&!armSelected&&Selected(item)&&Eligible(p,item)&&For(item).Valid;item.m_equipped=selected;if(selected)active=For(item);}
  // The outgoing carrier is saved when the active one changes.
  if(Active!=active){if(Active!=null){Active.Save();ClearAmmo(Active);}Active=active;}
  var view=p.GetComponent<ZNetView>();var zdo=view?view.GetZDO():null;
  // Only the network object's owner writes, and each key is set only when its value differs.
  // Counts are capped at 3, so a stack of 10 shows 3. An empty slot writes "", 0, quality 1 and
  // variant 0.
  if(view&&view.IsOwner()&&zdo!=null){bool useAlt=Active!=null;if(zdo.GetBool(Net)!=useAlt)zdo.Set(Net,useAlt);
  for(int i=0;i<Capacity;i++){var item=Active?.Inventory.GetItemAt(i,0);string prefab=item?.m_dropPrefab?item.m_dropPrefab.name:"";int count=item==null?0:Math.Min(3,item.m_stack);if(zdo.GetString(NetSlots[i])!=prefab)zdo.Set(NetSlots[i],prefab);if(zdo.GetInt(NetCounts[i])!=count)zdo.Set(NetCounts[i],count);int quality=item!=null?item.m_quality:1,variant=item!=null?item.m_variant:0;if(zdo.GetInt(NetQuality[i],1)!=quality)zdo.Set(NetQuality[i],quality);if(zdo.GetInt(NetVariant[i])!=variant)zdo.Set(NetVariant[i],variant);}
  // The v13 keys are held at empty and zero.
  if(zdo.GetString("EldeBex.Carrier.Visible.v13")!="")zdo.Set("EldeBex.Carrier.Visible.v13","");if(zdo.GetInt("EldeBex.Carrier.Visible.v13Count")!=0)zdo.Set("EldeBex.Carrier.Visible.v13Count",0);
  }
  // Only the first carrier with an overflow stack is handled on each pass.
  State legacy=null;foreach(var item in p.GetInventory().GetAllItems())if(Is(item)){var state=For(item);if(state.Valid&&state.LegacyFourth!=null){legacy=state;break;}}
  if(legacy!=null)ReturnLegacyFourth(p,legacy);
 }
 internal static void Flush(){Active?.Save();}
 /// <summary>
 /// Saves the carrier when the local player dies.
 /// </summary>
 internal static void Death(Player __instance){if(__instance==Player.m_localPlayer){Flush();ClearAmmoIfActive();}}
 static void ClearAmmoIfActive(){if(Active!=null)ClearAmmo(Active);}
 /// <summary>
 /// Decorates each item after an inventory loads, so carriers regain their name, icon and type.
 /// </summary>
 internal static void Loaded(Inventory __instance){foreach(var item in __instance.GetAllItems())Decorate(item);}
 /// <summary>
 /// Postfix adding each stored stack's weight, plus the overflow stack, to the carrier's own
 /// weight; nothing is added while the load is invalid.
 /// </summary>
 internal static void Weight(ItemDrop.ItemData __instance,ref float __result){
  if(!Is(__instance))return;
  var state=For(__instance);
  if(!state.Valid)return;
  float total=state.LegacyFourth?.GetWeight()??0;
  foreach(var item in state.Inventory.GetAllItems())total+=item.GetWeight();
  __result+=total;
 }
 /// <summary>
 /// Needs ObjectDB and ZNetScene. When the same database already holds the recipe, only the costs
 /// are refreshed; otherwise the base prefab, the workbench station and all three resources must
 /// exist before rebuilding.
 /// </summary>
 internal static void EnsureRecipe(){
  var odb=ObjectDB.instance;if(!odb||!ZNetScene.instance)return;
  if(db==odb&&recipe){UpdateCosts();return;}
  var service=odb.GetItemPrefab("Wishbone");var station=ZNetScene.instance.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
  if(!service||!station||!odb.GetItemPrefab("LeatherScraps")||!odb.GetItemPrefab("DeerHide")||!odb.GetItemPrefab("FineWood"))return;
  Dispose();db=odb;
  // Inactive holder kept across scene loads, carrying an ItemDrop cloned from the base item with
  // fresh custom data and the carrier marker.
  cache=new GameObject("Javelin carrierRecipeCache");cache.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(cache);
  var item=new GameObject("Wishbone");item.SetActive(false);item.transform.SetParent(cache.transform,false);
  var drop=item.AddComponent<ItemDrop>();drop.m_itemData=service.GetComponent<ItemDrop>().m_itemData.Clone();drop.m_itemData.m_dropPrefab=service;drop.m_itemData.m_customData=new Dictionary<string,string>();Mark(drop.m_itemData);
  recipe=ScriptableObject.CreateInstance<Recipe>();recipe.name="Recipe_EldeBex_JavelinCarrier";recipe.m_item=drop;recipe.m_amount=1;recipe.m_enabled=true;recipe.m_craftingStation=recipe.m_repairStation=station;UpdateCosts();
  // Refreshes the local player's known recipes through reflection, so the new recipe appears.
  db.m_recipes.Add(recipe);var player=Player.m_localPlayer;if(player)AccessTools.Method(typeof(Player),"UpdateKnownRecipesList").Invoke(player,null);
 }
 /// <summary>
 /// Rebuilds the requirements and station level only when a config value has changed since the last
 /// call.
 /// </summary>
 static void UpdateCosts(){var plugin=Plugin.Instance;int scraps=plugin.Scraps.Value,hide=plugin.Hide.Value,wood=plugin.Wood.Value,level=plugin.StationLevel.Value;if(scraps==lastScraps&&hide==lastHide&&wood==lastWood&&level==lastStation)return;recipe.m_minStationLevel=level;recipe.m_resources=new[]{Cost("LeatherScraps",scraps),Cost("DeerHide",hide),Cost("FineWood",wood)};lastScraps=scraps;lastHide=hide;lastWood=wood;lastStation=level;}
 static Piece.Requirement Cost(string name,int amount){return new Piece.Requirement{m_resItem=db.GetItemPrefab(name).GetComponent<ItemDrop>(),m_amount=amount};}
 /// <summary>
 /// Snapshots the player's items only when the craft in progress is this recipe; otherwise null,
 /// which makes AfterCraft do nothing.
 /// </summary>
 internal static void BeforeCraft(InventoryGui __instance,Player player,out HashSet<ItemDrop.ItemData> __state){__state=recipe&&AccessTools.Field(typeof(InventoryGui),"m_craftRecipe").GetValue(__instance)==recipe&&player?new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()):null;}
 /// <summary>
 /// Any new item whose drop prefab is the base prefab is marked as a carrier.
 /// </summary>
 internal static void AfterCraft(Player player,HashSet<ItemDrop.ItemData> __state){if(!player||__state==null)return;foreach(var item in player.GetInventory().GetAllItems())if(!__state.Contains(item)&&item.m_dropPrefab&&item.m_dropPrefab.name=="Wishbone")Mark(item);Changed(player.GetInventory());}
 /// <summary>
 /// Removes the recipe from the database, destroys the recipe and its holder, and resets the cost
 /// cache so the next build applies its costs.
 /// </summary>
 internal static void Dispose(){if(db&&recipe)db.m_recipes.Remove(recipe);if(recipe)UnityEngine.Object.Destroy(recipe);if(cache)UnityEngine.Object.Destroy(cache);recipe=null;cache=null;db=null;lastScraps=lastHide=lastWood=lastStation=-1;}
}
}
