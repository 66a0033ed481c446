/*
 * Drives the plug-in on the example's round and checks its effects against worked values. A static
 * constructor loads the plug-in once and keeps its console log. Each test then calls NewRound,
 * whose scene load destroys the previous round's objects before a new round is built and run. The
 * plug-in's private statics are read through Round.Fx, and its Harmony postfixes are looked up by
 * the methods they hook. Patches and plug-in state last for the whole process, so the tests run
 * one at a time, and each one relies on that scene load to start clean.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

// Harmony's patches are process-wide and the plug-in's state is static: one load, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    private static readonly string LoadLog;
    private static readonly Vector3 ToSun = new Vector3(0f, 0.5f, 1f).normalized;

    static PluginTests()
    {
        var log = new StringWriter();
        var console = Console.Out;
        // Plugin's Awake runs inside LoadPlugin, so its log lands in this writer. The console is
        // put back straight afterwards for all later output.
        Console.SetOut(log);
        Round.LoadPlugin();
        Console.SetOut(console);
        LoadLog = log.ToString();
    }

    /// <summary>The example's round in a scene of its own, run past the one-second rescan unless told otherwise.</summary>
    private static Round NewRound(float t = 0.705f, LevelWeatherType weather = LevelWeatherType.None, string scene = "Level", float seconds = 1.5f)
    {
        SceneManager.LoadScene(scene);
        var r = Round.Build(t, weather);
        Round.Run(seconds);
        return r;
    }

    private static bool Shown(string billboard) => Round.Fx<GameObject>(billboard).activeSelf;
    /// <summary>
    /// Vectors match when they lie within 0.01 of each other. Colours match when their red, green
    /// and blue differences add up to less than 0.003; alpha is ignored.
    /// </summary>
    private static void AssertNear(Vector3 expected, Vector3 actual) => Assert.True((expected - actual).magnitude < 0.01f, $"{expected} != {actual}");
    private static void AssertColour(Color e, Color a) =>
        Assert.True(MathF.Abs(e.r - a.r) + MathF.Abs(e.g - a.g) + MathF.Abs(e.b - a.b) < 0.003f, $"{e} != {a}");

    [Fact]
    public void Load_PatchesTheThreeClassesAndLogs()
    {
        Assert.Contains("[Info   :RealisticBloomAndFlares] RealisticBloomAndFlares (v3.1.0 Live Terminal Screen)", LoadLog);
        // Assert.Single fails on none and on more than one, so each of the six hooked methods must
        // carry exactly one postfix.
        foreach (var (type, method) in new[] { (typeof(PlayerControllerB), "LateUpdate"), (typeof(StartOfRound), "Start"),
                     (typeof(RoundManager), "FinishGeneratingNewLevelClientRpc"), (typeof(FlashlightItem), "SwitchFlashlight"),
                     (typeof(DeadBodyInfo), "Start"), (typeof(Terminal), "Start") })
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(type, method)).Postfixes);
    }

    [Fact]
    public void SceneChange_DropsCachedLightsAndRescansOneSecondLater()
    {
        // One frame in, the sun still has its built intensity of 5. After four more frames, 1.25
        // seconds in all, it is 5 × 0.5625 = 2.8125.
        var r = NewRound(seconds: 0.25f);
        Assert.Equal(5f, r.Sun.intensity);
        Round.Run(1f);
        Assert.Equal(5f * 0.5625f, r.Sun.intensity, 3);
        var newSun = Round.Add<Light>("NewLevelSun", default);
        newSun.type = LightType.Directional;
        newSun.intensity = 8f;
        // Calling the hooked method directly acts as a new level. The new sun keeps 8 for three
        // frames, then is 8 × 0.5625 = 4.5 once 1.25 seconds have passed since the call.
        Object.FindObjectsOfType<RoundManager>()[0].FinishGeneratingNewLevelClientRpc();
        Round.Run(0.75f);
        Assert.Equal(8f, newSun.intensity);
        Round.Run(0.5f);
        Assert.Equal(8f * 0.5625f, newSun.intensity, 3);
    }

    [Fact]
    public void PostProcessingAndSun_FollowDuskForTheLocalPlayer()
    {
        var r = NewRound();
        var vol = Round.Fx<Volume>("vol");
        Assert.Equal((1f, 999f), (vol.weight, vol.priority));
        Assert.Equal(-0.95f, Round.Fx<Exposure>("exp").compensation.value, 3);
        Assert.Equal(0.55f, Round.Fx<IndirectLightingController>("indirect").indirectDiffuseLightingMultiplier.value, 3);
        Assert.Equal(2.8125f, r.Sun.intensity, 3);
        AssertColour(new Color(0.83f, 0.885f, 0.96f, 1f), r.Sun.color);
    }

    [Fact]
    public void Sun_GoldByDayAndScannedColourInEclipse()
    {
        // At t = 0.54 the expected 5.4 is 5 × 1.08, and the colour's red may pass 1. In an eclipse
        // the light keeps its white, the sky sun stays on and the halo is hidden.
        var r = NewRound(t: 0.54f);
        Assert.Equal(5.4f, r.Sun.intensity, 3);
        AssertColour(new Color(1.004f, 0.747f, 0.47f, 1f), r.Sun.color);
        r = NewRound(t: 0.54f, weather: LevelWeatherType.Eclipsed);
        AssertColour(Color.white, r.Sun.color);
        Assert.True(r.SkySun.enabled);
        Assert.False(Shown("sunHalo"));
    }

    [Fact]
    public void AnotherClientsPlayer_ChangesNothing()
    {
        var r = NewRound(seconds: 0f);
        // The owner flag is cleared before the first frame, so every patched Start and LateUpdate
        // sees another client's player.
        r.Player.IsOwner = false;
        Round.Run(1.5f);
        Assert.Equal(5f, r.Sun.intensity);
        Assert.True(r.SkySun.enabled);
    }

    [Fact]
    public void Menu_HasWeightZeroAndHidesTheBillboards()
    {
        NewRound();
        Assert.True(Shown("spotStreak"));
        NewRound(scene: "MainMenu", seconds: 0.25f);
        Assert.Equal(0f, Round.Fx<Volume>("vol").weight);
        Assert.DoesNotContain(new[] { "sunHalo", "sunStreak", "spotStreak" }, Shown);
    }

    [Fact]
    public void WetWeather_RaisesSmoothnessAndLengthensFog()
    {
        var r = NewRound(weather: LevelWeatherType.Rainy);
        Assert.Equal(0.54f, r.Ground.GetFloat("_Smoothness"), 3);
        Assert.Equal(66f, r.Fog.meanFreePath.value, 3);
        // The same level again: its shared fog profile is not lengthened twice.
        Object.FindObjectsOfType<RoundManager>()[0].FinishGeneratingNewLevelClientRpc();
        Round.Run(1.5f);
        Assert.Equal(66f, r.Fog.meanFreePath.value, 3);
    }

    [Fact]
    public void WetWeather_SmoothnessAndFogRules()
    {
        // No frame has run yet, so the stormy weather set on TimeOfDay is in place from the first
        // frame, while the level's own weather stays None.
        var r = NewRound(seconds: 0f);
        TimeOfDay.Instance.currentLevelWeather = LevelWeatherType.Stormy;
        // A second renderer shares the ground material, which must still end at 0.54 rather than
        // being raised twice.
        Round.Add<MeshRenderer>("SecondGround", default).sharedMaterial = r.Ground;
        var materials = new[] { ("Wall", 0.10f), ("Metal", 0.60f), ("Glass", 0.72f), ("SkyDome", 0.30f), ("FogCard", 0.30f) }.Select(m =>
        {
            var material = new Material(Shader.Find("HDRP/Lit")) { name = m.Item1 };
            material.SetFloat("_Smoothness", m.Item2);
            Round.Add<MeshRenderer>(m.Item1, default).sharedMaterial = material;
            return material;
        }).ToArray();
        r.Fog.meanFreePath.Override(10f);
        var plainProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        Round.Add<Volume>("PlainVolume", default).sharedProfile = plainProfile;
        var plainFog = plainProfile.Add<Fog>();
        // This fog is set without Override, so its override flag stays false and its 50 is left
        // alone, while the overridden 10 goes to 18.
        plainFog.meanFreePath.value = 50f;
        Round.Run(1.5f);
        Assert.Equal(0.54f, r.Ground.GetFloat("_Smoothness"), 3);
        Assert.Equal(new[] { 0.46f, 0.76f, 0.72f, 0.30f, 0.30f }, materials.Select(m => m.GetFloat("_Smoothness")));
        Assert.Equal((18f, 50f), (r.Fog.meanFreePath.value, plainFog.meanFreePath.value));
        r = NewRound(weather: LevelWeatherType.Foggy);
        Assert.Equal(0.30f, r.Ground.GetFloat("_Smoothness"));
    }

    [Fact]
    public void SunHaloAndStreak_StandTowardTheSkySun()
    {
        NewRound();
        var halo = Round.Fx<GameObject>("sunHalo").transform;
        // size = 26 × 297 / 280 ≈ 27.58 and reveal = 1 − 0.90625 = 0.09375. So the halo's red is
        // expected near 5.2 × 0.00879 ≈ 0.0457, and the streak's width near 93.77.
        float size = 26f * 297f / 280f, reveal = 1f - 0.145f / 0.16f;
        Assert.True(Shown("sunHalo"));
        AssertNear(ToSun * 297f, halo.position);
        AssertNear(ToSun, halo.forward);
        Assert.Equal(size, halo.localScale.x, 3);
        Assert.Equal(5.2f * reveal * reveal, Round.Fx<Material>("sunHaloMat").GetColor("_UnlitColor").r, 3);
        Assert.True(Shown("sunStreak"));
        Assert.Equal(size * 3.4f, Round.Fx<GameObject>("sunStreak").transform.localScale.x, 3);
    }

    [Fact]
    public void SunHalo_FollowsTheLightWithoutSkySunAndHidesIndoorsBlockedOrAfterSunset()
    {
        var r = NewRound();
        // Destroy takes effect at once, so the next frame already lacks the sky sun, and the halo
        // is expected 260 units along ToSun instead. The wall's sphere of radius 2 at 50 units
        // lies on the line to the sun, so the streak is expected to be hidden.
        Object.Destroy(r.SkySun.gameObject);
        Round.Add<Collider>("Wall", ToSun * 50f).transform.localScale = new Vector3(4f, 4f, 4f);
        Round.Run(0.25f);
        AssertNear(ToSun * 260f, Round.Fx<GameObject>("sunHalo").transform.position);
        Assert.False(Shown("sunStreak"));
        r.Player.isInsideFactory = true;
        Round.Run(0.25f);
        Assert.False(Shown("sunHalo"));
        NewRound(t: 0.75f);
        Assert.False(Shown("sunHalo"));
    }

    [Fact]
    public void SpotGlare_StandsInFrontOfTheBestShipSpotLight()
    {
        NewRound();
        var glare = Round.Fx<GameObject>("spotStreak").transform;
        // The spot is 20 units out along ToSun. The glare is expected at 19.65, just in front of
        // it, at 2.1 by 0.336 after rounding to three places.
        Assert.True(Shown("spotStreak"));
        AssertNear(ToSun * 19.65f, glare.position);
        Assert.Equal((2.1f, 0.336f), (MathF.Round(glare.localScale.x, 3), MathF.Round(glare.localScale.y, 3)));
    }

    [Fact]
    public void SpotGlare_HiddenTooNearTooFarWeakFacingAwayOrBlocked()
    {
        var r = NewRound();
        var spot = r.Spot.transform;
        // The moves run in order and each one keeps the last: 1 unit (too near), 41 (too far), 37
        // (weak), then back at 20 but facing away. Last, it faces the camera again with a crate of
        // radius 0.5 placed 10 units along the line of sight.
        foreach (var move in new Action[] {
                     () => spot.position = ToSun * 1f,
                     () => spot.position = ToSun * 41f,
                     () => spot.position = ToSun * 37f,
                     () => { spot.position = ToSun * 20f; spot.forward = ToSun; },
                     () => { spot.forward = -ToSun; Round.Add<Collider>("Crate", ToSun * 10f); } })
        {
            move();
            Round.Run(0.25f);
            Assert.False(Shown("spotStreak"));
        }
    }

    [Fact]
    public void Flashlight_SwitchMakesBulbAndGlowWarm()
    {
        var r = NewRound();
        r.Flashlight.SwitchFlashlight(true);
        AssertColour(new Color(1f, 0.94f, 0.84f, 1f), r.Flashlight.flashlightBulb.color);
        AssertColour(new Color(1f, 0.94f, 0.84f, 1f), r.Flashlight.flashlightBulbGlow.color);
    }

    [Fact]
    public void Ragdolls_FarOnesSleepNearOnesStayAwakeDestroyedOnesDropped()
    {
        // No frame has run yet, so the near body is in place when DeadBodyInfo's Start runs on the
        // first one.
        var r = NewRound(seconds: 0f);
        var near = Round.Add<DeadBodyInfo>("NearBody", new Vector3(10f, 0f, 0f));
        near.bodyParts = new[] { Round.Add<Rigidbody>("NearTorso", new Vector3(10f, 0f, 0f)) };
        Round.Run(0.25f);
        Assert.True(r.Body.bodyParts.All(p => p.IsSleeping()));
        Assert.False(near.bodyParts[0].IsSleeping());
        Object.Destroy(r.Body.gameObject);
        // There is no assertion here. Component.transform throws on a destroyed component, so this
        // frame passes only if the plug-in stops reading the destroyed DeadBodyInfo.
        Round.Run(0.25f);
    }

    [Fact]
    public void Terminal_IdleScreenSwitchedBackOnAndInUseLeftAlone()
    {
        var r = NewRound();
        var screen = r.Terminal.terminalUIScreen.gameObject;
        screen.SetActive(false);
        Round.Run(0.25f);
        // While the terminal is not in use, one frame turns the hidden screen back on. While it is
        // in use, the screen stays off.
        Assert.True(screen.activeSelf);
        r.Terminal.terminalInUse = true;
        screen.SetActive(false);
        Round.Run(0.25f);
        Assert.False(screen.activeSelf);
    }
}
