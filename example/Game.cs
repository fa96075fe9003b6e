// The host game's part: its folders, boot, the levels it builds, its frame loop and the player's actions.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace HostGame
{
    public sealed class Game
    {
        /// <summary>
        /// Numbers are printed and parsed with the invariant culture, so an action such as "wait
        /// 0.5" always means half a second and the text from Show uses '.' whatever the machine's
        /// locale.
        /// </summary>
        static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        public string Root { get; }
        public RunManager Run { get; private set; }
        public StatsManager Stats { get; private set; }
        public AudioClip ShopMusic { get; private set; }
        public Level ShopLevel { get; private set; }
        public Level NormalLevel { get; private set; }
        public GameObject Player { get; private set; }
        public Camera Camera { get; private set; }
        /// <summary>
        /// This is null until Chainloader has loaded at least one plugin, so it only gives a plugin
        /// after Boot has called Chainloader.Start.
        /// </summary>
        public BaseUnityPlugin Plugin => Chainloader.Plugins.Count > 0 ? Chainloader.Plugins[0] : null;

        /// <summary>A game installed in the given folder: BepInEx/ (plugins, config) and the save data under it.</summary>
        public Game(string root)
        {
            Root = Path.GetFullPath(root);
            // Setting the BepInEx root here places the BepInEx, config and plugins folders under
            // Root, so each plugin's .cfg file is read from and written to this game's folder.
            Paths.GameRootPath = Root;
            // Save data goes under Root too, so two games built on different folders keep separate
            // saves.
            Application.persistentDataPath = Path.Combine(Root, "save-data");
        }

        /// <summary>Starts the game: a fresh engine and network client, the run manager, the UI font, then BepInEx's plugins.</summary>
        public void Boot()
        {
            // The engine loop and the Photon client are reset before any object below is created,
            // so Boot has to come after the constructor and before every other action.
            EngineLoop.Reset(); PhotonNetwork.Reset();
            // A fresh keyboard is installed as the current one, and the "tab" and "untab" actions
            // in Play change its tab key.
            UnityEngine.InputSystem.Keyboard.current = new UnityEngine.InputSystem.Keyboard();
            // Both levels are named after the scenes that Shop and Level load. Only ShopLevel is
            // handed to the run manager here; NormalLevel becomes the current level only when
            // Level runs.
            ShopLevel = ScriptableObject.CreateInstance<Level>(); ShopLevel.name = "Level - Shop";
            NormalLevel = ScriptableObject.CreateInstance<Level>(); NormalLevel.name = "Level - Manor";
            // At 22050 samples a second, 22050 * 90 samples make a 90-second mono clip, which the
            // shop radio later plays on loop.
            ShopMusic = AudioClip.Create("shop radio music", 22050 * 90, 1, 22050, false);
            LevelValuables.LoadCatalogue();
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>(); font.name = "Teko-VariableFont_wght SDF 1";
            // DontDestroyOnLoad keeps this object alive across the LoadScene calls in Shop and
            // Level, so Run and Stats stay valid for the whole game.
            var run = new GameObject("Run Manager"); UnityEngine.Object.DontDestroyOnLoad(run);
            Run = run.AddComponent<RunManager>(); Run.levelShop = ShopLevel; run.AddComponent<AssetManager>();
            Stats = run.AddComponent<StatsManager>();
            var statsScreen = new GameObject("Stats UI", typeof(RectTransform)); UnityEngine.Object.DontDestroyOnLoad(statsScreen); statsScreen.AddComponent<StatsUI>();
            // Plugins are started last, once the run manager, stats and stats UI already exist.
            Chainloader.Start();
        }

        /// <summary>
        /// Delayed Destroy calls and the checkout's extraction time take effect only as far as the
        /// waits given here let time run.
        /// </summary>
        public void Wait(float seconds) => EngineLoop.Run(seconds);

        /// <summary>
        /// The collider's centre is raised by half its height, so the box stands on the given
        /// position rather than around it. For example, the floors at y -0.2 with height 0.2 have
        /// their top surface at y 0.
        /// </summary>
        public GameObject Box(string name, Vector3 position, Vector3 size, Transform parent = null)
        {
            // Because worldPositionStays is false, the position is taken as local to the parent
            // when there is one.
            var go = new GameObject(name); if (parent) go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            var box = go.AddComponent<BoxCollider>(); box.size = size; box.center = new Vector3(0, size.y / 2, 0);
            return go;
        }

        /// <summary>
        /// Each call replaces Player and Camera with a new player whose camera sits 1.6 m up. The
        /// player gets a PhotonView with ID 1 owned by the local player, and the gun hangs under
        /// the camera so that turning the camera aims it.
        /// </summary>
        void SpawnPlayer(Vector3 at, float yaw)
        {
            Player = new GameObject("Player"); Player.transform.position = at; Player.transform.rotation = Quaternion.Euler(0, yaw, 0);
            var eyes = new GameObject("Main Camera") { tag = "MainCamera" };
            eyes.transform.SetParent(Player.transform, false); eyes.transform.localPosition = new Vector3(0, 1.6f, 0);
            Camera = eyes.AddComponent<Camera>(); eyes.AddComponent<AudioListener>();
            Player.AddComponent<PlayerController>();
            var view = Player.AddComponent<PhotonView>(); view.ViewID = 1; view.Owner = PhotonNetwork.LocalPlayer;
            Player.AddComponent<PlayerAvatar>().photonView = view;
            // In a room the network puts the other players' avatars into the level too.
            if (PhotonNetwork.InRoom)
                foreach (var other in PhotonNetwork.CurrentRoom.Players.Values)
                    if (other != PhotonNetwork.LocalPlayer)
                    {
                        // Remote players stand 3 m per actor number along x and 5 m along z from
                        // the spawn point. Actor 2 lands at +6,0,+5 and actor 3 at +9,0,+5.
                        var remote = new GameObject("Player " + other.ActorNumber); remote.transform.position = at + new Vector3(3 * other.ActorNumber, 0, 5);
                        // Remote view IDs are ActorNumber * 1000 + 1, so actor 2 gets 2001 and
                        // actor 3 gets 3001. These stay apart from the local ID 1 and from enemy
                        // IDs, which start at 101.
                        var remoteView = remote.AddComponent<PhotonView>(); remoteView.ViewID = other.ActorNumber * 1000 + 1; remoteView.Owner = other;
                        remote.AddComponent<PlayerAvatar>().photonView = remoteView;
                    }
            var gun = new GameObject("Gun"); gun.transform.SetParent(eyes.transform, false); gun.transform.localPosition = new Vector3(0.25f, -0.2f, 0.4f);
            // The muzzle is 0.3 m ahead of the gun along its forward axis, and Shoot aims from the
            // muzzle's position.
            var muzzle = new GameObject("Muzzle"); muzzle.transform.SetParent(gun.transform, false); muzzle.transform.localPosition = new Vector3(0, 0, 0.3f);
            gun.AddComponent<ItemGun>().gunMuzzle = muzzle.transform;
        }

        /// <summary>Fenrolio in the scene, if he is there.</summary>
        public Transform Npc { get { foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>()) if (t.name == "Fenrolio" && !t.parent) return t; return null; } }
        /// <summary>
        /// The point is 1.1 m above Fenrolio's pivot. Without him it falls back to 3 m in front of
        /// the player and 1 m up.
        /// </summary>
        Vector3 Chest => Npc ? Npc.position + Vector3.up * 1.1f : Player.transform.position + Player.transform.forward * 3 + Vector3.up;

        /// <summary>The player aims the gun at Fenrolio (or straight ahead) and fires.</summary>
        public void Shoot(Vector3? target = null)
        {
            ItemGun gun = Player.GetComponentInChildren<ItemGun>();
            // Only the muzzle is turned: its forward axis is pointed from its own position at the
            // target, while the gun object keeps its pose.
            gun.gunMuzzle.rotation = Quaternion.LookRotation((target ?? Chest) - gun.gunMuzzle.position);
            gun.Shoot();
        }

        /// <summary>An explosion of the given size goes off at a point (beside Fenrolio by default).</summary>
        public void Explode(Vector3? at = null, float size = 1f)
        {
            var blast = new GameObject("Explosion").AddComponent<ParticleScriptExplosion>();
            // By default the blast sits 1.2 m along world x from the Chest point.
            blast.Spawn(at ?? Chest + Vector3.right * 1.2f, size, 50, 50);
            // The explosion object goes away once 1 s of engine time has passed, which happens
            // only during a later Wait.
            UnityEngine.Object.Destroy(blast.gameObject, 1f);
        }

        /// <summary>Physics puts an impact effect on Fenrolio's body, on the side facing the player.</summary>
        public void Impact()
        {
            // The direction from Fenrolio to the player is flattened onto the ground plane before
            // it is normalised, so a height difference does not tilt the effect up or down.
            Vector3 towards = Vector3.ProjectOnPlane(Player.transform.position - Npc.position, Vector3.up).normalized;
            // The effect sits 1 m up and is pushed toward the player by 0.27 times Fenrolio's x
            // scale; at scale 2 that is 0.54 m.
            AssetManager.instance.PhysImpactEffect(Npc.position + Vector3.up * 1f + towards * 0.27f * Npc.localScale.x);
        }

        /// <summary>A grabbed object is thrown into Fenrolio: physics reports the contact to both bodies.</summary>
        public void Throw(float speed = 4f)
        {
            Vector3 towards = Vector3.ProjectOnPlane(Player.transform.position - Npc.position, Vector3.up).normalized;
            // The item starts 1.2 m up and 0.45 m out toward the player, and its velocity points
            // back at Fenrolio.
            var item = new GameObject("Thrown Vase"); item.transform.position = Npc.position + Vector3.up * 1.2f + towards * 0.45f;
            var body = item.AddComponent<Rigidbody>(); body.velocity = -towards * speed;
            var box = item.AddComponent<BoxCollider>(); box.size = Vector3.one * 0.3f;
            item.AddComponent<PhysGrabObject>(); item.AddComponent<PhysGrabObjectImpactDetector>();
            // Fenrolio must carry a CapsuleCollider. The point on it nearest the item becomes the
            // single contact point shared by both reports.
            CapsuleCollider solid = Npc.GetComponent<CapsuleCollider>();
            Vector3 point = solid.ClosestPoint(item.transform.position);
            // Instead of waiting for the physics step, a collision is built for each side and sent
            // at once. The item sees Fenrolio's capsule with the normal pointing toward the
            // player, and Fenrolio gets the mirror image with the normal and velocities negated.
            // DontRequireReceiver keeps objects without a handler from raising an error.
            item.SendMessage("OnCollisionEnter", new Collision(solid, new[] { new ContactPoint(point, towards, box, solid) }, body.velocity, body.velocity * 0.4f), SendMessageOptions.DontRequireReceiver);
            Npc.gameObject.SendMessage("OnCollisionEnter", new Collision(box, new[] { new ContactPoint(point, -towards, solid, box) }, -body.velocity, -body.velocity * 0.4f), SendMessageOptions.DontRequireReceiver);
            UnityEngine.Object.Destroy(item, 2f);
        }

        /// <summary>A melee weapon's hurt trigger swings through Fenrolio: physics reports the overlap to the colliders it enters.</summary>
        public void Melee()
        {
            // The weapon is placed at the Chest point, and its hurt trigger is a 0.6 x 0.2 x 0.2
            // box centred there.
            var weapon = new GameObject("Melee Weapon"); weapon.transform.position = Chest;
            var melee = weapon.AddComponent<ItemMelee>();
            var hurt = new GameObject("Hurt Collider"); hurt.transform.SetParent(weapon.transform, false);
            melee.hurtCollider = hurt.AddComponent<HurtCollider>();
            var trigger = hurt.AddComponent<BoxCollider>(); trigger.isTrigger = true; trigger.size = new Vector3(0.6f, 0.2f, 0.2f);
            // Every collider within 0.35 m of the trigger's centre, triggers included, is told the
            // trigger entered it; the trigger itself is skipped, so it never reports entering
            // itself.
            foreach (Collider c in Physics.OverlapSphere(trigger.bounds.center, 0.35f, Physics.AllLayers, QueryTriggerInteraction.Collide))
                if (c != trigger) c.gameObject.SendMessage("OnTriggerEnter", trigger, SendMessageOptions.DontRequireReceiver);
            UnityEngine.Object.Destroy(weapon, 0.5f);
        }

        /// <summary>The run moves on to the shop: a new visit, with floor, counter, extraction point, radio and the player.</summary>
        public void Shop()
        {
            SceneManager.LoadScene("Level - Shop");
            // Each shop visit increases levelsCompleted, so reaching the shop is what counts a
            // level as finished; Level does not change the count.
            Run.levelsCompleted++; Run.levelCurrent = ShopLevel;
            Box("Shop Floor", new Vector3(0, -0.2f, 0), new Vector3(24, 0.2f, 24));
            GameObject counter = Box("Shop Counter", Vector3.zero, new Vector3(3, 1, 1));
            var point = new GameObject("Shop Extraction Point"); point.transform.SetParent(counter.transform, false);
            // One metre up from the counter's base is the top of the 1 m tall counter.
            point.transform.localPosition = new Vector3(0, 1, 0);
            var extraction = point.AddComponent<ExtractionPoint>(); extraction.isShop = true;
            // Checkout finds the extraction point through ShopManager.instance, so a shop visit
            // must come before any checkout.
            new GameObject("Shop Manager").AddComponent<ShopManager>().extractionPoint = point.transform;
            var radio = new GameObject("Shop Radio"); radio.transform.SetParent(counter.transform, false);
            radio.transform.localPosition = new Vector3(1, 1, 0); radio.AddComponent<ShopRadio>();
            var music = radio.AddComponent<AudioSource>(); music.clip = ShopMusic; music.loop = true; music.volume = 0.6f; music.Play();
            // Two point lamps hang at x -4 and x 4, 3.2 m up, and each reaches 9 m.
            foreach (float x in new[] { -4f, 4f })
            {
                var lamp = new GameObject("Shop Lamp"); lamp.transform.position = new Vector3(x, 3.2f, 1);
                Light light = lamp.AddComponent<Light>(); light.type = LightType.Point; light.intensity = 1.2f; light.range = 9;
            }
            var wall = Box("Shop Back Wall", new Vector3(0, 0, -3), new Vector3(24, 3.4f, 0.2f));
            // The mesh has only bounds. Their centre at 1.7 m is half of the 3.4 m height, which
            // matches the collider that Box lifted by the same amount.
            wall.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0, 1.7f, 0), new Vector3(24, 3.4f, 0.2f)) };
            var paint = new Material(Shader.Find("Standard")); paint.SetColor("_Color", new Color(0.8f, 0.7f, 0.5f)); paint.SetColor("_EmissionColor", new Color(0.1f, 0.08f, 0.05f));
            wall.AddComponent<MeshRenderer>().sharedMaterial = paint;
            RenderSettings.ambientIntensity = 1f;
            // Yaw 180 faces the player toward -z, where the counter stands at the origin and the
            // back wall at z -3.
            SpawnPlayer(new Vector3(1.5f, 0, 4), 180);
        }

        /// <summary>The run moves on to a normal level, leaving the shop.</summary>
        public void Level()
        {
            SceneManager.LoadScene("Level - Manor");
            Run.levelCurrent = NormalLevel;
            Box("Level Floor", new Vector3(0, -0.2f, 0), new Vector3(80, 0.2f, 80));
            SpawnPlayer(Vector3.zero, 0);
            // The list is cleared so that enemies from an earlier level do not carry over. Chase
            // and Calm also skip entries whose objects have been destroyed.
            Enemies.Clear();
            // Three enemies are placed on the x = 0 line ahead of the player, who stands at the
            // origin facing +z, at 6 m, 11 m and 25 m.
            foreach (var (name, z) in new[] { ("Enemy - Hunter", 6f), ("Enemy - Brute", 11f), ("Enemy - Stalker", 25f) }) Enemies.Add(SpawnEnemy(name, new Vector3(0, 0, z)));
            // The list of valuables is replaced by whatever the director spawns around -3,0,-4.
            Valuables = ValuableDirector.SpawnLevel(new Vector3(-3, 0, -4));
        }

        public List<Enemy> Enemies { get; } = new List<Enemy>();
        public List<ValuableObject> Valuables { get; private set; } = new List<ValuableObject>();

        /// <summary>The figurine in the level falls hard and loses a tenth of its value, as the game's physics reports it.</summary>
        public void Break()
        {
            // Destroyed entries are skipped, and every figurine whose name has the prefix is hit.
            // The loss is a tenth of its current value but at least 1: $250 loses 25, and $5 loses
            // 1.
            foreach (ValuableObject v in Valuables)
                if (v && v.name.StartsWith("Valuable Fenrolio Figurine"))
                    v.GetComponent<PhysGrabObjectImpactDetector>().BreakRPC(Mathf.Max(1, v.dollarValueCurrent * 0.1f), v.transform.position, 1, true);
        }
        /// <summary>
        /// The counter is raised before use, so the first enemy gets ID 101. It is never reset, so
        /// enemies spawned on later levels go on counting upward.
        /// </summary>
        int nextViewId = 100;
        public Enemy SpawnEnemy(string name, Vector3 at)
        {
            // The named root carries the EnemyParent, and a child called "Enemy" holds the
            // collider, view, vision, health and the returned Enemy component.
            var root = new GameObject(name); root.transform.position = at; root.AddComponent<EnemyParent>().enemyName = name;
            var body = new GameObject("Enemy"); body.transform.SetParent(root.transform, false);
            // A 1.8 m capsule centred at 0.9 m has its bottom at the root's feet.
            var capsule = body.AddComponent<CapsuleCollider>(); capsule.center = new Vector3(0, 0.9f, 0); capsule.height = 1.8f; capsule.radius = 0.4f;
            body.AddComponent<PhotonView>().ViewID = ++nextViewId;
            body.AddComponent<EnemyVision>(); body.AddComponent<EnemyHealth>();
            return body.AddComponent<Enemy>();
        }

        /// <summary>The nearest living enemy sees the player and starts chasing, as the game's AI would.</summary>
        public Enemy Chase()
        {
            // Destroyed enemies are dropped, and the rest are ordered by squared distance, which
            // gives the same order as true distance without a square root. First throws
            // InvalidOperationException when no living enemy is left.
            Enemy enemy = Enemies.Where(e => e).OrderBy(e => (e.transform.position - Player.transform.position).sqrMagnitude).First();
            PlayerAvatar avatar = Player.GetComponent<PlayerAvatar>();
            // The vision is triggered with the local player's view ID before the chase target is
            // set.
            enemy.Vision.VisionTrigger(avatar.photonView.ViewID, avatar);
            enemy.SetChaseTarget(avatar);
            return enemy;
        }

        /// <summary>Every enemy gives up its chase.</summary>
        public void Calm() { foreach (Enemy e in Enemies) if (e) e.TargetPlayerAvatar = null; }

        /// <summary>The game is hosted in a Photon room: this player is the master client, two other players are in it.</summary>
        public void Room()
        {
            // This has to run before Shop or Level for SpawnPlayer to create avatars for actors 2
            // and 3.
            PhotonNetwork.CreateRoom("host game"); PhotonNetwork.CurrentRoom.AddPlayer(2); PhotonNetwork.CurrentRoom.AddPlayer(3);
        }

        /// <summary>The player turns the camera to Fenrolio's head.</summary>
        public void Look()
        {
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.name == "Fenrolio" && !t.parent) Camera.transform.rotation = Quaternion.LookRotation(t.position + Vector3.up * 1.28f * t.localScale.y - Camera.transform.position);
        }

        /// <summary>The player's shopping worth the given dollars goes through the shop's extraction point: clicked, then completed.</summary>
        public ExtractionPoint Checkout(int dollars, bool thief = false)
        {
            ExtractionPoint point = ShopManager.instance.extractionPoint.GetComponent<ExtractionPoint>();
            // An item is added only for 1000 dollars or more, and its value is the whole number of
            // thousands: 2500 gives 2, while 999 adds no item.
            if (dollars >= 1000)
            {
                var item = new GameObject("Bought Item").AddComponent<ItemAttributes>(); item.value = dollars / 1000;
                ShopManager.instance.shoppingList.Add(item);
            }
            point.haulCurrent = dollars; point.isThief = thief;
            // The wait covers the point's extraction time plus 0.02 s, so the completion happens
            // inside this call. The thief flag is cleared afterwards so that it cannot carry over
            // to the next checkout.
            point.OnShopClick(); Wait(point.extractionSeconds + 0.02f); point.isThief = false;
            return point;
        }

        /// <summary>The other players of the room walk up to Fenrolio, within 3 m of him, and stand there.</summary>
        public void Crowd()
        {
            int n = 0;
            foreach (PlayerAvatar avatar in UnityEngine.Object.FindObjectsOfType<PlayerAvatar>())
                if (avatar.gameObject != Player) avatar.transform.position = Npc.position + new Vector3(n++ % 2 == 0 ? 1.4f : -1.4f, 0, 1.6f);
            Wait(0.5f);
        }

        /// <summary>The players beside Fenrolio crouch and stand up again, the given number of times, 0.6 s each.</summary>
        public void Crouch(int times = 5)
        {
            // The nearby avatars are collected once, before the loop, and this includes the local
            // player if he stands within 3 m. With the default of 5 times, the crouching lasts 3
            // s.
            var near = UnityEngine.Object.FindObjectsOfType<PlayerAvatar>().Where(a => (a.transform.position - Npc.position).magnitude <= 3f).ToArray();
            for (int i = 0; i < times; i++)
            {
                foreach (PlayerAvatar a in near) a.isCrouching = true;
                Wait(0.3f);
                foreach (PlayerAvatar a in near) a.isCrouching = false;
                Wait(0.3f);
            }
        }

        /// <summary>The game quits: every object is destroyed.</summary>
        public void Quit() => EngineLoop.Quit();

        /// <summary>What the screen and speakers show now, as text.</summary>
        public string Show()
        {
            var text = new StringBuilder();
            text.Append("== frame at " + Time.unscaledTime.ToString("F2", CI) + " s, scene " + SceneManager.GetActiveScene().name + " ==\n");
            // Only the active scene's root objects are walked.
            foreach (Scene scene in new[] { SceneManager.GetActiveScene() })
                foreach (GameObject root in scene.GetRootGameObjects()) Tree(root.transform, 0, text);
            foreach (TMP_Text t in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                // Resources.FindObjectsOfTypeAll also returns objects that belong to no loaded
                // scene, and the scene check drops those.
                if (!t.isActiveAndEnabled || !t.gameObject.scene.IsValid() || string.IsNullOrEmpty(t.text)) continue;
                // The visible alpha is the colour's alpha times the alpha inherited from the
                // canvas, or 1 without a canvas renderer. For example, 0.8 x 0.5 gives 0.4, and
                // anything under 0.005 counts as not shown.
                float alpha = t.color.a * (t.canvasRenderer ? t.canvasRenderer.GetInheritedAlpha() : 1);
                if (alpha < 0.005f || t.VisibleCount == 0) continue;
                // Only the first VisibleCount characters are printed, so text that is still being
                // revealed shows in part.
                text.Append("text \"" + t.text.Substring(0, t.VisibleCount) + "\" alpha " + alpha.ToString("F2", CI));
                // For UI text, world corners 0 and 2 are the bottom-left and top-right corners,
                // which give its screen rectangle; other text reports its position.
                if (t is TextMeshProUGUI) { var c = new Vector3[4]; t.rectTransform.GetWorldCorners(c); text.Append(" screen " + Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y)); }
                else text.Append(" at " + t.transform.position);
                text.Append("\n");
            }
            foreach (Light l in Resources.FindObjectsOfTypeAll<Light>())
                if (l.isActiveAndEnabled && l.intensity > 0 && l.gameObject.scene.IsValid()) text.Append("light " + l.name + " " + l.type + " intensity " + l.intensity.ToString("F2", CI) + " at " + l.transform.position + "\n");
            foreach (AudioSource s in Resources.FindObjectsOfTypeAll<AudioSource>())
                foreach (var sound in s.SoundingNow()) text.Append("sound " + sound.Key.name + " on " + s.name + " at " + sound.Value.ToString("F2", CI) + " s volume " + s.volume.ToString("F2", CI) + "\n");
            foreach (ValuableObject v in UnityEngine.Object.FindObjectsOfType<ValuableObject>()) text.Append("valuable " + v.name + " worth $" + v.dollarValueCurrent.ToString("F0", CI) + "\n");
            var particles = new SortedDictionary<string, int>();
            foreach (ParticleSystem p in Resources.FindObjectsOfTypeAll<ParticleSystem>())
                if (p.isPlaying) { string key = p.name + " at " + p.transform.position; particles.TryGetValue(key, out int n); particles[key] = n + 1; }
            foreach (var p in particles) text.Append("particles " + p.Key + (p.Value > 1 ? " x" + p.Value : "") + "\n");
            text.Append("ambient intensity " + RenderSettings.ambientIntensity.ToString("F2", CI) + "\n");
            // The trailing newline is trimmed only for the engine output; the returned text keeps
            // it.
            EngineLoop.Output(text.ToString().TrimEnd('\n'));
            return text.ToString();
        }

        static void Tree(Transform t, int depth, StringBuilder into)
        {
            // An inactive object ends the walk for its whole subtree.
            if (!t.gameObject.activeInHierarchy) return;
            Renderer r = t.GetComponent<Renderer>();
            // Each level of depth indents by two spaces, and "(renderer off)" appears only when a
            // renderer exists and is disabled.
            into.Append(new string(' ', depth * 2) + t.name + " " + t.position + " rot " + t.eulerAngles + (r && !r.enabled ? " (renderer off)" : "") + "\n");
            foreach (Transform child in t) Tree(child, depth + 1, into);
        }

        /// <summary>Runs the actions a player takes, in order.</summary>
        public void Play(IList<string> actions)
        {
            for (int i = 0; i < actions.Count; i++)
            {
                string a = actions[i];
                switch (a)
                {
                    // Actions that take an argument consume the next entry through ++i, so "wait",
                    // "0.5" is two entries of the list.
                    case "wait": Wait(float.Parse(actions[++i], CI)); break;
                    case "show": Show(); break;
                    case "shop": Shop(); break;
                    case "level": Level(); break;
                    case "room": Room(); break;
                    case "look": Look(); break;
                    case "shoot": Shoot(); break;
                    case "explode": Explode(); break;
                    case "impact": Impact(); break;
                    case "throw": Throw(); break;
                    case "melee": Melee(); break;
                    // The tab key stays pressed until an "untab" action releases it.
                    case "tab": UnityEngine.InputSystem.Keyboard.current.tabKey.isPressed = true; break;
                    case "untab": UnityEngine.InputSystem.Keyboard.current.tabKey.isPressed = false; break;
                    case "chase": Chase(); break;
                    case "break": Break(); break;
                    case "crowd": Crowd(); break;
                    case "crouch": Crouch(); break;
                    case "calm": Calm(); break;
                    case "newgame": Stats.RunStartStats(); Stats.SaveFileCreate(); break;
                    case "save": Stats.SaveFileSave(); break;
                    case "load": Stats.LoadGame(actions[++i]); break;
                    case "newrun": Stats.RunStartStats(); break;
                    case "checkout": Checkout(int.Parse(actions[++i], CI)); break;
                    case "thief": Checkout(int.Parse(actions[++i], CI), true); break;
                    // The camera's pitch and roll are reset to zero while its yaw turns half a
                    // circle.
                    case "turn": Camera.transform.rotation = Quaternion.Euler(0, Camera.transform.eulerAngles.y + 180, 0); break;
                    // An unknown action stops the run here, and the actions after it are not
                    // played.
                    default: throw new ArgumentException("Unknown action: " + a);
                }
            }
        }
    }
}
