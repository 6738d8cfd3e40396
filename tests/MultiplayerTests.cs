/*
 * Drives the co-op valuables through a simulated Photon room and inspects what goes out in
 * PhotonNetwork.Sent and how delivered RPCs and events change copies on a client. Each test first
 * plays the master and records the messages it produces. It then rejoins as a client, spawns a
 * local copy and feeds it those messages, alongside altered or foreign ones. JoinRoom decides
 * which side the code under test believes it is on, and each test starts a fresh Host, so no state
 * carries over between them.
 */
using System.Linq;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace CalsaRia.Tests;

public class MultiplayerTests
{
    /// <summary>
    /// Actor numbers used as JoinRoom's local and master arguments; any other sender, such as 3
    /// below, stands in for a player who is not the master.
    /// </summary>
    private const int Master = 1, Client = 2;

    /// <summary>
    /// Filters every recorded message by RPC or event name; calling it again sees messages sent
    /// since the last call.
    /// </summary>
    private static SentMessage[] Sent(string name) => PhotonNetwork.Sent.Where(m => m.Name == name).ToArray();

    [Fact]
    public void TheMastersBoxReachesAClientsCopy()
    {
        Host.Start();
        PhotonNetwork.JoinRoom(Master, Master);
        GameObject box = Host.Spawn("Briririx Boo Box");
        var view = box.GetComponent<PhotonView>();
        Assert.NotEqual(0, view.ViewID);
        int id = view.ViewID;
        // With the view ID cleared, the box can open without any state message going out, which
        // checks that opening does not depend on networking being ready.
        view.ViewID = 0;
        // Halving the value puts it below the sixty-percent mark that BooBoxGate requires, so the
        // box opens.
        Host.Break(box, Host.Value(box) * .5f);
        Host.Frames(15);
        Assert.True(box.GetComponent<CoopValuable>().BoxOpened);
        Assert.Empty(Sent("CoopStateRPC"));
        view.ViewID = id;
        // Restoring the ID must let the pending state go out within 13 frames; the loop stops
        // early once the first message appears.
        for (int frame = 0; frame < 13 && Sent("CoopStateRPC").Length == 0; frame++) Host.Frames(1);
        SentMessage state = Sent("CoopStateRPC").Single();
        // The state is buffered for all players, so late joiners receive it. Its payload is the
        // serial, starting at 1, then the value, then the opened flag.
        Assert.Equal((id, "AllBuffered"), (state.ViewID, state.Target));
        Assert.Equal(1, state.Data[0]);
        Assert.Equal(Host.Value(box), state.Data[1]);
        Assert.Equal(true, state.Data[2]);
        Host.Break(box, 1);
        Host.Frames(2);
        // A second change two frames later has not produced a new message yet, so sending is
        // spaced out rather than immediate.
        Assert.Single(Sent("CoopStateRPC"));
        Host.Frames(12);
        // Only the latest state stays buffered for a player who joins later.
        SentMessage latest = Sent("CoopStateRPC").Single();
        // After the remaining frames, the resend carries serial 2 and has replaced the first
        // message.
        Assert.Equal((2, true), (latest.Data[0], latest.Buffered));

        PhotonNetwork.JoinRoom(Client, Master);
        // The state arrives before the copy has its own value.
        GameObject copy = Valuables.SpawnValuable(Valuables.RegisteredValuables.Single(v => v.Prefab.Prefab.name == "Briririx Boo Box").Prefab,
            Vector3.one * 20, Quaternion.identity);
        var coop = copy.GetComponent<CoopValuable>();
        // The master's buffered data is delivered straight to the new copy, before the copy has
        // settled on a value of its own.
        PhotonNetwork.DeliverRPC(copy.GetComponent<PhotonView>(), "CoopStateRPC", Master, latest.Data);
        // Sixty frames let the lid and bee animation run so the assertions below see the end pose.
        Host.Frames(60);
        Assert.True(coop.BoxOpened);
        Assert.Equal(box.GetComponent<CoopValuable>().BoxOpenedAt, coop.BoxOpenedAt);
        Assert.Equal(Host.Value(box), Host.Value(copy));
        Assert.True(coop.PopBee.gameObject.activeSelf);
        Assert.True(Quaternion.Angle(Quaternion.identity, coop.Lid.localRotation) > 90);
    }

