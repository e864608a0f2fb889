/*
 * Builds a two-story haunted house at runtime out of cube primitives, imported art pieces,
 * generated stair meshes and lights, and then answers spatial questions about it. Build fills the
 * shared lists that the rest of the class and outside builders read: Doors, Lights with their base
 * levels, circuit and bulb maps, table tops and hiding places. The door list's index is each
 * door's Id, which lets the open and reverse states be packed into int bitmasks for saving and
 * restoring. Room lookups rely on the Rooms array order matching RoomAt's quadrant-and-floor
 * formula.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Hauntfall
{
    public sealed class House
    {
        /// <summary>
        /// Puts every door back to not open and not reversed; unlike RestoreDoors it passes true as
        /// the last SetState argument.
        /// </summary>
        public void ResetDoors()
        {
            foreach (HouseDoor door in Doors) door.SetState(false, false, true);
        }

        /// <summary>
        /// Packs open doors into one bit per door Id. For example, with doors 0 and 3 open the mask
        /// is 1 | 8 = 9. Build gives Ids 0 to 8, well inside the 31 usable bits of an int.
        /// </summary>
        public int DoorMask
        {
            get
            {
                int mask = 0;
                foreach (HouseDoor door in Doors)
                    if (door.IsOpen) mask |= 1 << door.Id;
                return mask;
            }
        }

        /// <summary>
        /// Same packing as DoorMask, but for each door's Reverse flag, so both masks are needed to
        /// restore a door fully.
        /// </summary>
        public int DoorReverseMask
        {
            get
            {
                int mask = 0;
                foreach (HouseDoor door in Doors)
                    if (door.Reverse) mask |= 1 << door.Id;
                return mask;
            }
        }

        /// <summary>
        /// Inverse of the two masks. An open value of 9 opens doors 0 and 3 and closes the rest.
        /// Bits above the highest Id are ignored.
        /// </summary>
        public void RestoreDoors(int open, int reverse)
        {
            foreach (HouseDoor door in Doors)
                door.SetState((open & (1 << door.Id)) != 0,
                    (reverse & (1 << door.Id)) != 0, false);
        }

        /// <summary>
        /// Casts up to 2.6 units along the view and ignores trigger colliders. The result is the
        /// HouseDoor on the hit collider or one of its parents, or null when nothing is hit or the
        /// first thing hit is not part of a door.
        /// </summary>
        public HouseDoor FocusedDoor(Vector3 eye, Vector3 direction)
        {
            RaycastHit hit;
            if (!Physics.Raycast(eye, direction, out hit, 2.6f, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore)) return null;
            return hit.collider.GetComponentInParent<HouseDoor>();
        }

        /// <summary>
        /// Chooses which open door to slam. A door looked at directly wins. Otherwise the view ray
        /// is tested against the flat plane of each open door, and the nearest door whose opening
        /// the ray passes through within 2.6 ray-lengths is kept.
        /// </summary>
        public HouseDoor SlamTarget(Vector3 eye, Vector3 direction)
        {
            HouseDoor focused = FocusedDoor(eye, direction);
            if (focused != null && focused.IsOpen) return focused;
            HouseDoor crossed = null;
            float nearest = 2.6f;
            foreach (HouseDoor door in Doors)
            {
                if (!door.IsOpen) continue;
                // Working in the door's local space makes the doorway the z = 0 plane, spanning x
                // within half the width and y from 0 up to Height.
                Vector3 local = door.transform.InverseTransformPoint(eye);
                Vector3 ray = door.transform.InverseTransformDirection(direction);
                // A ray nearly parallel to the door plane never crosses it, and dividing by that
                // tiny z would blow up.
                if (Mathf.Abs(ray.z) < 0.001f) continue;
                // Parameter along the ray where it meets the plane. For example, local.z = -1 and
                // ray.z = 0.5 give along = 2. That is accepted only while it is below the best
                // distance so far, which starts at 2.6.
                float along = -local.z / ray.z;
                Vector3 cross = local + ray * along;
                if (along < 0f || along > nearest ||
                    Mathf.Abs(cross.x) > door.Width * 0.5f ||
                    cross.y < 0f || cross.y > door.Height) continue;
                // Stops the line check 0.04 short of the crossing so the door's own frame at the
                // crossing is not counted as an obstacle.
                Vector3 start = eye + direction * Mathf.Max(0f, along - 0.04f);
                RaycastHit hit;
                if (Physics.Linecast(eye, start, out hit, Physics.DefaultRaycastLayers,
                    QueryTriggerInteraction.Ignore))
                {
                    HouseDoor blocker = hit.collider.GetComponentInParent<HouseDoor>();
                    // Something other than this door stands between the eye and the doorway, so
                    // the crossing cannot be reached.
                    if (blocker != door) continue;
                }
                nearest = along;
                crossed = door;
            }
            return crossed;
        }

        /// <summary>
        /// Builds a wall with a door-sized gap: one pier on each side and a lintel above. left and
        /// right are the distances from origin to each end of the wall along its own x axis, so
        /// each pier spans end minus half the gap width. For the front entrance (left 5, right 15,
        /// width 1.22), the piers are 4.39 and 14.39 long and the wall runs from x = -10 to 10.
        /// </summary>
        void WallWithOpening(string name, Vector3 origin, float yaw, float left,
            float right, float width, float height)
        {
            Quaternion rotation = Quaternion.Euler(0f, yaw, 0f);
            foreach (float side in new[] { -1f, 1f })
            {
                float end = side < 0f ? left : right;
                float span = end - width * 0.5f;
                Box(name + " pier", origin + rotation * new Vector3(
                    side * (width * 0.5f + span * 0.5f), 1.8f, 0f),
                    new Vector3(span, 3.6f, 0.25f), Wall).transform.rotation = rotation;
            }
            // The lintel fills from the gap height to the 3.6 wall top. With a height of 2.28 it
            // is 1.32 tall and centred at 2.94. Moving it straight up needs no rotation, because
            // yaw does not change the up axis.
            Box(name + " lintel", origin + Vector3.up *
                (height + (3.6f - height) * 0.5f), new Vector3(width,
                3.6f - height, 0.25f), Wall).transform.rotation = rotation;
        }

        /// <summary>
        /// Four fixed standing points beside each other. Negative indices and indices past the end
        /// wrap around: index -5 gives 5 % 4 = 1, the second point.
        /// </summary>
        public static Vector3 Spawn(int index)
        {
            Vector3[] points =
            {
                new Vector3(-5f, 0.08f, -18f), new Vector3(-3.6f, 0.08f, -18f),
                new Vector3(-6.4f, 0.08f, -18f), new Vector3(-2.2f, 0.08f, -18f)
            };
            return points[Mathf.Abs(index) % points.Length];
        }

        /// <summary>
        /// Lower flight climbs from y 0 to 2 heading toward -z, the landing tops out at y 2 behind
        /// it, and the upper flight climbs from 2 to 4 back toward +z. This leaves the stairwell
        /// gap that Build keeps open in the upper floor slabs between x 0.2 to 4.3 and z -8.7 to
        /// -2.7.
        /// </summary>
        void BuildStairs()
        {
            StairFlight("Lower flight", 0.3f, 2f, -2.7f, -6.3f, 0f, 2f);
            StairFlight("Upper flight", 2.5f, 4.2f, -6.3f, -2.7f, 2f, 4f);
            Box("Stair turning landing / 3.9 by 2.4 metres", new Vector3(2.25f, 1.9f, -7.5f),
                new Vector3(3.9f, 0.2f, 2.4f), Wood);
            // The first four guards ring the upper stairwell opening at floor height 4; the last
            // four edge the turning landing at height 2.
            Guard(new Vector3(0.23f, 4f, -5.7f), new Vector3(0.08f, 1f, 6f));
            Guard(new Vector3(4.27f, 4f, -5.7f), new Vector3(0.08f, 1f, 6f));
            Guard(new Vector3(2.25f, 4f, -8.74f), new Vector3(4.1f, 1f, 0.08f));
            Guard(new Vector3(1.12f, 4f, -2.73f), new Vector3(1.85f, 1f, 0.08f));
            Guard(new Vector3(0.275f, 2f, -7.5f), new Vector3(0.08f, 1f, 2.4f));
            Guard(new Vector3(4.225f, 2f, -7.5f), new Vector3(0.08f, 1f, 2.4f));
            Guard(new Vector3(2.25f, 2f, -6.275f), new Vector3(0.4f, 1f, 0.08f));
            Guard(new Vector3(2.25f, 2f, -8.69f), new Vector3(3.9f, 1f, 0.08f));
            TextMesh sign = new GameObject("Stairway sign")
            { transform = { position = new Vector3(4.7f, 1.8f, -0.16f), rotation = Quaternion.Euler(0f, 180f, 0f) } }.AddComponent<TextMesh>();
            sign.text = "UPSTAIRS  /  GALLERY"; sign.fontSize = 40; sign.characterSize = 0.025f;
            sign.anchor = TextAnchor.MiddleCenter; sign.color = new Color(0.8f, 0.7f, 0.5f);
            WorldSign.Bind(sign, true);
        }

        /// <summary>
        /// Each guard is an invisible one-metre-tall blocking box with a visible but non-colliding
        /// handrail and balusters. The rail runs along whichever horizontal size is longer.
        /// </summary>
        void Guard(Vector3 foot, Vector3 size)
        {
            Box("Landing guard collision", foot + Vector3.up * 0.5f, size, Wood).GetComponent<Renderer>().enabled = false;
            Box("Landing handrail", foot + Vector3.up * 0.96f,
                new Vector3(size.x, 0.08f, size.z), Wood, false);
            bool alongX = size.x > size.z;
            float run = alongX ? size.x : size.z;
            // Places count + 1 balusters evenly from one end of the run to the other. A 6 m run
            // gives 30 gaps and 31 balusters, 0.2 apart.
            int count = Mathf.CeilToInt(run / 0.2f);
            for (int i = 0; i <= count; i++)
                Box("Landing baluster", foot + Vector3.up * 0.47f + (alongX ? Vector3.right : Vector3.forward) * (run * ((float)i / count - 0.5f)),
                    new Vector3(0.045f, 0.94f, 0.045f), Wood, false);
        }

        /// <summary>
        /// Movement on a flight uses one smooth sloped slab collider, 0.18 thick, instead of
        /// colliding with the stepped visuals. The treads, risers, spindles and rails are all built
        /// without colliders.
        /// </summary>
        void StairFlight(string name, float x0, float x1, float z0, float z1, float y0, float y1)
        {
            Vector3[] points =
            {
                new Vector3(x0, y0, z0), new Vector3(x1, y0, z0), new Vector3(x0, y1, z1), new Vector3(x1, y1, z1),
                new Vector3(x0, y0 - 0.18f, z0), new Vector3(x1, y0 - 0.18f, z0), new Vector3(x0, y1 - 0.18f, z1), new Vector3(x1, y1 - 0.18f, z1)
            };
            // Twelve triangles, two for each of the six faces of the slab: top, bottom, the two
            // sides, and the two ends.
            int[] tris =
            {
                0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 4, 2, 2, 4, 6,
                1, 3, 5, 3, 7, 5, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7
            };
            // A flight running toward -z mirrors the slab, which would turn its faces inside out.
            // Swapping two indices per triangle restores outward winding. In BuildStairs, only the
            // lower flight takes this path.
            if (z1 < z0)
                for (int i = 0; i < tris.Length; i += 3) { int t = tris[i]; tris[i] = tris[i + 1]; tris[i + 1] = t; }
            Mesh mesh = new Mesh { name = name + " thin walking slab", vertices = points, triangles = tris };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            new GameObject(name + " / smooth collision").AddComponent<MeshCollider>().sharedMesh = mesh;
            // Step i's tread top sits at fraction (i + 1) / 12 of the rise, and its riser sits at
            // the step's front edge (fraction i / 12 along the run). On the lower flight each step
            // rises 2 / 12, about 0.167, and treads are 3.6 / 12 + 0.02 = 0.32 deep, overlapping
            // slightly.
            for (int i = 0; i < 12; i++)
            {
                float u = (i + 1) / 12f;
                Box(name + " oak tread", new Vector3((x0 + x1) * 0.5f, Mathf.Lerp(y0, y1, u) - 0.045f, Mathf.Lerp(z0, z1, (i + 0.5f) / 12f)), new Vector3(x1 - x0, 0.09f, Mathf.Abs(z1 - z0) / 12f + 0.02f), Wood, false);
                Box(name + " riser", new Vector3((x0 + x1) * 0.5f, Mathf.Lerp(y0, y1, u) - (y1 - y0) / 24f, Mathf.Lerp(z0, z1, i / 12f)), new Vector3(x1 - x0, (y1 - y0) / 12f, 0.025f), Wood, false);
            }
            foreach (float sx in new[] { x0 - 0.025f, x1 + 0.025f })
            {
                for (int i = 0; i <= 18; i++)
                {
                    float u = i / 18f;
                    Box("Stair spindle", new Vector3(sx, Mathf.Lerp(y0, y1, u) + 0.46f, Mathf.Lerp(z0, z1, u)), new Vector3(0.045f, 0.92f, 0.045f), Wood, false);
                }
                // The rail's length is the slope length in the y-z plane, about 4.12 for a rise of
                // 2 over a run of 3.6. It is pitched about x by the slope angle so it follows the
                // spindle tops.
                Box("Stair handrail", new Vector3(sx, (y0 + y1) * 0.5f + 0.94f, (z0 + z1) * 0.5f), new Vector3(0.075f, 0.075f, Vector2.Distance(new Vector2(y0, z0), new Vector2(y1, z1))), Wood, false)
                    .transform.rotation = Quaternion.Euler(-Mathf.Atan((y1 - y0) / (z1 - z0)) * Mathf.Rad2Deg, 0, 0);
            }
        }

        /// <summary>
        /// The order here is what RoomAt returns: index = (east ? 1 : 0) + (north ? 2 : 0) +
        /// (upstairs ? 4 : 0). Build's door naming and Furnish's room indices also depend on this
        /// order.
        /// </summary>
        public readonly Room[] Rooms =
        {
            new Room("PARLOR", -5f, -5f, 0f), new Room("STUDY", 5f, -5f, 0f),
            new Room("KITCHEN", -5f, 5f, 0f), new Room("BEDROOM", 5f, 5f, 0f),
            new Room("LIBRARY", -5f, -5f, 4f), new Room("GALLERY", 5f, -5f, 4f),
            new Room("NURSERY", -5f, 5f, 4f), new Room("MASTER SUITE", 5f, 5f, 4f)
        };
        /// <summary>
        /// Waypoints up the lower flight at x 1.15, across the landing at z -7.45, then up the
        /// upper flight at x 3.35.
        /// </summary>
        public readonly static Vector3[] StairPath =
        {
            new Vector3(1.15f, 0.05f, -1.2f), new Vector3(1.15f, 0.05f, -2.7f), new Vector3(1.15f, 2.05f, -6.3f),
            new Vector3(1.15f, 2.05f, -7.45f), new Vector3(3.35f, 2.05f, -7.45f), new Vector3(3.35f, 2.05f, -6.3f),
            new Vector3(3.35f, 4.05f, -2.7f), new Vector3(3.35f, 4.05f, -1.2f)
        };
        /// <summary>
        /// Static initializers run in text order, so these must stay after StairPath, or they would
        /// read a null array.
        /// </summary>
        public readonly static Vector3 StairBottom = StairPath[0], StairTop = StairPath[7];
        public readonly List<NaturalFlame> Flames = new List<NaturalFlame>();
        public readonly List<Vector3> FuseOrigins = new List<Vector3>();
        public readonly List<Vector3> TableSurfaces = new List<Vector3>();
        public readonly List<GameObject> FuseViews = new List<GameObject>();
        public readonly Dictionary<Light, int> CircuitRooms = new Dictionary<Light, int>();
        public readonly Dictionary<int, Renderer> Bulbs = new Dictionary<int, Renderer>();
        public readonly Dictionary<int, Transform> SwitchLevers = new Dictionary<int, Transform>();
        public int[] AnchorFlames = { -1, -1 };
        public readonly List<HouseDoor> Doors = new List<HouseDoor>();
        public readonly List<HidingPlace> HidingPlaces = new List<HidingPlace>();
        public readonly List<Prop> Props = new List<Prop>();
        /// <summary>
        /// Parallel lists. AddLight appends to both together, and TickLights reads the same index i
        /// from each.
        /// </summary>
        public readonly List<Light> Lights = new List<Light>(); public readonly List<float> LightLevels = new List<float>();

        public Renderer PanelCore; public Transform PanelLever;
        public Material Floor, Wall, Wood, Dark, Brass, Fabric;
        /// <summary>
        /// Copies the RuntimeSurface resource when it exists, otherwise uses a Standard-shader
        /// material. Emission is enabled only for a positive strength, and the glow colour is the
        /// base colour scaled by that strength.
        /// </summary>
        public static Material Mat(string name, Color color, float emission = 0)
        {
            Material source = Resources.Load<Material>("RuntimeSurface");
            Material material = source != null ? new Material(source) : new Material(Shader.Find("Standard")); material.name = name;
            material.color = color;
            if (emission > 0)
            { material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", color * emission); }
            return material;
        }
        /// <summary>
        /// Non-solid boxes disable their collider before destroying it, because Object.Destroy
        /// takes effect only later in the frame.
        /// </summary>
        public static GameObject Box(string name, Vector3 pos, Vector3 scale, Material mat, bool solid = true)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube); go.name = name;
            go.transform.position = pos; go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            if (!solid) { go.GetComponent<Collider>().enabled = false; Object.Destroy(go.GetComponent<Collider>()); }
            return go;
        }

        public void Build()
        {
            EnvironmentArtLibrary art = EnvironmentArt.Library;
            // Materials are assigned before any Box call below reads them.
            Floor = new Material(art.Floor); Wall = new Material(art.Wallpaper);
            Wood = new Material(art.Wood); Fabric = new Material(art.Fabric);
            Dark = Mat("Charcoal", new Color(0.022f, 0.025f, 0.027f));
            Brass = Mat("Aged brass", new Color(.36f, .24f, .1f)); Brass.SetFloat("_Metallic", 0.72f); Brass.SetFloat("_Glossiness", 0.30f);
            Box("Foundation", new Vector3(0, -.2f, 0), new Vector3(20, .4f, 20), Floor);
            for (int story = 0; story < 2; story++)
            {
                float y = story * 4f;
                Box("North wall", new Vector3(0, y + 1.8f, 10), new Vector3(20, 3.6f, .25f), Wall);
                // Only the ground floor has the front entrance and front door, which becomes door
                // 0. The upper story gets a closed south wall.
                if (story == 0)
                {
                    WallWithOpening("Front entrance", new Vector3(-5f, 0f, -10f), 0f, 5f, 15f, 1.22f, 2.28f);
                    Doors.Add(HouseDoor.Build(this, Doors.Count, "Front door", new Vector3(-5f, 0f, -10f), 0f, 1.22f, 2.28f));
                }
                else Box("South wall", new Vector3(0, y + 1.8f, -10), new Vector3(20, 3.6f, .25f), Wall);
                Box("West wall", new Vector3(-10, y + 1.8f, 0), new Vector3(.25f, 3.6f, 20), Wall);
                Box("East wall", new Vector3(10, y + 1.8f, 0), new Vector3(.25f, 3.6f, 20), Wall);
                // Two hall partitions at x -2.5 and 0, each with a south door and a north door,
                // rotated 90 degrees to run along z.
                float[] doors = { -2.5f, 0f };
                for (int opening = 0; opening < doors.Length; opening++)
                {
                    float x = doors[opening];
                    float left = x < 0f ? -5f : -1.35f;
                    WallWithOpening("Hall wall / south", new Vector3(x, y, left), 90f, -left, 10f + left, 1.22f, 2.28f);
                    WallWithOpening("Hall wall / north", new Vector3(x, y, 5f), 90f, 5f, 5f, 1.22f, 2.28f);
                    // The south room is story * 4 + (east ? 1 : 0), and the north room is two
                    // indices later. For example, story 1 at x = 0 gives 5 (GALLERY) and 7 (MASTER
                    // SUITE). Door Ids come out 1 to 8 after the front door.
                    int floorOffset = story * 4, doorRoom = floorOffset + (x < 0f ? 0 : 1);
                    Doors.Add(HouseDoor.Build(this, Doors.Count, Rooms[doorRoom].Name + " door", new Vector3(x, y, left), 90f, 1.22f, 2.28f));
                    Doors.Add(HouseDoor.Build(this, Doors.Count, Rooms[doorRoom + 2].Name + " door", new Vector3(x, y, 5f), 90f, 1.22f, 2.28f));
                }
                Box("West room divider", new Vector3(-6.25f, y + 1.8f, 0), new Vector3(7.5f, 3.6f, .22f), Wall);
                Box("East room divider", new Vector3(5f, y + 1.8f, 0), new Vector3(10, 3.6f, .22f), Wall);
            }
            // Four slabs cover the upper floor except the stairwell gap: x 0.2 to 4.3 and z -8.7
            // to -2.7.
            Box("Upper floor / west", new Vector3(-4.9f, 3.8f, 0f), new Vector3(10.2f, 0.4f, 20f), Floor);
            Box("Upper floor / east", new Vector3(7.15f, 3.8f, 0f), new Vector3(5.7f, 0.4f, 20f), Floor);
            Box("Upper floor / arrival landing", new Vector3(2.25f, 3.8f, 3.65f), new Vector3(4.1f, 0.4f, 12.7f), Floor);
            Box("Upper floor / rear", new Vector3(2.25f, 3.8f, -9.35f), new Vector3(4.1f, 0.4f, 1.3f), Floor);
            Box("Upper ceiling", new Vector3(0, 7.6f, 0), new Vector3(20, .2f, 20), art.Ceiling);
            BuildStairs();
            // Rooms are furnished only after the stairs exist. Each room gets one hiding place,
            // with its index taken from the list's current count.
            foreach (Room r in Rooms) { Furnish(r); HidingPlaces.Add(HidingPlace.Build(this, r, HidingPlaces.Count)); }
            EnvironmentDetails.Build(this);
            HouseholdDressing.Build(this);
            FieldCamp.Build(this);
            // Quality and render settings are global, so this changes them for the whole
            // application.
            QualitySettings.pixelLightCount = 8;
            QualitySettings.shadows = ShadowQuality.All;
            QualitySettings.shadowDistance = 28f;
            QualitySettings.shadowResolution = ShadowResolution.High;
            QualitySettings.antiAliasing = 4;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Trilight;
            RenderSettings.ambientSkyColor = new Color(.032f, .047f, .069f);
            RenderSettings.ambientEquatorColor = new Color(.022f, .026f, .033f);
            RenderSettings.ambientGroundColor = new Color(.013f, .012f, .012f);
            RenderSettings.reflectionIntensity = 0.30f;
            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Exponential;
            RenderSettings.fogColor = new Color(.022f, .027f, .035f); RenderSettings.fogDensity = 0.013f;
            Light moon = new GameObject("Moonlight ambient").AddComponent<Light>();
            moon.type = LightType.Directional; moon.color = new Color(.45f, .59f, .80f); moon.intensity = 0.055f;
            moon.transform.rotation = Quaternion.Euler(50, -25, 0);
        }
        /// <summary>
        /// Stores the light's base level and applies it immediately, so the light is correct before
        /// the first TickLights.
        /// </summary>
        public void AddLight(Light light, float level) { Lights.Add(light); LightLevels.Add(level); light.intensity = level; }
        /// <summary>
        /// Intensity is base level × circuit factor × mood factor. The circuit factor is 1 when no
        /// HauntGame instance exists. Hunting flickers between roughly 0.06 and 0.34, any
        /// disruption holds at 0.18, and otherwise a slow sine sway of ±1.2% runs per light. For
        /// example, a base of 1.05 at full circuit with disruption gives 0.189.
        /// </summary>
        public void TickLights(bool hunting, float disruption = 0f)
        {
            for (int i = 0; i < Lights.Count; i++)
                Lights[i].intensity = LightLevels[i] * (HauntGame.Instance != null ? HauntGame.Instance.CircuitLevel(Lights[i]) : 1f) * (hunting ? 0.06f + Mathf.PerlinNoise(Time.time * 12, i) * 0.28f : disruption > 0 ? 0.18f : 1f + Mathf.Sin(Time.time * .7f + i) * .012f);
        }
        void Furnish(Room r)
        {
            Vector3 c = r.Center;
            // The kitchen gets tile, STUDY and GALLERY get bare floor, and every other room gets a
            // rug with wooden edging.
            if (r.Name == "KITCHEN") Box("Kitchen tiled floor", c + new Vector3(0, .012f, 0), new Vector3(9.7f, .020f, 9.7f), EnvironmentArt.Library.Tile, false);
            else if (r.Name != "STUDY" && r.Name != "GALLERY")
            {
                Box(r.Name + " woven rug", c + new Vector3(0, .018f, 0), new Vector3(4.6f, .025f, 4.1f), Fabric, false);
                foreach (float side in new[] { -1f, 1f })
                { Box("Rug woven binding", c + new Vector3(side * 2.27f, .035f, 0), new Vector3(.055f, .012f, 4.1f), Wood, false); Box("Rug woven binding", c + new Vector3(0, .035f, side * 2.02f), new Vector3(4.6f, .012f, .055f), Wood, false); }
            }
            // The table sits 1.6 east of the room centre in STUDY and GALLERY, and 1 west of it
            // elsewhere.
            GameObject table = EnvironmentArt.Place("gothic_coffee_table", c + new Vector3(r.Name == "STUDY" || r.Name == "GALLERY" ? 1.6f : -1f, .035f, 0), 0, 1.8f, 1.8f, .75f);
            float tableTop = EnvironmentArt.Bounds(table).max.y;
            // Records the table top point using the table's x, the measured top height, and the
            // room's centre z.
            TableSurfaces.Add(new Vector3(table.transform.position.x, tableTop, c.z));
            GameObject clutter = r.Name == "PARLOR" || r.Name == "GALLERY"
                ? EnvironmentArt.Place("antique_ceramic_vase_01", new Vector3(table.transform.position.x, tableTop + .005f, c.z), 0, .22f, .22f, .34f, false)
                : r.Name == "KITCHEN" || IsBedroom(r) ? HouseholdDressing.Letters(this, new Vector3(table.transform.position.x, tableTop + .005f, c.z))
                    : HouseholdDressing.Book(this, new Vector3(table.transform.position.x, tableTop + .005f, c.z), "Reading left unfinished", System.Array.IndexOf(Rooms, r));
            HouseholdDressing.Register(this, clutter, "Personal belongings / " + r.Name);
            if (IsBedroom(r))
            {
                PlaceWall("vintage_day_bed", r, 1.2f, 2.3f, 1.35f, 1.1f);
                PlaceWall("vintage_cabinet_01", r, -1.25f, 1.8f, .65f, 2.05f);
                if (r.Name == "NURSERY") EnvironmentArt.Place("Rockingchair_01", c + new Vector3(-1.2f, .02f, 2.5f), -30, .85f, 1f, 1.15f);
            }
            else
            {
                PlaceWall(r.Name == "KITCHEN" ? "vintage_cabinet_01" : "wooden_bookshelf_worn", r, 1.5f, 2.7f, .65f, 2.2f);
                if (r.Name == "PARLOR" || r.Name == "STUDY" || r.Name == "GALLERY") PlaceWall("sofa_03", r, -1.5f, 2.4f, 1.3f, 1.25f);
                else { GameObject seat = EnvironmentArt.Place(r.Name == "KITCHEN" ? "Rockingchair_01" : "sofa_03", c + new Vector3(c.x < 0 ? 1.5f : -1.5f, .02f, 0), c.z < 0 ? 0 : 180, 2.4f, 1.3f, 1.25f); Bounds b = EnvironmentArt.Bounds(seat); seat.transform.position += Vector3.forward * (c.z < 0 ? -9.5f - b.min.z : 9.5f - b.max.z); }
            }
            GameObject lamp = EnvironmentArt.Place("vintage_oil_lamp", new Vector3(table.transform.position.x - .5f, tableTop + .005f, c.z + .35f), 0, .2f, .2f, .63f, false);
            foreach (Renderer renderer in lamp.GetComponentsInChildren<Renderer>())
            {
                // sharedMaterials hands back an array, so the edited array must be assigned back
                // for the flame swap to take effect. Materials with "flame" in their name get a
                // CandleFlame shader starting with a clear colour.
                Material[] shared = renderer.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                    if (shared[i].name.ToLowerInvariant().Contains("flame"))
                    { shared[i] = new Material(Resources.Load<Shader>("CandleFlame")); shared[i].SetColor("_Color", Color.clear); }
                renderer.sharedMaterials = shared;
            }
            NaturalFlame.Create(this, lamp.transform, lamp.transform.position + Vector3.up * .38f, .82f);
            Light ceiling = new GameObject(r.Name + " / shaded ceiling light").AddComponent<Light>();
            ceiling.type = LightType.Point; ceiling.transform.position = c + new Vector3(0, 2.85f, 0);
            ceiling.range = 8; ceiling.shadows = LightShadows.Soft; ceiling.shadowStrength = .8f;
            ceiling.shadowBias = .025f; ceiling.shadowNormalBias = .12f;
            ceiling.color = new Color(1, .79f, .57f); AddLight(ceiling, r.Name == "KITCHEN" ? 1.25f : 1.05f);
            // The light and its bulb are keyed by the same room index, which links a room's
            // circuit to both its lamp and its fixture.
            CircuitRooms[ceiling] = System.Array.IndexOf(Rooms, r);
            Bulbs[System.Array.IndexOf(Rooms, r)] = EnvironmentDetails.CeilingFixture(c, Brass);
            TextMesh sign = new GameObject(r.Name + " plaque") { transform = { position = new Vector3(c.x < 0 ? -2.68f : .18f, c.y + 1.65f, c.z < 0 ? c.x < 0 ? -4f : -.38f : 6f), rotation = Quaternion.Euler(0, c.x < 0 ? 90 : -90, 0) } }.AddComponent<TextMesh>();
            sign.text = r.Name; sign.characterSize = .018f; sign.fontSize = 50; sign.anchor = TextAnchor.MiddleCenter;
            sign.color = new Color(.6f, .52f, .39f);
            WorldSign.Bind(sign, true);
        }
        /// <summary>
        /// Rotates the piece to face into the room, then pushes it along x so its outer bound sits
        /// at x ±9.5. For example, in a west room a bound with min.x = -8 is shifted by -1.5.
        /// </summary>
        GameObject PlaceWall(string id, Room room, float z, float width, float depth, float height)
        {
            GameObject piece = EnvironmentArt.Place(id, room.Center + new Vector3(0, .02f, z), room.Center.x < 0 ? 90 : -90, width, depth, height);
            Bounds b = EnvironmentArt.Bounds(piece);
            piece.transform.position += Vector3.right * (room.Center.x < 0 ? -9.5f - b.min.x : 9.5f - b.max.x);
            return piece;
        }
        public static bool Inside(Vector3 p) { return p.x > -9.9f && p.x < 9.9f && p.z > -9.9f && p.z < 9.9f; }
        public string Location(Vector3 p)
        {
            // Points outside the walls with z below -11 count as FIELD CAMP. Every other outside
            // point, on any side, is FRONT PORCH.
            if (!Inside(p)) return p.z < -11f ? "FIELD CAMP" : "FRONT PORCH";
            return Rooms[RoomAt(p)].Name;
        }
        /// <summary>
        /// All positions must be between -0.2 and 4.45 in height. Ghosts and anything above 1 m
        /// stay within 9.6 of the centre, while grounded non-ghosts may also roam the yard from x
        /// -13.6 to 13.6 and z -23.1 to 9.6.
        /// </summary>
        public static bool ValidPosition(Vector3 p, bool ghost)
        {
            if (p.y < -.2f || p.y > 4.45f) return false;
            if (ghost) return Mathf.Abs(p.x) <= 9.6f && Mathf.Abs(p.z) <= 9.6f;
            if (p.y <= 1f) return p.x >= -13.6f && p.x <= 13.6f && p.z >= -23.1f && p.z <= 9.6f;
            return Mathf.Abs(p.x) <= 9.6f && Mathf.Abs(p.z) <= 9.6f;
        }
        /// <summary>
        /// Clamps horizontally only, to limits 0.1 tighter than ValidPosition's. For example, (15,
        /// 0.5, -30) for a non-ghost becomes (13.5, 0.5, -23).
        /// </summary>
        public static Vector3 ClampPosition(Vector3 p, bool ghost)
        {
            p.x = Mathf.Clamp(p.x, ghost || p.y > 1f ? -9.5f : -13.5f, ghost || p.y > 1f ? 9.5f : 13.5f);
            p.z = Mathf.Clamp(p.z, ghost || p.y > 1f ? -9.5f : -23f, 9.5f);
            return p;
        }
        public static bool IsBedroom(Room r) { return r.Name == "BEDROOM" || r.Name == "NURSERY" || r.Name == "MASTER SUITE"; }
        /// <summary>
        /// Uses the same 2 m split as RoomAt, which matches the turning landing's height.
        /// </summary>
        public static float FloorHeight(float y) { return y >= 2f ? 4f : 0f; }
        public int RoomAt(Vector3 position)
        {
            // Every point maps to some index, even outside the house, so Location checks Inside
            // first. For example, (3, 4.1, -2) gives 1 + 0 + 4 = 5, which is GALLERY.
            return (position.x >= 0f ? 1 : 0) + (position.z >= 0f ? 2 : 0) + (position.y >= 2f ? 4 : 0);
        }
    }
}
