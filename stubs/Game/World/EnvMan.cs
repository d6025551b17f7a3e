// Stand-in for the game's environment manager (day cycle, environments, forced environment) and environment zones; own code, written from the plug-in's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_forceEnv = "";

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    private double NetTime => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    public int GetDay() => (int)(NetTime / m_dayLengthSec);
    public float GetDayFraction() => (float)(NetTime % m_dayLengthSec / m_dayLengthSec);
    public static bool IsNight() { if (instance == null) return false; float f = instance.GetDayFraction(); return f < 0.25f || f > 0.75f; }
    public static bool IsDay() => !IsNight();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);
    /// <summary>
    /// The game chooses weather from the player's biome over time; this gives the forced
    /// environment, else the first default one, else the first in the list.
    /// </summary>
    public EnvSetup GetCurrentEnvironment()
        => (!string.IsNullOrEmpty(m_forceEnv) ? GetEnv(m_forceEnv) : null) ?? m_environments.Find(e => e.m_default) ?? (m_environments.Count > 0 ? m_environments[0] : null);
}

public class EnvZone : MonoBehaviour
{
    public string m_environment = "";
    public bool m_force = true;
}
