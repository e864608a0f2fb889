/*
 * Builds the procedural household dressing for every room: a sideboard with letters, a ledger, a
 * teacup, a candle and a bottle; extra items on each room's table; a wall light switch; the fuse
 * cabinet with three spare fuses; and the keepsake tables. Materials come from a name-keyed cache
 * in Finish. Geometry comes from boxes (Part), collider-free cylinders (Round) and lathed meshes
 * (Vessel). Movable items pass through Register, which adds a Prop, appends it to house.Props and
 * gives it a trigger target. Build reads house.Rooms and house.TableSurfaces and fills the switch,
 * fuse and panel fields on House, while Keepsake writes house.AnchorFlames, so those collections
 * must exist before either is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hauntfall
{
    /// <summary>
    /// The room's domestic layer: repeated porcelain fuses, light switches, books and letters that become
    /// governed Prop records, plus a keepsake stand coupled to its candle anchor.
    /// </summary>
    public static class HouseholdDressing
    {
        /// <summary>
        /// Materials are cached by name alone and live for as long as the static class does, so
        /// every caller that passes the same name shares one Material instance.
        /// </summary>
        static readonly Dictionary<string, Material> finishes = new Dictionary<string, Material>();

        public static Material Finish(string name, Color color, float metallic = 0, float gloss = 0.3f)
        {
            // A cache hit returns the first material made under this name, and the color, metallic
            // and gloss passed on later calls are ignored.
            if (finishes.TryGetValue(name, out Material existing)) return existing;
            var material = House.Mat(name, color, 0f);
            // These are the Standard shader's property names; they are set only when the material
            // is first created.
            material.SetFloat("_Metallic", metallic);
            material.SetFloat("_Glossiness", gloss);
            finishes[name] = material;
            return material;
        }

        /// <summary>A domestic part built from equipment detail geometry.</summary>
        public static GameObject Part(Transform root, string name, Vector3 point, Vector3 size, Material material)
        {
            return EquipmentModel.DetailPart(root, name, point, size, material);
        }

        public static GameObject Round(Transform root, string name, Vector3 point, float radius, float height, Material material)
        {
            var cylinder = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            cylinder.name = name;
            cylinder.transform.SetParent(root, false);
            cylinder.transform.localPosition = point;
            // Unity's cylinder primitive is 2 units tall and 1 unit across, so height is halved
            // and radius doubled. For example, radius .022 and height .03 give scale (.044, .015,
            // .044), a cylinder .03 tall centered on point.
            cylinder.transform.localScale = new Vector3(radius * 2, height * 0.5f, radius * 2);
            // Destroy only takes effect at the end of the frame, so the collider is disabled first
            // to keep it out of physics for the rest of this frame.
            cylinder.GetComponent<Collider>().enabled = false;
            UnityEngine.Object.Destroy(cylinder.GetComponent<Collider>());
            cylinder.GetComponent<Renderer>().sharedMaterial = material;
            return cylinder;
        }

        /// <summary>
        /// Authored turned silhouette: a procedural surface of revolution, not wrapped equipment geometry.
        /// </summary>
        public static GameObject Vessel(string name, Vector3 point, Vector2[] profile, Material material)
        {
            // Each profile point is (radius, height), listed bottom to top. Every point is swept
            // into a ring of sides + 1 vertices; the seam vertex is repeated so the U coordinate
            // can run the full 0 to 1.
            const int sides = 32;
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            // The profile needs at least two points, because faces only join consecutive rings.
            for (int row = 0; row < profile.Length; row++)
                for (int side = 0; side <= sides; side++)
                {
                    float angle = side * Mathf.PI * 2 / sides;
                    vertices.Add(new Vector3(Mathf.Cos(angle) * profile[row].x, profile[row].y,
                                             Mathf.Sin(angle) * profile[row].x));
                    // V follows the row index rather than the real height, so unevenly spaced
                    // profile points stretch the texture.
                    uvs.Add(new Vector2(side / (float)sides, row / (float)(profile.Length - 1)));
                }
            var indices = new List<int>();
            for (int row = 0; row < profile.Length - 1; row++)
                for (int side = 0; side < sides; side++)
                {
                    // Rows are sides + 1 = 33 vertices apart. For row 1 and side 0, first is 33
                    // and below is 66, which gives the triangles (33, 66, 34) and (34, 66, 67).
                    int first = row * (sides + 1) + side, below = first + sides + 1;
                    indices.AddRange(new[] { first, below, first + 1, first + 1, below, below + 1 });
                }
            // Every call builds a fresh Mesh, so identical vessels in different rooms do not share
            // geometry.
            var mesh = new Mesh { name = name + " turned profile" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var root = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            // The vessel is placed in world space with no parent; Candle reparents its vessel
            // afterwards while keeping the world pose.
            root.transform.position = point;
            root.GetComponent<MeshFilter>().sharedMesh = mesh;
            root.GetComponent<Renderer>().sharedMaterial = material;
            return root;
        }

        /// <summary>
        /// Sweeps a full torus in the local XY plane, with ring radius .027 centered at (.045,
        /// .057) and tube radius .0055. It spans x .018 to .072, so the inner half sits inside the
        /// cup wall (about .035 in radius at that height) and only the outer loop shows.
        /// </summary>
        static void Handle(Transform root, Material ceramic)
        {
            const int cross = 8, sweep = 20;
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            for (int step = 0; step <= sweep; step++)
                for (int tube = 0; tube <= cross; tube++)
                {
                    float path = step * Mathf.PI * 2 / sweep, section = tube * Mathf.PI * 2 / cross;
                    vertices.Add(new Vector3(.045f + Mathf.Cos(path) * (.027f + Mathf.Cos(section) * .0055f),
                                              .057f + Mathf.Sin(path) * (.027f + Mathf.Cos(section) * .0055f),
                                              Mathf.Sin(section) * .0055f));
                }
            for (int step = 0; step < sweep; step++)
                for (int tube = 0; tube < cross; tube++)
                {
                    int a = step * (cross + 1) + tube;
                    // This is the same quad split as Vessel, but with the opposite vertex order,
                    // so the faces wind the other way.
                    indices.AddRange(new[] { a, a + 1, a + cross + 1, a + 1, a + cross + 2, a + cross + 1 });
                }
            var mesh = new Mesh { name = "Porcelain cup handle" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateNormals();
            var handle = new GameObject("Glazed handle", typeof(MeshFilter), typeof(MeshRenderer));
            handle.transform.SetParent(root, false);
            handle.GetComponent<MeshFilter>().sharedMesh = mesh;
            handle.GetComponent<Renderer>().sharedMaterial = ceramic;
        }

        /// <summary>
        /// Origin and RestRotation are captured from the object's current world pose, so the object
        /// must already be at its final place and rotation when it is registered.
        /// </summary>
        public static Prop Register(House house, GameObject root, string label)
        {
            root.name = label;
            var prop = root.AddComponent<Prop>();
            prop.Origin = root.transform.position;
            prop.RestRotation = root.transform.rotation;
            house.Props.Add(prop);
            var bounds = EnvironmentArt.Bounds(root);
            var target = new GameObject("Disturbable object target");
            // The target is parented with its world pose kept, then moved to the center of the
            // combined bounds so it sits on the visible mesh and not on the root pivot.
            target.transform.SetParent(root.transform, true);
            target.transform.position = bounds.center;
            target.layer = 26;
            var collider = target.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            // Each axis of the trigger is at least .06. For example, a stack of envelopes about
            // .01 tall still gets a trigger .06 tall.
            collider.size = Vector3.Max(bounds.size, Vector3.one * .06f);
            return prop;
        }

        /// <summary>
        /// The root sits at floor height. The top slab is centered at .81 and is .07 thick, so it
        /// spans .775 to .845, which is why callers place items at floor + .85.
        /// </summary>
        public static GameObject Console(House house, Vector3 floor, string name, float width = 1.65f)
        {
            var root = new GameObject(name);
            root.transform.position = floor;
            Part(root.transform, "Worn oak top", new Vector3(0, .81f, 0), new Vector3(width, .07f, .55f), house.Wood);
            Part(root.transform, "Panelled drawer apron", new Vector3(0, .65f, 0), new Vector3(width - .1f, .26f, .45f), house.Wood);
            for (int side = 0; side < 2; side++)
            {
                // With the default width of 1.65, the two drawer faces sit at x = ±.38, each .69
                // wide, just in front of the apron at z -.24.
                Part(root.transform, "Recessed drawer face", new Vector3((side == 0 ? -1 : 1) * width * .23f, .65f, -.24f),
                     new Vector3(width * .42f, .18f, .025f), house.Wood);
                Round(root.transform, "Drawer brass pull", new Vector3((side == 0 ? -1 : 1) * width * .23f, .65f, -.27f),
                      .016f, .025f, house.Brass).transform.localRotation = Quaternion.Euler(90, 0, 0);
            }
            // The legs are inset .1 from each end; at width 1.65 they stand at x ±.725 and z ±.18,
            // from the floor up to .58.
            foreach (float x in new float[] { -1, 1 })
                foreach (float z in new float[] { -1, 1 })
                    Part(root.transform, "Tapered console leg", new Vector3(x * (width / 2 - .1f), .29f, z * .18f),
                         new Vector3(.065f, .58f, .065f), house.Wood);
            // A single box on the root covers the whole console, from the floor up to .84.
            var collider = root.AddComponent<BoxCollider>();
            collider.center = new Vector3(0, .42f, 0);
            collider.size = new Vector3(width, .84f, .53f);
            return root;
        }

        public static GameObject Book(House house, Vector3 point, string name, int variation)
        {
            var root = new GameObject(name);
            root.transform.position = point;
            // The yaw for variation v is v*13 % 35 - 17, which gives -17, -4, 9 and -13 degrees
            // for v = 0 to 3 and stays within ±17 for non-negative v.
            root.transform.rotation = Quaternion.Euler(0, variation * 13 % 35 - 17, 0);
            // There are three leather materials, chosen by variation % 3. Each cache name carries
            // the same index as its color, so a given name always maps to one color.
            var leather = Finish("Faded leather " + (variation % 3).ToString(),
                variation % 3 == 0 ? new Color(.16f,.055f,.035f) : variation % 3 == 1
                ? new Color(.055f,.1f,.075f) : new Color(.1f,.075f,.035f), 0, .3f);
            var paper = Finish("Aged book paper", new Color(.49f,.43f,.31f), 0, .13f);
            Part(root.transform, "Deckle-edge pages", new Vector3(0,.017f,0), new Vector3(.19f,.026f,.25f), paper);
            // The two covers sit at .001 and .033 and sandwich the pages, which span .004 to .030.
            foreach (float layer in new float[] { .001f, .033f })
                Part(root.transform, "Leather book cover", new Vector3(0,layer,0), new Vector3(.21f,.006f,.27f), leather);
            Part(root.transform, "Rounded book spine", new Vector3(-.1f,.017f,0), new Vector3(.014f,.035f,.27f), leather);
            for (int line = 0; line < 4; line++)
                Part(root.transform, "Spine gilding", new Vector3(-.107f,.017f,-.09f+line*.06f), new Vector3(.001f,.018f,.004f), house.Brass);
            return root;
        }

        public static GameObject Letters(House house, Vector3 point)
        {
            var root = new GameObject("Old household correspondence");
            root.transform.position = point;
            var paper = Finish("Yellowed correspondence paper", new Color(.52f,.43f,.28f), 0, .12f);
            // The three envelopes fan out: each one is shifted .008 in x, raised .003 and turned 8
            // degrees more than the one below it.
            for (int sheet = 0; sheet < 3; sheet++)
                Part(root.transform, "Folded envelope", new Vector3(sheet*.008f,sheet*.003f,0), new Vector3(.2f,.003f,.14f), paper)
                    .transform.localRotation = Quaternion.Euler(0,sheet*8,0);
            var text = new GameObject("Handwritten address").AddComponent<TextMesh>();
            text.transform.SetParent(root.transform, false);
            // The text sits at .011, just above the top envelope's upper face at about .0075. The
            // 90-degree X rotation that follows lays the text flat and facing up.
            text.transform.localPosition = new Vector3(0,.011f,0);
            text.transform.localRotation = Quaternion.Euler(90,0,0);
            text.text = "ASHWOOD\nNovember, 1931";
            text.fontSize = 48;
            text.characterSize = .0035f;
            text.anchor = TextAnchor.MiddleCenter;
            text.color = new Color(.11f,.075f,.04f);
            WorldSign.Bind(text, true);
            return root;
        }

        static GameObject Cup(Vector3 point)
        {
            var crackedGlaze = Finish("Crackled ivory glaze", new Color(.58f,.52f,.39f), .05f, .65f);
            // The profile runs out along the base, up the outer wall to the rim at .09, then back
            // in and down the inner wall to an inner floor at .022, so one lathed surface forms
            // both the outside and the inside of the cup.
            var cup = Vessel("Chipped porcelain teacup", point, new[] { new Vector2(0,0),new Vector2(.025f,0),
                new Vector2(.028f,.008f),new Vector2(.039f,.085f),new Vector2(.041f,.09f),
                new Vector2(.035f,.09f),new Vector2(.031f,.025f),new Vector2(0,.022f) }, crackedGlaze);
            Handle(cup.transform, crackedGlaze);
            return cup;
        }

        public static NaturalFlame Candle(House house, Vector3 point, Transform parent = null)
        {
            var wax = Finish("Old ivory candle wax", new Color(.55f,.46f,.29f), 0, .17f);
            // The saucer rim and the candle shaft come from one profile: it steps in at .02 height
            // to the .026 shaft and ends in a shallow dip at the top around the wick.
            var root = Vessel("Wax candle and brass saucer", point, new[] { new Vector2(0,0),
                new Vector2(.075f,0),new Vector2(.08f,.012f),new Vector2(.065f,.02f),new Vector2(.026f,.02f),
                new Vector2(.027f,.17f),new Vector2(.025f,.185f),new Vector2(.019f,.176f),new Vector2(0,.174f) }, wax);
            Round(root.transform, "Tarnished candle saucer", new Vector3(0,.012f,0), .078f, .014f, house.Brass);
            for (int drip = 0; drip < 5; drip++)
            {
                float turn = drip*1.2f;
                Part(root.transform, "Hardened wax drip", new Vector3(Mathf.Cos(turn)*.026f,.14f-drip*.011f,Mathf.Sin(turn)*.026f),
                     new Vector3(.009f,.04f,.009f), wax);
            }
            Part(root.transform,"Charred cotton wick",new Vector3(0,.187f,0),new Vector3(.003f,.015f,.003f),house.Dark);
            // The candle is parented after it is fully built, with its world pose kept, so its
            // position stays the same whether or not a parent is given.
            if (parent != null) root.transform.SetParent(parent, true);
            // The flame sits .201 above point, just over the wick tip at about .1945. The candle
            // mesh itself is not registered as a Prop.
            return NaturalFlame.Create(house, root.transform, point + Vector3.up * .201f, 1.05f);
        }

        public static void Build(House house)
        {
            for (int i = 0; i < house.Rooms.Length; i++)
            {
                var center = house.Rooms[i].Center;
                // The sideboard offset depends on which quadrant the room's center is in: x moves
                // -1.35 or +1.6, and z moves toward the room's middle by 4.25. Rooms with center.z
                // > 0 turn the board 180 degrees so it faces the other way.
                var board = Console(house, center + new Vector3(center.x < 0 ? -1.35f : 1.6f,0,
                    center.z < 0 ? 4.25f : -4.25f), house.Rooms[i].Name + " / domestic sideboard");
                if (center.z > 0) board.transform.rotation = Quaternion.Euler(0,180,0);
                var top = board.transform.position + Vector3.up * .85f;
                // The item offsets are world-space vectors and do not follow the board's
                // 180-degree turn; the console is symmetric along x, so the items stay on its top.
                Register(house, Letters(house, top + Vector3.right * .37f), "Letters / " + house.Rooms[i].Name);
                // The sideboard ledger uses variation i and the table book uses i + 1, so the two
                // books in one room get different leather and yaw.
                Register(house, Book(house, top - Vector3.right * .35f, "Household ledger", i), "Ledger / " + house.Rooms[i].Name);
                Register(house, Cup(top + Vector3.forward * .08f), "Teacup / " + house.Rooms[i].Name);
                Candle(house, top + Vector3.right * .64f);
                var bottle = Vessel("Old medicine bottle", top - new Vector3(.65f,0,.07f), new[] {
                    new Vector2(0,0),new Vector2(.024f,0),new Vector2(.028f,.1f),new Vector2(.015f,.12f),
                    new Vector2(.012f,.16f),new Vector2(0,.16f) }, Finish("Brown apothecary glass", new Color(.085f,.042f,.018f), .1f, .65f));
                Register(house, bottle, "Medicine bottle / " + house.Rooms[i].Name);
                // TableSurfaces is indexed by room, so it needs at least as many entries as Rooms,
                // and the spare-fuse spots below also read indices 1, 2 and 7.
                var table = house.TableSurfaces[i];
                Register(house, Book(house, table + new Vector3(.38f,.005f,-.25f),
                    house.Rooms[i].Name == "KITCHEN" ? "Open recipe ledger" : "Personal reading", i + 1), "Book / " + house.Rooms[i].Name);
                // The kitchen is found by an exact, case-sensitive match on the room name.
                if (house.Rooms[i].Name == "KITCHEN")
                {
                    var plates = Vessel("Stacked dinner plates", table + new Vector3(-.1f,.006f,-.25f), new[] {
                        new Vector2(0,0),new Vector2(.07f,0),new Vector2(.13f,.015f),new Vector2(.14f,.025f),
                        new Vector2(.11f,.03f),new Vector2(.07f,.014f),new Vector2(0,.014f) },
                        Finish("Worn dinnerware glaze", new Color(.46f,.49f,.42f), 0, .48f));
                    Register(house, plates, "Dinner plates / kitchen");
                    Register(house, Cup(table + new Vector3(.4f,.006f,.3f)), "Teacup / kitchen table");
                    // The tin's root is an empty object on the sideboard top. The canister body
                    // spans 0 to .13 and the lid is centered at .135.
                    var tin = new GameObject("Tea tin"); tin.transform.position = top + new Vector3(.25f,0,-.1f);
                    Round(tin.transform, "Dented tea canister", Vector3.up * .065f, .045f, .13f,
                        Finish("Faded green tin", new Color(.075f,.15f,.1f), .55f, .3f));
                    Round(tin.transform, "Tin lid", Vector3.up * .135f, .048f, .012f, house.Brass);
                    Register(house, tin, "Tea tin / kitchen");
                }
                else if (House.IsBedroom(house.Rooms[i]))
                    Register(house, Letters(house, table + new Vector3(.25f,.005f,.22f)), "Private correspondence / " + house.Rooms[i].Name);
                else
                    Register(house, EnvironmentArt.Place("book_encyclopedia_set_01", top + new Vector3(-.5f,.04f,.14f), i*17,
                        .23f, .12f, .29f, false), "Loose encyclopedias / " + house.Rooms[i].Name);
                // Each room gets exactly one switch, keyed by its room index.
                BuildSwitch(house, i);
            }
            // The distribution board is built once, after all rooms are dressed.
            BuildPanel(house);
            var spareFuseSpots = new Vector3[] { house.TableSurfaces[1] + new Vector3(.45f,.004f,.3f),
                                              house.TableSurfaces[2] + new Vector3(-.42f,.004f,-.28f),
                                              house.TableSurfaces[7] + new Vector3(.2f,.004f,.26f) };
            // The index i given to HouseInteractable matches these fuses' positions in FuseOrigins
            // and FuseViews only while both lists are empty when this loop starts.
            for (int i = 0; i < spareFuseSpots.Length; i++)
            {
                var spare = Fuse(house, spareFuseSpots[i], "Spare porcelain fuse / " + i);
                // FuseOrigins and FuseViews are parallel lists, so they must always be appended
                // together.
                house.FuseOrigins.Add(spareFuseSpots[i]); house.FuseViews.Add(spare);
                HouseInteractable.Add(spare, HouseUse.Fuse, i, new Vector3(0, .025f, 0), new Vector3(.13f,.1f,.13f));
            }
        }

        static void BuildSwitch(House house, int room)
        {
            var c = house.Rooms[room].Center;
            // The wall position comes from the sign of the room center: z is -4.1 for rooms with x
            // < 0 and z < 0, -.5 for rooms with x >= 0 and z < 0, and 5.85 for rooms with z >= 0.
            // The plate is mounted 1.3 above center.y.
            float z = c.z < 0 ? (c.x < 0 ? -4.1f : -.5f) : 5.85f;
            var root = new GameObject(house.Rooms[room].Name + " / porcelain light switch");
            root.transform.position = new Vector3(c.x < 0 ? -2.65f : .16f, c.y + 1.3f, z);
            root.transform.rotation = Quaternion.Euler(0,c.x < 0 ? 90 : -90,0);
            Part(root.transform,"Crazed porcelain switch plate",Vector3.zero,new Vector3(.105f,.16f,.025f),
                Finish("Porcelain fittings",new Color(.55f,.49f,.36f),.03f,.38f));
            foreach (float side in new[] { -.061f,.061f })
                Round(root.transform,"Switch plate screw",new Vector3(0,side,-.017f),.004f,.005f,house.Brass)
                    .transform.localRotation=Quaternion.Euler(90,0,0);
            var lever=Part(root.transform,"Bakelite rocker",new Vector3(0,0,-.027f),new Vector3(.027f,.064f,.028f),house.Dark);
            // The rocker's transform is stored under the room index, so switch state can be shown
            // by moving only the rocker.
            house.SwitchLevers.Add(room,lever.transform);
            // The interaction box is pushed .04 in front of the plate so it surrounds the
            // protruding rocker.
            HouseInteractable.Add(root,HouseUse.Switch,room,new Vector3(0,0,-.04f),new Vector3(.16f,.21f,.11f));
        }

        public static GameObject Fuse(House house, Vector3 point, string name)
        {
            // The parts stack along local up: thread rings every .005 from .003 to .023, the cap
            // spanning .025 to .061, and the button at .064.
            var root = new GameObject(name); root.transform.position = point;
            Round(root.transform,"Threaded brass contact",Vector3.up*.015f,.022f,.03f,house.Brass);
            for (int ring=0;ring<5;ring++)
                Round(root.transform,"Contact thread",Vector3.up*(.003f+ring*.005f),.0235f,.002f,house.Brass);
            Round(root.transform,"Glazed porcelain fuse cap",Vector3.up*.043f,.032f,.036f,
                Finish(name.Contains("Main") ? "Main fuse porcelain" : "Spare fuse porcelain", new Color(.66f,.63f,.5f),0,.5f));
            Round(root.transform,"Fuse inspection button",Vector3.up*.064f,.008f,.007f,house.Dark);
            return root;
        }

        static void BuildPanel(House house)
        {
            var root = new GameObject("Old porcelain-fuse distribution board");
            root.transform.position = HauntGame.FusePanelPosition;
            root.transform.rotation = Quaternion.Euler(0,-90,0);
            var steel = Finish("Oxidised fuse cabinet", new Color(.12f,.14f,.13f),.65f,.27f);
            Part(root.transform,"Recessed steel cabinet",new Vector3(0,0,.025f),new Vector3(.67f,.78f,.1f),steel);
            foreach (float side in new[] { -.31f,.31f })
                Part(root.transform,"Cabinet rolled lip",new Vector3(side,0,-.04f),new Vector3(.025f,.77f,.025f),steel);
            Part(root.transform,"Varnished fuse backboard",new Vector3(0,.02f,-.04f),new Vector3(.56f,.58f,.035f),house.Wood);
            for (int slot=0;slot<3;slot++)
            {
                // Each fuse is built at the origin, then parented without keeping its world pose,
                // so the local values below place it; the slots sit at x -.17, 0 and .17.
                var fuse = Fuse(house,Vector3.zero,slot==1 ? "Main fuse porcelain" : "Branch fuse porcelain");
                fuse.transform.SetParent(root.transform,false);
                fuse.transform.localPosition=new Vector3((slot-1)*.17f,.05f,-.085f);
                // The -90-degree X rotation points the fuse's local up axis along local -z, out
                // from the backboard.
                fuse.transform.localRotation=Quaternion.Euler(-90,0,0);
                // PanelCore is found by the child name that Fuse gives the cap, so renaming that
                // child leaves PanelCore unset.
                if (slot==1) foreach (var r in fuse.GetComponentsInChildren<Renderer>()) if (r.name=="Glazed porcelain fuse cap") house.PanelCore=r;
                Part(root.transform,"Insulated fuse cable",new Vector3((slot-1)*.17f,-.13f,-.07f),new Vector3(.018f,.17f,.018f),house.Dark);
            }
            // The lever root is an empty pivot. The Bakelite part hangs .035 in front of it, so
            // turning the pivot swings the lever.
            house.PanelLever=new GameObject("Main isolator lever").transform;
            house.PanelLever.SetParent(root.transform,false);
            house.PanelLever.localPosition=new Vector3(.2f,-.24f,-.085f);
            Part(house.PanelLever,"Bakelite main lever",new Vector3(0,0,-.035f),new Vector3(.065f,.12f,.06f),house.Dark);
            var label=new GameObject("Fuse board engraving").AddComponent<TextMesh>();
            label.transform.SetParent(root.transform,false);
            label.transform.localPosition=new Vector3(0,.29f,-.105f);
            label.text="ASHWOOD ELECTRIC\nMAIN / 30 A";
            label.fontSize=48;label.characterSize=.007f;label.anchor=TextAnchor.MiddleCenter;
            label.color=new Color(.52f,.49f,.38f);WorldSign.Bind(label,true);
            // The whole board is a single interactable with index 0, and its box reaches .1 in
            // front to enclose the fuses and the lever.
            HouseInteractable.Add(root,HouseUse.Panel,0,new Vector3(0,0,-.1f),new Vector3(.69f,.8f,.16f));
        }

        public static void Keepsake(House house, Vector3 point, int index)
        {
            // The narrow .84 console keeps its top at .85 like the sideboards. Index 0 gets
            // letters and an album, and any other index gets a music box.
            var console=Console(house,point,index==0?"Family correspondence table":"Child's music-box table",.84f);
            var top=point+Vector3.up*.85f;
            if (index==0)
            {
                Register(house,Letters(house,top-Vector3.right*.12f),"Ashwood family keepsake letters");
                Register(house,Book(house,top+new Vector3(-.1f,.015f,.12f),"Family album",0),"Family album keepsake");
            }
            else
            {
                var box=new GameObject("Child's carved music box");
                box.transform.position=top-Vector3.right*.1f;
                Part(box.transform,"Inlaid music box",Vector3.up*.06f,new Vector3(.25f,.12f,.18f),house.Wood);
                // The lid is tilted -65 degrees about X so it stands open behind the box.
                Part(box.transform,"Open music-box lid",new Vector3(0,.16f,.065f),new Vector3(.26f,.035f,.19f),house.Wood)
                    .transform.localRotation=Quaternion.Euler(-65,0,0);
                foreach (float side in new[] { -.07f,.07f })
                    Round(box.transform,"Music-box brass barrel",new Vector3(side,.13f,0),.014f,.065f,house.Brass)
                        .transform.localRotation=Quaternion.Euler(90,0,0);
                Register(house,box,"Child's music box keepsake");
            }
            // The candle is parented to the keepsake console with its world pose kept, so it moves
            // with that console.
            var flame=Candle(house,top+new Vector3(.27f,0,0),console.transform);
            // The flame's Id is written at AnchorFlames[index], so index must lie within that
            // collection.
            house.AnchorFlames[index]=flame.Id;
        }
    }
}
