using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ZalraRia.Keel.Config;
using ZalraRia.Cyribex.Crucible;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Keel.Runtime;
internal sealed class KeelSyncReceipt
{
 ZNet network;ZRpc server;string epoch="";long world;
 internal void Observe()
 {
  network=ZNet.instance;
  server=network!=null&&!network.IsServer()?network.GetServerRPC():null;
  epoch="";world=0;
  if(server!=null&&server.IsConnected()&&CruciblePlugin.IsReady)
  {
   var session=CruciblePlugin.Session;
   if(session.Role==SessionRole.Client&&!string.IsNullOrEmpty(session.SessionId))
   {
    epoch=session.SessionId;
    world=session.WorldId;
   }
  }
 }
 internal long CurrentGeneration
 {
  get
  {
   if(!CruciblePlugin.IsReady||network==null||server==null||!server.IsConnected()||network!=ZNet.instance||network.IsServer()||server!=network.GetServerRPC())return -1;
   var session=CruciblePlugin.Session;
   if(session.Role!=SessionRole.Client||!session.AuthorityReady||session.WorldId==0||string.IsNullOrEmpty(session.SessionId))return -1;
   if(epoch.Length==0){epoch=session.SessionId;world=session.WorldId;}
   return epoch==session.SessionId&&world==session.WorldId?session.Generation:-1;
  }
 }
}
public sealed class PlayerSettingsLocks:IDisposable
{
 readonly ConfigFile file;readonly CyribexLog log;readonly ConfigEntry<string> listEntry,carrier;
 readonly Dictionary<string,ConfigEntryBase> locals=new Dictionary<string,ConfigEntryBase>(StringComparer.OrdinalIgnoreCase);
 readonly Dictionary<string,LockTarget> known=new Dictionary<string,LockTarget>(StringComparer.OrdinalIgnoreCase);
 readonly HashSet<ConfigEntryBase> tracked=new HashSet<ConfigEntryBase>();
 readonly KeelSyncReceipt receipt=new KeelSyncReceipt();
 LockList locks=LockList.Empty;IReadOnlyDictionary<string,string> values=new Dictionary<string,string>();
 string listText="",valuesText="";bool dirty=true,disposed,refreshing;float next;
 readonly Dictionary<ConfigEntryBase,string> ids=new Dictionary<ConfigEntryBase,string>();
 public PlayerSettingsLocks(ConfigFile file,CyribexLog log)
 {
  this.file=file;this.log=log;
  foreach(var k in file.Keys)
  {
   var e=file[k];var id=k.Section+"."+k.Key;
   var lockable=CyribexConfig.TryGetMetadata(e,out var m)&&m.ProductId=="com.cyribex.keel"&&m.Scope==ConfigScope.Client;
   known[id]=new LockTarget(id,lockable);if(lockable)locals[id]=e;
  }
  listEntry=CyribexConfig.Bind(file,"Server","Locked Player Settings","","Comma-separated Local Section.Key ids whose runtime values follow this server. Empty preserves player choices.",ConfigScope.Server);
  carrier=CyribexConfig.BindHidden(file,"Server","Locked Player Values","","Managed serialized server values for Locked Player Settings; do not edit.",ConfigScope.Server);
  CyribexBlockedOptions.Track("com.cyribex.keel",listEntry,ConfigScope.Server,true);
  file.SettingChanged+=OnChanged;SynchronizationManager.OnConfigurationSynchronized+=OnSynchronized;Refresh();
 }
 void OnChanged(object sender,SettingChangedEventArgs args)=>dirty=true;
 void OnSynchronized(object sender,ConfigurationSynchronizationEventArgs args)
 {
  if(args.UpdatedPluginGUIDs==null||!args.UpdatedPluginGUIDs.Contains("com.cyribex.keel")||!CruciblePlugin.IsReady)return;
  receipt.Observe();dirty=true;Refresh();
 }
 LockList Parse(string text)=>LockList.Parse(text,id=>known.TryGetValue(id,out var target)?target:null);
 bool ServerBinds()=>CruciblePlugin.IsReady&&CruciblePlugin.Session.Role==SessionRole.Client&&receipt.CurrentGeneration==CruciblePlugin.Session.Generation&&KeelAuthority.Decide(ConfigScope.Server).Source==ConfigValueSource.Server;
 public void Tick()
 {
  if(disposed)return;float now=Time.unscaledTime;if(!dirty&&now<next)return;next=now+0.5f;Refresh();
 }
 void Refresh()
 {
  if(disposed||refreshing)return;refreshing=true;
  try
  {
   dirty=false;
   if(CruciblePlugin.IsReady&&CruciblePlugin.Session.Role!=SessionRole.Client)
   {
    var serialized=LockedValues.Compose(Parse(listEntry.Value),id=>locals.TryGetValue(id,out var entry)?entry.GetSerializedValue():null);
    if(serialized!=carrier.Value)CyribexConfig.Amend(carrier,"com.cyribex.keel",ConfigScope.Server,serialized,requestSync:true);
   }
   var text=CyribexConfig.Effective(listEntry,"com.cyribex.keel",ConfigScope.Server,"");
   if(text!=listText)
   {
    listText=text;locks=text.Length<=1_048_576?Parse(text):LockList.Empty;
    if(locks.Unknown.Count>0||locks.NotLockable.Count>0)log.Warning("Locked Player Settings: "+locks.Describe());
   }
   var v=CyribexConfig.Effective(carrier,"com.cyribex.keel",ConfigScope.Server,"");
   if(v!=valuesText){valuesText=v;values=v.Length<=1_048_576?LockedValues.Decode(v):new Dictionary<string,string>();}
   var bound=ServerBinds();
   foreach(var pair in locals)
   {
    var locked=PlayerLocks.Evaluate(pair.Key,bound,locks,values).Locked;
    if(locked&&tracked.Add(pair.Value)){CyribexBlockedOptions.Untrack(pair.Value);CyribexBlockedOptions.Track("com.cyribex.keel",pair.Value,ConfigScope.Server,true);}
    else if(!locked&&tracked.Remove(pair.Value)){CyribexBlockedOptions.Untrack(pair.Value);CyribexBlockedOptions.Track("com.cyribex.keel",pair.Value,ConfigScope.Client,true);}
   }
  }
  catch(Exception e){log.Warning("Player setting lock refresh: "+e.GetType().Name+": "+e.Message);}
  finally{refreshing=false;}
 }
 public bool IsLocked(ConfigEntryBase entry)
 {
  if(disposed||entry==null)return false;var id=IdOf(entry);
  if(!locals.TryGetValue(id,out var expected)||!ReferenceEquals(expected,entry))return false;
  if(dirty)Refresh();
  return PlayerLocks.Evaluate(id,ServerBinds(),locks,values).Locked;
 }
 public bool Holds(ConfigEntryBase entry)=>!disposed&&entry!=null&&PlayerLocks.Evaluate(IdOf(entry),ServerBinds(),locks,values).Locked;
 string IdOf(ConfigEntryBase entry){if(!ids.TryGetValue(entry,out var id)){id=entry.Definition.Section+"."+entry.Definition.Key;ids[entry]=id;}return id;}
 public T Effective<T>(ConfigEntry<T> entry,T own)
 {
  if(disposed)return own;
  PlayerLock held=PlayerLocks.Evaluate(IdOf(entry),ServerBinds(),locks,values);
  if(!held.Locked)return own;
  try
  {
   object value=TomlTypeConverter.ConvertToValue(held.ServerText,entry.SettingType);
   if(entry.Description.AcceptableValues!=null&&!entry.Description.AcceptableValues.IsValid(value))return (T)entry.DefaultValue;
   return (T)value;
  }
  catch(Exception){return (T)entry.DefaultValue;}
 }
 public string Describe()=>"Local locks: "+locks.Describe()+"; current server receipt: "+ServerBinds();
 public void Dispose()
 {
  if(disposed)return;disposed=true;file.SettingChanged-=OnChanged;SynchronizationManager.OnConfigurationSynchronized-=OnSynchronized;
  foreach(var e in tracked){CyribexBlockedOptions.Untrack(e);CyribexBlockedOptions.Track("com.cyribex.keel",e,ConfigScope.Client,true);}
  tracked.Clear();CyribexBlockedOptions.Untrack(listEntry);
 }
}
