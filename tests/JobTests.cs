/*
 * Steps the simulated frame loop and checks each enemy state against the mod's own config values,
 * the clips recorded by the audio sources, animator flags, the monster material's _AlphaCutoff and
 * timings read from Time.time. RunTo builds a fresh facility and runs it until a given state, so
 * each test starts from the state before the one it checks. Existence checks, such as a destroyed
 * door or doll, use the Object bool conversion, which is false after Destroy.
 */
using System.Linq;
using Dusk;
using NightTerror;
using UnityEngine;
using Xunit;

// Each job through the plugin as the host loads it and the example's facility.
public class JobTests
{
    /// <summary>
    /// Tests compare with these values rather than literals, so they follow whatever the config
    /// holds.
    /// </summary>
    static float Config(string name) => ContentHandler<ModContentHandler>.Instance.nightTerrorEnemyAssets.GetConfig<float>(name).Value;
    /// <summary>
    /// Clip names in play order; repeats stay, so exact-sequence checks also catch a sound played
    /// twice.
    /// </summary>
    static string[] Played(AudioSource source) => source.played.Select(c => c.name).ToArray();
    /// <summary>
    /// Null when no doll exists, destroyed ones included, and an exception if there are two.
    /// </summary>
    static GameObject Doll() => Object.FindObjectsOfType<GameObject>().SingleOrDefault(g => g.name == "Doll(Clone)");

    /// <summary>
    /// escape is set before any frame runs; the facility comes back at the first frame whose state
    /// index matches.
    /// </summary>
    internal static Facility RunTo(State state, bool escape = false)
    {
        var facility = Facility.Build();
        facility.escape = escape;
        Assert.True(facility.RunUntil(() => facility.enemy.currentBehaviourStateIndex == (int)state));
        return facility;
    }

    [Fact]
    public void SpawnReadsItsConfigAndHidesTheMonster()
    {
        var facility = Facility.Build();
        // One step is the first frame, in which Start runs, so the config and the hidden monster
        // must already be in place by then.
        Engine.Step(0.02f);

        Assert.Equal(Config("Roaming search width"), facility.enemy.wanderFacility.searchWidth);
        Assert.Equal(Config("Seeking search width"), facility.enemy.seeking.searchWidth);
        Assert.Equal(1f, facility.enemy.monsterMat.GetFloat("_AlphaCutoff"));
    }

    [Fact]
    public void RoamWandersTheNodesWithinItsWidthTalkingUntilItSeesAPlayer()
    {
        var facility = Facility.Build();
        Vector3 spawn = facility.enemy.transform.position;
        float farthest = 0;
        // The largest distance from spawn over 14 s must fall between 20 and the roaming width:
        // the enemy moved off but stayed inside its search area.
        while (Time.time < 14)
        {
            facility.Frame();
            farthest = System.Math.Max(farthest, Vector3.Distance(spawn, facility.enemy.transform.position));
        }

        Assert.Equal((int)State.Roam, facility.enemy.currentBehaviourStateIndex);
        Assert.Equal(Config("Roaming speed"), facility.enemy.agent.speed);
        Assert.InRange(farthest, 20, Config("Roaming search width"));
        Assert.Contains("roamingYapping", Played(facility.enemy.creatureSFX));
        Assert.True(facility.RunUntil(() => facility.enemy.currentBehaviourStateIndex == (int)State.Search));
        Assert.Same(facility.player, facility.enemy.targetPlayer);
    }

    [Fact]
    public void CountSitsAndCountsForThreeSecondsPlusTheCountingDuration()
    {
        var facility = RunTo(State.Search);
        float start = Time.time;
        Assert.True(facility.RunUntil(() => facility.enemy.creatureAnimator.GetBool("isCounting")));
        facility.RunUntil(() => facility.enemy.currentBehaviourStateIndex == (int)State.Manifest);

        // Measured from the first Search frame: 3 s plus the counting duration, with half a second
        // of slack; with a duration of 10 the gap must be 13 to 13.5 s.
        Assert.InRange(Time.time - start, 3 + Config("Counting duration"), 3.5f + Config("Counting duration"));
        Assert.False(facility.enemy.creatureAnimator.GetBool("isCounting"));
        // roamingYapping is left out because it also plays while roaming; the rest must be exactly
        // these three clips in this order.
        Assert.Equal(new[] { "askHideSeekVoiceLines", "countVoiceLines", "readytoFind" }, Played(facility.enemy.creatureSFX).Where(c => c != "roamingYapping"));
    }

