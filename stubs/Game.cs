// Stand-ins for the game's own classes that the plug-in names, and for Netcode's NetworkBehaviour:
// plain data, plus the methods that the patches hook, kept from inlining so Harmony can patch them.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Netcode
{
/// <summary>
/// IsOwner is a plain settable field here; in Netcode for GameObjects it is a read-only property
/// taken from the NetworkObject's ownership.
/// </summary>
public class NetworkBehaviour : MonoBehaviour { public bool IsOwner; }
}

namespace GameNetcodeStuff
{
public class PlayerControllerB : Unity.Netcode.NetworkBehaviour
{
    public bool isInsideFactory, isInHangarShipRoom, isPlayerDead;
    public Camera gameplayCamera;
    [MethodImpl(MethodImplOptions.NoInlining)] private void LateUpdate() { }
}
}

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class SelectableLevel : ScriptableObject { public LevelWeatherType currentWeather = LevelWeatherType.None; }

public class StartOfRound : Unity.Netcode.NetworkBehaviour
{
    public static StartOfRound Instance;
    public SelectableLevel currentLevel;
    public bool inShipPhase;
    public int collidersAndRoomMaskAndDefault;
    private void Awake() => Instance = this;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
}

public class RoundManager : Unity.Netcode.NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public void FinishGeneratingNewLevelClientRpc() { }
}

public class TimeOfDay : Unity.Netcode.NetworkBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay;
    public LevelWeatherType currentLevelWeather = LevelWeatherType.None;
    private void Awake() => Instance = this;
}

public class FlashlightItem : Unity.Netcode.NetworkBehaviour
{
    public Light flashlightBulb, flashlightBulbGlow;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchFlashlight(bool on)
    {
        if (flashlightBulb != null) flashlightBulb.enabled = on;
        if (flashlightBulbGlow != null) flashlightBulbGlow.enabled = on;
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts = new Rigidbody[0];
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
}

public class Terminal : Unity.Netcode.NetworkBehaviour
{
    public Canvas terminalUIScreen;
    public bool terminalInUse;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Start() { }
}
