/*
 * Builds a rolled tent bundle model from code and attaches it to an item prefab, in place of the
 * prefab's own visible meshes. Build hides the prefab's renderers and solid colliders, then adds a
 * child root made of hide panels, end spirals, straps with buckles, pegs and rope coils. Rod
 * places stretched cylinders, while Ring and MeshObject build custom meshes. Every part shares
 * flat-tinted materials from Make, which copies the floor piece's material, so the "wood_floor"
 * prefab must already be registered when Build runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PocketTent
{
    public static class BundleModel
    {
        internal static Material Make(Color color)
        {
            // Copies the shared material rather than editing it, so the floor piece keeps its
            // look; the white texture and removed normal map leave only the tint.
            Material material = new Material(Jotunn.Managers.PrefabManager.Instance.GetPrefab(
                "wood_floor").GetComponentInChildren<MeshRenderer>().sharedMaterial);
            material.mainTexture = Texture2D.whiteTexture;
            material.color = color;
            if (material.HasProperty("_BumpMap")) { material.SetTexture("_BumpMap", null); }
            material.DisableKeyword("_NORMALMAP");
            if (material.HasProperty("_Glossiness")) { material.SetFloat("_Glossiness", 0.08f); }
            return material;
        }

        private static void Rod(Transform root, string name, Vector3 a, Vector3 b,
                                float diameter, Material material)
        {
            // Unity's cylinder primitive is two units tall along its local Y, so a Y scale of half
            // the distance makes the rod span exactly from a to b, after it is rotated to point
            // along b - a.
            GameObject rod = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            rod.name = name; rod.transform.SetParent(root, false);
            rod.transform.localPosition = (a + b) * 0.5f;
            rod.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
            rod.transform.localScale = new Vector3(diameter, Vector3.Distance(a, b) * 0.5f, diameter);
            // DestroyImmediate removes the collider at once rather than at the end of the frame,
            // so the bundle's only solid shape is the box added at the end of Build.
            UnityEngine.Object.DestroyImmediate(rod.GetComponent<Collider>());
            rod.GetComponent<Renderer>().sharedMaterial = material;
        }

        private static void Ring(Transform root, string name, float radius, float width,
                                 float z, Material material)
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            // Sixteen steps of PI/8 go once around the full circle. Each segment is one quad
            // listed in both windings, so the band can be seen from inside and outside.
            for (int i = 0; i < 16; i++) {
                float a = i * Mathf.PI / 8, b = (i + 1) * Mathf.PI / 8; int v = vertices.Count;
                vertices.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, z - width * 0.5f));
                vertices.Add(new Vector3(Mathf.Cos(b) * radius, Mathf.Sin(b) * radius, z - width * 0.5f));
                vertices.Add(new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, z + width * 0.5f));
                vertices.Add(new Vector3(Mathf.Cos(b) * radius, Mathf.Sin(b) * radius, z + width * 0.5f));
                triangles.AddRange(new[] { v, v + 2, v + 1, v + 1, v + 2, v + 3,
                                           v + 1, v + 2, v, v + 3, v + 2, v + 1 });
            }
            MeshObject(root, name, vertices, triangles, material);
        }

        private static void MeshObject(Transform root, string name, List<Vector3> v,
                                       List<int> t, Material material)
        {
            GameObject obj = new GameObject(name); obj.transform.SetParent(root, false);
            Mesh mesh = new Mesh(); var vertices = new List<Vector3>(); var triangles = new List<int>();
            // Gives each triangle corner its own vertex, so RecalculateNormals yields flat
            // per-face shading. Every index in t must be a valid position in v.
            foreach (int i in t) { triangles.Add(vertices.Count); vertices.Add(v[i]); }
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            obj.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        public static void Build(GameObject prefab)
        {
            // Triggers are left enabled and only solid colliders are switched off, so the original
            // shapes stop blocking while any trigger behaviour stays.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = false;
            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                if (!collider.isTrigger) { collider.enabled = false; }
            GameObject root = new GameObject("Rolled tent bundle");
            root.transform.SetParent(prefab.transform, false);
            // Raises the bundle by about its radius, so a roll of roughly 0.26 rests on the
            // prefab's origin; the box collider centre below uses the same 0.28.
            root.transform.localPosition = new Vector3(0f, 0.28f, 0f);
            Transform t = root.transform;
            Material oat = Make(new Color(0.6f, 0.42f,0.24f));
            Material oatEdge = Make(new Color(0.74f,0.55f,0.33f));
            Material leather = Make(new Color(0.25f,0.10f,0.045f));
            Material iron = Make(new Color(0.2f,0.22f,0.23f));
            Material steel = Make(new Color(0.48f,0.46f,0.4f));
            Material rope = Make(new Color(0.62f, 0.44f, 0.2f));

            for (int i=0;i<16;i++) {
                List<Vector3> v=new List<Vector3>(); List<int> tri=new List<int>();
                // Each of the 16 panels covers PI/8 of the roll and has five rings along z from
                // -0.52 to 0.52. The radius bulges at mid-length, where d = 0.5 gives 0.24 + 0.018
                // = 0.258, and a small ripple varies with angle and ring.
                for (int z=0;z<5;z++){float d=z/4f; for(int s=0;s<2;s++){float a=(i+s)*Mathf.PI/8,r=.24f+.018f*Mathf.Sin(d*Mathf.PI)+.006f*Mathf.Sin(a*3+z);
                        v.Add(new Vector3(Mathf.Cos(a)*r,Mathf.Sin(a)*r,Mathf.Lerp(-.52f,.52f,d)));}
                    // Each ring adds two vertices, so b-2 and b-1 belong to the previous ring and
                    // b and b+1 to the current one, giving two triangles per step.
                    if(z>0){int b=z*2;tri.AddRange(new[]{b-2,b-1,b,b-1,b+1,b});}}
                // i % 3 == 0 picks the lighter edge colour for panels 0, 3, 6, 9, 12 and 15.
                MeshObject(t,"Folded hide panel",v,tri,i%3==0?oatEdge:oat);
            }
            foreach(int side in new[]{-1,1}) {
                Rod(t,"Dark rolled end",new Vector3(0,0,side*.5f),new Vector3(0,0,side*.515f),.47f,leather);
                var v=new List<Vector3>();var tri=new List<int>();
                // Traces 2.5 turns (5·PI) in 97 steps while the radius grows from 0.025 to 0.225.
                // Each quad is listed in both windings, like Ring, so it shows from either side.
                for(int i=0;i<=96;i++){float n=i/96f,a=n*Mathf.PI*5,r=.025f+.2f*n;
                    v.Add(new Vector3(Mathf.Cos(a)*r,Mathf.Sin(a)*r,side*.53f));
                    v.Add(new Vector3(Mathf.Cos(a)*(r+.026f),Mathf.Sin(a)*(r+.026f),side*.53f));
                    if(i>0){int q=i*2;tri.AddRange(new[]{q-2,q,q-1,q-1,q,q+1,q-1,q,q-2,q+1,q,q-1});} }
                MeshObject(t,"Spiral of rolled leather",v,tri,oatEdge);
            }
            foreach(float z in new[]{-.31f,.31f}) {
                Ring(t,"Wide leather strap",.272f,.1f,z,leather);
                // These two rods and the next two form a square frame 0.13 on each side, sitting
                // just outside the strap radius.
                foreach(float y in new[]{-.065f,.065f}) Rod(t,"Buckle edge",new Vector3(.278f,-.065f,z+y),new Vector3(.278f,.065f,z+y),.018f,steel);
                foreach(float y in new[]{-.065f,.065f}) Rod(t,"Buckle edge",new Vector3(.278f,y,z-.065f),new Vector3(.278f,y,z+.065f),.018f,steel);
                Rod(t,"Buckle tongue",new Vector3(.285f,0,z-.06f),new Vector3(.285f,0,z+.025f),.012f,iron); }
            for(int i=0;i<3;i++){Vector3 p=new Vector3(.25f,-.13f+i*.075f,0);
                Rod(t,"Iron tent peg",p+Vector3.back*.5f,p+Vector3.forward*.53f,.05f,iron);
                Rod(t,"Peg hooked head",p+Vector3.forward*.53f,p+new Vector3(.07f,0,.53f),.05f,iron);
                // A square base at z = -0.5 meets a tip at z = -0.65. The four triangles form only
                // the sides, and each peg's three parts share the offset p.
                MeshObject(t,"Pointed iron peg",new List<Vector3>{p+new Vector3(-.025f,-.025f,-.5f),p+new Vector3(.025f,-.025f,-.5f),p+new Vector3(.025f,.025f,-.5f),p+new Vector3(-.025f,.025f,-.5f),p+new Vector3(0,0,-.65f)},new List<int>{0,4,1,1,4,2,2,4,3,3,4,0},steel);}
            for(int loop=0; loop<3; loop++) {
                // The local function captures loop, so each coil is shifted 0.03 further along z.
                // Eighteen segments of PI/9 close an ellipse of radii 0.12 and 0.13.
                Vector3 P(float angle)
                { return new Vector3(.19f+Mathf.Cos(angle)*.12f, -.08f+Mathf.Sin(angle)*.13f, .25f+loop*.03f); }
                for(int k=0;k<18;k++){float a=k*Mathf.PI/9,b=(k+1)*Mathf.PI/9;Rod(t,"Coiled hemp rope",P(a),P(b),.028f,rope);} }
            BoxCollider box=prefab.AddComponent<BoxCollider>();
            // The box spans z from -0.05 - 0.6 = -0.65, the peg tips, to 0.55, just past the end
            // spirals, and y from 0 to 0.56 around the raised roll.
            box.center=new Vector3(.03f,.28f,-.05f);box.size=new Vector3(.65f,.56f,1.2f);
        }
    }
}
