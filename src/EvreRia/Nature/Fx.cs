/*
 * Builds each fight effect from a pooled Cloud: the static methods fetch one through Get, which
 * places it and sets its lifetime and tint, then call its emitters and Play to lay out particles
 * and sound. Every Cloud owns a world-space particle system and two 3D audio sources, and all of
 * them share one glow material built on first use. A Cloud's Update drives its timed parts: the comet
 * trail, the rising root, the fading light and the arc. Once its life plus 0.35 s has passed and
 * its audio is silent, the Cloud disables itself and hands itself back through Release. Sample
 * files are read once per index and cached.
 */
using BepInEx;
using BepInEx.Bootstrap;
using System.Collections.Generic;
using System.IO;
using UnityEngine; namespace EvreRia.Nature { internal static class Fx {
 /// <summary>
 /// Holds inactive clouds for reuse; entries destroyed elsewhere are skipped by Get.
 /// </summary>
 static readonly Stack<Cloud> pool=new Stack<Cloud>(); static readonly Color green=new Color(.55f,1,.12f),gold=new Color(1,.57f,.09f),purple=new Color(.87f,.21f,1);
 /// <summary>
 /// clips is indexed in step with soundFiles, so Sound(id) loads the file named at the same index.
 /// </summary>
 static Material glow; static readonly AudioClip[] clips=new AudioClip[10]; static readonly string[] soundFiles={"step","small","slam","charge","root","breath","rain","roar","bloom","death"};
 /// <summary>
 /// lastWood is the earliest time the next timber sound may play; glow is built once and then
 /// returned from the cache.
 /// </summary>
 static float lastWood; static Material Glow(){ if(glow)return glow;
 Texture2D t=new Texture2D(64,64,TextureFormat.RGBA32,false);
 // d is the distance from the texture centre scaled so the edge midpoints sit near 1, e.g. pixel
 // (31,31) gives about 0.02 and corner (0,0) about 1.39.
 for(int y=0;y<64;y++)for(int x=0;x<64;x++){float d=Vector2.Distance(new Vector2(x,y),Vector2.one*31.5f)/32f;
 // Alpha is the square of (1 - d) shifted by up to ±0.075 of noise and clamped at zero, then
 // scaled by a second noise term between 0.46 and 1, so the blob fades out by the rim.
 float ring=Mathf.Pow(Mathf.Max(0,1-d+(.15f*Mathf.PerlinNoise(x*.11f,y*.13f)-.075f)),2)*(.46f+.54f*Mathf.PerlinNoise(x*.27f,y*.22f));t.SetPixel(x,y,new Color(1,1,1,ring));}
 // On failure the texture is destroyed and glow stays null, so the next call tries again. Apply
 // with true makes the pixels non-readable, which is why every SetPixel comes first.
 Shader shader=Shader.Find("Sprites/Default");if(!Rig.UsableShader(shader))shader=Shader.Find("Particles/Standard Unlit"); if(!Rig.UsableShader(shader))shader=Shader.Find("Legacy Shaders/Particles/Alpha Blended"); if(!Rig.UsableShader(shader)){UnityEngine.Object.Destroy(t);throw new IOException("No supported particle shader");} t.Apply(false,true);glow=new Material(shader);glow.mainTexture=t;return glow;}
 /// <summary>
 /// Unity's null check drops pooled clouds whose objects were destroyed. Only newly created clouds
 /// get Init, so their components are added once.
 /// </summary>
 static Cloud Get(Vector3 p,float life,Color color){Cloud c=null;while(!c&&pool.Count>0)c=pool.Pop();if(!c){c=new GameObject("BR spores").AddComponent<Cloud>();c.Init(Glow());} c.Begin(p,life,color);return c;}
 /// <summary>
 /// The pool keeps at most 48 clouds; extra ones are destroyed.
 /// </summary>
 internal static void Release(Cloud c){if(pool.Count<48)pool.Push(c); else Object.Destroy(c.gameObject);}
 /// <summary>
 /// Each byte pair is read as a little-endian signed 16-bit sample; an odd trailing byte is dropped
 /// by the integer division.
 /// </summary>
 static AudioClip Sound(int id){if(clips[id])return clips[id];byte[] b=File.ReadAllBytes(Path.Combine(Plugin.Assets,"Audio",soundFiles[id]+".pcm"));float[] data=new float[b.Length/2];
 // For example, bytes 0x00,0x80 give -32768, which maps to -1.0. Clips are mono at 24000 Hz and
 // stored in clips so the file is read only once.
 for(int i=0;i<data.Length;i++)data[i]=(short)(b[2*i]|(b[2*i+1]<<8))/32768f;AudioClip clip=AudioClip.Create("BR Nature "+soundFiles[id],data.Length,1,24000,false);clip.SetData(data,0);return clips[id]=clip;}
 /// <summary>
 /// Particles are emitted on every call, but the sound plays at most once per 0.31 s.
 /// </summary>
 internal static void Timber(Vector3 pos){Cloud c=Get(pos,.98f,new Color(.68f,.44f,.14f));c.Emit(39,2.4f,.37f,Vector3.up*1.7f);c.Mist(12,.88f,Vector3.up*1.2f);if(Time.time>lastWood){lastWood=Time.time+.31f;c.Play(Sound(4),.47f,UnityEngine.Random.Range(.65f,.91f));}}
 internal static void Bell(Vector3 p,bool begin){Cloud c=Get(p,1.9f,begin?gold:green);c.Play(Sound(begin?7:8),begin?.7f:.34f,begin?.79f:1.16f);if(begin){c.Wave(14.8f);c.Tendrils(5,14,1.5f,2.4f);}}
 /// <summary>
 /// Sixty-four directions, 5.625° apart. At each safe-radius point four dots sit side by side,
 /// spaced safe*0.02455, e.g. about ±0.37 when safe is 10. Taking the square root of a value
 /// uniform between the squared radii spreads spores evenly by area between safe and outer. Offsets
 /// are taken relative to p because Dot and Spore add the cloud position.
 /// </summary>
 internal static void Front(Vector3 p,float safe,float outer,bool warn=false){Cloud c=Get(p,warn?1.48f:.95f,warn?gold:new Color(.68f,1,.19f));for(int a=0;a<64;a++){Vector3 dir=Quaternion.Euler(0,360*a/64f,0)*Vector3.forward;Vector3 safePoint=p+dir*safe;Brain.Floor(ref safePoint);for(int s=0;s<4;s++)c.Dot(safePoint-p+Vector3.up*.14f+Vector3.Cross(Vector3.up,dir)*((s-1.5f)*safe*.02455f),.51f,Vector3.up*.15f);for(int w=0;w<4;w++){float radius=Mathf.Sqrt(UnityEngine.Random.Range(safe*safe,outer*outer));Vector3 point=p+dir*radius;Brain.Floor(ref point);c.Spore(point-p,UnityEngine.Random.Range(.7f,2.1f),.3f);}}}
 internal static void Poison(Vector3 p,float r){Cloud c=Get(p+Vector3.up*.16f,.98f,green);c.Wave(r);c.Mist(36,r*.58f,Vector3.up*.68f);c.Emit(31,1.6f,.22f,Vector3.up*.4f);c.Play(Sound(6),.19f,UnityEngine.Random.Range(.75f,1.24f));}
 internal static void Step(Vector3 p,bool big){Cloud c=Get(p,.32f,gold);c.Play(Sound(big?0:1),big?.56f:.13f,UnityEngine.Random.Range(.91f,1.09f));c.Emit(10,.45f,.32f,Vector3.up*.22f);}
 /// <summary>
 /// The extra clip plays only when NativeSound.Pick returns one.
 /// </summary>
 internal static void Alert(Vector3 p,bool boss){Cloud c=Get(p,boss?2.4f:.45f,green);c.Play(Sound(boss?7:1),boss?.62f:.18f,1);if(boss){AudioClip clip=NativeSound.Pick(0);if(clip)c.Play(clip,.22f,.87f);}
 c.Emit(boss?26:9,boss?1.2f:.35f,.18f,Vector3.up*.4f);}
 internal static void Burst(Vector3 p,float radius,int count){Get(p,.5f,green).Emit(count,radius,.21f,Vector3.zero);}
 /// <summary>
 /// Ring radius by id: 1 gives 6, 6 gives 4, 7 gives 1.3 and the rest 2.1. The welling dots lie on
 /// a three-turn spiral with radius 2.35 rising to 1.65, and each one's velocity carries it to the
 /// axis within one life. For life 1 the first dot goes from radius 2.35 at height 0 to the axis at
 /// height 3.4. With life under 0.35 the divisor stays 0.35, so those dots stop short of the axis.
 /// </summary>
 internal static void Charge(Vector3 p,int id,float life,Vector3 dir){Cloud c=Get(p,life,id==6?purple:green);c.Ring(id==1?6:id==6?4:id==7?1.3f:2.1f,0);if(id!=7){c.Tendrils(2.2f,18,life,1.15f);Cloud welling=Get(p,life,id==6?purple:id==4?gold:green);for(int i=0;i<96;i++){float u=i/96f;Vector3 direction=Quaternion.Euler(0,u*1080,0)*Vector3.forward;float radius=2.35f;Vector3 velocity=(Vector3.up*(3.4f-u*1.35f)-direction*radius)/Mathf.Max(life,.35f);welling.Dot(direction*radius+Vector3.up*(u*1.65f),.22f,velocity);}}
 // Sound by id: 7 uses index 1, 6 and 9 use 7, others use 3. Id 2 adds two rows of ten dots at
 // ±45° from dir, spaced by dir's length.
 c.Play(Sound(id==7?1:id==6||id==9?7:3),id==7?.18f:.58f,1);c.Emit(id==7?13:76,1,.32f,Vector3.up*(id==7?.6f:3));if(id==2)for(int side=-1;side<=1;side+=2)for(int i=1;i<=10;i++)c.Dot(Quaternion.Euler(0,45*side,0)*dir*i,.27f,Vector3.zero);}
 /// <summary>
 /// Launch only arms the trail; Update draws it over the cloud's life.
 /// </summary>
 internal static void Comet(Vector3 from,Vector3 to,float life){Cloud c=Get(from,life,new Color(.91f,.38f,1));c.Launch(to);c.Play(Sound(5),.4f,UnityEngine.Random.Range(1.1f,1.32f));}
 /// <summary>
 /// Tint: id 4 gold, 3 green, others purple. Ring radius: 10 gives 2.45, 3 gives 0.72, others 1.92.
 /// </summary>
 internal static void Warn(Vector3 origin,Vector3 p,float life,int id){Cloud c=Get(p,life,id==4?gold:id==3?green:purple);c.Ring(id==10?2.45f:id==3?.72f:1.92f,0);c.Emit(22,.48f,.15f,Vector3.up*.39f);
 // The arc starts 4.5 above origin and lands at the cloud.
 if(id==9||id==5)c.Tendrils(id==9?.7f:1.6f,6,life,.2f);if(id==4)c.Arc(origin+Vector3.up*4.5f);}
 internal static void Impact(Vector3 p,int id,float radius,Vector3 dir){Cloud c=Get(p+Vector3.up*.12f,id==6||id==8?2:id==2?.82f:1.38f,id==6||id==5||id==10?purple:id==1||id==4?gold:green);
 // Id 2 fans 98 dots along dir with random yaw and pitch and a downward pull of 3.3, as a directed
 // spray instead of a ring.
 if(id==2){for(int i=0;i<98;i++){Vector3 v=Quaternion.Euler(UnityEngine.Random.Range(-6,6),UnityEngine.Random.Range(-39,39),0)*dir*UnityEngine.Random.Range(5,15)-Vector3.up*3.3f;c.Dot(UnityEngine.Random.insideUnitSphere*.14f,UnityEngine.Random.Range(.35f,1.25f),v);}c.Mist(52,.75f,dir*7-Vector3.up*3);}
 else{c.Ring(radius,.22f);c.Emit(id==7?22:96,radius*.8f,id==7?.14f:.27f,Vector3.up*(id==5||id==9?3:1.2f));if(id!=7){c.Mist(id==6?70:36,radius*.48f,Vector3.up*.6f);c.Tendrils(Mathf.Min(radius,4),id==6?18:9,.8f,id==5||id==9?2.6f:.45f);}if(id==1||id==6){c.Wave(radius);Cloud near=Get(p+Vector3.up*.19f,.8f,id==6?gold:new Color(.83f,.51f,.18f));near.Emit(86,2,.17f,Vector3.up*2.7f);near.Corona(radius);}
 // Root model size by id: 9 gives 0.72, 5 gives 1.25, 3 gives 0.46.
 if(id==3||id==5||id==9){c.Grow(id==9?.72f:id==5?1.25f:.46f);}
 // Six roots, 60° apart, 20 dots each. Their reach shrinks as 1 - u² plus a wiggle while they rise
 // 2.7u and thin from 0.55 to 0.1. At u=0.5 the reach is about 0.62 and the height 1.35.
 if(id==5||id==3||id==9)for(int seed=0;seed<6;seed++){Vector3 d=Quaternion.Euler(0,seed*60,0)*Vector3.forward;for(int i=0;i<20;i++){float u=i/20f;c.Dot(d*(1-u*u+.13f*Mathf.Sin(u*9))+Vector3.up*u*2.7f,.45f*(1-u)+.1f,Vector3.up*.25f);}}}
 // Sound index by id: 7 uses 1, 8 uses 9, 6 uses 8, 4 uses 6, 2 uses 5, 1 uses 2, others use 4.
 if(id==1||id==6||id==8||id==10)c.Flash();int sound=id==7?1:id==8?9:id==6?8:id==4?6:id==2?5:id==1?2:4;c.Play(Sound(sound),id==2||id==4||id==9?.32f:id==7?.22f:.71f,UnityEngine.Random.Range(.92f,1.08f));
 if(id==1||id==5||id==6||id==8){AudioClip native=NativeSound.Pick(id==1||id==6?1:2);if(native)c.Play(native,.22f,.92f);}}
}
/// <summary>
/// life is the effect length and time the seconds since Begin. start is the arc offset; destination
/// and previous drive the comet trail.
/// </summary>
public sealed class Cloud : MonoBehaviour{ParticleSystem ps;AudioSource speaker,echo;Light lamp;float life,time;Color tint;bool arc,comet;Vector3 start,destination,previous;Transform growth;float growthSize;
 /// <summary>
 /// World simulation space leaves particles where they were emitted. Emission and shape are off, so
 /// particles come only from explicit Emit calls, capped at 680.
 /// </summary>
 internal void Init(Material m){ps=gameObject.AddComponent<ParticleSystem>();ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);var main=ps.main;main.loop=false;main.playOnAwake=false;main.maxParticles=680;main.simulationSpace=ParticleSystemSimulationSpace.World;
 var emission=ps.emission;emission.enabled=false;var shape=ps.shape;shape.enabled=false;var color=ps.colorOverLifetime;color.enabled=true;
 // The colour multiplies each particle's start colour: white fading to brown, with alpha holding
 // at 0.85 until 55% of the lifetime and reaching 0 at the end.
 Gradient g=new Gradient();g.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(new Color(.49f,.31f,.17f),1)},new[]{new GradientAlphaKey(1,0),new GradientAlphaKey(.85f,.55f),new GradientAlphaKey(0,1)});color.color=new ParticleSystem.MinMaxGradient(g);GetComponent<ParticleSystemRenderer>().sharedMaterial=m;
 // Volume falls off linearly from 3 to 42 units. echo, set up the same, takes a second clip so the
 // first keeps its pitch.
 speaker=gameObject.AddComponent<AudioSource>();echo=gameObject.AddComponent<AudioSource>();foreach(AudioSource a in new[]{speaker,echo}){a.spatialBlend=1;a.minDistance=3;a.maxDistance=42;a.rolloffMode=AudioRolloffMode.Linear;}}
 /// <summary>
 /// Resets the timer and flags and hides any root left from a previous use.
 /// </summary>
 internal void Begin(Vector3 p,float duration,Color col){gameObject.SetActive(true);transform.position=p;life=duration;time=0;tint=col;arc=comet=false;if(growth)growth.gameObject.SetActive(false);ps.Play();}
 internal void Play(AudioClip clip,float volume,float pitch){AudioSource source=speaker.isPlaying?echo:speaker;source.pitch=pitch;source.PlayOneShot(clip,volume);}
 /// <summary>
 /// The light is added on first use and kept. Update fades it by 6 per second, reaching 0 at 0.4 s,
 /// then disables it.
 /// </summary>
 internal void Flash(){if(!lamp){lamp=gameObject.AddComponent<Light>();lamp.range=9;lamp.shadows=LightShadows.None;}lamp.enabled=true;lamp.color=tint;lamp.intensity=2.4f;}
 /// <summary>
 /// Lifetime is the cloud's remaining life, at least 0.08 s, so later dots end with the cloud.
 /// </summary>
 internal void Dot(Vector3 offset,float size,Vector3 velocity){ParticleSystem.EmitParams e=new ParticleSystem.EmitParams{position=transform.position+offset,velocity=velocity,startColor=tint,startSize=size,startLifetime=Mathf.Max(.08f,life-time)};ps.Emit(e,1);}
 /// <summary>
 /// Fixed colour and lifetime; the tint is ignored.
 /// </summary>
 internal void Spore(Vector3 pos,float scale,float alpha){ParticleSystem.EmitParams e=new ParticleSystem.EmitParams{position=transform.position+pos+Vector3.up*.19f,velocity=Vector3.up*UnityEngine.Random.Range(.28f,.8f),startSize=scale,startColor=new Color(.37f,.82f,.12f,alpha),startLifetime=.94f};ps.Emit(e,1);}
 /// <summary>
 /// Positive y scaled by 0.28 flattens the mist into a low layer.
 /// </summary>
 internal void Mist(int n,float radius,Vector3 velocity){for(int i=0;i<n;i++){Vector3 offset=UnityEngine.Random.insideUnitSphere*radius;offset.y=Mathf.Abs(offset.y)*.28f;ParticleSystem.EmitParams e=new ParticleSystem.EmitParams{position=transform.position+offset,velocity=velocity+UnityEngine.Random.insideUnitSphere*.65f,startColor=new Color(tint.r*.55f,tint.g*.58f,tint.b*.36f,.31f),startSize=UnityEngine.Random.Range(.65f,1.75f),startLifetime=Mathf.Max(.12f,life-time)};ps.Emit(e,1);}}
 /// <summary>
 /// One hundred particles 3.6° apart at speed radius/0.44 with lifetime 0.44, so each travels
 /// radius units, e.g. 33.6 units/s for radius 14.8.
 /// </summary>
 internal void Wave(float radius){for(int i=0;i<100;i++){Vector3 dir=Quaternion.Euler(0,i*3.6f,0)*Vector3.forward;ParticleSystem.EmitParams e=new ParticleSystem.EmitParams{position=transform.position+dir*.3f+Vector3.up*.17f,velocity=dir*radius/.44f,startColor=new Color(tint.r,tint.g,tint.b,.7f),startSize=UnityEngine.Random.Range(.32f,.64f),startLifetime=.44f};ps.Emit(e,1);}}
 /// <summary>
 /// 24 spokes 15° apart, 14 particles each. Outward speed rises from 0.38r to about 1.35r, with a
 /// sideways sine and an upward arch peaking mid-spoke.
 /// </summary>
 internal void Corona(float radius){for(int seed=0;seed<24;seed++){Vector3 dir=Quaternion.Euler(0,15*seed,0)*Vector3.forward;for(int rib=0;rib<14;rib++){float t=rib/14f;Vector3 side=Vector3.Cross(Vector3.up,dir);Vector3 v=dir*(radius*(.38f+t*1.04f))+side*Mathf.Sin(7*t+seed)*1.1f+Vector3.up*(Mathf.Sin(t*Mathf.PI)*2.65f);
 ParticleSystem.EmitParams e=new ParticleSystem.EmitParams{position=transform.position+dir*.42f,velocity=v,startColor=new Color(tint.r,tint.g,tint.b,.8f),startSize=.29f-t*.14f,startLifetime=.76f};ps.Emit(e,1);}}}
 /// <summary>
 /// Spokes are jittered by up to 9°, and each reaches 0.65 to 1.12 times radius.
 /// </summary>
 internal void Tendrils(float radius,int count,float duration,float height){for(int seed=0;seed<count;seed++){float a=seed*360f/count+UnityEngine.Random.Range(-9,9);Vector3 outward=Quaternion.Euler(0,a,0)*Vector3.forward;Vector3 side=Vector3.Cross(Vector3.up,outward);float reach=radius*UnityEngine.Random.Range(.65f,1.12f);
 // t runs from 0 to 1 over 16 points. The height follows sin(0.72πt), which peaks near t=0.69 and
 // ends at about 0.77 height. The sideways wobble grows with t.
 for(int rib=0;rib<16;++rib){float t=rib/15f;Vector3 p=outward*reach*t+side*Mathf.Sin(t*7f+seed)*.23f*t+Vector3.up*(height*Mathf.Sin(t*Mathf.PI*.72f));
 ParticleSystem.EmitParams e=new ParticleSystem.EmitParams{position=transform.position+p,velocity=Vector3.up*.15f,startColor=new Color(tint.r*.63f,tint.g*.69f,tint.b*.45f,.81f),startSize=.14f+.22f*(1-t),startLifetime=Mathf.Min(life,Mathf.Max(.1f,duration))};ps.Emit(e,1);}}}
 /// <summary>
 /// Uses about 45 dots per unit radius, clamped to 28..360: r=0.72 gives 32 and r=6 gives 270.
 /// </summary>
 internal void Ring(float r,float spread){for(int n=Mathf.Clamp((int)(r*45),28,360),i=0;i<n;i++){Vector3 d=Quaternion.Euler(0,i*360f/n,0)*Vector3.forward;Dot(d*r+Vector3.up*UnityEngine.Random.Range(.08f,.18f), UnityEngine.Random.Range(.25f,.5f),d*spread*r);}}
 /// <summary>
 /// Points come from the upper half-sphere. They start at 0.35r and move outward at up to r plus
 /// the base velocity.
 /// </summary>
 internal void Emit(int n,float r,float size,Vector3 velocity){for(int i=0;i<n;i++){Vector3 p=UnityEngine.Random.insideUnitSphere;p.y=Mathf.Abs(p.y);Dot(p*r*.35f,size*UnityEngine.Random.Range(.45f,1.5f),velocity+p*r);}}
 /// <summary>
 /// The root is attached once. If Attach yields nothing, no root is shown. It starts flat with a
 /// random yaw.
 /// </summary>
 internal void Grow(float size){if(!growth)growth=RootVisual.Attach(transform);if(!growth)return;growthSize=size;growth.gameObject.SetActive(true);growth.localRotation=Quaternion.Euler(0,UnityEngine.Random.Range(0,360),0);growth.localScale=new Vector3(size,.01f,size);}
 /// <summary>
 /// previous starts at the cloud so the first trail segment begins there.
 /// </summary>
 internal void Launch(Vector3 goal){comet=true;destination=goal;previous=transform.position;}
 /// <summary>
 /// The path is straight with a lift of 5u(1-u), which peaks at 1.25 at the midpoint. a and b form
 /// a frame across the path. steps puts one sample per 0.09 units moved since the last frame,
 /// limited to 1..32.
 /// </summary>
 void Trail(float u){Vector3 current=Vector3.Lerp(transform.position,destination,u)+Vector3.up*(5*u*(1-u));Vector3 forward=(destination-transform.position).normalized;Vector3 a=Vector3.Cross(Vector3.up,forward).normalized;Vector3 b=Vector3.Cross(forward,a);int steps=Mathf.Clamp(Mathf.CeilToInt((current-previous).magnitude/.09f),1,32);
 // The twist phase advances 16 radians per unit of distance from the start, which spirals the
 // outer layers.
 for(int s=1;s<=steps;s++){Vector3 c=Vector3.Lerp(previous,current,s/(float)steps);float q=16*(c-transform.position).magnitude;Vector3 twist=(a*Mathf.Sin(q)+b*Mathf.Cos(q))*.17f;
 // The middle layer is a bright, still, short-lived core; the outer layers are the tint and green,
 // drifting.
 for(int layer=0;layer<3;++layer){ParticleSystem.EmitParams e=new ParticleSystem.EmitParams{position=c+twist*(layer-1),velocity=layer==1?Vector3.zero:UnityEngine.Random.insideUnitSphere*.43f,startSize=layer==1?.53f:.25f,startLifetime=layer==1?.13f:.31f,startColor=layer==1?new Color(1,.92f,.56f):(layer==0?tint:new Color(.37f,1,.43f))};ps.Emit(e,1);}}
 previous=current;}
 internal void Arc(Vector3 from){arc=true;start=from-transform.position;}
 void Update(){time+=Time.deltaTime;if(comet){Trail(Mathf.Clamp01(time/life));if(time>=life)comet=false;}
 // The root grows over the first 0.22 s, then sinks by 0.7 of its size and flattens from 55% of
 // life to the end.
 if(growth&&growth.gameObject.activeSelf){float rise=Mathf.SmoothStep(0,1,Mathf.InverseLerp(0,.22f,time)),fade=Mathf.SmoothStep(0,1,Mathf.InverseLerp(life*.55f,life,time));growth.localPosition=Vector3.down*growthSize*fade*.7f;growth.localScale=new Vector3(growthSize*(.6f+.4f*rise),growthSize*Mathf.Max(.01f,rise*(1-fade)),growthSize*(.6f+.4f*rise));}
 if(lamp&&lamp.enabled){lamp.intensity=Mathf.Max(0,2.4f-time*6);if(time>.4f)lamp.enabled=false;}
 // u stays 0 until the last 1.48 s of life, then runs to 1. The particle moves from start to the
 // cloud under a lift of 18u(1-u), which peaks at 4.5.
 if(arc&&time<life){float u=Mathf.Clamp01(1-(life-time)/1.48f);Vector3 p=start*(1-u)+Vector3.up*(18*u*(1-u));ParticleSystem.EmitParams e=new ParticleSystem.EmitParams{position=transform.position+p,velocity=Vector3.zero,startSize=.61f,startColor=tint,startLifetime=.18f};ps.Emit(e,1);}
 // Waiting for the audio to stop keeps one-shots from being cut when the object is disabled.
 if(time>life+.35f&&!speaker.isPlaying&&!echo.isPlaying){ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);gameObject.SetActive(false);Fx.Release(this);}}}}
