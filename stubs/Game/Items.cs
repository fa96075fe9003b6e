// Stand-in for the host game's players, items and physics effects, by the names the plugin looks up. Each method
// does the game's own part (casting the shot, spawning the blast, flagging a hard impact); the plugin observes them.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerController : MonoBehaviour { public static PlayerController instance; void Awake() { instance = this; } }

public class PlayerAvatar : MonoBehaviour
{
    public bool deadSet, isCrouching;
    public PhotonView photonView;
}

public class PhysGrabObject : MonoBehaviour { public Rigidbody rb; void Awake() { rb = GetComponent<Rigidbody>(); } }

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool impactHappened;
    public float impactHardThreshold = 3f;
    float impactAt;
    void Update() { if (impactHappened && Time.time - impactAt > 0.5f) impactHappened = false; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCollisionEnter(Collision collision) => Impact(collision);
    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnCollisionStay(Collision collision) => Impact(collision);
    void Impact(Collision collision) { if (collision.relativeVelocity.magnitude >= impactHardThreshold) { impactHappened = true; impactAt = Time.time; } }
}

public class ItemGun : MonoBehaviour
{
    public Transform gunMuzzle;
    public float gunRange = 50f;
    public Vector3 lastEnd;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shoot()
    {
        Vector3 end = gunMuzzle.position + gunMuzzle.forward * gunRange;
        if (Physics.Raycast(gunMuzzle.position, gunMuzzle.forward, out RaycastHit hit, gunRange, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore)) end = hit.point;
        ShootBullet(end, 0f);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShootBullet(Vector3 _endPosition, float _distanceRandomizer) { lastEnd = _endPosition; }
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public Vector3 lastPosition; public float lastSize;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti = 1f) { lastPosition = position; lastSize = size; }
}

public class AssetManager : MonoBehaviour
{
    public static AssetManager instance;
    public int impactEffects;
    void Awake() { instance = this; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PhysImpactEffect(Vector3 _position) { impactEffects++; }
}

public class HurtCollider : MonoBehaviour
{
    public bool detectionOnly, playerKill;
    public int playerDamage = 10;
    public Enemy enemyHost;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerHurt(PlayerAvatar player) { }
}

public class ItemMelee : MonoBehaviour { public HurtCollider hurtCollider; }
