/*
 * Adds a global post-processing volume, glare billboards for the sun and strong spotlights, and
 * time-of-day lighting, all driven each frame from the local player's LateUpdate postfix.
 * OnLateUpdate builds the shared volume and billboards lazily through SetupOnce. About a second
 * after a round starts or a level finishes generating, it runs ScanSceneOnce to pick the brightest
 * directional light, the strong spotlights and a sun renderer, and to adjust material smoothness
 * and fog. From then on, dusk, sunset and golden-hour factors from the normalized time of day
 * drive exposure, indirect lighting, the directional light and billboard placement.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

namespace RealisticBloomAndFlares
{
/// <summary>
/// Static-only Harmony patch holder; every field is shared across players and scenes, and only the
/// per-level parts are cleared by OnSceneChanged.
/// </summary>
public class AtmosphereAndFX
{
    /// <summary>
    /// Created once by SetupOnce and kept across scene loads; exp and indirect live in vol's
    /// profile and are overridden every frame.
    /// </summary>
    private static Volume vol;
    private static Exposure exp;
    private static IndirectLightingController indirect;
    /// <summary>
    /// Each quad and its material come from CreateBillboard; the materials are recoloured every
    /// frame, while the quads are moved and toggled.
    /// </summary>
    private static GameObject sunHalo;     private static Material sunHaloMat;
    private static GameObject sunStreak;   private static Material sunStreakMat;
    private static GameObject spotStreak;  private static Material spotStreakMat;
    /// <summary>
    /// First renderer whose object name contains "sun", found during the scan; hidden unless
    /// eclipsed, with the halo drawn in its place.
    /// </summary>
    private static Renderer skySun;
    private static Light mainDirLight;
    /// <summary>
    /// Spot lights bright and long enough to count as glare sources, refilled on each scan.
    /// </summary>
    private static readonly List<Light> ShipSpotLights = new List<Light>();
    /// <summary>
    /// Captured at scan time so per-frame scaling starts from the light's own values instead of
    /// compounding on last frame's result.
    /// </summary>
    private static float origDirIntensity = 1f;
    private static Color origDirColor = Color.white;

    /// <summary>
    /// The scan runs once per level, no earlier than nextScanTime.
    /// </summary>
    private static bool sceneScanned;
    private static float nextScanTime;
    // Shared materials and profiles outlive a level, so edits to them are tracked not to compound.
    private static readonly Dictionary<Material, float> OrigSmoothness = new Dictionary<Material, float>();
    /// <summary>
    /// Keyed by the fog component itself, so each profile's fog is lengthened at most once for the
    /// life of the process.
    /// </summary>
    private static readonly HashSet<Fog> LengthenedFogs = new HashSet<Fog>();

    /// <summary>
    /// Runs after the round starts and after a level finishes generating, dropping references to
    /// the previous scene's lights and delaying the next scan by one second.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    [HarmonyPostfix]
    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    private static void OnSceneChanged()
    {
        skySun = null; mainDirLight = null; ShipSpotLights.Clear();
        sceneScanned = false;
        nextScanTime = Time.time + 1f;
    }

    /// <summary>
    /// Builds a hidden, persistent, collider-less quad with a procedurally drawn glow texture,
    /// either a radial halo or a flat horizontal streak, and returns it together with its
    /// transparent unlit material.
    /// </summary>
    private static GameObject CreateBillboard(string name, int w, int h, bool horizontalStreak, Color hdrColor, int queue, out Material outMat)
    {
        GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        Object.DontDestroyOnLoad(go);
        Object.Destroy(go.GetComponent<Collider>());
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        // Centre in pixel coordinates, so nx and ny run from 0 at the middle to 1 at the edges.
        float cx = (w - 1) * 0.5f, cy = (h - 1) * 0.5f;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                float nx = Mathf.Abs(x - cx) / cx, ny = Mathf.Abs(y - cy) / cy;
                float a;
                if (horizontalStreak)
                {
                    // Streak falloff: the centre gives 0.65, and alpha drops steeply toward the
                    // edges, faster vertically than horizontally.
                    if (nx >= 0.96f || ny >= 0.92f) a = 0f;
                    else a = Mathf.Pow(1f - nx, 3.2f) * Mathf.Pow(1f - ny, 4.5f) * 0.65f;
                }
                else
                {
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // Pixels past radius 0.96 are fully clear, which keeps the glow from reaching
                    // the quad's square border.
                    if (r >= 0.96f) a = 0f;
                    else
                    {
                        float n01 = r / 0.96f;
                        float body = Mathf.Pow(1f - n01, 4.5f) * 0.78f;
                        // At the centre, body 0.78 plus core 1 clamps to 1; at n01 0.5, the core
                        // is 0 and body is about 0.034, giving a bright hard core inside a soft
                        // tail.
                        float core = Mathf.Clamp01((0.34f - n01) * 8f);
                        a = Mathf.Clamp01(body + core);
                    }
                }
                // Colour equals alpha, so the texture's brightness and coverage fall off together.
                tex.SetPixel(x, y, a <= 0.001f ? Color.clear : new Color(a, a, a, a));
            }
        tex.Apply();
        outMat = new Material(Shader.Find("HDRP/Unlit"));
        outMat.SetTexture("_UnlitColorMap", tex);
        outMat.SetColor("_UnlitColor", hdrColor);
        // Transparent surface, so the texture's alpha masks the quad; ValidateMaterial then
        // applies the HDRP keywords these property values need.
        outMat.SetFloat("_SurfaceType", 1f);
        outMat.SetFloat("_BlendMode", 1f);
        HDMaterial.ValidateMaterial(outMat);
        // Queues 3100 to 3102 draw the halo, sun streak and spot streak in that order.
        outMat.renderQueue = queue;
        var mr = go.GetComponent<MeshRenderer>();
        mr.sharedMaterial = outMat;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// Called every frame, but each part is built only when its reference is null, so destroyed
    /// objects are recreated.
    /// </summary>
    private static void SetupOnce()
    {
        if (vol == null)
        {
            var go = new GameObject("Bradano_PostFX");
            Object.DontDestroyOnLoad(go);
            vol = go.AddComponent<Volume>();
            vol.isGlobal = true;
            // Global with a high priority, so these overrides win over level volumes wherever it
            // has weight.
            vol.priority = 999f;

            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            vol.sharedProfile = profile;

            var bloom = profile.Add<Bloom>(true);
            // Only pixels above about 1.28 bloom, which the HDR billboard colours easily exceed.
            bloom.threshold.Override(1.28f);
            bloom.intensity.Override(0.26f);
            bloom.scatter.Override(0.62f);
            bloom.tint.Override(new Color(1f, 0.96f, 0.9f, 1f));
            bloom.highQualityFiltering = true;

            exp = profile.Add<Exposure>(true);
            exp.mode.Override(ExposureMode.Automatic);
            exp.limitMin.Override(0.35f);
            exp.limitMax.Override(2.15f);
            exp.adaptationMode.Override(AdaptationMode.Progressive);
            // Adapts faster going from dark to light than the reverse, and exposure stays within
            // 0.35 to 2.15.
            exp.adaptationSpeedDarkToLight.Override(1.65f);
            exp.adaptationSpeedLightToDark.Override(0.65f);

            indirect = profile.Add<IndirectLightingController>(true);
        }

        if (sunHalo == null) sunHalo = CreateBillboard("Bradano_SunHalo", 128, 128, false, new Color(5.2f, 4.1f, 2.0f, 1f), 3100, out sunHaloMat);
        if (sunStreak == null) sunStreak = CreateBillboard("Bradano_SunGlareStreak", 64, 16, true, new Color(2.4f, 1.9f, 1.1f, 1f), 3101, out sunStreakMat);
        if (spotStreak == null) spotStreak = CreateBillboard("Bradano_SpotGlareStreak", 64, 16, true, new Color(2.2f, 2.3f, 2.6f, 1f), 3102, out spotStreakMat);
    }

    /// <summary>
    /// Whenever a flashlight is switched, its bulb and glow lights are tinted warm white.
    /// </summary>
    [HarmonyPatch(typeof(FlashlightItem), "SwitchFlashlight")]
    [HarmonyPostfix]
    private static void OnFlashlightSwitch(FlashlightItem __instance)
    {
        if (__instance == null) return;
        Color warm = new Color(1f, 0.94f, 0.84f, 1f);
        if (__instance.flashlightBulb != null) __instance.flashlightBulb.color = warm;
        if (__instance.flashlightBulbGlow != null) __instance.flashlightBulbGlow.color = warm;
    }

    /// <summary>
    /// Prefers the live weather from TimeOfDay and falls back to the current level's weather when
    /// that is None or TimeOfDay is missing; rain, storms and floods count as wet.
    /// </summary>
    private static bool IsWetWeather()
    {
        LevelWeatherType w = TimeOfDay.Instance != null ? TimeOfDay.Instance.currentLevelWeather : LevelWeatherType.None;
        if (w == LevelWeatherType.None && StartOfRound.Instance?.currentLevel != null) w = StartOfRound.Instance.currentLevel.currentWeather;
        return w == LevelWeatherType.Rainy || w == LevelWeatherType.Stormy || w == LevelWeatherType.Flooded;
    }

    /// <summary>
    /// Gathers lights and the sun renderer, then reapplies wet-weather smoothness and fog changes
    /// for the level now loaded.
    /// </summary>
    private static void ScanSceneOnce()
    {
        if (sceneScanned) return;
        sceneScanned = true;
        float best = 0f;
        ShipSpotLights.Clear();
        foreach (var l in Object.FindObjectsOfType<Light>())
        {
            if (l == null) continue;
            // Keeps the most intense directional light; a light at intensity 0 is never chosen
            // because best starts at 0.
            if (l.type == LightType.Directional && l.intensity > best)
            {
                best = l.intensity;
                mainDirLight = l;
                origDirIntensity = l.intensity;
                origDirColor = l.color;
            }
            else if (l.type == LightType.Spot && l.range >= 18f && l.intensity >= 80f)
            {
                ShipSpotLights.Add(l);
            }
        }

        bool wetWeather = IsWetWeather();
        // Each scan starts from the materials' own smoothness, so dry days undo a wet one.
        foreach (var kv in OrigSmoothness) if (kv.Key != null) kv.Key.SetFloat("_Smoothness", kv.Value);
        // Created only on wet days, since the loop below skips materials before using it
        // otherwise; it lets each shared material be changed once per scan.
        HashSet<int> seenMaterials = wetWeather ? new HashSet<int>() : null;
        foreach (var r in Object.FindObjectsOfType<Renderer>())
        {
            if (r == null || r.gameObject == sunHalo || r.gameObject == sunStreak || r.gameObject == spotStreak) continue;
            if (skySun == null && r.gameObject.name.ToLower().Contains("sun")) skySun = r;
            if (!wetWeather || r.sharedMaterials == null) continue;
            foreach (var m in r.sharedMaterials)
            {
                // A material shared by many renderers is raised once, not once per renderer.
                if (m == null || !seenMaterials.Add(m.GetInstanceID())) continue;
                if (!m.HasProperty("_Smoothness")) continue;
                string materialName = m.name.ToLower();
                if (materialName.Contains("sky") || materialName.Contains("fog")) continue;

                float current = m.GetFloat("_Smoothness");
                // Worked values: 0.30 becomes 0.54, 0.10 is clamped up to 0.46, and 0.60 is capped
                // at 0.76. Values at 0.72 or above stay unchanged.
                if (current >= 0.72f) continue;

                // Stored before the change so the restore loop at the start of the next scan can
                // put it back.
                OrigSmoothness[m] = current;
                m.SetFloat("_Smoothness", Mathf.Clamp(current + 0.24f, 0.46f, 0.76f));
            }
        }

        foreach (var volume in Object.FindObjectsOfType<Volume>())
        {
            var profile = volume != null && volume != vol ? (volume.sharedProfile ?? volume.profile) : null;
            // Fog is only lengthened where the level overrides it, once per profile, e.g. 50
            // becomes 66, and 10 is raised to the floor of 18.
            if (profile != null && profile.TryGet(out Fog fog) && fog.active && fog.meanFreePath.overrideState && LengthenedFogs.Add(fog))
                fog.meanFreePath.value = Mathf.Max(fog.meanFreePath.value * 1.32f, 18f);
        }
    }

    /// <summary>
    /// Only the owning player's controller drives the effects, so each client applies them once for
    /// its own view.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "LateUpdate")]
    [HarmonyPostfix]
    private static void OnLateUpdate(PlayerControllerB __instance)
    {
        if (!__instance.IsOwner) return;
        SetupOnce();

        string sceneName = SceneManager.GetActiveScene().name;
        bool inGame = StartOfRound.Instance != null && !sceneName.Contains("Init") && !sceneName.Contains("MainMenu");
        // Outside a round, in the init or main menu scenes, the volume's weight is 0 and the
        // billboards are hidden.
        vol.weight = inGame ? 1f : 0f;

        if (!inGame) { sunHalo.SetActive(false); sunStreak.SetActive(false); spotStreak.SetActive(false); return; }
        if (!sceneScanned && Time.time >= nextScanTime) ScanSceneOnce();

        float t = TimeOfDay.Instance != null ? TimeOfDay.Instance.normalizedTimeOfDay : 0f;
        bool outdoor = !__instance.isInsideFactory && !__instance.isInHangarShipRoom
                       && !StartOfRound.Instance.inShipPhase && !__instance.isPlayerDead;

        // Both ramp from 0 at t 0.58 to 1 at 0.83; duskK is also zero indoors. At t 0.705 both are
        // 0.5.
        float duskK = outdoor && t > 0.58f ? Mathf.Clamp01((t - 0.58f) / 0.25f) : 0f;
        float setK = t > 0.58f ? Mathf.Clamp01((t - 0.58f) / 0.25f) : 0f;
        // Fades the sun from 1 at t 0.56 to 0 at 0.72; at t 0.64 it is 0.5, which the squared
        // visibility below turns into 0.25.
        float directReveal = t > 0.56f ? 1f - Mathf.Clamp01((t - 0.56f) / 0.16f) : 1f;
        float wetSkyBrightness = outdoor && IsWetWeather() ? 1.28f : 1f;
        // A sine bump over t 0.43 to 0.65, peaking at 1 at t 0.54.
        float goldWindow = t > 0.43f && t < 0.65f
            ? Mathf.Sin(Mathf.Clamp01((t - 0.43f) / 0.22f) * Mathf.PI)
            : 0f;
        bool isEclipsed =
            (TimeOfDay.Instance != null && TimeOfDay.Instance.currentLevelWeather == LevelWeatherType.Eclipsed) ||
            (StartOfRound.Instance.currentLevel != null && StartOfRound.Instance.currentLevel.currentWeather == LevelWeatherType.Eclipsed);

        // At duskK 0.5 outdoors, compensation is -0.95 and diffuse multiplier 0.55; indoors, every
        // value is neutral.
        exp.compensation.Override(outdoor ? Mathf.Lerp(0.12f, -2.02f, duskK) : 0f);
        indirect.indirectDiffuseLightingMultiplier.Override(outdoor ? Mathf.Lerp(1.04f, 0.06f, duskK) : 1f);
        indirect.reflectionLightingMultiplier.Override(outdoor ? Mathf.Lerp(1.04f * wetSkyBrightness, 0.14f * wetSkyBrightness, duskK) : 1f);

        if (mainDirLight != null)
        {
            // At duskK 0.5, the light runs at 0.5625 of its scanned intensity.
            mainDirLight.intensity = origDirIntensity * Mathf.Lerp(1.08f, 0.045f, duskK);
            if (isEclipsed) mainDirLight.color = origDirColor;
            else
            {
                Color day = origDirColor * new Color(1.04f, 0.99f, 0.92f, 1f);
                Color gold = new Color(1f, 0.72f, 0.42f, 1f);
                Color shadow = new Color(0.62f, 0.78f, 1f, 1f);
                // Shifts the daylight tint toward blue as the sun sets, then pulls it up to 90%
                // toward gold during the golden-hour window.
                mainDirLight.color = Color.Lerp(Color.Lerp(day, shadow, setK), gold, goldWindow * 0.9f);
            }
        }

        if (sunHaloMat != null)
        {
            Color haloBase = Color.Lerp(new Color(5.2f, 4.1f, 2.0f, 1f), new Color(6.4f, 3.5f, 1.2f, 1f), goldWindow);
            Color streakBase = Color.Lerp(new Color(2.4f, 1.9f, 1.1f, 1f), new Color(3.2f, 1.7f, 0.7f, 1f), goldWindow);
            float visibility = directReveal * directReveal;
            sunHaloMat.SetColor("_UnlitColor", haloBase * visibility);
            sunStreakMat.SetColor("_UnlitColor", streakBase * visibility);
        }

        // Needs the sun not yet faded out, a camera, and either a sun renderer or a directional
        // light to aim at.
        bool showSunHalo = !isEclipsed && !__instance.isInsideFactory && directReveal > 0.005f
                           && __instance.gameplayCamera != null && (skySun != null || mainDirLight != null);
        if (skySun != null) skySun.enabled = isEclipsed;
        sunHalo.SetActive(showSunHalo);
        if (showSunHalo)
        {
            Transform cam = __instance.gameplayCamera.transform;
            Vector3 camPos = cam.position;
            // Uses the sun renderer's position when one was found, otherwise the direction
            // opposite the light's forward.
            Vector3 dirToSun = skySun != null
                ? (skySun.transform.position - camPos).normalized
                : (-mainDirLight.transform.forward).normalized;

            // A sun 500 units away gives 497, clamped to 380, making haloSize about 35.3; without
            // a sun renderer, a fixed 260.
            float dist = skySun != null
                ? Mathf.Clamp((skySun.transform.position - camPos).magnitude - 3f, 120f, 380f)
                : 260f;
            Vector3 haloPos = camPos + dirToSun * dist;
            sunHalo.transform.position = haloPos;
            sunHalo.transform.LookAt(camPos);
            // A Unity quad's visible face points along its -Z, so after LookAt it is turned around
            // to face the camera.
            sunHalo.transform.Rotate(0f, 180f, 0f);
            float haloSize = 26f * (dist / 280f);
            sunHalo.transform.localScale = new Vector3(haloSize, haloSize, 1f);

            float alignment = Vector3.Dot(cam.forward, dirToSun);
            // The streak needs the camera within about 57 degrees of the sun and no collider on
            // the mask within 140 units along the sun direction.
            bool streakVisible = alignment > 0.55f
                              && !Physics.Raycast(camPos, dirToSun, 140f, StartOfRound.Instance.collidersAndRoomMaskAndDefault);
            sunStreak.SetActive(streakVisible);
            if (streakVisible)
            {
                // Alignment 0.55 gives 0 and straight-on gives 1; at 0.775, the streak is half
                // size.
                float strength = Mathf.Clamp01((alignment - 0.55f) / 0.45f);
                // Placed 1.5 units in front of the halo with the same rotation, so it overlays the
                // halo facing the camera.
                sunStreak.transform.SetPositionAndRotation(haloPos - dirToSun * 1.5f, sunHalo.transform.rotation);
                sunStreak.transform.localScale = new Vector3(haloSize * 3.4f * strength, haloSize * 0.42f * strength, 1f);
            }
        }
        else sunStreak.SetActive(false);

        bool showSpotGlare = false;
        if (__instance.gameplayCamera != null && !__instance.isInsideFactory && ShipSpotLights.Count > 0)
        {
            Transform cam = __instance.gameplayCamera.transform;
            Vector3 camPos = cam.position;
            Light best = null; float bestScore = 0f;
            // Picks the single best-facing visible spotlight between 1.5 and 40 units away.
            for (int i = 0; i < ShipSpotLights.Count; i++)
            {
                Light l = ShipSpotLights[i];
                if (l == null || !l.enabled || !l.gameObject.activeInHierarchy) continue;
                Vector3 toL = l.transform.position - camPos;
                float dsq = toL.sqrMagnitude;
                if (dsq > 40f * 40f || dsq < 1.5f * 1.5f) continue;
                float d = Mathf.Sqrt(dsq);
                Vector3 toLDir = toL / d;
                float viewDot = Vector3.Dot(cam.forward, toLDir);
                float facingDot = Vector3.Dot(l.transform.forward, -toLDir);
                if (viewDot > 0.78f && facingDot > 0.45f)
                {
                    // viewDot 0.9, facingDot 0.8 at 20 units scores 0.72 times 0.5, which is 0.36.
                    float score = viewDot * facingDot * (1f - d / 40f);
                    if (score > bestScore &&
                        !Physics.Linecast(camPos, l.transform.position - toLDir * 0.6f,
                                          StartOfRound.Instance.collidersAndRoomMaskAndDefault))
                    { bestScore = score; best = l; }
                }
            }
            if (best != null && bestScore > 0.08f)
            {
                showSpotGlare = true;
                spotStreak.SetActive(true);
                spotStreak.transform.position = best.transform.position - (best.transform.position - camPos).normalized * 0.35f;
                spotStreak.transform.LookAt(camPos);
                spotStreak.transform.Rotate(0f, 180f, 0f);
                // A score of 0.36 gives width 1.512 and height about 0.24; scores below 0.08 show
                // nothing.
                float w = Mathf.Clamp(bestScore * 4.2f, 0.6f, 2.8f);
                spotStreak.transform.localScale = new Vector3(w, w * 0.16f, 1f);
            }
        }
        if (!showSpotGlare) spotStreak.SetActive(false);

        // Reached only in game, after the effects above, so these updates share the owning
        // player's frame.
        RagdollManager.Tick(__instance);
        TerminalLiveScreen.Tick();
    }
}
}
