// The start: plays BepInEx's loader and the game, on the stand-ins in stubs/.
// Usage: dotnet run --project example -- <time of day 0..1> <weather>, e.g. 0.705 Rainy
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using RealisticBloomAndFlares;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>A round as the game would build it, with the parts the plug-in acts on.</summary>
public class Round
{
    /// <summary>
    /// Filled by Build and kept so that Program and the tests can read the round's parts before and
    /// after the plug-in's frames.
    /// </summary>
    public PlayerControllerB Player;
    public Light Sun, Spot;
    public Renderer SkySun;
    public Material Ground;
    public Fog Fog;
    public FlashlightItem Flashlight;
    public DeadBodyInfo Body;
    public Terminal Terminal;

    /// <summary>As BepInEx's loader: Plugin goes on a kept object of its own, and its Awake patches.</summary>
    public static void LoadPlugin()
    {
        // The object is marked kept before the plug-in is added, so SceneManager.LoadScene never
        // destroys it. AddComponent sends Plugin its Awake at once, so the patches are in place
        // before any round is built.
        var go = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(go);
        go.AddComponent<Plugin>();
    }

    /// <summary>
    /// Each part gets its own GameObject, which is registered in GameObject.All so that
    /// FindObjectsOfType finds it. The position is set before AddComponent, so T's Awake already
    /// sees it. Passing default puts the object at the origin.
    /// </summary>
    public static T Add<T>(string name, Vector3 position) where T : Component, new()
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go.AddComponent<T>();
    }

    /// <summary>
    /// The local player stands at the origin looking at the sun; the sky's sun is 300 units off,
    /// a ship spot light 20 units off faces the camera, and a dead body lies 60 units away.
    /// </summary>
    public static Round Build(float timeOfDay, LevelWeatherType weather)
    {
        var r = new Round();
        // The level's weather is set before StartOfRound takes the level. The Awake that Add sends
        // to StartOfRound and TimeOfDay points their Instance statics at this round's objects.
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.currentWeather = weather;
        Add<StartOfRound>("StartOfRound", default).currentLevel = level;
        Add<TimeOfDay>("TimeOfDay", default).normalizedTimeOfDay = timeOfDay;
        Add<RoundManager>("RoundManager", default);
        // Normalised, toSun is about (0, 0.447, 0.894), so the sun stands about 26.6 degrees above
        // the horizon, straight ahead of the camera.
        Vector3 toSun = new Vector3(0f, 0.5f, 1f).normalized;
        r.Sun = Add<Light>("Directional Light", default);
        r.Sun.type = LightType.Directional;
        r.Sun.intensity = 5f;
        r.Sun.transform.forward = -toSun;
        r.SkySun = Add<MeshRenderer>("SkySun", toSun * 300f);
        r.Spot = Add<Light>("ShipSpotLight", toSun * 20f);
        r.Spot.type = LightType.Spot;
        r.Spot.range = 30f;
        r.Spot.intensity = 100f;
        r.Spot.transform.forward = -toSun;
        var volume = Add<Volume>("LevelVolume", default);
        volume.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
        r.Fog = volume.sharedProfile.Add<Fog>();
        r.Fog.meanFreePath.Override(50f);
        r.Ground = new Material(Shader.Find("HDRP/Lit")) { name = "Ground" };
        r.Ground.SetFloat("_Smoothness", 0.30f);
        // Build adds no Collider anywhere, so in this round Physics line checks hit only colliders
        // added later.
        Add<MeshRenderer>("Ground", default).sharedMaterial = r.Ground;
        r.Player = Add<PlayerControllerB>("Player", default);
        // The player is owned by this client. A test sets this to false to check that another
        // client's player changes nothing.
        r.Player.IsOwner = true;
        r.Player.gameplayCamera = Add<Camera>("Camera", default);
        r.Player.gameplayCamera.transform.forward = toSun;
        r.Flashlight = Add<FlashlightItem>("Flashlight", default);
        r.Flashlight.flashlightBulb = Add<Light>("Bulb", default);
        r.Flashlight.flashlightBulbGlow = Add<Light>("BulbGlow", default);
        r.Body = Add<DeadBodyInfo>("DeadBody", new Vector3(60f, 0f, 0f));
        r.Body.bodyParts = new[] { Add<Rigidbody>("Torso", new Vector3(60f, 0f, 0f)), Add<Rigidbody>("Head", new Vector3(60f, 0.5f, 0f)) };
        r.Terminal = Add<Terminal>("Terminal", new Vector3(5f, 0f, 0f));
        r.Terminal.terminalUIScreen = Add<Canvas>("TerminalScreen", new Vector3(5f, 0f, 0f));
        return r;
    }

    /// <summary>Runs frames of a quarter second for the given time.</summary>
    public static void Run(float seconds)
    {
        // Frames start at s = 0, so 1.5 gives six frames, 0.25 gives one and 0 gives none. Steps
        // of 0.25 add up exactly in float, so the count doesn't drift.
        for (float s = 0f; s < seconds; s += 0.25f) EngineLoop.RunFrame(0.25f);
    }

    /// <summary>Reads the plug-in's own static state, which it keeps private.</summary>
    public static T Fx<T>(string field) =>
        (T)typeof(AtmosphereAndFX).GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
}

