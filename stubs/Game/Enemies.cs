// Stand-in for the host game's enemies, by the names the plugin looks up: the enemy with its state, target,
// vision and health, and the parent that holds it. Each enemy's Update is its AI step, run every frame.
using System.Runtime.CompilerServices;
using UnityEngine;

public enum EnemyState { None, Spawn, Roaming, Investigate, ChaseBegin, Chase, ChaseSlow, Stunned, Despawn }

public class EnemyParent : MonoBehaviour { public string enemyName; }

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState = EnemyState.Roaming;
    public PlayerAvatar TargetPlayerAvatar;
    public EnemyVision Vision;
    public EnemyHealth Health;
    void Awake() { Vision = GetComponent<EnemyVision>(); Health = GetComponent<EnemyHealth>(); }
    /// <summary>The AI's step: an enemy with a target chases it, one without roams.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (CurrentState == EnemyState.Spawn || CurrentState == EnemyState.Despawn || CurrentState == EnemyState.Stunned || CurrentState == EnemyState.None) return;
        CurrentState = TargetPlayerAvatar && !TargetPlayerAvatar.deadSet ? EnemyState.Chase : EnemyState.Roaming;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetChaseTarget(PlayerAvatar player) { TargetPlayerAvatar = player; CurrentState = EnemyState.ChaseBegin; }
}

public class EnemyVision : MonoBehaviour
{
    public PlayerAvatar onVisionTriggeredPlayer;
    public int onVisionTriggeredID;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VisionTrigger(int playerID, PlayerAvatar player) { onVisionTriggeredID = playerID; onVisionTriggeredPlayer = player; }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100, healthCurrent = 100;
    public bool dead;
    /// <summary>Damage lowers the health; at zero the enemy dies and leaves the level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead) return;
        healthCurrent -= damage;
        if (healthCurrent > 0) return;
        healthCurrent = 0; dead = true;
        EnemyParent parent = GetComponentInParent<EnemyParent>();
        Destroy(parent ? parent.gameObject : gameObject);
    }
}
