/*
 * Checks that breaking a carried instant camera prints a photo valuable and pays for it out of the
 * camera's value, and that a print is refused when no player carries the camera, when too little
 * value is left, when the last print was too recent, or when a collider fills the space around it.
 * CarriedCamera sets up the carried state by giving the camera a grabber and a player avatar, then
 * runs one frame.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace CalsaRia.Tests;

public class CameraJobTests
{
    /// <summary>
    /// Spawned clones keep Unity's "(Clone)" suffix, so the printed photo is found under this scene
    /// name.
    /// </summary>
    private const string Photo = "Briririx Instant Photo(Clone)";

    private static GameObject CarriedCamera(out PhysGrabber hand)
    {
        GameObject camera = Host.Spawn("Briririx Instant Camera", new Vector3(-3, 0, -3));
        hand = Host.Grab(camera, camera.transform.position);
        hand.playerAvatar = Host.Player();
        Host.Frames(1);
        return camera;
    }

    [Fact]
    public void BreakingACarriedCameraPrintsAPhoto()
    {
        Host.Start();
        EnemyDirector director = Host.Director();
        GameObject camera = CarriedCamera(out _);
        var coop = camera.GetComponent<CoopValuable>();
        float before = Host.Value(camera);

        Host.Break(camera, 50);
        Host.Frames(1);
        GameObject photo = GameObject.Find(Photo);
        Assert.Equal(600, Host.Value(photo));
        // The camera loses both the 50 of the break and the 600 the photo carries.
        Assert.Equal(before - 50 - 600, Host.Value(camera));
        Assert.Equal(Time.timeAsDouble, coop.PrintedAt, 2);
        MeshRenderer picture = photo.GetComponent<BooPhotoCard>().Picture;
        Texture print = picture.sharedMaterial.mainTexture;
        Assert.Equal((160, 192), (print.width, print.height));
        Assert.Equal("Briririx individual photo", picture.sharedMaterial.name);
        Assert.True(picture.sharedMaterial.IsKeywordEnabled("_EMISSION"));

        Host.Frames(1);
        Assert.NotEqual(Vector3.zero, photo.GetComponent<Rigidbody>().linearVelocity);
        Transform visuals = camera.transform.Find("Briririx Visuals");
        Light flash = visuals.Find("Briririx camera flash").GetComponent<Light>();
        Assert.True(flash.enabled && flash.intensity > 0);
        Assert.True(visuals.Find("Briririx flash panel pulse").GetComponent<MeshRenderer>().enabled);
        AudioSource cue = visuals.GetComponent<AudioSource>();
        Assert.True(cue.isPlaying);
        Assert.Same(CoopAudio.Camera, cue.clip);
        Assert.Equal((camera.transform.position, 6f), director.Investigations.Single());
        // Fifteen frames at 1/60 s each, a quarter second, are enough for the flash to go out.
        Host.Frames(15);
        Assert.False(flash.enabled);
    }

    [Fact]
    public void PrintsAreRefusedWithoutCarrierValueTimeOrRoom()
    {
        Host.Start();
        GameObject uncarried = Host.Spawn("Briririx Instant Camera", new Vector3(-3, 0, 3));
        Host.Break(uncarried, 10);
        Host.Frames(2);
        Assert.Null(GameObject.Find(Photo));

        GameObject camera = CarriedCamera(out _);
        CoopValue.SetCurrent(camera.GetComponent<ValuableObject>(), 650);
        Host.Break(camera, 51);
        Host.Frames(2);
        // 650 - 51 leaves 599, one short of the 600 a photo costs, so nothing prints.
        Assert.Null(GameObject.Find(Photo));
        Assert.Equal(599, Host.Value(camera));

        CoopValue.SetCurrent(camera.GetComponent<ValuableObject>(), 5000);
        Host.Break(camera, 1);
        Host.Frames(2);
        Host.Break(camera, 1);
        Host.Frames(2);
        Assert.NotNull(GameObject.Find(Photo));
        // The two breaks cost 2 in total, but 600 is taken only once, so only one of the two
        // breaks, two frames apart, printed a photo.
        Assert.Equal(5000 - 2 - 600, Host.Value(camera));

        // 150 frames (2.5 s) let the wait between prints run out, so the refusal below comes from
        // the wall alone.
        Host.Frames(150);
        var wall = new GameObject("Wall").AddComponent<BoxCollider>();
        wall.transform.position = camera.transform.position;
        wall.size = Vector3.one * 3;
        Host.Break(camera, 1);
        Host.Frames(2);
        // Only this break's 1 is lost, so no second 600 was taken while the 3-unit box surrounds
        // the camera.
        Assert.Equal(5000 - 3 - 600, Host.Value(camera));
    }
}