    [Fact]
    public void ClientsTakeStateOnlyFromTheMasterNewerAndValid()
    {
        Host.Start();
        PhotonNetwork.JoinRoom(Client, Master);
        GameObject bidons = Host.Spawn("Briririx Honey Bidons");
        var coop = bidons.GetComponent<CoopValuable>();
        var view = bidons.GetComponent<PhotonView>();
        // Payload layout as the handler reads it: serial, value, opened flag, opening time, then
        // two cup fractions and two times. The time slots are the ones LastSpillAt is checked
        // against.
        object[] State(int serial, float value = 100, float cup = .5f, double time = 1) =>
            [serial, value, false, 0d, cup, cup, time, time];

        PhotonNetwork.DeliverRPC(view, "CoopStateRPC", Master, State(5));
        Assert.Equal((100f, .5f, 1d), (Host.Value(bidons), coop.Cups[0].Remaining, coop.LastSpillAt));
        // Each of the next four messages must be ignored: serial 5 repeats the serial already
        // applied, serial 6 comes from a non-master, and serials 7 to 9 carry a NaN value, a cup
        // above 1, and an infinite time.
        PhotonNetwork.DeliverRPC(view, "CoopStateRPC", Master, State(5, 50));
        PhotonNetwork.DeliverRPC(view, "CoopStateRPC", 3, State(6, 50));
        PhotonNetwork.DeliverRPC(view, "CoopStateRPC", Master, State(7, float.NaN));
        PhotonNetwork.DeliverRPC(view, "CoopStateRPC", Master, State(8, cup: 1.5f));
        PhotonNetwork.DeliverRPC(view, "CoopStateRPC", Master, State(9, time: double.PositiveInfinity));
        Assert.Equal((100f, .5f, 1d), (Host.Value(bidons), coop.Cups[0].Remaining, coop.LastSpillAt));
        // A newer, valid message from the master is accepted even after the rejected serials.
        PhotonNetwork.DeliverRPC(view, "CoopStateRPC", Master, State(10, 40));
        Assert.Equal(40f, Host.Value(bidons));
        // The client only receives; applying state must not send anything back.
        Assert.Empty(PhotonNetwork.Sent);
    }

    [Fact]
    public void TheRadioFollowsTheMastersGrab()
    {
        Host.Start();
        PhotonNetwork.JoinRoom(Master, Master);
        GameObject radio = Host.Spawn("Briririx Hive Radio");
        PhysGrabber hand = Host.Grab(radio, radio.transform.position);
        Host.Frames(1);
        // The radio state goes out as a raised event whose single payload is an object array: view
        // ID, serial, held flag and the master's network time.
        object[] grabbed = (object[])Sent("branemex.calsaria.RadioState").Single().Data[0];
        Assert.Equal(new object[] { radio.GetComponent<PhotonView>().ViewID, 1, true, PhotonNetwork.Time }, grabbed);
        radio.GetComponent<PhysGrabObject>().playerGrabbing.Remove(hand);
        Host.Frames(1);
        // Releasing the radio raises the serial to 2.
        Assert.Equal(2, ((object[])Sent("branemex.calsaria.RadioState").Last().Data[0])[1]);

        PhotonNetwork.JoinRoom(Client, Master);
        GameObject copy = Host.Spawn("Briririx Hive Radio");
        int id = copy.GetComponent<PhotonView>().ViewID;
        AudioSource source = copy.transform.Find("Briririx Visuals").GetComponent<AudioSource>();
        byte code = BriririxPlugin.RadioEvent.EventCode;
        // The first two events must change nothing: one comes from a non-master, and the other has
        // a string where the held flag belongs.
        PhotonNetwork.DeliverEvent(code, 3, new object[] { id, 1, true, PhotonNetwork.Time });
        PhotonNetwork.DeliverEvent(code, Master, new object[] { id, 1, "held", PhotonNetwork.Time });
        Assert.False(source.isPlaying);
        // A start half a second in the past is 24000 samples at 48 kHz, so playback has to begin
        // that far into the clip, within the asserted tolerance.
        PhotonNetwork.DeliverEvent(code, Master, new object[] { id, 4, true, PhotonNetwork.Time - .5 });
        Assert.True(source.isPlaying);
        Assert.InRange(source.timeSamples, 23900, 24100);
        // Serial 3 is older than the applied 4, so this release is ignored and the radio keeps
        // playing.
        PhotonNetwork.DeliverEvent(code, Master, new object[] { id, 3, false, PhotonNetwork.Time });
        Host.Frames(12);
        Assert.True(source.isPlaying);
        // Serial 5 is newer; its release lets the sound stop within the twelve frames.
        PhotonNetwork.DeliverEvent(code, Master, new object[] { id, 5, false, PhotonNetwork.Time });
        Host.Frames(12);
        Assert.False(source.isPlaying);
        // A grab whose start is five seconds in the past is expected to leave the radio silent.
        PhotonNetwork.DeliverEvent(code, Master, new object[] { id, 6, true, PhotonNetwork.Time - 5 });
        Assert.False(source.isPlaying);
    }