public static class Program
{
    /// <summary>
    /// Fx fails on a field name the plug-in lacks, because GetField then returns null.
    /// </summary>
    private static string Shown(string billboard)
    {
        var go = Round.Fx<GameObject>(billboard);
        return go.activeSelf ? $"shown, {go.transform.localScale.x:0.00} x {go.transform.localScale.y:0.00}" : "hidden";
    }

    public static void Main(string[] args)
    {
        // Invariant culture lets 0.705 parse under any locale. Enum.Parse needs a weather name
        // such as Rainy, and a missing argument ends the run with an exception.
        float t = float.Parse(args[0], CultureInfo.InvariantCulture);
        var weather = Enum.Parse<LevelWeatherType>(args[1]);
        // The plug-in is loaded before Build, so the patched Start methods run with their
        // postfixes on the first frame.
        Round.LoadPlugin();
        var r = Round.Build(t, weather);
        // These are read before any frame so the lines below can print before and after.
        float smoothness = r.Ground.GetFloat("_Smoothness"), fog = r.Fog.meanFreePath.value;
        // 1.5 seconds runs past the plug-in's one-second rescan.
        Round.Run(1.5f);
        r.Flashlight.SwitchFlashlight(true);
        var indirect = Round.Fx<IndirectLightingController>("indirect");
        Console.WriteLine($"post-processing: weight {Round.Fx<Volume>("vol").weight}, exposure compensation {Round.Fx<Exposure>("exp").compensation.value:0.00}, " +
                          $"indirect diffuse x{indirect.indirectDiffuseLightingMultiplier.value:0.00}, reflections x{indirect.reflectionLightingMultiplier.value:0.00}");
        Console.WriteLine($"sun light: intensity {r.Sun.intensity:0.000} (scanned 5), colour {r.Sun.color}");
        Console.WriteLine($"sun halo: {Shown("sunHalo")}; sun streak: {Shown("sunStreak")}; spot glare: {Shown("spotStreak")}");
        Console.WriteLine($"smoothness {smoothness:0.00} -> {r.Ground.GetFloat("_Smoothness"):0.00}; fog meanFreePath {fog:0} -> {r.Fog.meanFreePath.value:0}");
        Console.WriteLine($"flashlight bulb colour {r.Flashlight.flashlightBulb.color}");
        Console.WriteLine($"ragdoll 60 units away: parts asleep {r.Body.bodyParts.All(p => p.IsSleeping())}");
        r.Terminal.terminalUIScreen.gameObject.SetActive(false);
        Round.Run(0.25f);
        Console.WriteLine($"terminal screen after the player left it: {(r.Terminal.terminalUIScreen.gameObject.activeSelf ? "on" : "off")}");
        // This destroys every object of the round except the kept plug-in object. A fresh round is
        // built so that the patched player LateUpdate has something to run on in the menu scene.
        SceneManager.LoadScene("MainMenu");
        Round.Build(t, weather);
        Round.Run(0.25f);
        Console.WriteLine($"in MainMenu: weight {Round.Fx<Volume>("vol").weight}, sun halo {Shown("sunHalo")}");
    }
}
