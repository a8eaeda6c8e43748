/*
 * Builds ambient town life: a world-space smoke emitter, a positional crowd hum placed near the
 * middle of a map's busy cells, and MonoBehaviours for wandering and fleeing townsfolk, swaying
 * foliage, pulsing rings, flickering or distance-culled lights, camera-facing billboards,
 * sky-following objects and rats. TownSoundscape writes CenterPos; Walker.CellFree reads PartyPos
 * to keep folk off the party. A Walker drives its Folk across grid cells and sets Folk.walking,
 * which picks Folk's gait animation, while Folk.Away pauses the Walker and hides Billboards that
 * have a maxDist under that Folk. Folk.Init and Walker.Init must run before their first Update,
 * since Update uses the fields they set without null checks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public static partial class Scenery
    {
        // Centre of town's busiest point, so the village hum can be positioned there.
        public static Vector3? CenterPos;

        /// <summary>
        /// Creates a child emitter of soft rising puffs that drift sideways; each start value is
        /// drawn from a range around the given width, rise and life, so puffs vary.
        /// </summary>
        static void Smoke(Transform parent, Vector3 pos, float width, float rate, Color color, float rise, float life)
        {
            var go = new GameObject("Smoke");
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            var ps = go.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its modules are configured, and Play at
            // the end restarts it with the finished settings.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true; m.playOnAwake = true; m.maxParticles = 80;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            // With life 4 each puff lives between 2.8 and 4.8 seconds; speed and size use the same
            // kind of spread around rise and width.
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life * 1.2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(rise * 0.7f, rise * 1.1f);
            m.startSize = new ParticleSystem.MinMaxCurve(width * 0.6f, width * 1.1f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0, 6.28f);
            m.startColor = color;
            var em = ps.emission; em.rateOverTime = rate;
            var sh = ps.shape; sh.shapeType = ParticleSystemShapeType.Cone;
            // Rotating the shape -90 degrees about x turns the cone's +Z emission axis straight
            // up, with a narrow 6 degree spread from a base a quarter of the width across.
            sh.angle = 6; sh.radius = width * 0.25f; sh.rotation = new Vector3(-90, 0, 0);
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            // Colour greys from white over the life; alpha fades in to 0.5 by 12% of the life,
            // eases to 0.3 by 60%, then fades to nothing, so puffs neither pop in nor out.
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(new Color(0.75f, 0.75f, 0.75f), 1) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(0.5f, 0.12f), new GradientAlphaKey(0.3f, 0.6f), new GradientAlphaKey(0, 1) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            var siz = ps.sizeOverLifetime; siz.enabled = true;
            // Size multiplier grows from 0.5 to 2.6 over the life, so a puff ends about five times
            // the size it started.
            siz.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.5f), new Keyframe(1, 2.6f)));
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            // A steady world-space drift towards +x with a little z wander reads as a breeze; y is
            // given as a two-constant range like x and z, so the rise comes only from startSpeed.
            vel.x = new ParticleSystem.MinMaxCurve(0.25f, 0.55f); vel.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.2f);
            vel.y = new ParticleSystem.MinMaxCurve(0f, 0f);
            var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            var rend = go.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = Slum.SmokeTexture() };
            rend.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
        }

        // Map ids that read as a busier place get the village hum
        public static bool HasCrowd(int mapId)
        {
            // Any id not listed returns false, and TownSoundscape then places no hum and leaves
            // CenterPos null.
            switch (mapId)
            {
                case 71: case 76: case 78: case 79: case 87: case 90: case 95: case 108:
                    return true;
                default: return false;
            }
        }

        // The edge on side d of cell (x, y), as DungeonBuilder reads it: 0 open (EdgeTypes.Open), 1 wall, 2 door, 3 soft stone.
        public static int EdgeType(MapData m, int x, int y, int d) => DungeonBuilder.EdgeType(m, x, y, d);

        /// <summary>
        /// Places one village or crowd hum at the passable cell nearest the average of the busy
        /// cells, scaled to the map's size, and records that spot in CenterPos.
        /// </summary>
        public static void TownSoundscape(Transform parent, MapData m, List<Vector2Int> busy, bool purgatory)
        {
            // Cleared first so a map without a crowd never keeps the previous map's position.
            CenterPos = null;
            if (!HasCrowd(m.id)) return;
            var passable = new List<Vector2Int>();
            // A cell counts as passable if any of its four sides is open; the break stops it being
            // added once per open side.
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                    for (int d = 0; d < 4; d++)
                        if (EdgeType(m, x, y, d) == EdgeTypes.Open) { passable.Add(new Vector2Int(x, y)); break; }
            if (passable.Count == 0) return;
            // With no busy cells the centroid of all passable cells is used instead.
            var pts = busy.Count > 0 ? busy : passable;
            var center = Vector2.zero;
            foreach (var p in pts) center += p;
            center /= pts.Count;
            // The centroid can land in a wall or between cells, so the nearest passable cell is
            // taken; strict less-than keeps the first found in row order on a tie. Busy cells
            // (2,2) and (6,2) give a centroid of (4,2), which is used only if it is passable.
            var best = passable[0];
            float bd = float.MaxValue;
            foreach (var p in passable)
            {
                float dd = ((Vector2)p - center).sqrMagnitude;
                if (dd < bd) { bd = dd; best = p; }
            }
            var pos = DungeonBuilder.CellCenter(best.x, best.y) + Vector3.up * 1.4f;
            CenterPos = pos;
            // The smaller map side over 18, clamped to 0.6..1: a 12-wide map gives s 0.667, so the
            // last two hum arguments become 2.0 and 6.67; any side of 18 or more gives full size.
            float s = Mathf.Clamp(Mathf.Min(m.width, m.height) / 18f, 0.6f, 1f);
            PlaceHum.Add(parent, pos, purgatory ? "crowd" : "village", 0.24f, 3f * s, 10f * s);
        }

        static readonly Vector3[] Dir3 = {
            new Vector3(0f, 0f, 1f), new Vector3(1f, 0f, 0f),
            new Vector3(0f, 0f, -1f), new Vector3(-1f, 0f, 0f)};

        /// <summary>
        /// Starts far off the map so CellFree blocks nothing until the party's real position is
        /// written here.
        /// </summary>
        public static Vector3 PartyPos = new Vector3(100000f, 0f, 100000f);

        static readonly Color[] Skin = {
            new Color(0.92f, 0.76f, 0.6f), new Color(0.78f, 0.58f, 0.42f), new Color(0.58f, 0.4f, 0.28f), new Color(0.42f, 0.28f, 0.2f)};
        static readonly Color[] Cloth = {
            new Color(0.55f, 0.28f, 0.22f), new Color(0.3f, 0.4f, 0.6f), new Color(0.45f, 0.5f, 0.28f),
            new Color(0.6f, 0.5f, 0.3f), new Color(0.4f, 0.3f, 0.45f), new Color(0.5f, 0.5f, 0.5f)};
        static readonly Color[] Hair = {new Color(0.12f, 0.08f, 0.05f), new Color(0.35f, 0.22f, 0.1f), new Color(0.7f, 0.55f, 0.25f), new Color(0.6f, 0.6f, 0.6f)};

        /// <summary>
        /// Moves a Folk one grid cell at a time through open edges, lingering between steps and
        /// preferring to keep its heading.
        /// </summary>
        public class Walker : MonoBehaviour
        {
            MapData map;
            int cx, cy, px, py, heading;
            Folk folk;
            float wait, speed;
            Vector3 from, to;
            float t;
            bool moving;
            int seed;
            System.Random rng;
            int startX, startY, nextX, nextY;
            /// <summary>
            /// Index d is both the side passed to EdgeType and the offset here: 0 is y-1, 1 is x+1,
            /// 2 is y+1, 3 is x-1.
            /// </summary>
            static readonly int[] DX = {0, 1, 0, -1}, DY = {-1, 0, 1, 0};

            /// <summary>
            /// Seeding from s makes each walker's waits and choices repeat for the same seed; the
            /// first step comes after 0..4 seconds and speed falls in 0.8..1.15.
            /// </summary>
            public void Init(MapData m, int x, int y, Folk f, int s)
            {
                map = m; cx = px = x; cy = py = y; startX = x; startY = y; folk = f; seed = s;
                rng = new System.Random(s); wait = (float)rng.NextDouble() * 4f;
                speed = 0.8f + (float)rng.NextDouble() * 0.35f;
                heading = rng.Next(4);
            }

            bool CellFree(int x, int y)
            {
                if (x < 0 || y < 0 || x >= map.width || y >= map.height) return false;
                // Any nonzero Byte2 value blocks the cell.
                if (map.Byte2(x, y) != 0) return false;
                // folk keep clear of the party's body-and-a-bit, or their stop straddles it
                var d = DungeonBuilder.CellCenter(x, y) - PartyPos; d.y = 0;
                // The limit is 2.6 squared, so a cell whose centre is within 2.6 horizontal units
                // of the party is refused.
                return d.sqrMagnitude > 6.7599993f;
            }

            public void ResetHome()
            {
                // Puts the grid position back at the start cell and drops any step in progress;
                // the transform is not moved here, and the next choice comes one second later.
                cx = px = startX; cy = py = startY; moving = false; folk.walking = false; wait = 1f;
            }

            void Update()
            {
                // While its Folk is away the step is abandoned, so walking resumes from the grid
                // cell rather than mid-lerp.
                if (folk.Away) { moving = false; return; }
                if (moving)
                {
                    // A step lasts 2/speed seconds, so speed 1 takes two seconds per cell.
                    t += Time.deltaTime * speed / 2f;
                    transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(t));
                    var dir = to - from; dir.y = 0;
                    if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), 360f * Time.deltaTime);
                    if (t >= 1f)
                    {
                        // The cell just left becomes the previous cell, which the next choice
                        // mostly avoids.
                        moving = false; folk.walking = false; px = cx; py = cy; cx = nextX; cy = nextY;
                        // linger at each stop: either a long idle or a short pause
                        wait = 0.4f + (float)rng.NextDouble() * (rng.Next(3) == 0 ? 6f : 1.2f);
                    }
                    return;
                }
                // glance at the camera if it's come close
                var cam = Camera.main;
                if (cam != null)
                {
                    // Only turns towards a camera within 3 horizontal units; the lower bound
                    // avoids LookRotation on a near-zero vector.
                    var to = cam.transform.position - transform.position; to.y = 0;
                    if (to.sqrMagnitude < 9f && to.sqrMagnitude > 0.01f)
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), 200f * Time.deltaTime);
                }
                wait -= Time.deltaTime;
                if (wait > 0f) return;
                // Each allowed side gets one entry and the current heading three, so with two
                // choices, one of them straight on, carrying on wins three times in four.
                var opts = new List<int>();
                for (int d = 0; d < 4; d++)
                {
                    if (EdgeType(map, cx, cy, d) != EdgeTypes.Open) continue;
                    int nx = cx + DX[d], ny = cy + DY[d];
                    if (!CellFree(nx, ny)) continue;
                    if (nx == px && ny == py && rng.Next(4) != 0) continue; // rarely turn back
                    opts.Add(d);
                    if (d == heading) { opts.Add(d); opts.Add(d); } // bias towards carrying on
                }
                // A boxed-in walker tries again after one second.
                if (opts.Count == 0) { wait = 1f; return; }
                heading = opts[rng.Next(opts.Count)];
                nextX = cx + DX[heading]; nextY = cy + DY[heading];
                from = transform.position;
                // A per-walker offset of -2..2 steps of 0.12 for a non-negative seed keeps folk
                // from stacking on the exact cell centre; seed 40 gives x -0.24 and z -0.12.
                to = DungeonBuilder.CellCenter(nextX, nextY)
                    + new Vector3(((seed >> 3) % 5 - 2) * 0.12f, 0f, ((seed >> 5) % 5 - 2) * 0.12f);
                t = 0f; moving = true; folk.walking = true;
            }
        }

        // a gentle lean back and forth, so the foliage reads as moving rather than painted on
        public class Sway : MonoBehaviour
        {
            Quaternion rest;
            float phase;
            /// <summary>
            /// A phase of up to 6 radians is about one full sine period, so neighbouring plants
            /// lean out of step.
            /// </summary>
            void Start() { rest = transform.localRotation; phase = UnityEngine.Random.value * 6f; }
            /// <summary>
            /// Yaw swings 14 degrees each way around the starting rotation, a full cycle roughly
            /// every 2.9 seconds.
            /// </summary>
            void Update() { transform.localRotation = rest * Quaternion.Euler(0f, Mathf.Sin(Time.time * 2.2f + phase) * 14f, 0f); }
        }

        // an encounter's floor mark: slow breathing in scale and alpha, and none of it while the party's on it
        public class RingPulse : MonoBehaviour
        {
            Material mat;
            Color baseColor;
            float phase;
            /// <summary>
            /// Init should come before Update; until then mat is null and only the scale pulses.
            /// </summary>
            public void Init(Material m, Color c) { mat = m; baseColor = c; phase = UnityEngine.Random.value * 6f; }
            void Update()
            {
                // p runs 0..1, giving scale 1.55..1.65 and alpha 0.35..0.75 on the shared
                // material.
                float p = 0.5f + 0.5f * Mathf.Sin(Time.time * 2.4f + phase);
                transform.localScale = Vector3.one * (1.55f + 0.1f * p);
                if (mat != null) mat.color = new Color(baseColor.r, baseColor.g, baseColor.b, 0.35f + 0.4f * p);
                var cam = Camera.main;
                // Hidden when the camera is within about 0.89 units; GetComponent<Renderer> is
                // expected to find a renderer on this object.
                if (cam != null) GetComponent<Renderer>().enabled = (cam.transform.position - transform.position).sqrMagnitude > 0.8f;
            }
        }

        /// <summary>
        /// Every initialised Folk is registered here by Init and removed again in OnDestroy.
        /// </summary>
        static readonly List<Folk> allFolk = new List<Folk>();
        static readonly Dictionary<long, Material> litCache = new Dictionary<long, Material>();
        static readonly Dictionary<string, Mesh> plateMeshes = new Dictionary<string, Mesh>();

        /// <summary>
        /// Animates one townsperson's limbs and head, handles chatter, and runs the flee, hide and
        /// return cycle through fleeing, hidden, ducked and returnDelay.
        /// </summary>
        public class Folk : MonoBehaviour
        {
            Transform body, head, armL, armR, legL, legR;
            float phase, baseYaw;
            int seed;
            public bool walking;
            public Role role;
            // Guards and the vendor step back into place the moment their trouble is over
            public System.Action onReturn;
            public bool chatter;
            float nextChat = -1f, bubbleLife;
            GameObject bubble;
            public bool faceCamera = true;
            bool fleeing, ducked;
            /// <summary>
            /// A pending return counts as away, so a Walker stays paused until the folk is back
            /// home.
            /// </summary>
            public bool Away => fleeing || hidden || returnDelay >= 0f;
            float duck;
            List<Vector3> route;
            int routeIdx;
            Vector3 homePos;
            Quaternion homeRot;
            Renderer[] rends;
            Light[] lights;
            bool hidden;
            /// <summary>
            /// Renderers and lights, inactive ones included, are gathered once on the first call
            /// and toggled together.
            /// </summary>
            void Show(bool on)
            {
                if (rends == null) { rends = GetComponentsInChildren<Renderer>(true); lights = GetComponentsInChildren<Light>(true); }
                foreach (var r in rends) if (r != null) r.enabled = on;
                foreach (var l in lights) if (l != null) l.enabled = on;
                hidden = !on;
            }

            public void Init(Transform b, Transform h, Transform aL, Transform aR, Transform lL, Transform lR, int s)
            {
                body = b; head = h; armL = aL; armR = aR; legL = lL; legR = lR; seed = s;
                // For a non-negative seed the first chatter check comes after 2..10.9 seconds, and
                // the seed spreads the animation phase.
                nextChat = 2f + (s % 90) * 0.1f;
                phase = (s % 100) * 0.37f; baseYaw = transform.localEulerAngles.y;
                // Home defaults to where the folk stands at Init; SetHome can replace it.
                homePos = transform.position; homeRot = transform.rotation;
                allFolk.Add(this);
            }
            void OnDestroy() { allFolk.Remove(this); }

            // every so often they've something to say to each other; their words sit next to them
            // a while and fade, and need a camera close by before they'll start talking
            void Chatter(Camera cam)
            {
                // A live bubble is removed when its 3.6 seconds run out, the camera moves past 8
                // units, Quiet is set, or the folk ducks.
                float d2 = (cam.transform.position - transform.position).sqrMagnitude;
                if (bubble != null)
                {
                    bubbleLife -= Time.deltaTime;
                    if (bubbleLife <= 0f || d2 > 64f || Quiet || ducked) { Destroy(bubble); bubble = null; }
                    return;
                }
                if (Quiet) return;
                nextChat -= Time.deltaTime;
                if (nextChat > 0f) return;
                // The timer is reset before the distance test, so a folk with the camera out of
                // range waits another 10..24 seconds rather than checking every frame.
                nextChat = UnityEngine.Random.Range(10f, 24f);
                // Speaks only with the camera between 2.4 and 5.5 units away.
                if (d2 < 5.76f || d2 > 30.25f) return;
                var words = PhrasesFor(role);
                bubble = Label(transform, new Vector3(0f, 2.3f, 0f), words[UnityEngine.Random.Range(0, words.Length)],
                    new Color(0.97f, 0.96f, 0.9f), 1.5f, 8f, 18, true, true);
                bubbleLife = 3.6f; ChatCount++;
            }

            // where this one steps back to once there's nothing left to be afraid of
            public void SetHome(Vector3 p, Quaternion r) { homePos = p; homeRot = r; }

            // common folk run for it; the trader ducks behind his stall and waits instead
            public void Flee(Vector3 from)
            {
                // A folk already running or hidden ignores further scares; otherwise any pending
                // return is cancelled.
                if (hidden || fleeing) return;
                returnDelay = -1f;
                // A merchant with no onReturn callback stays put and ducks, and so does anyone
                // FleeRoute gives no waypoints.
                if (role == Role.Merchant && onReturn == null) { ducked = true; return; }
                route = FleeRoute(transform.position, from);
                routeIdx = 0;
                if (route.Count == 0) { ducked = true; return; }
                fleeing = true; walking = true;
                if (head != null) head.localRotation = Quaternion.identity;
            }
            /// <summary>
            /// Stands a ducked folk back up at once; one who fled or hid is brought home after
            /// 1.5..4.5 seconds.
            /// </summary>
            public void Return() { ducked = false; if (fleeing || hidden || returnDelay >= 0f) returnDelay = 1.5f + UnityEngine.Random.value * 3; }
            float returnDelay = -1f;
            void Update()
            {
                // Once hidden, nothing runs until Return schedules a return.
                if (hidden && returnDelay < 0f) return;
                if (returnDelay >= 0f)
                {
                    returnDelay -= Time.deltaTime;
                    // When the delay runs out the folk snaps to home, shows again and calls
                    // onReturn; while waiting, a hidden folk does nothing else but one still
                    // fleeing keeps running.
                    if (returnDelay < 0f)
                    {
                        fleeing = false; walking = false; ducked = false;
                        transform.position = homePos; transform.rotation = homeRot;
                        Show(true);
                        if (onReturn != null) onReturn();
                    }
                    else if (!fleeing) return;
                }
                float t = Time.time + phase;
                if (fleeing)
                {
                    // Reaching the end of the route hides the folk where it stopped.
                    if (routeIdx >= route.Count) { fleeing = false; walking = false; Show(false); return; }
                    var delta = route[routeIdx] - transform.position; delta.y = 0;
                    // A waypoint counts as reached within 0.2 units; movement runs at 5.2 units
                    // per second.
                    if (delta.sqrMagnitude < 0.04f) routeIdx++;
                    else
                    {
                        transform.position += delta.normalized * 5.2f * Time.deltaTime;
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(delta), 720f * Time.deltaTime);
                    }
                }
                // ducking behind a counter eases down and up rather than snapping
                duck = Mathf.MoveTowards(duck, ducked ? 1f : 0f, Time.deltaTime * 4f);
                float pace = fleeing ? 1.7f : 1f;
                // Walking swings limbs 28 degrees each way; fleeing multiplies rate and swing by
                // 1.7, about 47.6 degrees; standing still gives a slight 2.5 degree sway.
                float step = walking ? Mathf.Sin(t * 5.5f * pace) * 28f * pace : Mathf.Sin(t * 1.3f) * 2.5f;
                float bob = walking ? Mathf.Abs(Mathf.Sin(t * 5.5f * pace)) * 0.03f : Mathf.Sin(t * 1.6f) * 0.01f;
                // A ducking merchant sinks 1.1 units and tips forward 25 degrees; others only 0.4
                // units and 8 degrees.
                body.localPosition = new Vector3(0f, bob - duck * (role == Role.Merchant ? 1.1f : 0.4f), 0f);
                if (!walking)
                    body.localRotation = Quaternion.Euler(Mathf.Sin(t * 0.8f) * 1.2f + duck * (role == Role.Merchant ? 25f : 8f),
                                                          0f, Mathf.Sin(t * 1.1f) * 1f);
                else body.localRotation = Quaternion.Euler(fleeing ? 12f : 0f, 0f, 0f);
                if (armL != null) armL.localRotation = Quaternion.Euler(fleeing ? -step - 40f : -step, 0f, -6f);
                if (armR != null) armR.localRotation = Quaternion.Euler(fleeing ? step - 40f : step, 0f, 6f);
                if (legL != null) legL.localRotation = Quaternion.Euler(step * 0.9f, 0f, 0f);
                if (legR != null) legR.localRotation = Quaternion.Euler(-step * 0.9f, 0f, 0f);
                // A fleeing folk neither chatters nor turns to the camera.
                if (fleeing) return;
                var overCam = Camera.main;
                if (chatter && overCam != null) Chatter(overCam);
                // stand around and maybe turn to face the camera when it comes close; the vendor stays put
                if (faceCamera && !walking && overCam != null)
                {
                    var to = overCam.transform.position - transform.position; to.y = 0;
                    // Turns to a camera within 4 units, otherwise eases back to its starting yaw
                    // relative to its parent.
                    bool close = to.sqrMagnitude < 16f && to.sqrMagnitude > 0.01f && !ducked;
                    var pr = transform.parent != null ? transform.parent.rotation : Quaternion.identity;
                    var target = close ? Quaternion.LookRotation(to) : pr * Quaternion.Euler(0, baseYaw, 0);
                    transform.rotation = Quaternion.Slerp(transform.rotation, target, Time.deltaTime * 2.5f);
                }
                if (head != null && overCam != null)
                {
                    var local = transform.InverseTransformPoint(overCam.transform.position);
                    // Head yaw towards the camera is clamped to 45 degrees; flooring local z at
                    // 0.1 means a camera behind gives the full 45 to that side rather than
                    // flipping.
                    float want = Mathf.Clamp(Mathf.Atan2(local.x, Mathf.Max(0.1f, local.z)) * Mathf.Rad2Deg, -45f, 45f);
                    bool close = (overCam.transform.position - transform.position).sqrMagnitude < 25f && !ducked;
                    head.localRotation = Quaternion.Slerp(head.localRotation,
                        Quaternion.Euler(0f, close ? want : Mathf.Sin(t * 0.4f) * 10f, 0f), Time.deltaTime * 4f);
                }
            }
        }

        // The crowd's names for the same folk: residents and citizens are the
        // everywhere folk, shop and inn keepers trade, soldiers guard; nobles are
        // their own kind, dressed as the everywhere folk.
        public enum Role { Peasant, Merchant, Guard, Priest, Thief, Spirit, Noble,
            /// <summary>
            /// The aliases share values, so Role.Soldier equals Role.Guard and a switch cannot list
            /// both.
            /// </summary>
            Resident = Peasant, Citizen = Peasant, Shopkeeper = Merchant, Innkeeper = Merchant, Soldier = Guard }

        public class Flicker : MonoBehaviour
        {
            public Light light;
            float seed, baseI, baseY;
            /// <summary>
            /// Base intensity and height are read once at Start, so later changes to them are
            /// overwritten by the flicker.
            /// </summary>
            void Start() { seed = UnityEngine.Random.value * 100f; if (light != null) baseI = light.intensity; baseY = transform.localScale.y; }
            void Update()
            {
                float n = Mathf.PerlinNoise(Time.time * 7f, seed);
                // Perlin noise of roughly 0..1 scales intensity to about 0.75..1.25 of base.
                if (light != null) light.intensity = baseI * (0.75f + n * 0.5f);
                // Only billboarded flames stretch in height, and their z scale is forced to 1.
                if (GetComponent<Billboard>() != null)
                    transform.localScale = new Vector3(transform.localScale.x, baseY * (0.85f + n * 0.3f), 1f);
            }
        }

        // chandelier lights are mood, not gameplay: only the ones near the camera keep their light on
        public class NearOnly : MonoBehaviour
        {
            Light l;
            void Start() { l = GetComponent<Light>(); }
            void Update()
            {
                var cam = Camera.main;
                // The light is on only with the camera within 18 units.
                if (cam != null && l != null) l.enabled = (cam.transform.position - transform.position).sqrMagnitude < 18f * 18f;
            }
        }

        // grass, flags, flames and the like face the camera so a flat plane never shows as an edge-on cut-out
        // and goes while its owner has scattered, so nobody is left grazing behind where they ran
        public class Billboard : MonoBehaviour
        {
            public bool rotate = true;
            public float maxDist;
            Renderer[] rs;
            Folk owner;
            bool ownerChecked;
            void LateUpdate()
            {
                var cam = Camera.main; if (cam == null) return;
                // The owning Folk is looked up once; a billboard added to a Folk later is not
                // picked up.
                if (!ownerChecked) { owner = GetComponentInParent<Folk>(); ownerChecked = true; }
                // Hiding with an away owner applies only when maxDist is set; with maxDist 0 the
                // billboard keeps showing and never distance-culls.
                if (owner != null && owner.Away && maxDist > 0f)
                { if (rs == null) rs = GetComponentsInChildren<Renderer>(); foreach (var r in rs) if (r != null) r.enabled = false; return; }
                // Forward points along the line from camera to object, so the plane faces the
                // view.
                if (rotate) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);
                if (maxDist > 0f)
                {
                    // Renderers are cached on first use, so only those present then are toggled.
                    if (rs == null) rs = GetComponentsInChildren<Renderer>();
                    bool near = (transform.position - cam.transform.position).sqrMagnitude < maxDist * maxDist;
                    foreach (var r in rs) if (r != null) r.enabled = near;
                }
            }
        }

        // stars and shooting stars belong to the sky, not to the camera that happens to be in the cell
        public class SkyFollow : MonoBehaviour
        {
            public Transform target;
            void LateUpdate()
            {
                // Resetting rotation keeps the sky world-aligned however the target turns.
                if (target != null) { transform.position = target.position; transform.rotation = Quaternion.identity; }
            }
        }

        /// <summary>
        /// Scurries in short random dashes within a square of one unit either side of its start,
        /// and darts away from a close camera.
        /// </summary>
        class Rat : MonoBehaviour
        {
            Vector3 home, from, to;
            float t, dur, wait;
            System.Random rng;
            public void Init(Vector3 p, int seed) { rng = new System.Random(seed); home = from = to = p; wait = (float)rng.NextDouble() * 5f; }
            void Update()
            {
                var cam = Camera.main;
                // The camera within 2.2 units triggers a flee, which also cuts any wait short.
                bool flee = cam != null && (cam.transform.position - transform.position).sqrMagnitude < 4.84f;
                if (dur <= 0f)
                {
                    if (wait > 0f && !flee) { wait -= Time.deltaTime; return; }
                    from = transform.position;
                    // A normal dash goes 0.5..1.8 units in any direction; a flee goes 1.2 units
                    // away from the camera, give or take 0.4 radians.
                    float a = (float)rng.NextDouble() * 6.283f;
                    float d = 0.5f + (float)rng.NextDouble() * 1.3f;
                    if (flee)
                    {
                        var away = from - cam.transform.position; away.y = 0;
                        a = Mathf.Atan2(away.z, away.x) + ((float)rng.NextDouble() - 0.5f) * 0.8f;
                        d = 1.2f;
                    }
                    to = from + new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                    // Clamping to the home square can shorten a dash, so a rat near the edge may
                    // barely move when fleeing.
                    to.x = Mathf.Clamp(to.x, home.x - 1f, home.x + 1f); to.z = Mathf.Clamp(to.z, home.z - 1f, home.z + 1f);
                    var dir = to - from;
                    if (dir.sqrMagnitude > 0.0004f) transform.rotation = Quaternion.LookRotation(dir);
                    // Dashes run at 2 or, fleeing, 3.6 units per second, with a 0.15 second floor;
                    // a full 1.2 unit flee takes about 0.33 seconds.
                    dur = Mathf.Max(0.15f, dir.magnitude / (flee ? 3.6f : 2f)); t = 0f;
                }
                t += Time.deltaTime;
                // A small fast hop of up to 0.012 units rides on the straight lerp.
                transform.position = Vector3.Lerp(from, to, Mathf.Clamp01(t / dur)) + Vector3.up * (Mathf.Abs(Mathf.Sin(t * 22f)) * 0.012f);
                // After each dash the rat pauses 0.6..5.6 seconds unless scared again.
                if (t >= dur) { dur = 0f; wait = 0.6f + (float)rng.NextDouble() * 5f; }
            }
        }
    }

    // Edge types as EdgeType gives them.
    public static class EdgeTypes
    {
        /// <summary>
        /// TownSoundscape and Walker compare EdgeType results against this to find open sides.
        /// </summary>
        public const int Open = 0;
    }
}
