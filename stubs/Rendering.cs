// Stand-in for Unity's render pipeline (UnityEngine.Rendering and HDRP): volumes, their profiles
// and parameters as plain data. Nothing is rendered here.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
public enum ShadowCastingMode { Off, On }

public class VolumeParameter<T>
{
    public T value;
    public bool overrideState;
    public void Override(T x) { overrideState = true; value = x; }
}

public class VolumeComponent : ScriptableObject { public bool active = true; }

public class VolumeProfile : ScriptableObject
{
    private readonly List<VolumeComponent> components = new();
    /// <summary>
    /// The overrides argument and duplicates both go unchecked here. Unity's VolumeProfile.Add sets
    /// every parameter's override flag when overrides is true, and throws if the profile already
    /// holds that type.
    /// </summary>
    public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
    {
        var c = new T();
        components.Add(c);
        return c;
    }
    public bool TryGet<T>(out T component) where T : VolumeComponent
    {
        component = components.OfType<T>().FirstOrDefault();
        return component != null;
    }
}

public class Volume : MonoBehaviour
{
    public bool isGlobal;
    public float priority, weight = 1f;
    public VolumeProfile sharedProfile, profile;
}
}

namespace UnityEngine.Rendering.HighDefinition
{
public enum ExposureMode { Fixed, Automatic }
public enum AdaptationMode { Fixed, Progressive }

public class Bloom : VolumeComponent
{
    public VolumeParameter<float> threshold = new(), intensity = new(), scatter = new();
    public VolumeParameter<Color> tint = new();
    public bool highQualityFiltering;
}

public class Exposure : VolumeComponent
{
    public VolumeParameter<ExposureMode> mode = new();
    public VolumeParameter<AdaptationMode> adaptationMode = new();
    public VolumeParameter<float> limitMin = new(), limitMax = new(), compensation = new(),
        adaptationSpeedDarkToLight = new(), adaptationSpeedLightToDark = new();
}

public class IndirectLightingController : VolumeComponent
{
    public VolumeParameter<float> indirectDiffuseLightingMultiplier = new(), reflectionLightingMultiplier = new();
}

public class Fog : VolumeComponent { public VolumeParameter<float> meanFreePath = new(); }

public static class HDMaterial
{
    /// <summary>Nothing is rendered here, so there are no shader keywords to set.</summary>
    public static void ValidateMaterial(Material material) { }
}
}
