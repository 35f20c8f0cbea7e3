/*
 * Runs the local player's side of the pocket-tent rooms. Receive reads server packets to play
 * effects, settle a pending tent-cloth placement, and enter or leave a room. Entering moves the
 * player into a room built by Visual.Room and saves the outside entrance in the player's custom
 * data. Tick keeps re-applying a move until the target area loads, notices when the player walks
 * back out, and sends a heartbeat. InteriorClimate reads InsideRoom to force a warm, windless,
 * quiet environment while the player is inside, and Clear undoes it.
 */
using HarmonyLib;
using System.Globalization;
using UnityEngine;

namespace PocketTent
{
    public static class Client
    {
        public static string Id=""; public static ItemDrop.ItemData PendingCloth;
        public static bool PlacementPending {get{return PendingCloth!=null;}}
        /// <summary>
        /// True only while a room exists, a local player exists, Id is non-empty, and the player is
        /// within ±8.2 on x, ±10.2 on z and between -0.5 and 7 in height, all relative to Origin.
        /// </summary>
        public static bool InsideRoom {get{Player p=Player.m_localPlayer;if(!room||!p||Id=="")return false;Vector3 q=p.transform.position-Origin;return Mathf.Abs(q.x)<8.2f&&Mathf.Abs(q.z)<10.2f&&q.y>-.5f&&q.y<7f;}}
        public static Vector3? Back; public static Vector3 Origin; static GameObject room;static float next=0;
        public static bool Travelling {get {return landing.HasValue;}}
        static Vector3? landing; static float landingStarted;
        const string Recovery=Plugin.Id+".recovery";
        public static void Receive(long sender,ZPackage pkg) {
            // Ignores every sender except the server. The packet layout is type, id, two positions
            // and a message; a non-empty message is shown even when no local player exists.
            if(sender!=Network.ServerId) return;int type=pkg.ReadInt();string id=pkg.ReadString();Vector3 a=pkg.ReadVector3(),b=pkg.ReadVector3();string msg=pkg.ReadString();if(msg.Length>0)Plugin.Message(msg);
            Player p=Player.m_localPlayer;if(!p)return;
            if(type==9||type==10){
                // Effects play only within 80 m of position a. Type 10 plays the floor piece's
                // place effect, and type 9 plays its destroyed effect raised 0.7 at scale 1.5.
                if(Vector3.Distance(p.transform.position,a)<80f){
                    GameObject floor=ZNetScene.instance.GetPrefab("wood_floor");
                    if(floor){if(type==10){
                            floor.GetComponent<Piece>()?.m_placeEffect.Create(a,Quaternion.identity);
                        }else{
                            WearNTear wear=floor.GetComponent<WearNTear>();
                            if(wear==null)return;
                            wear.m_destroyedEffect.Create(a+Vector3.up*.7f,Quaternion.identity,null,1.5f);
                        }}
                }return;
            }
            // Settles the pending cloth only if its custom data under Plugin.Key matches the
            // packet id. Type 7 also removes that item from the inventory.
            if(type==0||type==7){if(PendingCloth!=null&&PendingCloth.m_customData.TryGetValue(Plugin.Key,out string cloth)&&cloth==id){if(type==7)p.GetInventory().RemoveItem(PendingCloth);PendingCloth=null;}}
            if(type==1||type==12){
                // Type 12 keeps the player where they stand, and type 1 puts them 7 m in front of
                // the room origin and 0.3 up. Clear runs first so any previous room and climate
                // are dropped before the new state is set.
                Vector3 dest=type==12?p.transform.position:a+new Vector3(0,.3f,-7);
                Clear();
                Id=id;Back=b;Origin=a;room=Visual.Room(a);
                // Stores the entrance as invariant-culture "x|y|z", so Recover can parse it the
                // same way whatever the system locale.
                p.m_customData[Recovery]=string.Join("|",new[]{b.x.ToString(CultureInfo.InvariantCulture),b.y.ToString(CultureInfo.InvariantCulture),b.z.ToString(CultureInfo.InvariantCulture)});
                Land(p,dest);
            }
            if(type==2&&Id==id){Back=b;Land(p,b);}
        }
        public static void Tick() {
            Player p=Player.m_localPlayer;if(!p)return;
            if(landing.HasValue){Move(p,landing.Value);
                // The move is re-applied every frame until at least 2 s of unscaled time have
                // passed and the target is in the room band or its zone has loaded. Returning here
                // skips the exit and heartbeat checks while travelling.
                if(Time.unscaledTime-landingStarted>2f&&(Network.InRoomBand(landing.Value)||ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(landing.Value))))landing=null;return;}
            // Counts as leaving once the player is out of the room band within 2 m of Back. When
            // Back is null, the player's own position is compared, giving distance zero.
            if(room&&!p.IsTeleporting()&&!Network.InRoomBand(p.transform.position)&&Vector3.Distance(p.transform.position,Back??p.transform.position)<2f){Network.Send(5,Id);Clear();p.m_customData.Remove(Recovery);}
            if(room&&Time.unscaledTime>next){next=Time.unscaledTime+2;Network.Send(4,Id);}
        }
        public static void Recover(Player p) {
            // A custom spawn point within 5 m of a deployed room rebuilds the state from that
            // room's stored data and tells the server with type 11, keeping the saved entrance
            // record.
            if(Network.InRoomBand(p.transform.position)){var prof=Game.instance.GetPlayerProfile();var zdo=Network.FindRoomAt(p.transform.position);if(prof.HaveCustomSpawnPoint()&&Vector3.Distance(prof.GetCustomSpawnPoint(),p.transform.position)<5f&&zdo!=null&&zdo.GetBool("deployed")){Clear();Id=zdo.GetString(Plugin.Key,"");Origin=zdo.GetPosition();Back=zdo.GetVec3("entrance",Vector3.zero);room=Visual.Room(Origin);Network.Send(11,Id);return;}}
            if(!p.m_customData.TryGetValue(Recovery,out string v))return;
            string[] parts=v.Split('|');Vector3? entrance=null;
            // The saved entrance is used only when it has three parts and the player is in the
            // room band; the record is removed either way.
            if(parts.Length==3&&Network.InRoomBand(p.transform.position))entrance=new Vector3(float.Parse(parts[0],CultureInfo.InvariantCulture),float.Parse(parts[1],CultureInfo.InvariantCulture),float.Parse(parts[2],CultureInfo.InvariantCulture));
            p.m_customData.Remove(Recovery);Clear();
            if(entrance.HasValue)Land(p,entrance.Value);
        }
        static void Land(Player p,Vector3 at){landing=at;landingStarted=Time.unscaledTime;Move(p,at);}
        static void Move(Player p,Vector3 at){
            p.transform.position=at;
            Rigidbody body=p.GetComponent<Rigidbody>();
            body.position=at;body.linearVelocity=Vector3.zero;
            p.GetComponent<ZNetView>().GetZDO().SetPosition(at);
            // Sets the tracked highest air altitude to the new height, so the change in height
            // from the move is not counted as a fall.
            AccessTools.Field(typeof(Character),"m_maxAirAltitude").SetValue(p,at.y);
            // The reference position makes the game load zones around the destination, and
            // SyncTransforms lets physics see the new position at once.
            ZNet.instance.SetReferencePosition(at);Physics.SyncTransforms();
        }
        public static void Clear() {InteriorClimate.Clear();if(room)Object.Destroy(room);room=null;Id="";Back=null;landing=null;}
    }
    public static class InteriorClimate
    {
        const string Name="PocketTentWarmInterior";
        static readonly System.Reflection.FieldInfo Force=AccessTools.Field(typeof(EnvMan),"m_forceEnv");
        static EnvMan active;static string previous="";
        public static void Tick(){
            if(!Client.InsideRoom||!EnvMan.instance){Clear();return;}
            EnvMan env=EnvMan.instance;
            // A new EnvMan instance resets the state and remembers its current forced environment.
            // The warm copy is added only if no environment with that name exists yet.
            if(active!=env){
                Clear();active=env;previous=(string)Force.GetValue(env);
                if(env.m_environments.Find(e=>e.m_name==Name)==null){
                    EnvSetup basis=env.m_environments.Find(e=>e.m_name=="Clear")??env.GetCurrentEnvironment();
                    // Leaving active null makes the next Tick try again.
                    if(basis==null){active=null;return;}
                    EnvSetup warm=basis.Clone();warm.m_name=Name;
                    // Local copy only. Server regions, weather and every vanilla
                    // environment stay untouched.
                    warm.m_isCold=false;warm.m_isColdAtNight=false;
                    warm.m_isFreezing=false;warm.m_isFreezingAtNight=false;warm.m_isWet=false;
                    warm.m_windMin=0;warm.m_windMax=0;warm.m_snowBuildup=0;
                    warm.m_envObject=null;warm.m_psystems=System.Array.Empty<GameObject>();
                    warm.m_ambientLoop=null;warm.m_ambientVol=0;warm.m_ambientList="";
                    env.m_environments.Add(warm);
                }}
            env.SetForceEnvironment(Name);
        }
        /// <summary>
        /// Restores the earlier forced environment only if ours is still forced, so a choice made
        /// elsewhere in the meantime is kept.
        /// </summary>
        public static void Clear(){if(active&&(string)Force.GetValue(active)==Name)active.SetForceEnvironment(previous);active=null;previous="";}
        [HarmonyPatch(typeof(Player),"UpdateBreathParticles")]
        static class NoColdBreath{static bool Prefix(Player __instance){if(__instance!=Player.m_localPlayer||!Client.InsideRoom)return true;if(__instance.m_breathParticles)__instance.m_breathParticles.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);return false;}}
        /// <summary>
        /// Outside the room the original update runs. Inside, the named source is muted and the
        /// original is skipped, since returning false from a Harmony prefix skips the patched
        /// method.
        /// </summary>
        static bool Silence(AudioMan audio,string field){if(!Client.InsideRoom)return true;if(AccessTools.Field(typeof(AudioMan),field).GetValue(audio) is AudioSource source&&source)source.volume=0;return false;}
        [HarmonyPatch(typeof(AudioMan),"UpdateWindAmbience")]
        static class NoIndoorWind{static bool Prefix(AudioMan __instance)=>InteriorClimate.Silence(__instance,"m_windLoopSource");}
        [HarmonyPatch(typeof(AudioMan),"UpdateOceanAmbiance")]
        static class NoIndoorOcean{static bool Prefix(AudioMan __instance)=>InteriorClimate.Silence(__instance,"m_oceanAmbientSource");}
    }
}