    [Fact]
    public void SeekFindsThePlayerLeavesADollAndHuntsFromTheFarthestNode()
    {
        var facility = RunTo(State.Manifest);
        float speed = 0;
        // The top speed seen before isSummoning turns on must equal Seeking speed.
        while (!facility.enemy.creatureAnimator.GetBool("isSummoning"))
        {
            speed = System.Math.Max(speed, facility.enemy.agent.speed);
            facility.Frame();
        }
        Vector3 foundAt = facility.enemy.transform.position;
        float found = Time.time;
        facility.RunUntil(() => facility.enemy.currentBehaviourStateIndex == (int)State.Hunt);

        Assert.Equal(Config("Seeking speed"), speed);
        Assert.Contains("foundVoiceLines", Played(facility.enemy.creatureSFX));
        // Hunt starts 5 to 5.1 s after the find; the doll lies where the enemy was found, and the
        // enemy stands at (100, 0, 0), which the test expects as the farthest node.
        Assert.InRange(Time.time - found, 5, 5.1f);
        Assert.Equal(foundAt, Doll().transform.position);
        Assert.Equal(new Vector3(100, 0, 0), facility.enemy.transform.position);
        Assert.Same(facility.player, facility.enemy.targetPlayer);
    }

    [Fact]
    public void ChaseFadesTheMonsterInScaresAndKnocksOffTheClosedDoorOnly()
    {
        var facility = RunTo(State.Hunt);
        float start = Time.time;
        // Only lets 5.1 s of the hunt pass, so its result is not checked.
        facility.RunUntil(() => Time.time > start + 5.1f);

        Assert.True(facility.enemy.monsterContainer.activeSelf);
        Assert.Equal(0.01f, facility.enemy.monsterMat.GetFloat("_AlphaCutoff"));
        Assert.Equal(new[] { "distantRoars" }, Played(facility.enemy.monsterDistant));
        Assert.Equal(Config("Hunting speed"), facility.enemy.agent.speed);
        Assert.Equal(1f, facility.player.fearLevel);
        Assert.Equal(new[] { "doorSlam" }, Played(facility.closedDoor.GetComponent<AudioSource>()));
        Assert.Null(facility.openDoor.GetComponent<Rigidbody>());
        Assert.True(facility.RunUntil(() => !facility.closedDoor, start + 10));
    }

    static void AssertBackAtTheDoll(Facility facility, GameObject doll)
    {
        // Taken before running, as the doll is destroyed on the way back.
        Vector3 dollAt = doll.transform.position;
        Assert.True(facility.RunUntil(() => facility.enemy.currentBehaviourStateIndex == (int)State.Roam));
        Assert.Equal(1f, facility.enemy.monsterMat.GetFloat("_AlphaCutoff"));
        Assert.False(facility.enemy.monsterContainer.activeSelf);
        Assert.Equal(dollAt, facility.enemy.transform.position);
        Assert.False(doll);
    }

    [Fact]
    public void KillMaulsTheTargetThenFadesOutAndReturnsToTheDoll()
    {
        var facility = RunTo(State.Hunt);
        var doll = Doll();
        Assert.True(facility.RunUntil(() => facility.player.isPlayerDead));
        float killed = Time.time;

        Assert.Equal(CauseOfDeath.Mauling, facility.player.causeOfDeath);
        Assert.True(facility.enemy.monsterAnimator.GetBool("attack"));
        AssertBackAtTheDoll(facility, doll);
        // The return to Roam follows the kill by 2 to 2.1 s.
        Assert.InRange(Time.time - killed, 2, 2.1f);
    }

    [Fact]
    public void GiveUpWhenTheTargetStaysOutsideForFourSeconds()
    {
        var facility = RunTo(State.Hunt, escape: true);
        var doll = Doll();
        Assert.True(facility.RunUntil(() => !facility.player.isInsideFactory));
        float fled = Time.time;

        AssertBackAtTheDoll(facility, doll);
        // Giving up lands 6 to 6.3 s after the first frame outside, and the player is left alive.
        Assert.InRange(Time.time - fled, 6, 6.3f);
        Assert.False(facility.player.isPlayerDead);
    }
}
