/*
 * Checks the base valuables' behaviour offline, with no room joined. The hive radio plays while
 * held, calls investigations, and fades out after release. The cast iron statue answers damage
 * with a voice, an investigation and a temporary bend of its own mesh copy. Each test restarts the
 * Host and spawns its valuable away from the origin.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace CalsaRia.Tests;

public class ValuableJobTests
{
    [Fact]
    public void HiveRadioPlaysWhileHeld()
    {
        Host.Start();
        EnemyDirector director = Host.Director();
        GameObject radio = Host.Spawn("Briririx Hive Radio", new Vector3(3, 0, 0));
        AudioSource source = radio.transform.Find("Briririx Visuals").GetComponent<AudioSource>();
        Assert.False(source.isPlaying);

        PhysGrabber hand = Host.Grab(radio, radio.transform.position);
        Host.Frames(1);
        Assert.True(source.isPlaying);
        Assert.Same(BriririxPlugin.RadioTrack, source.clip);
        Assert.Equal(.72f, source.volume);
        // Playback starts within one frame of the clip: 48000 / 30 is 1600 samples.
        Assert.InRange(source.timeSamples, 0, 48000 / 30);
        Host.Frames(89);
        // Ninety frames of holding produce two investigations, each at the radio with radius 8.
        Assert.Equal(2, director.Investigations.Count);
        Assert.All(director.Investigations, i => Assert.Equal((source.transform.position, 8f), i));

        radio.GetComponent<PhysGrabObject>().playerGrabbing.Remove(hand);
        Host.Frames(5);
        Assert.True(source.isPlaying);
        // Five frames after release the sound is still fading, already at no more than 60 percent
        // of 0.72; six frames later it has stopped.
        Assert.InRange(source.volume, .01f, .72f * .6f);
        Host.Frames(6);
        Assert.False(source.isPlaying);
        Assert.Empty(PhotonNetwork.Sent);
    }

    [Fact]
    public void CastIronBooBeeAnswersDamage()
    {
        Host.Start();
        EnemyDirector director = Host.Director();
        GameObject statue = Host.Spawn("Briririx Cast Iron Boo-Bee", new Vector3(-3, 0, 0));
        Transform visuals = statue.transform.Find("Briririx Visuals");
        MeshFilter sheet = visuals.GetComponentInChildren<MeshFilter>();
        Mesh shared = sheet.sharedMesh;
        Vector3[] rest = shared.vertices;

        // Zero damage, and damage that loses no value, must not start the voice.
        Host.Break(statue, 0);
        Host.Break(statue, 100, loseValue: false);
        Assert.Null(GameObject.Find("Briririx ara ara"));

        Host.Break(statue, 100);
        GameObject first = GameObject.Find("Briririx ara ara");
        Assert.Equal(visuals.position, first.transform.position);
        AudioSource voice = first.GetComponent<AudioSource>();
        Assert.True(voice.isPlaying);
        Assert.Same(BriririxPlugin.BeeTrack, voice.clip);
        Assert.Equal((visuals.position, 12f), director.Investigations.Single());

        Host.Frames(6);
        Assert.NotSame(shared, sheet.sharedMesh);
        // The bend works on a new mesh copy; the original shared mesh keeps its rest vertices.
        Assert.Equal(rest, shared.vertices);
        Assert.NotEqual(rest, sheet.sharedMesh.vertices);

        // A second break while the voice is playing adds a CueTail to the first voice instead of
        // starting another. That voice is gone four frames later, and no new one is created.
        Host.Break(statue, 100);
        Assert.NotNull(first.GetComponent<CueTail>());
        Host.Frames(4);
        Assert.False(first);
        Host.Frames(120);
        Assert.Null(GameObject.Find("Briririx ara ara"));
        Assert.Equal(rest, sheet.sharedMesh.vertices);

        // A hard collision alone also bends the mesh.
        statue.SendMessage("OnCollisionEnter", new Collision(Vector3.down * 3, Vector3.down * 20, new ContactPoint(visuals.position, Vector3.up)));
        Host.Frames(6);
        Assert.NotEqual(rest, sheet.sharedMesh.vertices);
    }
}
