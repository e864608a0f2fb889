/*
 * Dresses the house interior with procedural detail: wall trim for two storeys, a window, a
 * painting and sometimes bookshelves for each room, and a re-split of upper floor slabs so their
 * undersides show the ceiling plaster. Build is the entry point. It places box pieces through
 * Detail under rotated root transforms, calls Window for rooms (which in turn calls Drape twice),
 * and finally scans the scene for floor slabs to pass to CeilingUnderside. CeilingFixture is a
 * separate public builder. The window light cookie is held in a static field, so every window
 * light built in the process shares one texture.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall
{
    /// <summary>
    /// Interior dressing: painted wainscot panelling, skirting and cornices,
    /// framed paintings and bookshelves, a glass pendant lamp, and curtained
    /// sash windows, each lit by a cool cookie-masked spot light.
    /// </summary>
    public static class EnvironmentDetails
    {
        /// <summary>
        /// Created on the first Window call and reused by every later window light.
        /// </summary>
        static Texture2D cookie;

        /// <summary>
        /// Passes null as the first argument to CharacterModels.Part, so positions here are used as
        /// given rather than relative to a parent transform.
        /// </summary>
        static GameObject Shape(string name, PrimitiveType type, Vector3 pos,
            Vector3 scale, Material mat) => CharacterModels.Part(null, name,
            type, pos, scale, mat);
        /// <summary>
        /// The pieces stack downward from c: rose at 3.49, stem centred at 3.2, bowl at 2.94,
        /// finial at 2.8. The bowl's Renderer is returned because it is the only emissive piece.
        /// </summary>
        public static Renderer CeilingFixture(Vector3 c, Material brass)
        {
            // A ceiling rose and hanging pendant. Only the glass bowl reads
            // as emissive; the stem and finial are brass.
            Shape("Ceiling rose", PrimitiveType.Cylinder, c + Vector3.up * 3.49f,
                new Vector3(.42f, .025f, .42f), EnvironmentArt.Library.PaintedTrim);

            GameObject stem = Shape("Pendant stem", PrimitiveType.Cylinder,
                c + Vector3.up * 3.2f, new Vector3(.025f, .27f, .025f), brass);

            // A new glass material is made on every call, so each fixture owns its own instance.
            Material glass = new Material(Resources.Load<Shader>("PracticalGlass"));
            glass.name = "Warm opaline glass";
            glass.color = new Color(.61f, .50f, .33f);
            glass.SetColor("_EmissionColor", new Color(.50f, .32f, .15f));
            glass.SetFloat("_Glossiness", .48f);
            GameObject bowl = Shape("Opaline pendant bowl", PrimitiveType.Sphere,
                c + Vector3.up * 2.94f, new Vector3(.52f, .24f, .52f),
                glass);
            // Shadows are turned off for the stem, bowl and finial; the ceiling rose keeps its
            // default shadow setting.
            stem.GetComponent<Renderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            bowl.GetComponent<Renderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            Shape("Pendant brass finial", PrimitiveType.Sphere,
                c + Vector3.up * 2.8f, new Vector3(.07f, .10f, .07f), brass)
                .GetComponent<Renderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            return bowl.GetComponent<Renderer>();
        }

        public static void Build(House house)
        {
            // This is a copy, so recolouring it leaves house.Wood, which the mouldings still use,
            // unchanged.
            Material paint = new Material(house.Wood);
            paint.name = "Faded painted wainscot";
            paint.color = new Color(.56f,.65f,.57f);

            Material fabric = new Material(EnvironmentArt.Library.Fabric);
            fabric.name = "Heavy faded drapery"; fabric.color = new Color(.44f,.39f,.29f);
            fabric.SetFloat("_WorldSize", .8f);
            // In Unity's CullMode, 0 means Off, so both faces of the single-sheet curtain meshes
            // render.
            fabric.SetFloat("_Cull", 0f);

            // There are 2 storeys × 4 walls = 8 trim roots, stacked 4 units apart. Each root is
            // rotated by a multiple of 90° about the origin, so one layout drawn at z ≈ -9.8 lands
            // on each of the four outer walls.
            for (int storey = 0; storey < 2; storey++)
                for (int wall = 0; wall < 4; wall++)
                {
                    Transform root = new GameObject("Architectural wall trim").transform;
                    root.rotation = Quaternion.Euler(0, wall * 90, 0);
                    root.position = Vector3.up * (storey * 4f);
                    for (int panel = 0; panel < 10; panel++)
                    {
                        // Gives panel centres of -9, -7, …, 9, ten panels 2 units apart spanning
                        // -10 to 10.
                        float u = -9 + panel * 2f;
                        // Because the bounds are strict, only the panel at u = -5 is skipped on
                        // the ground-floor front wall. That leaves a gap from -6 to -4 for the
                        // doorway.
                        if (storey == 0 && wall == 0 && u > -7 && u < -3) continue;
                        Detail(root, "Recessed wainscot", new Vector3(u, .53f, -9.81f), new Vector3(1.92f,1.02f,.06f), paint);
                        foreach (float side in new[] { -1f, 1f })
                        {
                            // The mouldings sit at z -9.73, proud of the recessed panel at -9.81.
                            // Edge mouldings are ±.84 from the panel centre and cross mouldings
                            // ±.38 from it.
                            Detail(root, "Panel edge molding", new Vector3(u + side * .84f, .53f, -9.73f), new Vector3(.035f,.76f,.055f), house.Wood);
                            Detail(root, "Panel cross molding", new Vector3(u, .53f + side*.38f, -9.73f), new Vector3(1.70f,.035f,.055f), house.Wood);
                        }
                    }
                    // The ground-floor front wall keeps its doorway clear. Elsewhere
                    // a chair rail and skirting run the full length of the wall.
                    if (storey == 0 && wall == 0)
                    {
                        // Left skirting covers -9.7 to -6.0 and right skirting covers -3.8 to 9.5,
                        // so the opening runs from -6.0 to -3.8.
                        Detail(root, "Front skirting left", new Vector3(-7.85f,.12f,-9.68f), new Vector3(3.7f,.2f,.1f), house.Wood);
                        Detail(root, "Front skirting right", new Vector3(2.85f,.12f,-9.68f), new Vector3(13.3f,.2f,.1f), house.Wood);
                    }
                    else
                    {
                        Detail(root, "Chair rail", new Vector3(0,1.08f,-9.70f), new Vector3(19.6f,.07f,.12f), house.Wood);
                        Detail(root, "Skirting board", new Vector3(0,.12f,-9.68f), new Vector3(19.6f,.2f,.1f), house.Wood);
                    }
                    // The cornices are added on every wall of both storeys, including the front
                    // doorway wall.
                    Detail(root, "Cornice profile lower", new Vector3(0,3.35f,-9.72f), new Vector3(19.6f,.08f,.16f), EnvironmentArt.Library.PaintedTrim);
                    Detail(root, "Cornice profile upper", new Vector3(0,3.47f,-9.63f), new Vector3(19.6f,.08f,.32f), EnvironmentArt.Library.PaintedTrim);
                }

            foreach (Room r in house.Rooms)
            {
                Vector3 c = r.Center;
                // PARLOR gets no window. Every other room gets one on the z-facing wall on the
                // same side as its centre.
                if (r.Name != "PARLOR") Window(c, fabric, house);
                // The painting goes on the x wall on the same side as the room centre. It is yawed
                // ±90° so it faces inward and sits 1 unit toward -z from the centre.
                float facing = c.x < 0f ? -9.74f : 9.74f;
                GameObject frame = EnvironmentArt.Place("fancy_picture_frame_01",
                    new Vector3(facing, c.y + 1.72f, c.z - 1f),
                    c.x < 0f ? 90 : -90, 1.45f, 0.13f, 1.15f, false);
                HouseholdDressing.Register(house, frame, "Old framed painting / " + r.Name);
                // These four rooms get 4 shelves × 2 sets = 8 book placements. They rise .49 per
                // shelf and are split ±.34 around c.z + 1.5, at x ±9.13, just in front of the
                // painting wall.
                if (r.Name == "STUDY" || r.Name == "PARLOR" || r.Name == "LIBRARY" || r.Name == "GALLERY")
                    for (int shelf = 0; shelf < 4; shelf++)
                        for (int side = 0; side < 2; side++)
                            EnvironmentArt.Place("book_encyclopedia_set_01",
                                new Vector3(c.x < 0 ? -9.13f : 9.13f, c.y + .17f + shelf*.49f, c.z + 1.5f + (side == 0 ? -.34f : .34f)),
                                c.x < 0 ? 90 : -90, .62f, .25f, .31f, false);
            }

            // Upper-floor slabs are split by face direction so their undersides
            // take the plaster ceiling material.
            foreach (MeshFilter filter in Object.FindObjectsByType<MeshFilter>(
                FindObjectsSortMode.None))
                if (filter.name.StartsWith("Upper floor /")) CeilingUnderside(filter, house);
        }

        /// <summary>
        /// Splits a slab into three submeshes by the normal of each triangle's first vertex: y &gt;
        /// .5 goes to top, y &lt; -.5 goes to bottom, and anything else goes to edges. The order
        /// matches the material array: floor, ceiling, wood. For example, a triangle whose normal
        /// is (0,-1,0) goes to submesh 1 and renders with the ceiling material.
        /// </summary>
        static void CeilingUnderside(MeshFilter filter, House house)
        {
            Mesh source = filter.sharedMesh;
            // A copy is edited, so the source mesh and anything else sharing it are left
            // unchanged.
            Mesh mesh = Object.Instantiate(source);
            mesh.name = "Floor slab with plaster soffit";
            List<int> top = new List<int>();
            List<int> bottom = new List<int>();
            List<int> edges = new List<int>();
            // Requires the source mesh to carry one normal per vertex, because normals are indexed
            // by vertex index.
            int[] triangles = source.triangles; Vector3[] normals = source.normals;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                List<int> destination = normals[triangles[i]].y > .5f ? top :
                    normals[triangles[i]].y < -.5f ? bottom : edges;
                destination.Add(triangles[i]); destination.Add(triangles[i + 1]);
                destination.Add(triangles[i + 2]);
            }
            mesh.subMeshCount = 3;
            mesh.SetTriangles(top, 0); mesh.SetTriangles(bottom, 1); mesh.SetTriangles(edges, 2);
            filter.sharedMesh = mesh;
            filter.GetComponent<Renderer>().sharedMaterials = new[] { house.Floor,
                EnvironmentArt.Library.Ceiling, house.Wood };
        }

        static void Detail(Transform root, string name, Vector3 p, Vector3 scale, Material material)
        {
            // The box is created at the origin and then parented with worldPositionStays false, so
            // p and the root's rotation are applied in the root's local frame.
            GameObject o = House.Box(name, Vector3.zero, scale, material, false);
            o.transform.SetParent(root, false); o.transform.localPosition = p;
        }

        /// <summary>
        /// A pleated curtain panel hanging from the rail; the triangle winding
        /// follows the side so both panels face the room.
        /// </summary>
        static void Drape(Transform parent, float side, Material fabric)
        {
            // The grid has 21 × 29 = 609 vertices and 20 × 28 × 2 = 1120 triangles.
            const int rows = 20, cols = 28;
            Vector3[] vertices = new Vector3[(rows + 1) * (cols + 1)];
            Vector2[] uv = new Vector2[vertices.Length];
            List<int> triangles = new List<int>();
            for (int r = 0; r <= rows; r++)
                for (int c = 0; c <= cols; c++)
                {
                    float u = c / (float)cols, v = r / (float)rows;
                    int i = r * (cols + 1) + c;
                    // x runs from 1.36 to 1.91 on the given side, just outside the stiles at
                    // ±1.35. y drops from .97 to -1.28 with a slight sag toward the middle. z
                    // carries 6 full pleat waves (sin of 12πu), whose depth grows from 60% at the
                    // top to 100% at the hem.
                    vertices[i] = new Vector3(
                        side * (1.36f + u * .55f),
                        .97f - v * 2.25f + Mathf.Sin(u * Mathf.PI) * v * .035f,
                        .23f + Mathf.Sin(u * Mathf.PI * 12) * .065f * (.6f + v * .4f));
                    uv[i] = new Vector2(u, v);
                    // The last row and column only supply corner vertices; quads start from every
                    // other vertex.
                    if (c >= cols || r >= rows) continue;
                    // next is the vertex directly below i in the following row.
                    int next = i + cols + 1;
                    // Mirroring x for the left side reverses the triangle orientation, so the
                    // index order is swapped to keep the front faces toward the room.
                    if (side > 0) triangles.AddRange(new[] { i, next, i+1, i+1, next, next+1 });
                    else triangles.AddRange(new[] { i, i+1, next, i+1, next+1, next });
                }
            Mesh mesh = new Mesh { name = "Pleated fabric curtain",
                vertices = vertices, uv = uv };
            mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            GameObject o = new GameObject("Pleated drapery",
                typeof(MeshFilter), typeof(MeshRenderer));
            o.transform.SetParent(parent, false);
            o.GetComponent<MeshFilter>().sharedMesh = mesh;
            o.GetComponent<Renderer>().sharedMaterial = fabric;
        }

        static Texture2D WindowCookie()
        {
            // Builds an alpha mask that is clear inside four panes and dark at the border and
            // along a central cross.
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres are sampled. For example, x = 64 gives u ≈ .504, so |u - .5| ≈
                    // .004, which is below .012 and gives a glow of 0 on the vertical bar.
                    float u = (x + .5f) / size, v = (y + .5f) / size;
                    float edge = Mathf.Min(Mathf.Min(u, 1 - u), Mathf.Min(v, 1 - v));
                    float mullion = Mathf.Min(Mathf.Abs(u - .5f), Mathf.Abs(v - .5f));
                    // The border fades in until the edge distance reaches 1/18 ≈ .056. The bars
                    // are dark below .012 and fully bright from about .027 (.012 + 1/65).
                    float glow = Mathf.SmoothStep(0, 1, edge * 18f) *
                        Mathf.SmoothStep(0, 1, (mullion - .012f) * 65f);
                    pixels[y * size + x] = new Color(1,1,1,glow);
                }
            // Passing true as the second Apply argument frees the CPU copy after upload, so the
            // pixels can't be read back later.
            tex.SetPixels(pixels); tex.Apply(false, true);
            // Clamp wrapping keeps the pane pattern from tiling across the spot cone.
            tex.wrapMode = TextureWrapMode.Clamp; return tex;
        }

        static void Window(Vector3 c, Material curtain, House house)
        {
            Transform root = new GameObject("Moonlit sash window").transform;
            // The window is 2 units above the room centre on the z wall matching the sign of c.z.
            // It is turned 180° on the +z wall so that local +z always points into the room.
            root.position = new Vector3(c.x, c.y + 2f, c.z < 0f ? -9.77f : 9.77f);
            root.rotation = Quaternion.Euler(0, c.z < 0f ? 0 : 180, 0);
            // Wall reveal and a colder night pane, distinct from the indoor lantern.
            Detail(root, "Window reveal", Vector3.zero, new Vector3(2.8f,1.85f,.12f), house.Dark);
            Material night = House.Mat("Cold midnight glazing", new Color(.045f,.075f,.12f), .12f);
            night.SetFloat("_Glossiness", .8f);
            Detail(root, "Midnight window panes", new Vector3(0,0,.07f), new Vector3(2.5f,1.6f,.025f), night);
            // Timber stiles, rails, sash bars and sill, with a curtain on each side.
            foreach (float side in new[] { -1f, 1f })
            {
                Detail(root, "Window stile", new Vector3(side*1.35f,0,.13f), new Vector3(.10f,1.95f,.13f), house.Wood);
                Detail(root, "Window rail", new Vector3(0,side*.88f,.13f), new Vector3(2.8f,.12f,.13f), house.Wood);
                Drape(root, side, curtain);
            }
            Detail(root, "Sash mullion", new Vector3(0,0,.13f), new Vector3(.055f,1.7f,.10f), house.Wood);
            Detail(root, "Sash crossbar", new Vector3(0,0,.13f), new Vector3(2.6f,.055f,.10f), house.Wood);
            Detail(root, "Deep timber sill", new Vector3(0,-.99f,.17f), new Vector3(3.0f,.13f,.42f), house.Wood);
            Detail(root, "Curtain rail", new Vector3(0,1.14f,.24f), new Vector3(3.9f,.045f,.045f), house.Brass);

            if (cookie == null) cookie = WindowCookie();
            // The spot light sits just inside the glass, .55 up, and is pitched 25° downward along
            // local +z, casting the cookie's pane pattern into the room.
            Light key = new GameObject("Cool window light").AddComponent<Light>();
            key.transform.SetParent(root, false);
            key.transform.localPosition = new Vector3(0,.55f,.32f);
            key.transform.localRotation = Quaternion.Euler(25,0,0);
            key.type = LightType.Spot; key.spotAngle = 85; key.range = 12;
            key.intensity = .4f;
            key.color = new Color(.40f,.57f,.85f); key.cookie = cookie;
            key.shadows = LightShadows.Soft; key.shadowStrength = .75f;
            key.shadowBias = .02f; key.shadowNormalBias = .12f;
        }
    }
}
