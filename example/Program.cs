// Example host: does the game's part for one encounter, from load to kill (or, with --escape, to the target's escape).
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using NightTerror;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

/// <summary>
/// Sets up one enemy encounter in a corridor and then drives it frame by frame. The local player's
/// moves depend on the enemy's current behaviour state.
/// </summary>
public class Facility
{
    /// <summary>
    /// The player starts at x -40, left of the entrance. The hiding spot at x 60 lies before both
    /// doors, which are at x 70 and 80. The outside point is reached only by the escape branch of
    /// Frame.
    /// </summary>
    public static readonly Vector3 start = new Vector3(-40, 0, 0), entrance = new Vector3(-10, 0, 0), hidingSpot = new Vector3(60, 0, 3), outside = new Vector3(-10, 0, -40);
    public PlayerControllerB player, otherPlayer;
    public GameObject closedDoor, openDoor;
    public NightTerrorAI enemy;
    public bool escape;
    /// <summary>
    /// One frame covers 0.02 s of game time, so 15 s of waiting takes 750 frames.
    /// </summary>
    const float frameTime = 0.02f;

    // A corridor of AI nodes from x 0 to 100, its entrance at x -10; between the hiding spot and the far end stand a
    // closed door and an open, unlocked one. The local player (client 0) waits beyond it, another player is elsewhere.
    public static Facility Build()
    {
        Engine.Reset();
        // The NetworkManager is created first because its Awake sets NetworkManager.Singleton,
        // which IsOwner and IsServer read.
        new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "NightTerror.dll"));
        var facility = new Facility();
        facility.player = Player(0, start);
        facility.otherPlayer = Player(1, new Vector3(50, 0, -40));
        new GameObject("StartOfRound").AddComponent<StartOfRound>().allPlayerScripts = new[] { facility.player, facility.otherPlayer };
        StartOfRound.Instance.randomMapSeed = 42;
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>().localPlayerController = facility.player;
        new GameObject("HUDManager").AddComponent<HUDManager>().UIAudio = new GameObject("UI").AddComponent<AudioSource>();
        facility.closedDoor = Door("closed door", 70, false);
        facility.openDoor = Door("open door", 80, true);
        // This makes eleven nodes, at x 0, 10, …, 100.
        facility.enemy = Spawn(Enumerable.Range(0, 11).Select(i => At(new GameObject("AI node " + i), new Vector3(i * 10, 0, 0))).ToArray());
        return facility;
    }

    static GameObject At(GameObject gameObject, Vector3 position)
    {
        gameObject.transform.position = position;
        return gameObject;
    }

    static PlayerControllerB Player(ulong clientId, Vector3 position)
    {
        var player = At(new GameObject("Player " + clientId), position).AddComponent<PlayerControllerB>();
        player.gameObject.AddComponent<Collider>();
        // Client 0 matches the default LocalClientId of 0, so player 0 is the local player. The
        // enemy's OwnerClientId also defaults to 0, so the enemy's IsOwner is true as well.
        player.playerClientId = player.actualClientId = clientId;
        player.isPlayerControlled = player.isInsideFactory = true;
        return player;
    }

    static GameObject Door(string name, float x, bool open)
    {
        var door = At(new GameObject(name), new Vector3(x, 0, 0));
        door.AddComponent<NetworkObject>();
        var doorLock = new GameObject(name + " lock").AddComponent<DoorLock>();
        // The lock is a child of the door, so it can be reached from the door's transform.
        doorLock.transform.parent = door.transform;
        // The open flag lives on the trigger's boolValue.
        doorLock.gameObject.AddComponent<AnimatedObjectTrigger>().boolValue = open;
        return door;
    }

    // The enemy's prefab, each serialized field a blank placeholder.
    static NightTerrorAI Spawn(GameObject[] nodes)
    {
        // The enemy stands on node 1 at x 10, facing +x down the corridor.
        var gameObject = At(new GameObject("NightTerror"), new Vector3(10, 0, 0));
        gameObject.transform.rotation = Quaternion.LookRotation(new Vector3(1, 0, 0));
        gameObject.AddComponent<NetworkObject>();
        var enemy = gameObject.AddComponent<NightTerrorAI>();
        // Every public AudioClip[] field gets a one-element array with a clip named after the
        // field. No such field is left null or empty.
        foreach (var field in typeof(NightTerrorAI).GetFields().Where(f => f.FieldType == typeof(AudioClip[])))
        {
            field.SetValue(enemy, new[] { new AudioClip { name = field.Name } });
        }
        enemy.agent = gameObject.AddComponent<NavMeshAgent>();
        enemy.creatureSFX = gameObject.AddComponent<AudioSource>();
        enemy.creatureAnimator = gameObject.AddComponent<Animator>();
        enemy.dollContainer = new GameObject("doll");
        enemy.dollAnimator = enemy.dollContainer.AddComponent<Animator>();
        enemy.monsterContainer = new GameObject("monster");
        // The monster model starts hidden; only the doll container is active.
        enemy.monsterContainer.SetActive(false);
        enemy.monsterAnimator = enemy.monsterContainer.AddComponent<Animator>();
        enemy.monsterDistant = new GameObject("distant").AddComponent<AudioSource>();
        enemy.EnemyCollider = new GameObject("collider");
        enemy.dollPrefab = new GameObject("Doll");
        enemy.monsterMat = new Material { name = "monster" };
        enemy.wanderFacility = new AISearchRoutine();
        enemy.seeking = new AISearchRoutine();
        enemy.allAINodes = nodes;
        return enemy;
    }

    // One frame: after 15 s the local player walks up to the enemy; during the count it hides, facing the way the
    // enemy will come; with escape, it runs out of the facility once the chase begins.
    public void Frame()
    {
        var state = (State)enemy.currentBehaviourStateIndex;
        // Walk's result is ignored here, so the player keeps closing on the enemy's current
        // position at 3 units/s.
        if (state == State.Roam && Time.time > 15)
        {
            Walk(enemy.transform.position, 3);
        }
        else if (state == State.Search || state == State.Manifest)
        {
            // Once the player is within one step of the hiding spot, it stops and faces -x, back
            // toward the entrance.
            if (Walk(hidingSpot, 5))
            {
                player.transform.rotation = Quaternion.LookRotation(new Vector3(-1, 0, 0));
            }
        }
        else if (state == State.Hunt && escape && player.isInsideFactory && Walk(entrance, 6))
        {
            // Crossing the entrance marks the player as outside and teleports it. This happens
            // only once, since the branch requires isInsideFactory.
            player.isInsideFactory = false;
            player.transform.position = outside;
        }
        // The player moves first and the engine steps after, so each step runs with this frame's
        // player position.
        Engine.Step(frameTime);
    }

    // Moves the local player toward a place, facing it; true once there.
    bool Walk(Vector3 place, float speed)
    {
        // One step is speed × 0.02. At speed 5 that is 0.1 units, and a remaining distance of 0.1
        // or less counts as arrived. The player is not snapped onto the exact place.
        Vector3 way = place - player.transform.position;
        if (way.magnitude <= speed * frameTime)
        {
            return true;
        }
        player.transform.rotation = Quaternion.LookRotation(way);
        player.transform.position += way.normalized * speed * frameTime;
        return false;
    }

    // Runs frames until done, or until the game time reaches the limit; true when done.
    public bool RunUntil(Func<bool> done, float limit = 180)
    {
        // done is checked before every frame and once more after the loop. It returns false only
        // when the time limit is hit first.
        while (!done() && Time.time < limit)
        {
            Frame();
        }
        return done();
    }

    public static void Main(string[] args)
    {
        var facility = Build();
        facility.escape = args.Contains("--escape");
        // This tracks the last state seen, so a line is printed only when the state changes. The
        // time is printed with width 7 and 2 decimals, e.g. "[  15.02s]".
        var state = State.Roam;
        bool hunted = false;
        facility.RunUntil(() =>
        {
            if ((State)facility.enemy.currentBehaviourStateIndex != state)
            {
                state = (State)facility.enemy.currentBehaviourStateIndex;
                // The |= makes hunted stay true once Hunt has been seen. The run ends when the
                // enemy returns to Roam after a hunt, not at the first Roam.
                hunted |= state == State.Hunt;
                Console.WriteLine($"[{Time.time,7:F2}s] state: {state}");
            }
            return hunted && state == State.Roam;
        });
        foreach (var player in new[] { facility.player, facility.otherPlayer })
        {
            Console.WriteLine($"{player.name}: {(player.isPlayerDead ? "dead of " + player.causeOfDeath : "alive")}, inside: {player.isInsideFactory}");
        }
        foreach (var door in new[] { facility.closedDoor, facility.openDoor })
        {
            // Unity's bool conversion of a destroyed object is false, so removal is checked before
            // asking for a Rigidbody.
            Console.WriteLine($"{door.name}: {(!door ? "removed" : door.GetComponent<Rigidbody>() ? "knocked off" : "standing")}");
        }
        // Instantiate names copies of the "Doll" prefab "Doll(Clone)", so this checks whether any
        // spawned doll still exists.
        Console.WriteLine($"enemy: {state} at {facility.enemy.transform.position}; doll {(Object.FindObjectsOfType<GameObject>().Any(g => g.name == "Doll(Clone)") ? "still there" : "gone")}");
    }
}