    [Fact]
    public void ThePhotoReachesClientsOnceAndAFailedPrintIsDestroyedForAll()
    {
        Host.Start();
        PhotonNetwork.JoinRoom(Master, Master);
        GameObject camera = Host.Spawn("Briririx Instant Camera");
        // The grabber needs a player avatar, because the test expects a print to follow.
        Host.Grab(camera, camera.transform.position).playerAvatar = Host.Player();
        Host.Frames(1);
        Host.Break(camera, 1);
        Host.Frames(1);
        SentMessage image = Sent("InitializePhotoRPC").Single();
        // The photo's image data is buffered, so players who join later still receive it.
        Assert.True(image.Buffered);

        PhotonNetwork.JoinRoom(Client, Master);
        GameObject copy = Valuables.SpawnValuable(NetworkPrefabs.Registered["Briririx Instant Photo"], Vector3.one * 20, Quaternion.identity);
        var card = copy.GetComponent<BooPhotoCard>();
        // Image data from a non-master must leave the picture without a texture.
        PhotonNetwork.DeliverRPC(copy.GetComponent<PhotonView>(), "InitializePhotoRPC", 3, image.Data);
        Assert.Null(card.Picture.sharedMaterial.mainTexture);
        PhotonNetwork.DeliverRPC(copy.GetComponent<PhotonView>(), "InitializePhotoRPC", Master, image.Data);
        Material applied = card.Picture.sharedMaterial;
        Assert.Equal(160, applied.mainTexture.width);
        // The photo takes a 160-pixel-wide texture and a value of 600, the same price PhotoBudget
        // deducts per print.
        Assert.Equal(600, Host.Value(copy));
        PhotonNetwork.DeliverRPC(copy.GetComponent<PhotonView>(), "InitializePhotoRPC", Master, image.Data);
        // A repeated delivery keeps the same material, so the image is applied only once.
        Assert.Same(applied, card.Picture.sharedMaterial);

        PhotonNetwork.JoinRoom(Master, Master);
        // With the Rigidbody removed, this second print is expected to fail. At 30 frames per
        // second, the 180 frames are six seconds, more than the 2.5-second wait between prints.
        Object.DestroyImmediate(camera.GetComponent<Rigidbody>());
        Host.Frames(180);
        Host.Break(camera, 1);
        Host.Frames(1);
        SentMessage destroyed = Sent("Destroy").Single();
        // The failed photo must be destroyed for everyone, with no buffered message left that
        // would recreate it for a later joiner.
        Assert.DoesNotContain(PhotonNetwork.Sent, m => m.Buffered && m.ViewID == destroyed.ViewID);
        Assert.False(PhotonView.Find(destroyed.ViewID));
    }
}
