/*
 * Runs a hide-and-seek enemy that sits as a doll, counts while a spotted player hides, seeks them,
 * then turns into a monster that chases the player and returns to the doll's spot afterward.
 * DoAIInterval drives the states Roam, Search, Manifest and Hunt, and each phase is started
 * through a ServerRpc/ClientRpc pair so the same coroutine runs on every client. The counting
 * coroutine moves clients into Manifest, and a later sighting starts the found phase. After a
 * delay the owner sends the doll's pose and a far spawn node, and every client then switches to
 * Hunt. During the chase the enemy belongs to the chased player's client. A kill or a fled target
 * fades the monster out, hands the enemy back to the first player slot's client, and warps it back
 * to Roam.
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Dusk;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

using Random = UnityEngine.Random;


namespace NightTerror
{
    /// <summary>
    /// Relies on the flags below to stop each phase from being started again on every AI interval.
    /// Each phase clears the flags of the phase before it.
    /// </summary>
    public class NightTerrorAI : EnemyAI
    {
        #region references
        /// <summary>
        /// Instantiated as FakeDoll at the recorded doll pose when a chase begins, so a doll stays
        /// visible while the enemy itself leaves as the monster.
        /// </summary>
        public GameObject dollPrefab;


        /// <summary>
        /// Activated when the fade-in starts and deactivated only after the fade-out has fully
        /// finished.
        /// </summary>
        public GameObject monsterContainer;

 
        /// <summary>
        /// Set every frame in Update, so it is hidden exactly while the state is Hunt.
        /// </summary>
        public GameObject dollContainer;
        /// <summary>
        /// At most one instance exists: BeginChaseClientRpc destroys any earlier copy first, and
        /// the after-chase cleanup destroys the copy and nulls the field.
        /// </summary>
        private GameObject FakeDoll;


        public Animator dollAnimator;
    
        public Animator monsterAnimator;


        public GameObject EnemyCollider;

   
        /// <summary>
        /// Plays the Hunt roar only for clients whose local player is inside the factory.
        /// </summary>
        public AudioSource monsterDistant;

        //vlines
        public AudioClip[] askHideSeekVoiceLines;
        /// <summary>
        /// Every clip array below is indexed with enemyRandom.Next(0, Length), which returns 0 for
        /// an empty array, so each array needs at least one clip or the lookup throws.
        /// </summary>
        public AudioClip[] foundVoiceLines;
        public AudioClip[] countVoiceLines;
        //misc sfx
        public AudioClip[] chaseWindChimes;
        public AudioClip[] distantRoars;
        public AudioClip[] roamingYapping;
        public AudioClip[] huntingTaunts;
        public AudioClip[] doorSlam;
        public AudioClip[] readytoFind;

        /// <summary>
        /// Filled once in Start, so it holds only doors that existed then. Entries can later become
        /// null after a thrown door is destroyed, and the door loop skips those.
        /// </summary>
        private DoorLock[] cachedDoors;


        /// <summary>
        /// The alpha cutoff is 1 while hidden and 0.01 while fully shown. The two fade coroutines
        /// move it between those values.
        /// </summary>
        public Material monsterMat;

        #endregion

        #region private vars
        /// <summary>
        /// Read from config in Start. CountingPhase waits this many seconds after its fixed
        /// 3-second intro, so with 10 the counting lasts 13 seconds.
        /// </summary>
        private float countDuration; // Counting timer until the monster finds you
        /// <summary>
        /// Grows only during Hunt, and only while the target is outside the factory or no longer
        /// player-controlled. Both checks in Update can add to it in the same frame, so a dead
        /// target outside passes 4 in 2 seconds. It is reset only by the flee cleanup.
        /// </summary>
        private float fleeTimer = 0;
        private bool isInDollForm = true;
        /// <summary>
        /// Keeps the Search state from sending StartCountingServerRpc on every interval. It is
        /// cleared on each Hunt interval.
        /// </summary>
        private bool isCounting = false;
        /// <summary>
        /// Reset to 5 before every found phase. foundPhase waits this long before the chase starts.
        /// </summary>
        private float foundPlayerTimer = 5; // Time before starting the chase after finding the player


        /// <summary>
        /// Set by the owner's Update timers. It is consumed once by the Hunt branch, which resets
        /// the chase and fades the monster out.
        /// </summary>
        private bool targetHasFled = false;

        private bool isSeeking = false;


        /// <summary>
        /// While true, Manifest returns at once so a running found phase is not started again. It
        /// is cleared by the flee cleanup, by KillPlayer, and by the owner at the end of counting.
        /// </summary>
        private bool isFoundPhaseStarted = false;

        private bool hasSummonedMonster = false;

 
        /// <summary>
        /// Makes the Hunt entry fade-in and roar happen once per chase. It is cleared in Roam and
        /// in the after-chase cleanup.
        /// </summary>
        private bool hasRoared = false;
        /// <summary>
        /// Checked in Update: a random voice line is only considered every 5 seconds, and only once
        /// yapCooldown has passed 10 seconds.
        /// </summary>
        private float randomRoamTimer = 0;
        private float yapCooldown = 0;

        /// <summary>
        /// Recorded on each client in foundPhase and sent with the chase start, so every client
        /// places FakeDoll at the same rotation.
        /// </summary>
        private Quaternion dollRotation;

        /// <summary>
        /// Starts at 0, so the monster cannot bite in the first 2 seconds after spawning. It is
        /// reset after each kill request.
        /// </summary>
        private float chompCooldown = 0;

        /// <summary>
        /// Counted down only on the owner. It limits door breaking to one door per second.
        /// </summary>
        private float breakDoorTimer = 0;

        /// <summary>
        /// These five values are read from config in Start. The two widths are copied into the
        /// search routines.
        /// </summary>
        private float roamingSearchWidth;
        private float seekingSearchWidth;
        private float roamingSpeed;
        private float seekingSpeed;
        private float chaseSpeed;
        #endregion

        /// <summary>
        /// Seeded the same way on every client from the map seed plus this enemy's index. It picks
        /// every voice and sound clip.
        /// </summary>
        private System.Random enemyRandom;
        public AISearchRoutine wanderFacility;
        public AISearchRoutine seeking;
        private Coroutine FoundPhase;
        /// <summary>
        /// Holds the chased player after targetPlayer is cleared, so the end-of-chase chime still
        /// plays for that player. It is nulled in the cleanup.
        /// </summary>
        private PlayerControllerB previousTarget;
        /// <summary>
        /// The doll's position when the chase began. AfterChaseCleanUpClientRpc warps the enemy
        /// back here.
        /// </summary>
        private Vector3 dollPosition;

        /// <summary>
        /// Reads config, prepares the search routines, caches the doors and starts with the monster
        /// mesh fully cut away.
        /// </summary>
        public override void Start()
        {
            base.Start();

            #region config
            // Every speed and duration comes from the ContentHandler config. A missing key is not
            // caught here.
            roamingSpeed = Dusk.ContentHandler<ModContentHandler>.Instance.nightTerrorEnemyAssets.GetConfig<float>("Roaming speed").Value;
            seekingSpeed = Dusk.ContentHandler<ModContentHandler>.Instance.nightTerrorEnemyAssets.GetConfig<float>("Seeking speed").Value;
            chaseSpeed = Dusk.ContentHandler<ModContentHandler>.Instance.nightTerrorEnemyAssets.GetConfig<float>("Hunting speed").Value;
            countDuration = Dusk.ContentHandler<ModContentHandler>.Instance.nightTerrorEnemyAssets.GetConfig<float>("Counting duration").Value;

            roamingSearchWidth = Dusk.ContentHandler<ModContentHandler>.Instance.nightTerrorEnemyAssets.GetConfig<float>("Roaming search width").Value;
            seekingSearchWidth = Dusk.ContentHandler<ModContentHandler>.Instance.nightTerrorEnemyAssets.GetConfig<float>("Seeking search width").Value;

            // Both search routines are optional, so the widths are set only if they are assigned.
            if (wanderFacility != null)
            {
                wanderFacility.searchWidth = roamingSearchWidth;
            }

            if (seeking != null)
            {
                seeking.searchWidth = seekingSearchWidth;
            }
            #endregion

            // Collects doors only once, so the Hunt door check never searches the scene during a
            // chase.
            cachedDoors = UnityEngine.Object.FindObjectsOfType<DoorLock>();


            //Initialize values
            enemyRandom = new System.Random(StartOfRound.Instance.randomMapSeed + thisEnemyIndex);
            // A cutoff of 1 hides the monster until SetMonsterVisibility lowers it.
            monsterMat.SetFloat("_AlphaCutoff", 1f);


        }

        /// <summary>
        /// Runs on every client: it ticks timers, plays idle voice lines, toggles the doll and
        /// raises fear for the local player.
        /// </summary>
        public override void Update()
        {
            base.Update();

            #region timers
            // Ticks on every client because OnCollideWithPlayer runs wherever the collision is
            // detected.
            chompCooldown += Time.deltaTime;
            // Only the owner decides that a chase is over. During a chase the owner is the chased
            // player's client.
            if (base.IsOwner)
            {
               if(breakDoorTimer > 0)
               {
                    breakDoorTimer -= Time.deltaTime;

               }

                if (targetPlayer != null && !targetPlayer.isInsideFactory && currentBehaviourStateIndex == (int)State.Hunt && !targetHasFled)
                {
                    if (base.IsOwner)
                    {
                        fleeTimer += Time.deltaTime;
                        if (fleeTimer > 4)
                        {
                            Plugin.Logger.LogInfo("Target has fled!");
                            targetHasFled = true;
                        }
                    }
                }

                // Covers a target that died or disconnected. It shares fleeTimer with the outside
                // check above.
                if (currentBehaviourStateIndex == (int)State.Hunt && targetPlayer != null && !targetPlayer.isPlayerControlled && !targetHasFled && base.IsOwner)
                {
                    fleeTimer += Time.deltaTime;
                    if (fleeTimer > 4)
                    {
                        Plugin.Logger.LogInfo("Target has died/dc'd!");
                        targetHasFled = true;
                    }

                }

     
            }
            #endregion
            // Idle lines play only outside Search and Hunt, and only Roam and Manifest have clips
            // assigned below.
            if(currentBehaviourStateIndex != (int)State.Search && currentBehaviourStateIndex != (int)State.Hunt)
            {
                yapCooldown += Time.deltaTime;

                randomRoamTimer += Time.deltaTime;

                if (randomRoamTimer > 5 && yapCooldown > 10)
                {
                    randomRoamTimer = 0;
                    // With integer arguments, Range returns 1 to 9. Only 6 to 9 pass, so each
                    // 5-second check has a 4-in-9 chance once the 10-second cooldown is over.
                    float threshold = UnityEngine.Random.Range(1, 10);

                    if (threshold > 5)
                    {
                        //play roaming sfx
                        Plugin.Logger.LogDebug("Playing random roam/hunt SFX");
                        if (currentBehaviourStateIndex == (int)State.Roam)
                        {
                            // Stops any line still playing so two voice lines never overlap.
                            creatureSFX.Stop();
                            creatureSFX.PlayOneShot(roamingYapping[enemyRandom.Next(0, roamingYapping.Length)]);
                            yapCooldown = 0;
                        }


                        else if (currentBehaviourStateIndex == (int)State.Manifest)
                        {
                            creatureSFX.Stop();
                            creatureSFX.PlayOneShot(huntingTaunts[enemyRandom.Next(0, huntingTaunts.Length)]);
                            yapCooldown = 0;
                        }
                        


                    }
                }


            }


            dollContainer.SetActive(currentBehaviourStateIndex != (int)State.Hunt);


            // Fear is only applied to a local player who is alive.
            if(GameNetworkManager.Instance.localPlayerController != null && !GameNetworkManager.Instance.localPlayerController.isPlayerDead)
            {
                if (currentBehaviourStateIndex == (int)State.Hunt)
                {
                    // The first line-of-sight check sets fear to full at once. If it fails, the
                    // second check, with different range arguments, raises fear gradually.
                    if (GameNetworkManager.Instance.localPlayerController.HasLineOfSightToPosition(this.transform.position, 50, 25, 10, -1))
                    {
                        GameNetworkManager.Instance.localPlayerController.JumpToFearLevel(1, true);

                    }
                    else
                    {
                        if (GameNetworkManager.Instance.localPlayerController.HasLineOfSightToPosition(this.transform.position, 50, 30, 5, -1))
                        {

                            GameNetworkManager.Instance.localPlayerController.IncreaseFearLevelOverTime(0.25f, 0.3f);
                        }
                    }
                    

                }
            }


        }

        /// <summary>
        /// Ownership moves to the chased player, so these ServerRpcs allow any client to call them.
        /// Each one only relays to the matching ClientRpc on every client.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void SetMonsterVisibleServerRpc(float phaseLength)
        {
            SetMonsterVisibleClientRpc(phaseLength);
        }

        [ClientRpc]
        private void SetMonsterVisibleClientRpc(float phaseLength)
        {
            StartCoroutine(SetMonsterVisibility(phaseLength));
        }

        [ServerRpc(RequireOwnership = false)]
        private void SetMonsterInvisibleServerRpc(float phaseLength)
        {
            SetMonsterInvisibleClientRpc(phaseLength);
        }

        [ClientRpc]
        private void SetMonsterInvisibleClientRpc(float phaseLength)
        {
            StartCoroutine(SetMonsterInvisibility(phaseLength));
        }

        /// <summary>
        /// Lerps the cutoff from 1 to 0.01 over phaseLength. With 5 seconds, it is about 0.505 at
        /// 2.5 seconds. The final set makes the end exact, and it also handles a phaseLength of 0,
        /// where the loop never runs.
        /// </summary>
        IEnumerator SetMonsterVisibility(float phaseLength)
        {

            monsterContainer.SetActive(true);
            float elapsed = 0f;

            while (elapsed < phaseLength)
            {
                
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / phaseLength);
                float cutoff = Mathf.Lerp(1f, 0.01f, progress);
                monsterMat.SetFloat("_AlphaCutoff", cutoff);
                yield return null;
            }

            monsterMat.SetFloat("_AlphaCutoff", 0.01f);
        }

        /// <summary>
        /// Plays the chime only for the player who was chased, then lerps the cutoff from 0.01 back
        /// to 1. The container is hidden only after the fade. Whichever client owns the enemy when
        /// the fade ends sends the cleanup that returns it to the doll.
        /// </summary>
        IEnumerator SetMonsterInvisibility(float phaseLength) //For when the chase ends
        {
            if (GameNetworkManager.Instance.localPlayerController == previousTarget)
            {
                HUDManager.Instance.UIAudio.PlayOneShot(chaseWindChimes[enemyRandom.Next(0, chaseWindChimes.Length)], 0.4f);
            }

            float elapsed = 0f;


            while (elapsed < phaseLength)
            {
                
                elapsed += Time.deltaTime;
                float progress = Mathf.Clamp01(elapsed / phaseLength);
                float cutoff = Mathf.Lerp(0.01f, 1f, progress);
                monsterMat.SetFloat("_AlphaCutoff", cutoff);
                yield return null;
            }

            monsterMat.SetFloat("_AlphaCutoff", 1f);
            monsterContainer.SetActive(false);

            if (base.IsOwner)
            {
                AfterChaseCleanUpServerRpc();
            }
          
         
    

        }

        /// <summary>
        /// Runs the state machine on the owner. Every branch checks its own guard flag because this
        /// method repeats on each AI interval.
        /// </summary>
        public override void DoAIInterval()
        {
            base.DoAIInterval();

            switch (currentBehaviourStateIndex)
            {
                case (int)State.Roam:
                    agent.speed = roamingSpeed;
                    

                    // Clears the roar flag in case a chase ended without passing through the
                    // cleanup.
                    hasRoared = false;

                    // At the start of roaming
                    if (!wanderFacility.inProgress)
                    {
                        StartSearch(this.transform.position, wanderFacility);
                    }

                    // Check for player detection
                    bool foundPlayer = TargetClosestPlayer(bufferDistance: 4f, requireLineOfSight: true, viewWidth: 70f);
                    if (foundPlayer)
                    {
                        Plugin.Logger.LogInfo("Found player.");

                        // Stop wandering
                        StopSearch(wanderFacility, true);


                        // Transition to searching
                        SwitchToBehaviourState((int)State.Search);
                    }
      
                    break;
                // The state stays Search until CountingPhase switches clients to Manifest locally.
                // isCounting makes sure the counting is requested only once.
                case (int)State.Search:
                    
                    if (!isCounting)
                    {
                        Plugin.Logger.LogInfo("Counting");
                        isCounting = true;
                        StartCountingServerRpc();
                       
                    }
                    break;

                // Each interval either starts the found phase when a player is in sight, or keeps
                // the seeking routine running at seeking speed.
                case (int)State.Manifest:
                    
                    if (isFoundPhaseStarted)
                    {
                        return;
                    }
                    if (TargetClosestPlayer(bufferDistance: 4f, requireLineOfSight: true, viewWidth: 70f))
                    {
                        Plugin.Logger.LogInfo("Player found after seek!");
                        isFoundPhaseStarted = true;

                        if(seeking != null)
                        {
                            if (seeking.inProgress)
                            {
                                StopSearch(seeking, true);
                            }

                        }

                        // Reset so every found phase waits the full 5 seconds.
                        foundPlayerTimer = 5;
                        isSeeking = false;
                        FoundPlayerServerRpc();

                     

                    }
                    else
                    {
                        
                        if (seeking != null)
                        {
                            if (!seeking.inProgress)
                            {
                                isSeeking = true;
                                Plugin.Logger.LogInfo("Starting to seek!");
                                StartSearch(this.transform.position, seeking);
                            }

                        }
                        agent.speed = seekingSpeed;
                    }

                    break;

                // The first interval in Hunt fades the monster in over 5 seconds and plays the
                // roar. Later intervals keep chasing, break doors and check whether the target has
                // fled.
                case (int)State.Hunt:
                    if (!hasRoared)
                    {
                        hasRoared = true;

                        SetMonsterVisibleServerRpc(5f); 
                        PlayDistantRoarServerRpc();
                    }
                    agent.speed = chaseSpeed;

                    //just to make sure these values are valid
                    isCounting = false;
                   
                    if (targetPlayer != null)
                    {
                        SetMovingTowardsTargetPlayer(targetPlayer);
                    }

                    // Looks for one closed or locked door within 4 units of the monster and throws
                    // it, at most once per second.
                    if (breakDoorTimer <= 0 && cachedDoors != null && currentBehaviourStateIndex == (int)State.Hunt)
                    {
                 
                        foreach (var cachedDoor in cachedDoors)
                        {
                            if (cachedDoor == null)
                            {
                                continue;
                            }


                            var opener = cachedDoor.GetComponent<AnimatedObjectTrigger>();
                            // An open door that is not locked is not in the way, so it is left
                            // alone.
                            if (opener != null && opener.boolValue && !cachedDoor.isLocked)
                            {
                                continue;
                            }

                            var doorObjTransform = cachedDoor.transform;
                            // Walks up at most three parents, stopping at a scene root, to reach
                            // the door's top object, which is the one thrown.
                            for (int i = 0; i < 3 && doorObjTransform.parent != null; i++)
                            {
                                doorObjTransform = doorObjTransform.parent;
                            }
                            var doorObj = doorObjTransform.gameObject;

                            // BreakDoorClientRpc adds a Rigidbody, so a door that has one was
                            // already thrown and is skipped.
                            if (doorObj.GetComponent<Rigidbody>())
                            {
                                continue;
                            }


                            float distance = Vector3.Distance(this.transform.position, doorObj.transform.position);
                            if (distance <= 4)
                            {

                                breakDoorTimer = 1;
                                Vector3 forward = doorObj.transform.position - this.transform.position;
                                // The push points from the monster toward the door with a strength
                                // of 20. For example, a door 3 units ahead gets an impulse of 20
                                // along that line.
                                Vector3 force = forward.normalized * 20;

                                // The GameObject is converted to a NetworkObjectReference, so the
                                // door's top object needs a NetworkObject.
                                BreakDoorServerRpc(doorObj, force);
                              
                                // Only one door is thrown per interval.
                                break;
                            }
                        }
                    }
                    

                    // Resets every chase flag, gives the enemy to the first player slot's client,
                    // and fades out over 2 seconds. The fade's end triggers the warp back to the
                    // doll spot.
                    if (targetPlayer != null && targetHasFled)
                    {
                        targetPlayer = null;
                        hasSummonedMonster = false;
                        targetHasFled = false;
                        fleeTimer = 0;
                        isSeeking = false;
                        isFoundPhaseStarted = false;
                        creatureAnimator.SetBool("isSummoning", false);
                        ChangeOwnershipOfEnemy(StartOfRound.Instance.allPlayerScripts[0].actualClientId);
                        Plugin.Logger.LogInfo("Ownership changed to host.");

                        SetMonsterInvisibleServerRpc(2);
                    }
                    break;
            }


        }


        [ServerRpc(RequireOwnership = false)]
        public void StartCountingServerRpc()
        {
            StartCountingClientRpc();
        }

        [ClientRpc]
        public void StartCountingClientRpc()
        {
            StartCoroutine(CountingPhase());
        }


        [ServerRpc(RequireOwnership = false)]
        public void FoundPlayerServerRpc()
        {
            FoundPlayerClientRpc();
        }

        [ClientRpc]
        public void FoundPlayerClientRpc()
        {
            StartCoroutine(foundPhase());
        }

        [ServerRpc(RequireOwnership = false)]

        public void BreakDoorServerRpc(NetworkObjectReference netObjRef, Vector3 force)
        {
            BreakDoorClientRpc(netObjRef, force);
        }

        [ClientRpc]

        public void BreakDoorClientRpc(NetworkObjectReference netObjRef, Vector3 force)
        {
            // If the door's network object can no longer be resolved, nothing happens.
            if (netObjRef.TryGet(out var networkObject))
            {

                GameObject thisDoorObj = networkObject.gameObject;


                // The added Rigidbody lets the impulse throw the door. It also marks the door as
                // already broken for the Hunt loop.
                Rigidbody doorRigidbody = thisDoorObj.AddComponent<Rigidbody>();
                var audio = thisDoorObj.AddComponent<AudioSource>();

                audio.PlayOneShot(doorSlam[enemyRandom.Next(0, doorSlam.Length)]);
                // Makes the slam a 3D sound that fades linearly out to 60 units.
                audio.spatialBlend = 1f;
                audio.maxDistance = 60;
                audio.rolloffMode = AudioRolloffMode.Linear;
                audio.volume = 3;

                // Collisions are off for 0.12 seconds so the impulse can carry the door away
                // before it hits anything.
                StartCoroutine(TurnOffCollisions(doorRigidbody, 0.12f));
                doorRigidbody.AddForce(force, ForceMode.Impulse);


            }
        }

        /// <summary>
        /// Turns collisions back on after the delay. Only the server destroys the thrown door, 5
        /// seconds later.
        /// </summary>
        IEnumerator TurnOffCollisions(Rigidbody rigidbody, float time)
        {


            rigidbody.detectCollisions = false;
            yield return new WaitForSeconds(time);
            rigidbody.detectCollisions = true;
            if (base.IsServer)
            {
                Destroy(rigidbody.gameObject, 5);


            }

           

        }




        /// <summary>
        /// The owner sends the doll pose and monster spawn point, so every client places both the
        /// same way.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        private void BeginChaseServerRpc(int targetPlayerId, Vector3 dollPos, Quaternion dollRot, Vector3 monsterSpawnPos)
        {
            BeginChaseClientRpc(targetPlayerId, dollPos, dollRot, monsterSpawnPos);
        }

        [ClientRpc]
        private void BeginChaseClientRpc(int targetPlayerId, Vector3 dollPos, Quaternion dollRot, Vector3 monsterSpawnPos)
        {
            Plugin.Logger.LogDebug("BeginChaseClientRpc called.");

         

      
            this.dollPosition = dollPos;

             
            // Destroys an earlier doll copy so only one exists.
            if (FakeDoll != null)
            {
                Destroy(FakeDoll);
            }

            FakeDoll = UnityEngine.Object.Instantiate(dollPrefab);

         
            FakeDoll.transform.position = dollPos;
            FakeDoll.transform.rotation = dollRot;


            // Sets the transform, the synced serverPosition and the NavMesh agent together, so the
            // monster appears at the far node on every client.
            this.transform.position = monsterSpawnPos;
      
            this.serverPosition = monsterSpawnPos;  
            this.agent.Warp(monsterSpawnPos);

      
            this.isInDollForm = false;
            this.hasSummonedMonster = true;

            // An out-of-range id leaves targetPlayer unchanged, but the client still switches to
            // Hunt.
            if (targetPlayerId >= 0 && targetPlayerId < StartOfRound.Instance.allPlayerScripts.Length)
            {
                targetPlayer = StartOfRound.Instance.allPlayerScripts[targetPlayerId];
                previousTarget = targetPlayer;
                SetMovingTowardsTargetPlayer(targetPlayer);
                if (GameNetworkManager.Instance.localPlayerController == targetPlayer)
                {
                    HUDManager.Instance.UIAudio.PlayOneShot(chaseWindChimes[enemyRandom.Next(0, chaseWindChimes.Length)], 0.4f);
                }


                  
            }

              
            // Switches locally, because this RPC has already reached every client.
            SwitchToBehaviourStateOnLocalClient((int)State.Hunt);
        }





        [ServerRpc(RequireOwnership = false)]
        private void AfterChaseCleanUpServerRpc()
        {
            AfterChaseCleanUpClientRpc();
        }

        /// <summary>
        /// Reverses BeginChase on every client: it warps back to the doll spot, removes the doll
        /// copy and resumes Roam.
        /// </summary>
        [ClientRpc]
        private void AfterChaseCleanUpClientRpc()
        {
            agent.Warp(this.dollPosition);

            this.transform.position = dollPosition;

            this.serverPosition = dollPosition;

            Plugin.Logger.LogDebug($" Warped: {dollPosition}, transform.pos {this.transform.position}, server pos: {this.serverPosition}");

            hasRoared = false;
            previousTarget = null;
                
               
            if(FakeDoll != null)
            {
                Destroy(FakeDoll);
                FakeDoll = null;
                Plugin.Logger.LogDebug("Doll destroyed.");
            }



            SwitchToBehaviourStateOnLocalClient((int)State.Roam);
        }




        /// <summary>
        /// Bites only in Hunt, only on a player, and at most once every 2 seconds. The cheap checks
        /// run first.
        /// </summary>
        public override void OnCollideWithPlayer(Collider other)
        {
            if (chompCooldown < 2)
                return;


            if (!other.gameObject.GetComponent<PlayerControllerB>())
            {
                return;
            }


            if (this.currentBehaviourStateIndex != (int)State.Hunt)
                return;



            Plugin.Logger.LogDebug("Monster collided with player: " + other.gameObject.name);

            base.OnCollideWithPlayer(other);


            if (isEnemyDead)
            {
                return;
            }

            

            if (this.currentBehaviourStateIndex == (int)State.Hunt)
            {
                Plugin.Logger.LogDebug("Night terror collided in monster form");
                // The base check returns null when the player does not qualify, for example
                // because they are already dead.
                PlayerControllerB targetPlayerControllerB = base.MeetsStandardPlayerCollisionConditions(other, inKillAnimation: false, overrideIsInsideFactoryCheck: false);


                if (targetPlayerControllerB != null)
                {
                    // Sends the player's client id, which KillPlayer uses as an index into
                    // allPlayerScripts.
                    KillPlayerServerRpc((int)targetPlayerControllerB.playerClientId);

                    chompCooldown = 0;
                   
                    
                }

            }
        }

        [ServerRpc(RequireOwnership = false)]
        public void KillPlayerServerRpc(int playerId)
        {
            KillPlayerClientRpc(playerId);
        }

        [ClientRpc]
        public void KillPlayerClientRpc(int playerId)
        {
            KillPlayer(playerId);
        }

        /// <summary>
        /// Runs on every client: it kills the player, plays the attack, and clears the chase flags.
        /// </summary>
        private void KillPlayer(int playerId)
        {
            Plugin.Logger.LogDebug($"Killing: {playerId}");
            var player = StartOfRound.Instance.allPlayerScripts[playerId];
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling, 0, default(Vector3));
            monsterAnimator.SetTrigger("attack");
       
            isFoundPhaseStarted = false;
            hasSummonedMonster = false;

            targetPlayer = null;

            creatureAnimator.SetBool("isSummoning", false);
        
     

            // Only the owner fades the monster out and gives the enemy back to the first player
            // slot's client. The fade's end then sends the cleanup.
            if (base.IsOwner)
            {
                SetMonsterInvisibleServerRpc(2);
                ChangeOwnershipOfEnemy(StartOfRound.Instance.allPlayerScripts[0].actualClientId);
                Plugin.Logger.LogInfo("Returned ownership back to host.");
              
            }
        }

        /// <summary>
        /// Runs on every client. The owner stops wandering, then every client plays a 3-second
        /// sit-down and counts for countDuration seconds.
        /// </summary>
        IEnumerator CountingPhase()
        {


            // Stop wandering during counting
            if (base.IsOwner && wanderFacility != null)
            {
                StopSearch(wanderFacility, true);
                agent.speed = 0;
                
            }


            creatureSFX.Stop();
            creatureSFX.PlayOneShot(askHideSeekVoiceLines[enemyRandom.Next(0, askHideSeekVoiceLines.Length)]);

            


            Plugin.Logger.LogDebug("Sitting down.");
            creatureAnimator.SetBool("isCounting", true);
            yield return new WaitForSeconds(3);

            creatureSFX.Stop();
            creatureSFX.pitch = 1;
            Plugin.Logger.LogDebug($"Pitch: {creatureSFX.pitch}");
            creatureSFX.PlayOneShot(countVoiceLines[enemyRandom.Next(0, countVoiceLines.Length)]);



            Plugin.Logger.LogDebug($"Counting down from {countDuration}...");
            yield return new WaitForSeconds(countDuration);



    

            // The pitch stays at 1.3 for later lines until the next counting sets it back to 1.
            creatureSFX.pitch = 1.3f;
            Plugin.Logger.LogDebug($"Pitch: {creatureSFX.pitch}");






            creatureAnimator.SetBool("isCounting", false);

            creatureSFX.Stop();
            creatureSFX.PlayOneShot(readytoFind[enemyRandom.Next(0, readytoFind.Length)]);

            // Cleared so Manifest must spot a player again before the found phase can start.
            targetPlayer = null;

            if (base.IsOwner)
            {
                isFoundPhaseStarted = false;
            }
           
            Plugin.Logger.LogDebug("Ready or not, here I come!! xd");
            // Every client runs this coroutine, so each one switches to Manifest locally, after
            // the same total of 3 plus countDuration seconds.
            SwitchToBehaviourStateOnLocalClient((int)State.Manifest);

        }


        /// <summary>
        /// Runs on every client: it plays the summoning pose and line, waits foundPlayerTimer, and
        /// records the doll pose.
        /// </summary>
        IEnumerator foundPhase()
        {
  

            if(base.IsOwner && seeking != null)
            {
                if (seeking.inProgress)
                {
                    StopSearch(seeking, true);
                }
            }


            creatureAnimator.SetBool("isSummoning", true);
            agent.speed = 0;


            Plugin.Logger.LogDebug("Found you");

            creatureSFX.Stop();

            creatureSFX.PlayOneShot(foundVoiceLines[enemyRandom.Next(0, foundVoiceLines.Length)]);

            yield return new WaitForSeconds(foundPlayerTimer);
            Plugin.Logger.LogDebug("Commencing chase.");

            dollPosition = this.transform.position;
            dollRotation = this.transform.rotation;

            if (base.IsOwner)
            {
                // Spawns the monster at the path node farthest from the doll, so the chase starts
                // at a distance.
                Transform farthestNode = base.ChooseFarthestNodeFromPosition(dollPosition, true);
                Vector3 spawnMonsterPos = farthestNode.position;

                // Without a target, no chase begins and the enemy remains in Manifest with the
                // found phase flagged as started.
                if (targetPlayer != null)
                {
                    BeginChaseServerRpc((int)targetPlayer.playerClientId, dollPosition, dollRotation, spawnMonsterPos);

                    // Hands the enemy to the chased player's client for the rest of the chase.
                    ChangeOwnershipOfEnemy(targetPlayer.actualClientId);


                }
            }





        }

        [ServerRpc(RequireOwnership = false)]
        private void PlayDistantRoarServerRpc()
        {
            PlayDistantRoarClientRpc();
        }

        /// <summary>
        /// Uses each client's local player, so only players inside hear the distant roar.
        /// </summary>
        [ClientRpc]
        private void PlayDistantRoarClientRpc()
        {
            if (GameNetworkManager.Instance.localPlayerController.isInsideFactory)
            {
                monsterDistant.PlayOneShot(distantRoars[enemyRandom.Next(0, distantRoars.Length)]);
            }
        }
    }
}
