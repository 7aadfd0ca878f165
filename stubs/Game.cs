// Stand-in for the game's own classes that the enemy is built on, not the game's code: one process is the host and
// every client. Sight is a view cone with a range; there are no walls.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath
{
    Unknown,
    Mauling
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public int randomMapSeed;
    public PlayerControllerB[] allPlayerScripts;

    private void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake() => Instance = this;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public AudioSource UIAudio;

    private void Awake() => Instance = this;
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public bool boolValue;
}

// A walk over the AI nodes within searchWidth of where it started, nearest unsearched node first, again and again.
public class AISearchRoutine
{
    public float searchWidth = 200f;
    public bool inProgress;
    internal Vector3 startOfSearch;
    internal List<GameObject> unsearchedNodes = new List<GameObject>();
    internal GameObject currentTargetNode;
}

public abstract class EnemyAI : NetworkBehaviour
{
    public AudioSource creatureSFX;
    public Animator creatureAnimator;
    public NavMeshAgent agent;
    public GameObject[] allAINodes;
    public PlayerControllerB targetPlayer;
    public bool movingTowardsTargetPlayer;
    public int currentBehaviourStateIndex;
    public int thisEnemyIndex;
    public Vector3 serverPosition;
    public bool isEnemyDead;
    public float AIIntervalTime = 0.2f;
    public AISearchRoutine currentSearch;
    private float updateDestinationInterval;

    public virtual void Start() => serverPosition = transform.position;

    // On its owner: DoAIInterval every AIIntervalTime. On every client: a player within reach touches it.
    public virtual void Update()
    {
        if (isEnemyDead)
        {
            return;
        }
        if (IsOwner && (updateDestinationInterval -= Time.deltaTime) <= 0)
        {
            updateDestinationInterval = AIIntervalTime;
            DoAIInterval();
        }
        foreach (var player in StartOfRound.Instance.allPlayerScripts.Where(p => Vector3.Distance(transform.position, p.transform.position) < 1f))
        {
            OnCollideWithPlayer(player.GetComponent<Collider>());
        }
    }

    public virtual void DoAIInterval()
    {
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            agent.SetDestination(targetPlayer.transform.position);
            return;
        }
        var search = currentSearch;
        if (search == null || search.currentTargetNode != null && Vector3.Distance(transform.position, search.currentTargetNode.transform.position) > 1f)
        {
            return;
        }
        if (search.unsearchedNodes.Count == 0)
        {
            search.unsearchedNodes = allAINodes.Where(n => Vector3.Distance(search.startOfSearch, n.transform.position) <= search.searchWidth).ToList();
        }
        search.currentTargetNode = search.unsearchedNodes.OrderBy(n => Vector3.Distance(transform.position, n.transform.position)).FirstOrDefault();
        if (search.currentTargetNode != null)
        {
            search.unsearchedNodes.Remove(search.currentTargetNode);
            agent.SetDestination(search.currentTargetNode.transform.position);
        }
    }

    public void StartSearch(Vector3 startOfSearch, AISearchRoutine newSearch)
    {
        if (currentSearch != null)
        {
            StopSearch(currentSearch);
        }
        movingTowardsTargetPlayer = false;
        newSearch.inProgress = true;
        newSearch.startOfSearch = startOfSearch;
        currentSearch = newSearch;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        search.inProgress = false;
        if (clear)
        {
            search.unsearchedNodes.Clear();
            search.currentTargetNode = null;
        }
        if (currentSearch == search)
        {
            currentSearch = null;
        }
    }

    // The closest controlled, living player inside (in sight within 30, where asked); the target stays unless another is bufferDistance closer.
    public bool TargetClosestPlayer(float bufferDistance = 1.5f, bool requireLineOfSight = false, float viewWidth = 70f)
    {
        float closest = float.MaxValue, current = float.MaxValue;
        PlayerControllerB closestPlayer = null;
        foreach (var player in StartOfRound.Instance.allPlayerScripts)
        {
            float distance = Vector3.Distance(transform.position, player.transform.position);
            if (!player.isPlayerControlled || player.isPlayerDead || !player.isInsideFactory || requireLineOfSight && !PlayerControllerB.Sees(transform, player.transform.position, viewWidth, 30f))
            {
                continue;
            }
            current = player == targetPlayer ? distance : current;
            if (distance < closest)
            {
                closest = distance;
                closestPlayer = player;
            }
        }
        targetPlayer = current < closest + bufferDistance ? targetPlayer : closestPlayer;
        return targetPlayer != null;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        targetPlayer = playerScript;
        movingTowardsTargetPlayer = true;
    }

    // The node farthest from pos; with avoidLineOfSight, the farthest that no player sees, where there is one.
    public Transform ChooseFarthestNodeFromPosition(Vector3 pos, bool avoidLineOfSight = false)
    {
        var nodes = allAINodes.OrderByDescending(n => Vector3.Distance(pos, n.transform.position)).ToList();
        var unseen = nodes.FirstOrDefault(n => !avoidLineOfSight || !StartOfRound.Instance.allPlayerScripts.Any(p => p.isPlayerControlled && p.HasLineOfSightToPosition(n.transform.position)));
        return (unseen ?? nodes[0]).transform;
    }

    /// <summary>
    /// The owner is set directly in this stub; in the game the change goes through the server.
    /// </summary>
    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId) => NetworkObject.OwnerClientId = newOwnerClientId;

    /// <summary>
    /// Only the local state index changes in this stub; the game also sends the new state to the
    /// other clients.
    /// </summary>
    public void SwitchToBehaviourState(int stateIndex) => SwitchToBehaviourStateOnLocalClient(stateIndex);

    public void SwitchToBehaviourStateOnLocalClient(int stateIndex) => currentBehaviourStateIndex = stateIndex;

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    /// <summary>
    /// Any controlled player passes in this stub; the game's check also lets through only the local
    /// player's own controller.
    /// </summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        var player = other.gameObject.GetComponent<PlayerControllerB>();
        if (isEnemyDead || inKillAnimation || player == null || !player.isPlayerControlled || player.isPlayerDead || !overrideIsInsideFactoryCheck && !player.isInsideFactory)
        {
            return null;
        }
        return player;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isInsideFactory;
        public float fearLevel;
        public CauseOfDeath causeOfDeath;

        // Within range and within the cone of width degrees around where the eye looks, or closer than proximityAwareness.
        internal static bool Sees(Transform eye, Vector3 pos, float width, float range, float proximityAwareness = -1f)
        {
            float distance = Vector3.Distance(eye.position, pos);
            return distance < proximityAwareness || distance <= range && Vector3.Angle(eye.forward, pos - eye.position) <= width / 2;
        }

        public bool HasLineOfSightToPosition(Vector3 pos, float width = 45f, int range = 60, float proximityAwareness = -1f, int layerMask = -1) => Sees(transform, pos, width, range, proximityAwareness);

        public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
        {
            if (!onlyGoUp || targetFearLevel > fearLevel)
            {
                fearLevel = targetFearLevel;
            }
        }

        public void IncreaseFearLevelOverTime(float amountMultiplier = 1f, float cap = 1f)
        {
            if (fearLevel < cap)
            {
                fearLevel = System.Math.Min(cap, fearLevel + amountMultiplier * Time.deltaTime);
            }
        }

        /// <summary>
        /// Only the death flags and cause are set here; the body velocity, death animation and
        /// offset are ignored, whereas the game spawns a body when spawnBody is true.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead)
            {
                return;
            }
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
        }
    }
}
