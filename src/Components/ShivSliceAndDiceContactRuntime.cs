/*
 * Drives one contact hit effect by hand. Configure resolves child parts and curves from settings.
 * Begin places the effect at a hit point, aims each "Body" particle emitter at the struck target's
 * largest visible mesh, and restarts every system. Sample then steps the particles to a
 * caller-given age and rebuilds two camera-facing slash ribbon meshes. Configure must run before
 * Begin, and Begin before Sample, because Begin creates the property block, meshes and renderer
 * list that Sample uses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShivMod.Survivors.Shiv.Components {
    public sealed class ShivSliceAndDiceContactRuntime : MonoBehaviour {
        /// <summary>
        /// Remembers whether a mesh has any non-degenerate triangle. It is shared by all instances
        /// and keeps negative answers too.
        /// </summary>
        static readonly Dictionary<Mesh, bool> meshHasArea = new Dictionary<Mesh, bool>();

        public ParticleSystem[] systems;
        public MeshRenderer slashMain,slashDetail;
        public AnimationCurve spatialAlpha,spatialSize,slashSize;
        public Gradient slashColor;
        public float slashLifetime=.5f,slashRadius=.0762f;
        public float mainTextureSize=12.7f,detailTextureSize=2.54f;
        public Quaternion pathHeading=Quaternion.identity;
        Mesh[] meshes;Camera viewCamera;
        Vector3 start,end;
        MaterialPropertyBlock properties;
        ParticleSystemRenderer[] renderers;
        float sampledAge;
        Vector3[] vertexBuffer;
        Vector2[] uvBuffer;
        Color[] colorBuffer;
        int[] triangleBuffer;

        public int AliveParticles {get{int n=0;foreach(ParticleSystem ps in systems)n+=ps.particleCount;return n;}}
        /// <summary>
        /// With 24 vertices per ribbon this reads 48 while a slash is drawn. It reads 0 before the
        /// first Begin and after age passes slashLifetime, since BuildSlash clears the meshes.
        /// </summary>
        public int SlashVertices{get{return meshes!=null?meshes[0].vertexCount+meshes[1].vertexCount:0;}}

        public void Configure(ShivSliceAndDiceVisualSettings settings) {
            // Each path is looked up under this transform; a path that is not found makes Find
            // return null, and GetComponent then throws.
            systems=Array.ConvertAll(settings.contactSystems,delegate(string p){return transform.Find(p).GetComponent<ParticleSystem>();});
            slashMain=transform.Find(settings.slashMain).GetComponent<MeshRenderer>();
            slashDetail=transform.Find(settings.slashDetail).GetComponent<MeshRenderer>();
            spatialAlpha=settings.spatialAlpha.Build();spatialSize=settings.spatialSize.Build();slashSize=settings.slashSize.Build();
            slashColor=settings.BuildSlashColor();slashLifetime=settings.slashLifetime;slashRadius=settings.slashRadius;
            mainTextureSize=settings.mainTextureSize;detailTextureSize=settings.detailTextureSize;
        }

        public void Begin(GameObject target,Camera camera,Vector3 origin) {
            if(properties==null)properties=new MaterialPropertyBlock();
            viewCamera=camera;
            transform.position=origin;
            // The endpoints are fixed offsets around the hit point, turned by pathHeading. They
            // lie about 2.49 units apart (square root of 2.4², 0.6² and 0.3²), a length BuildSlash
            // uses for texture tiling.
            start=origin+pathHeading*new Vector3(-1.2f,.35f,-.4f);
            end=origin+pathHeading*new Vector3(1.2f,-.25f,-.1f);
            // Both meshes are created and bound on the first Begin only; later calls reuse them.
            if(meshes==null){
                meshes=new Mesh[]{new Mesh{name="Native slash main"},new Mesh{name="Native slash detail"}};
                slashMain.GetComponent<MeshFilter>().sharedMesh=meshes[0];
                slashDetail.GetComponent<MeshFilter>().sharedMesh=meshes[1];
            }
            foreach(ParticleSystem ps in systems){
                if(ps.name.StartsWith("Body")){
                    // The contact effects sample the target's mesh shape.
                    // Prefer the target's skinned renderer and fall back to
                    // a mesh filter, then to a sphere.
                    ParticleSystem.ShapeModule shape=ps.shape;
                    shape.enabled=true;
                    SkinnedMeshRenderer skin=BodySkin(target);
                    // The mesh filter search runs only when no usable skinned renderer was found.
                    MeshFilter filter=skin==null?BodyFilter(target):null;
                    if(skin!=null){
                        shape.shapeType=ParticleSystemShapeType.SkinnedMeshRenderer;
                        shape.skinnedMeshRenderer=skin;
                        shape.meshShapeType=ParticleSystemMeshShapeType.Triangle;
                    } else if(filter!=null){
                        shape.shapeType=ParticleSystemShapeType.Mesh;
                        shape.mesh=filter.sharedMesh;
                        shape.meshShapeType=ParticleSystemMeshShapeType.Triangle;
                        shape.scale=filter.transform.lossyScale;
                        // The filter's world placement is copied, with its position given as an
                        // offset from origin, where this object now sits.
                        shape.position=filter.transform.position-origin;
                        shape.rotation=filter.transform.eulerAngles;
                    } else {
                        shape.shapeType=ParticleSystemShapeType.Sphere;
                        shape.radius=.8f;
                    }
                }
                // Stopping with clear before Play makes each Begin start from zero particles
                // instead of continuing an earlier hit.
                ps.Stop(false,ParticleSystemStopBehavior.StopEmittingAndClear);
                ps.Play(false);
            }
            // The renderer list is built on the first Begin and kept afterwards.
            if(renderers==null)renderers=Array.ConvertAll(systems,delegate(ParticleSystem ps){return ps.GetComponent<ParticleSystemRenderer>();});
            sampledAge=0f;
            Sample(0f);
        }
        static bool HasArea(Mesh mesh){
            if(mesh==null)return false;
            bool cached;
            if(meshHasArea.TryGetValue(mesh,out cached))return cached;
            bool area=false;
            if(mesh.isReadable){
                Vector3[] vertices=mesh.vertices;int[] indices=mesh.triangles;
                // A readable mesh passes once any triangle's edge cross product has a squared
                // length above 1e-12. An unreadable mesh passes with at least three vertices and a
                // bounds diagonal over 1e-4.
                for(int i=0;!area&&i+2<indices.Length;i+=3)
                    area=Vector3.Cross(vertices[indices[i+1]]-vertices[indices[i]],vertices[indices[i+2]]-vertices[indices[i]]).sqrMagnitude>.000000000001f;
            }else area=mesh.vertexCount>=3&&mesh.bounds.size.sqrMagnitude>.00000001f;
            meshHasArea[mesh]=area;
            return area;
        }

        /// <summary>
        /// A renderer counts as shown only if it is enabled, active and not forced off, and its
        /// bounds diagonal exceeds 0.01 units.
        /// </summary>
        static bool Shown(Renderer r){return r.enabled&&r.gameObject.activeInHierarchy&&!r.forceRenderingOff&&r.bounds.size.sqrMagnitude>.0001f;}
        static SkinnedMeshRenderer BodySkin(GameObject target){
            // Keeps the candidate with the largest squared bounds diagonal; ties keep the first
            // one found, and the result is null when nothing qualifies.
            if(target==null)return null;SkinnedMeshRenderer best=null;float score=0f;
            foreach(SkinnedMeshRenderer s in target.GetComponentsInChildren<SkinnedMeshRenderer>())
                if(Shown(s)&&HasArea(s.sharedMesh)){float area=s.bounds.size.sqrMagnitude;if(area>score){best=s;score=area;}}
            return best;
        }
        static MeshFilter BodyFilter(GameObject target){
            if(target==null)return null;MeshFilter best=null;float score=0f;
            foreach(MeshFilter f in target.GetComponentsInChildren<MeshFilter>()){
                MeshRenderer r=f.GetComponent<MeshRenderer>();
                if(r!=null&&Shown(r)&&HasArea(f.sharedMesh)){float area=r.bounds.size.sqrMagnitude;if(area>score){best=f;score=area;}}
            }
            return best;
        }
        public void Sample(float age) {
            float dt=age-sampledAge;
            // Particles only advance: an age below the last sampled one skips simulation, while
            // _Age and the slash still follow the new age.
            if(dt>0f){
                foreach(ParticleSystem ps in systems)ps.Simulate(dt,false,false,true);
                sampledAge=age;
            }
            properties.SetFloat("_Age",age);
            foreach(ParticleSystemRenderer r in renderers)r.SetPropertyBlock(properties);
            for(int i=0;i<2;i++)BuildSlash(i,age);
        }

        void BuildSlash(int pass,float age){
            Mesh mesh=meshes[pass];mesh.Clear();
            // Because the mesh is cleared first, the slash disappears once age reaches
            // slashLifetime.
            if(age>=slashLifetime)return;
            // Twelve cross-sections give 24 vertices, and 11 quads of two triangles give 66
            // indices.
            if(vertexBuffer==null){vertexBuffer=new Vector3[24];uvBuffer=new Vector2[24];colorBuffer=new Color[24];triangleBuffer=new int[66];}
            Vector3[] vertices=vertexBuffer;Vector2[] uv=uvBuffer;Color[] colors=colorBuffer;int[] triangles=triangleBuffer;
            Vector3 forward=(end-start).normalized;
            float distance=Vector3.Distance(start,end);
            // For example, slashLifetime 0.5 and age 0.25 give normalized 0.5.
            float normalized=Mathf.Clamp01(age/slashLifetime);
            float size=Mathf.Max(0f,slashSize.Evaluate(normalized));
            for(int i=0;i<12;i++){
                float fraction=i/11f;
                Vector3 center=Vector3.Lerp(start,end,fraction);
                Vector3 viewDirection=viewCamera!=null?viewCamera.transform.position-center:Vector3.back;
                // The side vector is perpendicular to the path and to the line toward the camera,
                // so the ribbon faces the viewer. Without a camera, Vector3.back is used as the
                // view direction.
                Vector3 side=Vector3.Cross(forward,viewDirection.normalized).normalized;
                // With slashRadius 0.0762 and both curves at 1, this is 0.1524 for the main pass
                // and 0.762 for detail. The two vertices sit half of it to either side.
                float halfWidth=2f*slashRadius*Mathf.Max(0f,spatialSize.Evaluate(fraction))*size*(pass==0?1f:5f);
                Color color=slashColor.Evaluate(normalized);
                // Alpha ramps in over the first tenth of the lifetime, then falls linearly. At
                // normalized 0.05 it is 0.5×0.95=0.475, and at 0.5 it is 0.5, each times the
                // spatial curve.
                color.a=Mathf.Clamp01(spatialAlpha.Evaluate(fraction))*Mathf.Clamp01(normalized/.1f)*(1f-normalized);
                vertices[i*2]=transform.InverseTransformPoint(center-side*halfWidth*.5f);
                vertices[i*2+1]=transform.InverseTransformPoint(center+side*halfWidth*.5f);
                // V tiles by path length: at the far end it is 2.49/12.7≈0.196 for main and
                // 2.49/2.54≈0.98 for detail.
                uv[i*2]=new Vector2(0f,fraction*distance/(pass==0?mainTextureSize:detailTextureSize));
                uv[i*2+1]=new Vector2(1f,uv[i*2].y);
                colors[i*2]=colors[i*2+1]=color;
                if(i<11){
                    int t=i*6,v=i*2;
                    // Each quad joins cross-section i to i+1 with two triangles that share the v+1
                    // to v+2 diagonal.
                    triangles[t]=v;triangles[t+1]=v+1;triangles[t+2]=v+2;
                    triangles[t+3]=v+1;triangles[t+4]=v+3;triangles[t+5]=v+2;
                }
            }
            mesh.vertices=vertices;mesh.uv=uv;mesh.colors=colors;mesh.triangles=triangles;
            // Bounds are recomputed because the ribbon changes at each sample.
            mesh.RecalculateBounds();
            MeshRenderer renderer=pass==0?slashMain:slashDetail;
            properties.SetFloat("_Age",age);
            renderer.SetPropertyBlock(properties);
        }


        /// <summary>
        /// Destroy works only in play mode; outside it, DestroyImmediate frees the meshes.
        /// </summary>
        void OnDestroy(){if(meshes!=null)foreach(Mesh m in meshes)if(Application.isPlaying)Destroy(m);else DestroyImmediate(m);}
    }
}
