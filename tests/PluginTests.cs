/*
 * One test a job of shared/JOBS.md, then the rules the jobs rest on. Each test loads the plugin into a
 * fresh scene through the example's Start, plays it with the example's commands and reads what a player
 * would see.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FreeScale;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using ScalerCore;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit makes a new instance for each test and calls Dispose after it; the assembly attribute
/// turns off parallel runs because the stubs keep the scene, clock, input and network in statics
/// that every test shares.
/// </summary>
public class PluginTests : IDisposable
{
    const string ConfigPath = "BepInEx/config/valrilix.repo.freescale.cfg";

    // The plugin's statics back to their start values and its patches removed, as in a new game.
    static void Load(string role, string config = null)
    {
        // Plugin's static fields outlive a test in the one process: readonly ones are cast to
        // IDictionary and emptied, which throws for any readonly field of another type, and the
        // rest go to null, except LocalFactor, which starts at 1.
        foreach (var f in typeof(Plugin).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => !f.IsLiteral))
        {
            if (f.IsInitOnly) ((IDictionary)f.GetValue(null)).Clear();
            else f.SetValue(null, f.Name == "LocalFactor" ? 1f : null);
        }
        // Removes what an earlier test's plugin patched under the same id, so the new plugin's
        // patches don't stack on old ones.
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        // The stub's BaseUnityPlugin reads this file in its constructor, so it has to be written
        // before Program.Start adds the plugin; the keys land under the General section.
        if (config != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, "[General]\n" + config);
        }
        Program.Start(role);
    }

    public void Dispose() { if (File.Exists(ConfigPath)) File.Delete(ConfigPath); }

    static void Do(params string[] commands) { foreach (var c in commands) Assert.True(Program.Run(c), c); }
    static float Size(string actor) { return Program.Size(Program.Avatar(actor)); }
    static ScaleController Ctrl(string actor) { return ScaleManager.GetController(Program.Avatar(actor).gameObject); }
    /// <summary>
    /// With nothing drawn this gives the default tuple, so a null text.
    /// </summary>
    static string Label() { return GUI.Drawn.LastOrDefault().Text; }

    // The factors sent since the last call.
    static float[] Sent()
    {
        // Any event other than code 166 to the master fails the test here.
        Assert.All(PhotonNetwork.Sent, e => Assert.Equal(((byte)166, ReceiverGroup.MasterClient), (e.Code, e.Receivers)));
        var sent = PhotonNetwork.Sent.Select(e => (float)((object[])e.Content)[0]).ToArray();
        PhotonNetwork.Sent.Clear();
        return sent;
    }

    [Fact]
    public void LoadBindsTheConfigHoldingEachValueToItsRangeAndAppliesThePatches()
    {
        // With HoldKey set to X, the held C does nothing; with the step held to 50%, the second
        // notch gives 1.5 × 1.5 = 2.25, which is held to MaxScale's 2.
        Load("offline", "HoldKey = X\nMinScale = 5\nMaxScale = 2\nStepPercent = 80\nVoicePitch = false\n");
        Do("hold C", "up");
        Assert.Equal(1f, Size("0"));
        Do("hold X", "up");
        Assert.Equal(1.5f, Size("0")); // StepPercent held to 50
        Assert.Equal(0f, Program.PushPull);
        Assert.True(Ctrl("0").CurrentOptions.SuppressVoicePitch);
        // The local avatar resized with the key plays no screen effect.
        Assert.Equal(0, Ctrl("0").ScreenEffectPlays);
        Do("up");
        Assert.Equal(2f, Size("0"));
        Do("down", "down", "down");
        Assert.Equal(1f, Size("0")); // MinScale held to 1
    }

    [Fact]
    public void HoldingTheKeyAndScrollingResizesYourselfOffline()
    {
        Load("offline");
        Do("hold C", "up", "up");
        // Each notch up multiplies by 1.08, so 1.08 × 1.08 = 1.1664; the animation and footstep
        // multipliers are the factor raised to −0.415 and −0.6.
        Assert.Equal(1.1664f, Size("0"));
        var o = Ctrl("0").CurrentOptions;
        Assert.Equal(MathF.Pow(1.1664f, -0.415f), o.AnimSpeedMultiplier, 5);
        Assert.Equal(MathF.Pow(1.1664f, -0.6f), o.FootstepPitchMultiplier, 5);
        Assert.False(o.SuppressVoicePitch);
        Do("down", "down");
        // 1.1664 ÷ 1.08 ÷ 1.08 is back at 1, which leaves the avatar unscaled rather than scaled
        // at 1.
        Assert.False(Ctrl("0").IsScaled);
        Do("down");
        // 1 ÷ 1.08 = 0.92592… is kept to four decimals; a Duration of 0 means the ScalerCore stub
        // never ends the size by itself.
        Assert.Equal(0.9259f, Size("0"));
        Assert.Equal(0f, Ctrl("0").CurrentOptions.Duration);
    }

    [Fact]
    public void HostPublishesItselfAndKeepsEveryAvatarAtItsSize()
    {
        Load("host");
        Do("hold C", "up", "receive 2 0.5");
        // Both sizes are undone from outside, and the host applies them again within the 0.4 s
        // wait; its room property names actor 1.
        ScaleManager.ForceRestore(Program.Avatar("1").gameObject);
        ScaleManager.ForceRestore(Program.Avatar("2").gameObject);
        Do("wait 0.4");
        Assert.Equal(1, PhotonNetwork.CurrentRoom.CustomProperties["valrilix.freescale.host"]);
        Assert.Equal(1.08f, Size("1"));
        Assert.Equal(0.5f, Size("2"));
    }

    [Fact]
    public void HostAppliesAClientsFactorNowOrOnceItsAvatarAppears()
    {
        Load("host");
        // Actor 3 has no avatar yet, so its 0.25 waits until one is added and a frame runs.
        Do("receive 2 0.5", "receive 3 0.25");
        Assert.Equal(0.5f, Size("2"));
        Program.AddAvatar(new Player(3), false);
        Do("wait 0.4");
        Assert.Equal(0.25f, Size("3"));
    }

    [Fact]
    public void ClientSendsItsFactorToTheMaster()
    {
        Load("client");
        Do("hold C", "up", "wait 0.1");
        // The client's own size stays 1 because the stub only records the 1.08 sent to the master.
        Assert.Equal(new[] { 1.08f }, Sent());
        Assert.Equal(1f, Size("2"));
    }

    [Fact]
    public void WithoutTheModOnTheHostScrollingAsksForScalerCoresShrinkAndExpand()
    {
        Load("nomod");
        // With no room property, a notch down calls ScalerCore's manual shrink to 0.5 for 5 s and
        // a notch up its expand back to 1; neither plays a screen effect locally nor sends an
        // event.
        Do("hold C", "down");
        Assert.Equal(0.5f, Size("2"));
        Do("wait 5.5"); // the shrink ended after 5 s and was asked again
        Assert.Equal(0.5f, Size("2"));
        Assert.Equal(0, Ctrl("2").ScreenEffectPlays);
        Do("up");
        Assert.Equal(1f, Size("2"));
        Assert.Empty(PhotonNetwork.Sent);

        Load("host"); // a size held by a host that ran the mod, then a master without it
        // After master 2, the property still names actor 1, who is no longer master, so the next
        // notch is a manual expand to 1; 2.1 s later screen effects play again.
        Do("hold C", "up", "master 2", "up");
        Assert.Equal(1f, Size("1"));
        Do("wait 2.1");
        ScaleManager.ForceApply(PlayerAvatar.instance.gameObject, ScaleOptions.Growth);
        Assert.Equal(1, Ctrl("1").ScreenEffectPlays);
    }

    [Fact]
    public void PushPullReadsZeroWhileTheKeyIsHeldAndTheWheelOtherwise()
    {
        Load("offline");
        Do("up");
        Assert.Equal(1f, Program.PushPull);
        Do("hold C", "up");
        Assert.Equal(0f, Program.PushPull);
    }

    [Fact]
    public void ScreenEffectsStayOffOnTheResizedLocalAvatarAndPlayOnOthers()
    {
        Load("host");
        Do("hold C", "up", "wait 2.1", "receive 2 0.5");
        ScaleManager.ForceRestore(Program.Avatar("1").gameObject);
        Do("wait 0.4");
        Assert.Equal(1.08f, Size("1"));
        Assert.Equal(0, Ctrl("1").ScreenEffectPlays);
        Assert.Equal(1, Ctrl("2").ScreenEffectPlays);
    }

    [Fact]
    public void LabelShowsTheFactorWhileTheKeyIsHeld()
    {
        Load("offline");
        Do("up");
        Assert.Empty(GUI.Drawn);
        Do("hold C", "up");
        // The label is drawn twice: first a black shadow 2 px right and down, then white text at
        // 78% of the 1080 px height (842.4), across the full 1920 px width.
        Assert.Equal(new[] { ("x1.08", Color.black, new Rect(2f, 1080 * 0.78f + 2f, 1920f, 40f)), ("x1.08", Color.white, new Rect(0f, 1080 * 0.78f, 1920f, 40f)) },
            GUI.Drawn.Select(d => (d.Text, d.Color, d.Rect)));
    }

    [Fact]
    public void ScrollSnapsToOneAcrossItAndIgnoresANotchAtABound()
    {
        Load("client", "MinScale = 0.9\nMaxScale = 1.1\n");
        Do("hold C");
        var sent = new List<float>();
        // With the range 0.9 to 1.1: 1.08, then 1.1664 held to 1.1, a third up at the bound sends
        // nothing, 1.1 ÷ 1.08 = 1.0185, then 0.943 snaps to 1, 0.9259, 0.857 held to 0.9, a down
        // at the bound sends nothing, 0.972, and 1.0498 snaps to 1.
        foreach (var notch in "up up up down down down down down up up".Split(' '))
        {
            Do(notch, "wait 0.1");
            sent.AddRange(Sent());
        }
        Assert.Equal(new[] { 1.08f, 1.1f, 1.0185f, 1f, 0.9259f, 0.9f, 0.972f, 1f }, sent);
    }

    [Theory]
    [InlineData("dead")]
    [InlineData("pause")]
    [InlineData("menu level")]
    [InlineData("typing")]
    public void NoInputWhileDeadInAMenuLevelTypingOrInAMenu(string state)
    {
        Load("offline");
        SemiFunc.menuLevel = state == "menu level";
        SemiFunc.textInputActive = state == "typing";
        // Each state leaves the wheel to the game: nothing is resized, no label is drawn and
        // push/pull reads the notch as 1.
        if (state == "dead" || state == "pause") Do(state);
        Do("hold C", "up");
        Assert.Equal(1f, Size("0"));
        Assert.Empty(GUI.Drawn);
        Assert.Equal(1f, Program.PushPull);
    }

    [Fact]
    public void ADeadAvatarKeepsItsSizeUntilRespawnAndARestoreIsOnlyRecorded()
    {
        Load("host");
        // A factor received while dead waits for respawn, and a 1 received while dead leaves 0.7
        // in place after respawn.
        Do("receive 2 0.5", "dead 2", "receive 2 0.7", "wait 0.4");
        Assert.Equal(0.5f, Size("2"));
        Do("alive 2", "wait 0.4");
        Assert.Equal(0.7f, Size("2"));
        Do("dead 2", "receive 2 1", "alive 2", "wait 0.4");
        Assert.Equal(0.7f, Size("2"));
    }

    [Fact]
    public void HostClampsAndRoundsWithItsOwnRangeAndHoldsTheFootstepPitch()
    {
        Load("host", "MaxScale = 10\n");
        // 500 is held to MaxScale 10, and its pitch of 10^−0.6 ≈ 0.25 is raised to 0.5; 0.001 is
        // held to 0.01, whose pitch of about 15.8 is lowered to 2; 0.123456 rounds to four
        // decimals.
        Do("receive 2 500");
        Assert.Equal(10f, Size("2"));
        Assert.Equal(0.5f, Ctrl("2").CurrentOptions.FootstepPitchMultiplier);
        Do("receive 2 0.001");
        Assert.Equal(0.01f, Size("2"));
        Assert.Equal(2f, Ctrl("2").CurrentOptions.FootstepPitchMultiplier);
        Do("receive 2 0.123456");
        Assert.Equal(0.1235f, Size("2"));
    }

    [Fact]
    public void OnEventIgnoresOtherCodesShapesNaNInfinityAndEveryEventWhenNotMaster()
    {
        Load("host");
        // Rejected in turn: code 167, a double instead of a float, a bare float instead of an
        // array, and an empty array; nan and infinity parse but are not applied.
        PhotonNetwork.Deliver(167, new object[] { 0.5f }, 2);
        PhotonNetwork.Deliver(166, new object[] { 0.5 }, 2);
        PhotonNetwork.Deliver(166, 0.5f, 2);
        PhotonNetwork.Deliver(166, new object[0], 2);
        Do("receive 2 nan", "receive 2 infinity", "wait 0.4");
        Assert.False(Ctrl("2").IsScaled);
        Load("client");
        Do("receive 1 0.5", "wait 0.4");
        Assert.Equal(1f, Size("1"));
    }

    [Fact]
    public void ARoomPropertyNamingAnotherActorMeansFixedModeAndTheLabelSaysSo()
    {
        Load("client");
        // Actor 3 is neither the local player nor the master, so a notch down uses ScalerCore's
        // shrink to 0.5, the label adds (fixed) and nothing is sent.
        PhotonNetwork.CurrentRoom.CustomProperties["valrilix.freescale.host"] = 3;
        Do("hold C");
        Assert.Equal("x1.00 (fixed)", Label());
        Do("down", "wait 0.1");
        Assert.Equal("x0.50 (fixed)", Label());
        Assert.Equal(0.5f, Size("2"));
        Assert.Empty(PhotonNetwork.Sent);
    }

    [Fact]
    public void FixedModeTakesOneRequestPerCooldown()
    {
        Load("nomod");
        // The up right after the down is dropped by the cooldown; one sent 0.35 s later goes
        // through.
        Do("hold C", "down", "up");
        Assert.Equal(0.5f, Size("2"));
        Do("wait 0.35", "up");
        Assert.Equal(1f, Size("2"));
    }

    [Fact]
    public void FixedModeExpandsAgainWhileScaledThenStopsOnceNormal()
    {
        Load("nomod");
        // After the expand, a Growth from outside is undone within 1.6 s; once the avatar has
        // stayed normal, a later Growth is left at 2.
        Do("hold C", "down", "wait 0.4", "up");
        var avatar = Program.Avatar("2").gameObject;
        ScaleManager.ForceApply(avatar, ScaleOptions.Growth);
        Do("wait 1.6");
        Assert.Equal(1f, Size("2"));
        Do("wait 1.6");
        ScaleManager.ForceApply(avatar, ScaleOptions.Growth);
        Do("wait 2");
        Assert.Equal(2f, Size("2"));
    }

    [Fact]
    public void ClientCoalescesScrollingAndResendsOnlyAFactorOtherThanOne()
    {
        Load("client");
        // Three notches, one frame each, go out as one 1.2597 (1.08³ rounded), sent again after
        // 3.1 s; three downs pass 1.1664 and 1.08 to reach 1, and 1 is not resent during the 3.2 s
        // wait.
        Do("hold C", "up", "up", "up");
        Assert.Equal(new[] { 1.2597f }, Sent());
        Do("wait 3.1");
        Assert.Equal(new[] { 1.2597f }, Sent());
        Do("down", "down", "down", "wait 3.2");
        Assert.Equal(new[] { 1.1664f, 1f }, Sent());
    }

    [Fact]
    public void ScreenEffectsStayOffForTwoSecondsAfterAChange()
    {
        Load("offline");
        // Up then down returns to 1 but still counts as a change, so a Growth 1.9 s later plays no
        // effect and a restore at 2.1 s plays one.
        Do("hold C", "up", "down", "wait 1.9");
        var avatar = PlayerAvatar.instance.gameObject;
        ScaleManager.ForceApply(avatar, ScaleOptions.Growth);
        Assert.Equal(0, Ctrl("0").ScreenEffectPlays);
        Do("wait 0.2");
        ScaleManager.ForceRestore(avatar);
        Assert.Equal(1, Ctrl("0").ScreenEffectPlays);
    }
}
