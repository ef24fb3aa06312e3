/*
 * Builds a procedural colossal squid out of generated meshes parented under a given root
 * transform, and animates it each frame. The constructor makes materials through Surface, which
 * clones a rig rope material and paints generated pigment textures. It then builds the body parts
 * through Part, which records every mesh, and adds ten SquidLimb objects. Animate eases speed,
 * bank, escape, swim and duel state toward their targets. It rebuilds head and fin vertices from
 * stored rest copies, then hands the state to every limb. SetLevel swaps skin textures and the
 * pale color, and Dispose destroys everything recorded in the mesh, material and texture lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling;

internal sealed class ColossalSquidVisual : IDisposable
{
    internal readonly Transform Root;
    private Material _skinMaterial;
    private Material _paleMaterial;
    private Material _finMaterial;
    /// <summary>
    /// ColorLevel 2 and 1 each have their own skin color, and any other value gets the third one;
    /// level 1 matches the mantle color the constructor uses.
    /// </summary>
    internal Color SkinColor
    {
        get
        {
            if (ColorLevel == 2) return new Color(.67f,.31f,.075f);
            return ColorLevel==1 ? new Color(.48f,.145f,.11f) : new Color(.27f,.19f,.53f);
        }
    }
    private readonly Transform _mantle;
    private readonly Transform _crown;
    private readonly Mesh _head;
    /// <summary>
    /// _headRest keeps the untouched vertices and _headWork is rewritten from it every frame, so
    /// the crown deformation never builds up over frames.
    /// </summary>
    private readonly Vector3[] _headRest, _headWork;
    internal readonly List<SquidLimb> Limbs = new();
    private readonly List<Mesh> _meshes = new();
    private readonly List<Material> _materials = new();
    /// <summary>
    /// Starts at 1 to match the colors the constructor builds, so SetLevel returns early when its
    /// normalised level is 1.
    /// </summary>
    internal int ColorLevel = 1;
    private readonly List<Texture2D> _textures = new();
    private readonly Mesh[] _fins = new Mesh[2];
    /// <summary>
    /// Index 0 is the side built with s = -1, index 1 the side with s = +1; each pair holds rest
    /// and working vertex arrays, like the head.
    /// </summary>
    private readonly Vector3[][] _finRest = new Vector3[2][], _finWork = new Vector3[2][];
    private float _speed,_bank,_escape,_death,_swim;
    internal SquidPose LastPose;
    /// <summary>
    /// Limbs 8 and 9 are the two long tentacles (i &gt;= 8 in the constructor); their tips are
    /// turned into world points through Root, and a new array is built on each read.
    /// </summary>
    internal Vector3[] ContactTips => new[] { Root.TransformPoint(Limbs[8].Tip), Root.TransformPoint(Limbs[9].Tip) };
    /// <summary>
    /// Target value only; Animate eases _duelBlend toward it and fades it out as death advances.
    /// </summary>
    internal float DuelActivity;
    private float _duelBlend;

    internal ColossalSquidVisual(Transform root)
    {
        Root = root; Root.localScale = Vector3.one * 2.1f;
        Material mantle = Surface(new Color(.48f,.145f,.11f), true, .08f);
        Material pale = Surface(new Color(.68f,.39f,.29f), false, .07f);
        Material fin = Surface(new Color(.37f,.095f,.075f), true, .08f);
        // Kept so SetLevel can replace textures and colors on these exact instances later.
        _skinMaterial = mantle;
        _paleMaterial = pale;
        _finMaterial = fin;
        Material dark = Surface(new Color(.12f,.065f,.035f), false, .12f);
        Material white = Surface(new Color(.23f,.29f,.25f), false, .30f);
        Material pupil = Surface(new Color(.012f,.018f,.018f), false, .45f);

        Mesh bodyMesh = Body(new[] {-4.8f,-4.55f,-4.1f,-3.4f,-2.4f,-1.2f,-.1f,.65f,.95f}, new[] {.025f,.38f,.8f,1.2f,1.52f,1.62f,1.45f,1.12f,1.04f}, .86f);
        _mantle = Part("Muscular mantle", bodyMesh, mantle).transform;
        _head = Body(new[] {.65f,.95f,1.3f,1.7f,2f}, new[] {.78f,.94f,1.04f,.94f,.73f}, .8f);
        // Cloning gives the working array its own storage, so writing deformed vertices never
        // changes the rest pose.
        _headRest = _head.vertices; _headWork = (Vector3[])_headRest.Clone();
        Part("Distinct head", _head, mantle);
        Part("Ventral siphon", CurveTube(new[] { new Vector3(0,-.65f,.25f), new Vector3(0,-1f,.8f), new Vector3(0,-.95f,1.42f) }, new[] {.36f,.29f,.21f}, 12), pale);
        Part("Siphon opening", CurveTube(new[] { new Vector3(0,-.95f,1.42f), new Vector3(0,-.94f,1.46f) }, new[] {.17f,.16f}, 12), dark);

        for (int side = 0; side < 2; side++)
        {
            float s = side == 0 ? -1f : 1f;
            Mesh finMesh = FinMesh(s);
            _fins[side] = finMesh; _finRest[side] = finMesh.vertices; _finWork[side] = (Vector3[])_finRest[side].Clone();
            Part(side==0 ? "Left fleshy fin" : "Right fleshy fin", finMesh, fin);
            Sphere("Eye socket", new Vector3(s*.97f,.1f,1.13f), new Vector3(.83f,.98f,1.08f), mantle);
            Sphere("Large eye", new Vector3(s*1.2f,.11f,1.36f), new Vector3(.66f,.78f,.81f), white);
            // The yaw is -s*38 degrees, so the two pupils are mirror images (+38 on side 0, -38 on
            // side 1).
            Sphere("Forward-facing pupil", new Vector3(s*1.39f,.11f,1.61f), new Vector3(.21f,.53f,.50f), pupil).localRotation = Quaternion.Euler(0,-s*38f,0);
        }

        _crown = Sphere("Buccal crown", new Vector3(0,0,1.92f), new Vector3(1.3f,1.18f,.48f), pale);
        Part("Upper horn beak", Beak(false), dark); Part("Lower horn beak", Beak(true), dark);
        for (int i=0;i<10;i++)
        {
            bool tentacle = i >= 8;
            // Arms sit evenly at (i+.5)·π/4, so arm 0 is at π/8; tentacle 8 is at -.3 and tentacle
            // 9 at π+.3.
            float az = tentacle ? i == 8 ? -.3f : Mathf.PI + .3f : (i + .5f) * Mathf.PI / 4f;
            // Tentacles get length 6.5; arm length grows as sin(az) falls, e.g. arm 0 (sin ≈ .38)
            // gets 3.25+.31·.85 ≈ 3.51, and arm 5 (sin ≈ -.92) gets about 4.07.
            float z = tentacle ? 6.5f : 3.25f + (.5f - .5f*Mathf.Sin(az))*.85f;
            Limbs.Add(new SquidLimb(i,az,z,tentacle,mantle,pale,dark,Root,_meshes));
        }
        // One Hover frame with attack and hurt ages of -10 sets an initial pose before the first
        // real update.
        Animate(0, .016f, SquidPose.Hover, -10, -10, 0, 0, 0, new Vector3(0,0,8));
    }

    private Material Surface(Color color, bool texture, float gloss)
    {
        Material m = RigVisual.CloneNativeMaterial(null, RigMaterialKind.Rope); m.name = $"BA_ColossalSquid_{_materials.Count}";
        // Texture maps and shader keywords from the cloned material are cleared so only the flat
        // look set below remains.
        foreach (string map in new[] { "_MetallicGlossMap", "_SpecGlossMap", "_BumpMap" }) if (m.HasProperty(map)) m.SetTexture(map, null);
        foreach (string k in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_SPECGLOSSMAP", "_EMISSION" }) m.DisableKeyword(k);
        foreach (string p in new[] { "_Glossiness", "_Smoothness", "_GlossMapScale" }) if (m.HasProperty(p)) m.SetFloat(p, gloss);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f); if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(.07f,.07f,.07f));
        // With a texture, the tint is white so the generated pigment shows unchanged; without one,
        // the flat color comes from _Color over a white texture.
        if (m.HasProperty("_Color")) m.SetColor("_Color", texture ? Color.white : color);
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture ? SkinTexture(color) : Texture2D.whiteTexture);
        _materials.Add(m);
        return m;
    }

    internal void SetLevel(int level)
    {
        // The level is normalised by SquidEcology.Level first, and an unchanged level returns
        // before any texture is rebuilt.
        level = SquidEcology.Level(level); if (level==ColorLevel) return; ColorLevel = level;
        Color red = SkinColor, pale = level==2 ? new Color(.77f,.57f,.28f) : level==1 ? new Color(.65f,.34f,.25f) : new Color(.53f,.49f,.7f);
        foreach (Material material in new[]{_skinMaterial,_finMaterial})
        {
            if (!material.HasProperty("_MainTex")) continue;
            // The old texture is destroyed only if it was one this class generated (Remove
            // succeeded), so outside textures such as Texture2D.whiteTexture are left alone.
            if (material.GetTexture("_MainTex") is Texture2D old && _textures.Remove(old)) UnityEngine.Object.Destroy(old);
            material.SetTexture("_MainTex", SkinTexture(material==_finMaterial ? red*.78f : red, pale));
        }
        if (_paleMaterial.HasProperty("_Color")) _paleMaterial.SetColor("_Color", pale);
    }

    /// <summary>
    /// The x axis maps to the angle around each tube. The weight max(0,-sin)^4 is 1 at x = 96
    /// (radial 1.5π) and 0 at x = 32. It pulls the color up to 60% toward the underside color. Two
    /// Perlin layers then scale brightness by .77 + .32·a, plus .025, or minus .1 where the second
    /// noise is above .65.
    /// </summary>
    private Texture2D SkinTexture(Color red, Color? underside = null)
    {
        Texture2D t = new(128,128,TextureFormat.RGBA32,true){name="Original colossal squid pigment"}; t.filterMode=FilterMode.Bilinear; t.wrapMode=TextureWrapMode.Repeat;
        Color[] pixels = new Color[128*128];
        for (int y=0;y<128;y++) for (int x=0;x<128;x++)
        {
            float radial = x/128f*Mathf.PI*2f, dorsal=Mathf.Pow(Mathf.Max(0,-Mathf.Sin(radial)),4f);
            float a = Mathf.PerlinNoise(x*.13f,y*.17f), b = Mathf.PerlinNoise(x*.47f+13f,y*.43f+17f);
            Color c = Color.Lerp(red,underside ?? new Color(.65f,.34f,.25f),dorsal*.6f) * (.77f+a*.32f+(b>.65f?-.1f:.025f));
            // Alpha is forced to 1 because the brightness multiply above also scales alpha.
            c.a=1; pixels[y*128+x]=c;
        }
        // Registered in _textures so Dispose frees it and SetLevel can recognise it as
        // replaceable.
        t.SetPixels(pixels); t.Apply(); _textures.Add(t); return t;
    }

    private GameObject Part(string name, Mesh mesh, Material material)
    {
        // Parenting with worldPositionStays false keeps the given local coordinates relative to
        // Root and its 2.1 scale.
        _meshes.Add(mesh); GameObject go = new(name, typeof(MeshFilter), typeof(MeshRenderer)); go.transform.SetParent(Root,false);
        go.GetComponent<MeshFilter>().sharedMesh=mesh; go.GetComponent<MeshRenderer>().sharedMaterial=material; return go;
    }

    private Transform Sphere(string name, Vector3 position, Vector3 scale, Material material)
    {
        // Ellipsoid is one unit across, so localScale is the full diameter on each axis.
        GameObject go = Part(name,Ellipsoid(16,10),material); go.transform.localPosition=position; go.transform.localScale=scale; return go.transform;
    }

    private static Mesh Body(float[] z, float[] radii, float flatten)
    {
        Vector3[] p = new Vector3[z.Length]; for (int i=0;i<z.Length;i++) p[i]=new(0,0,z[i]);
        return MarineVisual.Tube(p,radii,24,flatten);
    }

    /// <summary>
    /// Each point gets a ring of `sides` vertices around a direction taken from its neighbours,
    /// with one-sided differences at the ends. The helper axis switches to forward when the
    /// direction is nearly vertical, so the cross product never collapses. Rings wrap by modulo
    /// with no seam vertex, and r needs an entry for every point.
    /// </summary>
    internal static Mesh CurveTube(Vector3[] p, float[] r, int sides)
    {
        Vector3[] v = new Vector3[p.Length*sides]; Vector2[] u = new Vector2[v.Length]; List<int> t = new();
        for (int i=0;i<p.Length;i++)
        {
            Vector3 local = p[Math.Min(p.Length-1,i+1)]-p[Math.Max(0,i-1)];
            Vector3 forward = local.normalized, side = Vector3.Cross(Mathf.Abs(forward.y)>.95f?Vector3.forward:Vector3.up,forward).normalized, up=Vector3.Cross(forward,side);
            for (int s=0;s<sides;s++)
            {
                float a=2*Mathf.PI*s/sides; int k=i*sides+s;
                v[k]=p[i]+(side*Mathf.Cos(a)+up*Mathf.Sin(a))*r[i];
                u[k]=new(s/(float)sides,i/(float)(p.Length-1));
                // The last ring has no next ring to join, so it adds vertices but no triangles.
                if (i>=p.Length-1) continue;
                int r0=i*sides+(s+1)%sides;
                t.AddRange(new[]{k,r0,k+sides,r0,r0+sides,k+sides});
            }
        }
        return Mesh(v,t.ToArray(),u);
    }

    private static Mesh Ellipsoid(int sides, int rings)
    {
        float[] z=new float[rings+1], r=new float[rings+1];
        // Rings run from z = -.5 to .5 with radius .5·sin, giving a unit-diameter sphere; the .001
        // floor keeps the pole rings from shrinking to zero radius.
        for (int ring=0;ring<=rings;ring++){float a=ring*Mathf.PI/rings;z[ring]=-.5f*Mathf.Cos(a);r[ring]=Mathf.Max(.001f,.5f*Mathf.Sin(a));}
        return Body(z,r,1f);
    }

    private static Mesh Beak(bool lower)
    {
        float dir = lower ? -1f : 1f;
        // Five vertices and six triangles make a closed wedge; dir mirrors y so the lower beak
        // points down, and null uv leaves the mesh without UVs.
        return Mesh(new[]{new Vector3(-.26f,0,2.04f),new Vector3(.26f,0,2.04f),new Vector3(0,dir*.3f,2.1f),new Vector3(0,dir*.1f,2.65f),new Vector3(0,-dir*.07f,2.47f)},new[]{0,2,3,2,1,3,0,3,4,1,4,3,0,4,1,0,1,2},null);
    }

    private static Mesh FinMesh(float side)
    {
        // A 15 by 7 grid is built twice, once as the upper surface and once as the lower, so the
        // fin has thickness and faces on both sides.
        int len=15,width=7; Vector3[] v=new Vector3[len*width*2]; Vector2[] uv=new Vector2[v.Length]; List<int> t=new();
        for (int layer=0;layer<2;layer++) for(int li=0;li<len;li++) for(int wi=0;wi<width;wi++)
        {
            // curve is 0 at both ends of the length and 1 in the middle, so the fin narrows to its
            // root at the front and back.
            float l=li/(float)(len-1), w=wi/(float)(width-1), curve=Mathf.Pow(Mathf.Max(0,Mathf.Sin(l*Mathf.PI)),.8f);
            int k=layer*len*width+li*width+wi; float root=.2f+1.1f*l;
            // Example at l = .5, w = 1 (curve 1): x = side·(.75+2.8) = ±3.55 and z = -4.55+1.9-.55
            // = -3.2, so the outer edge sweeps back.
            v[k]=new(side*(root+w*2.8f*curve),.2f+(layer==0?1f:-1f)*(.025f+.13f*Mathf.Sin(w*Mathf.PI)*curve),-4.55f+l*3.8f-w*.55f*curve);
            uv[k]=new(side<0f ? .05f+w*.17f : .45f-w*.17f,l);
            if (li>=len-1||wi>=width-1) continue;
            // Both the lower layer and the mirrored left side reverse winding; the XOR cancels
            // when both apply, so every face points outward.
            int a=k+1,c=k+width,d=c+1; bool flip=layer==1 ^ side<0;
            t.AddRange(flip?new[]{k,c,a,a,c,d}:new[]{k,a,c,a,d,c});
        }
        return Mesh(v,t.ToArray(),uv);
    }

    private static Mesh Mesh(Vector3[] v,int[] tri,Vector2[] uv)
    {Mesh m=new(){name="BA original colossal mesh",vertices=v,triangles=tri};if(uv!=null)m.uv=uv;m.RecalculateNormals();m.RecalculateBounds();return m;}

    internal void Animate(float time,float dt,SquidPose pose,double attackAge,double hurtAge,float deathAge,float speed,float turn,Vector3 aim,float lift=0f,Vector3[] wrap=null, float travelPitch=0f, float waterLevel=float.NegativeInfinity)
    {
        // t = 1-exp(-5·dt) eases at the same rate whatever the frame rate; dt = .016 gives t ≈
        // .077, and dt is floored at .001.
        LastPose=pose; float t=1f-Mathf.Exp(-Mathf.Max(.001f,dt)*5f); _speed=Mathf.Lerp(_speed,speed,t); _bank=Mathf.Lerp(_bank,Mathf.Clamp(turn,-1,1),t);
        // Death is not eased; it comes straight from deathAge spread over 2.8 seconds.
        _escape=Mathf.Lerp(_escape,pose==SquidPose.Escape?1:0,t); _death=SquidMotion.Smooth(deathAge/2.8);
        _duelBlend=Mathf.Lerp(_duelBlend,DuelActivity,t)*(1-_death);
        _swim = Mathf.Lerp(_swim,pose==SquidPose.Swim?1:0,t);
        float hit=SquidMotion.HurtPulse(hurtAge);
        Root.localRotation=Quaternion.Slerp(Root.localRotation,Quaternion.Euler(travelPitch - lift*18f + _death*18f + hit*7f + Mathf.Sin(time*2.8f)*_duelBlend*6f,0f,-_bank*12f*(1f-lift)+_death*36f+Mathf.Sin(time*3.35f+.8f)*_duelBlend*11f),t);
        // Position is set outright each frame: it sinks .65 with death and jolts back .22 on a
        // hurt pulse.
        Root.localPosition=new(0f,-_death*.65f,-hit*.22f);
        float pulse=Mathf.Sin(time*1.6f)*(.018f+_duelBlend*.025f)*(1-_death), release=Mathf.Pow(Mathf.Max(0f,Mathf.Sin(time*8f)),2f)*_escape*.1f;
        float cycle=SquidMotion.SwimGather(time), gather=_swim*cycle*.11f;
        _mantle.localScale=new(1f+pulse-release-gather,1f+pulse-release-gather,1f+gather*.18f);
        // The crown only follows the swim cycle while swimming, and any attack windup or
        // extension, escape or death pushes it back to fully open (1).
        float crownCycle=_swim*(1-SquidMotion.WindupCurl(attackAge))*(1-SquidMotion.Extension(attackAge))*(1-_escape)*(1-_death);
        float crownOpen=Mathf.Lerp(1f,SquidMotion.SwimCrown(time),crownCycle);
        _crown.localScale=new(1.3f*crownOpen,1.18f*crownOpen,.48f);
        for (int i=0;i<_headWork.Length;i++)
        {
            // Only head vertices past z = 1.3 follow the crown opening, reaching the full crown
            // scale by z = 2.0; the back of the head stays fixed.
            Vector3 v=_headRest[i]; float blend=SquidMotion.Smooth((v.z-1.3f)/.7f), open=1f+(crownOpen-1f)*blend;
            v.x*=open; v.y*=open; _headWork[i]=v;
        }
        _head.vertices=_headWork; _head.RecalculateNormals(); _head.RecalculateBounds();
        for (int cephalic=0;cephalic<2;cephalic++)
        {
            Vector3[] baseVertices=_finRest[cephalic], delta=_finWork[cephalic];
            for (int i=0;i<delta.Length;i++)
            {
                // Vertices within |x| ≤ .5 of the body never move, and the weight reaches 1 at |x|
                // = 3, so the fin root stays attached.
                Vector3 v=baseVertices[i]; float side=Mathf.Clamp01((Mathf.Abs(v.x)-.5f)/2.5f);
                // With no water level the fin counts as fully submerged; otherwise the weight
                // comes from each vertex's world height below the surface.
                float submergence = float.IsNegativeInfinity(waterLevel)
                    ? 1f : SquidMotion.Smooth((waterLevel - Root.TransformPoint(v).y + .10f) / .85f);
                // Out of water the fin ripples slowly by .016; underwater it waves faster with an
                // amplitude of .14 plus .025 per unit of speed, capped at speed 6.
                float wave=Mathf.Lerp(Mathf.Sin(time*.75f+v.z)*.016f,
                    Mathf.Sin(time*1.6f+v.z*1.8f+cephalic*.3f)*(.14f+Mathf.Min(_speed,6f)*.025f), submergence);
                // Bank lifts one fin and lowers the other, only as far as it is submerged; death
                // damps the wave and droops the fin by .65.
                v.y+=side*(wave*(1f-_death)-_death*.65f+_bank*(cephalic==0?-.2f:.2f)*submergence);
                delta[i]=v;
            }
            _fins[cephalic].vertices=delta; _fins[cephalic].RecalculateNormals(); _fins[cephalic].RecalculateBounds();
        }
        // wrap is read in pairs per limb, so when given it needs at least twice as many entries as
        // there are limbs (20).
        for(int i=0;i<Limbs.Count;i++) Limbs[i].Animate(time,attackAge,_speed,_bank,_escape,_death,pose,aim, _swim,
            wrap==null?null:wrap[i*2],wrap==null?null:wrap[i*2+1],Root,waterLevel,_duelBlend);
    }

    public void Dispose(){foreach(Mesh m in _meshes)UnityEngine.Object.Destroy(m);foreach(Material m in _materials)UnityEngine.Object.Destroy(m);foreach(Texture2D t in _textures)UnityEngine.Object.Destroy(t);}
}
