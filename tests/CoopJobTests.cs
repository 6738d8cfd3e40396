/*
 * Checks three jobs of the co-op valuables, each spawned into a fresh game. The Boo Box pops open
 * once its value falls below 60 percent of the original. The Honey Throne bounces and squashes on
 * impacts. The Honey Bidons spill honey, losing value and playing a pour sound while tilted. Each
 * test also reads what the enemy director is asked to investigate.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CalsaRia.Tests;

public class CoopJobTests
{
    [Fact]
    public void BoxPopsOpenBelowSixtyPercent()
    {
        Host.Start();
        EnemyDirector director = Host.Director();
        GameObject box = Host.Spawn("Briririx Boo Box", new Vector3(0, 0, 3));
        var coop = box.GetComponent<CoopValuable>();
        float original = CoopValue.Original(box.GetComponent<ValuableObject>());
        Quaternion closed = coop.Lid.localRotation;
        Vector3 beeClosed = coop.PopBee.localPosition;
        Assert.False(coop.PopBee.gameObject.activeSelf);

        // Losing 39 percent leaves 61 percent, still above the threshold, so the lid stays shut.
        Host.Break(box, original * .39f);
        Host.Frames(10);
        Assert.False(coop.BoxOpened);
        Assert.Equal(closed, coop.Lid.localRotation);

        // Two more percent brings the value to 59 percent, which opens the box within one frame.
        Host.Break(box, original * .02f);
        Host.Frames(1);
        Assert.True(coop.BoxOpened);
        AudioSource pop = box.transform.Find("Briririx Visuals").GetComponent<AudioSource>();
        Assert.True(pop.isPlaying);
        Assert.Same(CoopAudio.Box, pop.clip);
        Assert.Equal(9f, director.Investigations.Single().Range);
        Host.Frames(120);
        // After two seconds of frames the lid has swung open, the bee is out and raised by
        // PopTravel, and the spring is stretched.
        Assert.InRange(Quaternion.Angle(closed, coop.Lid.localRotation), 100f, 121f);
        Assert.True(coop.PopBee.gameObject.activeSelf);
        Assert.Equal(coop.PopTravel, coop.PopBee.localPosition.y - beeClosed.y, 2);
        Assert.True(coop.Spring.localScale.y > coop.SpringClosedScale);
        // A further break after opening adds no second investigation, so the pop is announced only
        // once.
        Host.Break(box, original * .1f);
        Host.Frames(1);
        Assert.Single(director.Investigations);
    }

    [Fact]
    public void ThroneBouncesOnImpacts()
    {
        Host.Start();
        EnemyDirector director = Host.Director();
        GameObject throne = Host.Spawn("Briririx Honey Throne", new Vector3(0, 0, -3));
        Assert.All(throne.transform.Find("Briririx Hitboxes").GetComponentsInChildren<Collider>(),
            c => Assert.Equal((.68f, PhysicsMaterialCombine.Maximum), (c.sharedMaterial.bounciness, c.sharedMaterial.bounceCombine)));
        Sound bounce = throne.GetComponent<ValuableCubeBall>().bounceSound;
        // The bounce sound is the very instance used by the game's museum cube ball prefab.
        Assert.Same(Resources.Load<GameObject>("valuables/02 small/valuable museum cube ball").GetComponent<ValuableCubeBall>().bounceSound, bounce);
        Transform visuals = throne.transform.Find("Briririx Visuals");
        Vector3 restScale = visuals.localScale, restPosition = visuals.localPosition;

        // The impact event is invoked directly, without physics, so only the throne's reaction is
        // tested.
        throne.GetComponent<PhysGrabObjectImpactDetector>().onImpactMedium.Invoke();
        Assert.Equal(1, bounce.Plays);
        Assert.Equal((throne.transform.position, 5f), director.Investigations.Single());
        Host.Frames(3);
        Assert.NotEqual(restScale, visuals.localScale);
        Assert.NotEqual(restPosition, visuals.localPosition);
        // Forty more frames let the squash settle back exactly to the rest scale and position.
        Host.Frames(40);
        Assert.Equal(restScale, visuals.localScale);
        Assert.Equal(restPosition, visuals.localPosition);
    }

    [Fact]
    public void BidonsSpillHoneyWhenTilted()
    {
        Host.Start();
        EnemyDirector director = Host.Director();
        GameObject bidons = Host.Spawn("Briririx Honey Bidons", new Vector3(3, 0, 3));
        var coop = bidons.GetComponent<CoopValuable>();
        var value = bidons.GetComponent<ValuableObject>();
        float original = CoopValue.Original(value);
        AudioSource pour = bidons.transform.Find("Briririx Visuals").GetComponent<AudioSource>();
        Host.Frames(30);
        Assert.Equal(original, CoopValue.Current(value));
        Assert.All(coop.Cups, c => Assert.Equal(1f, c.Remaining));
        Vector3[] upright = coop.Cups[0].GetComponent<MeshFilter>().sharedMesh.vertices;
        Assert.NotEmpty(upright);

        bidons.transform.rotation = Quaternion.Euler(0, 0, 70);
        Host.Frames(10);
        Assert.All(coop.Cups, c => Assert.InRange(c.Remaining, 0f, .99f));
        // Full cups sum to 2, so spilled is the total fraction lost. For example, two cups at 0.8
        // give 0.4, and the value drops by 0.35 * 0.4 = 14 percent of the original.
        float spilled = 2 - coop.Cups.Sum(c => c.Remaining);
        Assert.Equal(original - original * .35f * spilled, CoopValue.Current(value), 0);
        Assert.NotEqual(upright, coop.Cups[0].GetComponent<MeshFilter>().sharedMesh.vertices);
        Assert.InRange(BooHoneyDrop.Active, 1, 96);
        Assert.True(pour.isPlaying);
        Assert.True(pour.volume > .003f);
        Assert.All(director.Investigations, i => Assert.InRange(i.Range, 2f, 4f));
        Assert.NotEmpty(director.Investigations);

        bidons.transform.rotation = Quaternion.identity;
        // After 1.5 s upright, the pour sound has stopped and every honey drop is gone.
        Host.Frames(90);
        Assert.False(pour.isPlaying);
        Assert.Equal(0, BooHoneyDrop.Active);
    }
}
