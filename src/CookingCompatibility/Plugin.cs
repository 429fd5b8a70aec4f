/*
 * Connects a cooking content mod to optional companion mods through BepInEx and Harmony, and makes
 * every client resolve the same alternative recipe set as the server before play continues. Awake
 * binds synced settings, hashes the optional plugin binaries against known digests, installs
 * adapters only for those that match, and patches the scene, station, connection and respawn
 * hooks. Each ZNetScene Awake starts PrepareScene, which waits for items and server settings,
 * builds a ContentSession and compares its fingerprint with the synced server value. A client then
 * sends Hello, and the server's CheckPeer replies with Ack or rejects and disconnects. ClearScene
 * resets the per-scene state, and Fail halts it until the next scene.
 */
namespace CookingCompatibility;
using BepInEx; using BepInEx.Configuration; using BepInEx.Logging; using ConditionalConfigSync; using HarmonyLib; using System; using System.Collections; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Security.Cryptography; using UnityEngine; using Solrerix.RunicEnchantingCompatibility;
[BepInDependency("shudnal.ExtraSlots",BepInDependency.DependencyFlags.SoftDependency),BepInPlugin(Id,"Cooking Compatibility",Version),BepInDependency("chazman.RunicCrafting",BepInDependency.DependencyFlags.SoftDependency),BepInDependency("chazman.RunicStorage",BepInDependency.DependencyFlags.SoftDependency),BepInDependency("vapok.mods.adventurebackpacks",BepInDependency.DependencyFlags.SoftDependency),BepInDependency("_shudnal.ConditionalConfigSync","1.0.9"),BepInDependency("blacks7ar.CookingAdditions",BepInDependency.DependencyFlags.SoftDependency),BepInDependency("blacks7ar.OdinsHares",BepInDependency.DependencyFlags.SoftDependency),BepInDependency("com.rockerkitten.boneappetit",BepInDependency.DependencyFlags.SoftDependency),BepInDependency("soloredis.rtdocean",BepInDependency.DependencyFlags.SoftDependency),BepInDependency("Azumatt.Recycle_N_Reclaim",BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin:BaseUnityPlugin {
 /// <summary>
 /// The static instance lets the static Harmony patch methods reach the live plugin; each of them
 /// returns early when it is null.
 /// </summary>
 public const string Id="solrerix.CookingCompatibility",Version="0.1.13";static Plugin instance;
 /// <summary>
 /// The content session lives for a single scene, and setup holds its coroutine so ClearScene can
 /// stop it.
 /// </summary>
 Harmony harmony; ConfigSync sync; CustomSyncedValue<string> serverFingerprint; ContentSession content; Coroutine setup;
 /// <summary>
 /// supported holds the plugin ids whose binary hash matched. handshakes keeps the first valid
 /// digest from each peer, and accepted marks peers that were sent Ack so the timeout path does not
 /// reject them.
 /// </summary>
 readonly Dictionary<string,ConfigEntry<bool>> settings=new(); readonly HashSet<string> supported=new(StringComparer.Ordinal); readonly Dictionary<ZNetPeer,string> handshakes=new(); readonly HashSet<ZNetPeer> accepted=new();
 /// <summary>
 /// Both flags read false until scene setup sets ready, so drying features stay off during loading
 /// and after Fail.
 /// </summary>
 bool recyclingSafe,ready,failed; ConfigEntry<bool> dryingStorage,dryingWeather; internal static bool DryingStorageEnabled=>instance&&instance.ready&&instance.dryingStorage.Value; internal static bool DryingWeatherEnabled=>instance&&instance.ready&&instance.dryingWeather.Value;
 /// <summary>
 /// awaitingAck is the server peer that Hello was sent to; an Ack from any other peer is ignored.
 /// </summary>
 ZNetScene currentScene; ZNetPeer awaitingAck;
 const string Hello=Id+".Hello",Ack=Id+".Ack",Error=Id+".Error";
 internal static void MaterialFailure(Exception ex){if(instance)instance.Logger.LogError("Drying storage disabled for this session after material error; no automatic retry. "+ex);}
 /// <summary>
 /// The server forces ModRequired and its minimum peer version on connecting clients.
 /// </summary>
 void Awake(){instance=this;sync=new ConfigSync(Id){DisplayName="Cooking Compatibility",CurrentVersion=Version,MinimumRequiredVersion=ClientHandshake.MinimumPeerVersion,ModRequired=true};sync.AddLockingConfigEntry(Config.Bind("General","Lock server settings",true,"Only server administrators may change shared settings. Restart after changing recipe modules."));
 // Module settings are read once per scene in PrepareScene, so a change after content exists only
 // logs a warning.
 foreach(string name in Rules.Modules){string description=name=="Hare curing"?"Allow Odin's hare meat to produce the existing strong CookingAdditions salted hare. Opt in deliberately; default off. Restart required.":"Enable the reviewed "+name.ToLowerInvariant()+" integration when both content mods are installed. Preserve native costs and station requirements. Restart required.";var entry=Config.Bind("Modules",name,Rules.DefaultEnabled(name),description);settings.Add(name,entry);sync.AddConfigEntry(entry);entry.SettingChanged+=(_,__)=>{if(content!=null)Logger.LogWarning("Recipe setting changed: restart the server/game to apply. Active recipes remain fixed for this session.");};}
 dryingStorage=Config.Bind("Drying rack","Use nearby and backpack materials",true,"On interaction, pull one existing prepared drying ingredient from the equipped closed backpack or eligible nearby chests. Requires reviewed RunicCrafting and RunicStorage; inventory room is required.");
 dryingWeather=Config.Bind("Drying rack","Allow loading during rain and snow",true,"Remove the leftover input restriction in CookingAdditions 1.3.3. Drying durations and outputs remain unchanged.");sync.AddConfigEntry(dryingStorage);sync.AddConfigEntry(dryingWeather);
 // The fingerprint is an empty string until the server resolves its recipes, and clients wait
 // until it becomes a valid digest.
 serverFingerprint=new(sync,"Resolved cooking recipe fingerprint","");
 // Missing plugins are skipped silently. A present plugin is supported only when the uppercase,
 // dash-free SHA-256 of its assembly file equals the expected value.
 foreach(var expected in Rules.Hashes){if(!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(expected.Key,out var info))continue;using(var stream=File.OpenRead(info.Instance.GetType().Assembly.Location))using(var sha=SHA256.Create())if(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","")==expected.Value)supported.Add(expected.Key);else Logger.LogWarning("Unsupported optional binary: "+expected.Key+". Its integrations will be skipped.");}
 // The storage bridge needs both Runic plugins with the reviewed hash pair. Slot policy and
 // backpack are optional, and a backpack failure keeps chest support. Any other exception leaves
 // storage null, so the drying adapter still installs with only the weather correction.
 if(supported.Contains(Rules.Cooking)){RunicBridge storage=null;try{if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("chazman.RunicCrafting",out var crafting)&&BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("chazman.RunicStorage",out var chest)){RequireRunicPair(crafting.Instance.GetType().Assembly,chest.Instance.GetType().Assembly);storage=new RunicBridge(crafting.Instance.GetType().Assembly,chest.Instance.GetType().Assembly);if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(PlayerSlotPolicy.Id,out var slots))storage.SetSlotPolicy(new PlayerSlotPolicy(slots.Instance.GetType().Assembly).Ordinary);if(BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(BackpackAccess.Id,out var adventure)){try{storage.SetBackpack(new BackpackAccess(adventure.Instance.GetType().Assembly));}catch(Exception ex){Logger.LogWarning("Drying backpack support skipped; chest support remains. "+ex.Message);}}}}catch(Exception ex){storage=null;Logger.LogWarning("Drying storage support unavailable. "+ex.Message);}
  try{DryingAdapter.Install(BepInEx.Bootstrap.Chainloader.PluginInfos[Rules.Cooking].Instance.GetType().Assembly,storage);Logger.LogInfo("Drying rack adapter prepared: weather correction; storage bridge="+(storage!=null)+". Activates after shared scene setup.");}catch(Exception ex){Logger.LogWarning("Drying adapter skipped; recipe integrations remain available. "+ex);}}
 // Recycling counts as safe when the recycler is absent. If it is present, it must also be
 // hash-supported and its adapter must install below; otherwise Prepare receives false.
 recyclingSafe=!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Rules.Recycler);
 if(supported.Contains(Rules.Recycler)){try{RecyclerAdapter.Install(BepInEx.Bootstrap.Chainloader.PluginInfos[Rules.Recycler].Instance.GetType().Assembly);recyclingSafe=true;Logger.LogInfo("ACTIVE: Recycle N Reclaim 1.4.5 food refund protection. Inventory deletion remains available without a refund.");}catch(Exception ex){Logger.LogError("Recycler adapter unavailable; alternative recipes withheld. "+ex);}}
 // The shader guard uses its own Harmony id, so a failure unpatches only its own patches and
 // leaves the main patches intact.
 harmony=new Harmony(Id);if(supported.Contains(Rules.Cooking)&&Config.Bind("Visuals","Preserve cooking copper shader",true,"Client-only: preserve the supported Standard shader on CookingAdditions grill and pot copper materials when returning to the menu. Restart required.").Value){try{CopperShaderGuard.Install(BepInEx.Bootstrap.Chainloader.PluginInfos[Rules.Cooking].Instance.GetType().Assembly,new Harmony(Id+".CopperShader"),message=>Logger.LogInfo(message));}catch(Exception ex){new Harmony(Id+".CopperShader").UnpatchSelf();CopperShaderGuard.Clear();Logger.LogWarning("Cooking copper shader guard unavailable; cooking integrations remain available. "+ex.Message);}}
 // If any patch fails, every Harmony id this plugin uses is unpatched and the exception is
 // rethrown, so loading fails without leaving partial patches. CanSpawn is a prefix, and returning
 // false skips UpdateRespawn.
 try{harmony.Patch(AccessTools.Method(typeof(ZNetScene),"Awake"),postfix:Last("SceneReady"));harmony.Patch(AccessTools.Method(typeof(ZNetScene),"OnDestroy"),prefix:new HarmonyMethod(typeof(Plugin),nameof(SceneEnded)));harmony.Patch(AccessTools.Method(typeof(CookingStation),"Awake"),postfix:Last("StationReady"));harmony.Patch(AccessTools.Method(typeof(ZNet),"OnNewConnection"),postfix:Last("PeerConnected"));harmony.Patch(AccessTools.Method(typeof(Game),"UpdateRespawn"),new HarmonyMethod(typeof(Plugin),nameof(CanSpawn)));}catch{harmony.UnpatchSelf();new Harmony(Id+".Recycler").UnpatchSelf();new Harmony(Id+".Drying").UnpatchSelf();new Harmony(Id+".CopperShader").UnpatchSelf();CopperShaderGuard.Clear();throw;}
 Logger.LogInfo("Cooking Compatibility "+Version+" loaded. Waiting for scene and server settings.");}
 /// <summary>
 /// Produces the same hex format as the hash loop in Awake.
 /// </summary>
 static string Hash(Assembly a){using(FileStream s=File.OpenRead(a.Location))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","");}
 /// <summary>
 /// Throws unless both assemblies match their fixed digests; Awake catches the exception and drops
 /// storage support.
 /// </summary>
 static void RequireRunicPair(Assembly crafting,Assembly storage){string c=Hash(crafting),s=Hash(storage);if(c!="AC9F182BFE30212E21E168CC9BF0AE5D11771BFDBAD8F3FBC9135A45D50E49D2"||s!="8B0A90D19BE92A56AC515A658333213FEB680700E7521B6A799C5D33DFF335D5")throw new NotSupportedException("Unreviewed RunicCrafting / RunicStorage pair");}
 static HarmonyMethod Last(string method)=>new HarmonyMethod(typeof(Plugin),method){priority=Priority.Last};
 /// <summary>
 /// Respawn is held back until the scene setup finishes, but is allowed when no plugin instance
 /// exists.
 /// </summary>
 static bool CanSpawn()=>!instance||instance.ready;
 /// <summary>
 /// Clearing first stops any coroutine still running for a previous scene before the new one
 /// starts.
 /// </summary>
 static void SceneReady(ZNetScene __instance){if(!instance)return;instance.ClearScene();instance.currentScene=__instance;instance.setup=instance.StartCoroutine(instance.PrepareScene(__instance));}
 /// <summary>
 /// Clears only when the current scene is destroyed, so a late OnDestroy from an old scene cannot
 /// wipe the state of a newer one.
 /// </summary>
 static void SceneEnded(ZNetScene __instance){if(instance&&instance.currentScene==__instance)instance.ClearScene();}
 /// <summary>
 /// Stations that awake before content exists are handled later by ApplyExistingStations.
 /// </summary>
 static void StationReady(CookingStation __instance){if(instance)instance.content?.ApplyStation(__instance);}
 /// <summary>
 /// Returns false when no session or drop prefab exists; otherwise it compares the normalized
 /// prefab name against the session's protected set.
 /// </summary>
 internal static bool Protected(ItemDrop.ItemData data){return instance&&instance.content!=null&&data?.m_dropPrefab&&instance.content.ProtectedNames.Contains(Rules.Prefab(data.m_dropPrefab.name));}
 IEnumerator PrepareScene(ZNetScene scene){
  // After two frames, polls every 0.1 s for up to 120 s. The server needs ObjectDB with Wood
  // loaded; a client also needs the initial sync done, not to be the source of truth, and a valid
  // server digest.
  yield return null;yield return null;float deadline=Time.realtimeSinceStartup+120;
  while(currentScene==scene&&Time.realtimeSinceStartup<deadline){if(ObjectDB.instance&&ObjectDB.instance.GetItemPrefab("Wood")&&ZNet.instance&&(ZNet.instance.IsServer()||(sync.InitialSyncDone&&!sync.IsSourceOfTruth&&Rules.ValidDigest(serverFingerprint.Value))))break;yield return new WaitForSeconds(.1f);}
  // A scene change ends the coroutine silently, while a timeout fails the session.
  if(currentScene!=scene)yield break;if(Time.realtimeSinceStartup>=deadline){Fail("Timed out waiting for cooking content or server configuration.");yield break;}
  // network is captured so each later step can detect a replaced or destroyed ZNet; content
  // resolution gets 20 more seconds.
  ZNet network=ZNet.instance;float contentDeadline=Time.realtimeSinceStartup+20;
  do{
   // Each attempt disposes the previous session and rebuilds it from the enabled module names.
   try{content?.Dispose();content=new ContentSession(ObjectDB.instance,scene);content.Prepare(supported,new HashSet<string>(settings.Where(p=>p.Value.Value).Select(p=>p.Key),StringComparer.Ordinal),recyclingSafe);}
   catch(Exception ex){Fail("Cooking setup failed: "+ex);} if(failed)yield break;
   // A client whose fingerprint differs retries every 0.5 s, for example when the server value
   // arrives late. After 20 s it falls through to the mismatch check below.
   if(network.IsServer()||serverFingerprint.Value==content.Fingerprint)break; yield return new WaitForSeconds(.5f);
   if(currentScene!=scene||!network||ZNet.instance!=network)yield break;
  }while(Time.realtimeSinceStartup<contentDeadline);
  try{foreach(string line in content.Report)Logger.LogInfo(line);Logger.LogInfo("Resolved "+content.RecipeCount+" alternative recipes; fingerprint "+content.Fingerprint);content.ApplyExistingStations();
   // The server publishes its fingerprint and becomes ready at once; a client stays not ready
   // until Ack arrives.
   if(network.IsServer()){serverFingerprint.AssignLocalValueAndNotify(content.Fingerprint);ready=true;}else if(serverFingerprint.Value!=content.Fingerprint)Fail("Cooking recipes differ from the server. Match optional food mods, versions and native recipe settings, then restart. Local "+content.Fingerprint+"; server "+serverFingerprint.Value);
  }catch(Exception ex){Fail("Cooking setup failed: "+ex);}
  // Only a client that is neither ready nor failed goes on to the handshake.
  if(ready||failed||currentScene!=scene||!network||ZNet.instance!=network)yield break;
  // The callbacks supply: the condition for continuing (same scene and network, connected or
  // connecting), the server peer once its RPC exists, sending Hello while recording awaitingAck,
  // the ready check, a realtime clock, a 0.1 s wait and Fail.
  var handshake=ClientHandshake.Run<ZNetPeer>(()=>!failed&&currentScene==scene&&network&&ZNet.instance==network&&(ZNet.GetConnectionStatus()==ZNet.ConnectionStatus.Connected||ZNet.GetConnectionStatus()==ZNet.ConnectionStatus.Connecting),()=>{ZNetPeer peer=network.GetServerPeer();return peer?.m_rpc!=null?peer:null;},peer=>{awaitingAck=peer;peer.m_rpc.Invoke(Hello,content.Fingerprint);},()=>ready,()=>Time.realtimeSinceStartup,()=>new WaitForSecondsRealtime(.1f),Fail);
  while(handshake.MoveNext())yield return handshake.Current;
 }
 /// <summary>
 /// On the server, each peer gets a Hello handler that stores only its first valid digest, and a
 /// CheckPeer coroutine.
 /// </summary>
 static void PeerConnected(ZNet __instance,ZNetPeer peer){if(!instance)return;var plugin=instance;if(__instance.IsServer()){peer.m_rpc.Register<string>(Hello,(_,value)=>{if(Rules.ValidDigest(value)&&!plugin.handshakes.ContainsKey(peer))plugin.handshakes[peer]=value;});plugin.StartCoroutine(plugin.CheckPeer(__instance,peer));return;}
  // The client accepts Ack only from the awaited current server peer, while not failed, when the
  // value equals both the local and the synced fingerprint.
  peer.m_rpc.Register<string>(Ack,(_,value)=>{if(__instance&&ZNet.instance==__instance&&plugin.awaitingAck==peer&&__instance.GetServerPeer()==peer&&!plugin.failed&&plugin.content!=null&&Rules.ValidDigest(value)&&value==plugin.content.Fingerprint&&value==plugin.serverFingerprint.Value){plugin.ready=true;plugin.Logger.LogInfo("Cooking recipe handshake accepted by server.");}});
  // A null reason, or one longer than 512 characters, is replaced with a generic message before
  // Fail.
  peer.m_rpc.Register<string>(Error,(_,reason)=>{if(__instance&&ZNet.instance==__instance&&__instance.GetPeers().Contains(peer))plugin.Fail(reason!=null&&reason.Length<=512?reason:"Cooking compatibility mismatch.");});
 }
 /// <summary>
 /// Polls every 0.25 s for up to 180 s until the server is ready, the peer is ready and its Hello
 /// has arrived. A match sends Ack; a mismatch rejects the peer. A peer still connected and not
 /// accepted at timeout is rejected.
 /// </summary>
 IEnumerator CheckPeer(ZNet network,ZNetPeer peer){float deadline=Time.realtimeSinceStartup+180;while(network&&network.GetPeers().Contains(peer)&&Time.realtimeSinceStartup<deadline){if(ready&&content!=null&&peer.IsReady()&&handshakes.TryGetValue(peer,out var value)){if(value==content.Fingerprint){accepted.Add(peer);peer.m_rpc.Invoke(Ack,value);Logger.LogInfo("Accepted matching cooking recipes from peer "+peer.m_uid);}else Reject(network,peer,"Cooking recipe mismatch. Install the same supported food mods and native recipe settings as the server.");handshakes.Remove(peer);yield break;}yield return new WaitForSeconds(.25f);}handshakes.Remove(peer);if(network&&network.GetPeers().Contains(peer)&&!accepted.Contains(peer))Reject(network,peer,"Cooking recipe handshake timed out. Check Cooking Compatibility and its dependencies, then restart.");}
 /// <summary>
 /// Both error RPCs are sent before Disconnect so the peer can receive them.
 /// </summary>
 void Reject(ZNet network,ZNetPeer peer,string reason){Logger.LogError(reason);peer.m_rpc.Invoke(Error,reason);peer.m_rpc.Invoke("Error",3);network.Disconnect(peer);}
 /// <summary>
 /// Runs once per scene because of the failed flag. A client also sets a version error status and
 /// drops the server connection; a server only logs and discards content.
 /// </summary>
 void Fail(string reason){if(failed)return;failed=true;ready=false;Logger.LogError(reason);content?.Dispose();content=null;if(ZNet.instance&&!ZNet.instance.IsServer()){ZNet.SetExternalError(ZNet.ConnectionStatus.ErrorVersion);ZNetPeer server=ZNet.instance.GetServerPeer();if(server!=null)ZNet.instance.Disconnect(server);}}
 /// <summary>
 /// The server resets its published fingerprint so clients cannot match a stale value from the
 /// previous scene.
 /// </summary>
 void ClearScene(){if(setup!=null)StopCoroutine(setup);setup=null;ready=false;failed=false;awaitingAck=null;content?.Dispose();content=null;currentScene=null;handshakes.Clear();accepted.Clear();if(ZNet.instance&&ZNet.instance.IsServer())serverFingerprint.AssignLocalValueIfChanged("");}
 /// <summary>
 /// Removes the patches under every Harmony id this plugin uses, including the adapters' ids, and
 /// releases the static instance only if it still points here.
 /// </summary>
 void OnDestroy(){ClearScene();harmony?.UnpatchSelf();new Harmony(Id+".Recycler").UnpatchSelf();new Harmony(Id+".Drying").UnpatchSelf();new Harmony(Id+".CopperShader").UnpatchSelf();CopperShaderGuard.Clear();if(instance==this)instance=null;}
}
