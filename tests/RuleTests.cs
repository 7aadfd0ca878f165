/*
 * Checks edge cases in a built facility: touches that must not kill, a chase that ends when its
 * target stops being controlled, and how doors are treated during a hunt. Touch keeps a player on
 * the enemy each 0.02 s step until a given time.
 */
using System.Linq;
using NightTerror;
using UnityEngine;
using Xunit;

// The rules and branches that the jobs rest on.
public class RuleTests
{
    static void Touch(Facility facility, GameNetcodeStuff.PlayerControllerB player, float until)
    {
        while (Time.time < until)
        {
            // Moving the player every step keeps them overlapping the enemy even while it moves.
            player.transform.position = facility.enemy.transform.position;
            Engine.Step(0.02f);
        }
    }

    [Fact]
    public void TouchesOutsideTheChaseOrWithinTheCooldownKillNobody()
    {
        var facility = Facility.Build();
        Touch(facility, facility.player, 3);
        Assert.False(facility.player.isPlayerDead);

        facility = JobTests.RunTo(State.Hunt);
        Assert.True(facility.RunUntil(() => facility.player.isPlayerDead));
        // For 1.9 s after the kill, the enemy stays in the hunt and a second player touching it
        // survives.
        Touch(facility, facility.otherPlayer, Time.time + 1.9f);
        Assert.Equal((int)State.Hunt, facility.enemy.currentBehaviourStateIndex);
        Assert.False(facility.otherPlayer.isPlayerDead);
    }

    [Fact]
    public void ATargetWhoDisconnectsEndsTheChase()
    {
        var facility = JobTests.RunTo(State.Hunt);
        facility.player.isPlayerControlled = false;
        float left = Time.time;

        Assert.True(facility.RunUntil(() => facility.enemy.currentBehaviourStateIndex == (int)State.Roam));
        // The chase ends about 6 s after control is lost, with 0.3 s of slack for step size.
        Assert.InRange(Time.time - left, 6, 6.3f);
        Assert.False(facility.player.isPlayerDead);
    }

    [Fact]
    public void AnOpenButLockedDoorIsKnockedOffAndAKnockedOffDoorIsLeftAlone()
    {
        var facility = JobTests.RunTo(State.Hunt);
        facility.closedDoor.AddComponent<Rigidbody>();
        Object.FindObjectsOfType<DoorLock>().Single(l => l.name == "open door lock").isLocked = true;
        facility.RunUntil(() => false, Time.time + 10);

        // The closed door that was given a rigidbody still exists and has no audio added, while
        // the open, locked door is gone.
        Assert.True(facility.closedDoor);
        Assert.Null(facility.closedDoor.GetComponent<AudioSource>());
        Assert.False(facility.openDoor);
    }
}
