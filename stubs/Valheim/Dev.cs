// Stand-in for the game Valheim: the start screen and world files that only the mod's in-game self test (src/Dev) uses.
using System;
using UnityEngine;

public class World
{
    public string m_name, m_seedName;
    public FileHelpers.FileSource m_fileSource;
    public World(string name, string seed) { m_name = name; m_seedName = seed; }
    public void SaveWorldFWLData(DateTime now) { }
}

public class ServerJoinDataDedicated
{
    public ServerJoinDataDedicated(string address) { }
}

public class ServerJoinData
{
    public ServerJoinData(ServerJoinDataDedicated dedicated) { }
}

/// <summary>The start screen: here only the fields and calls of a world's start; GameHost does the real start.</summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public void SetServerToJoin(ServerJoinData data) { }
    public void JoinServer() { }
    public void TransitionToMainScene() => GameHost.EnterGame(Vector3.zero);
}

public class CameraEffects : MonoBehaviour
{
    public static CameraEffects instance;
    public object m_postProcessing;
    private void Awake() => instance = this;
}

public class ClutterSystem : MonoBehaviour
{
    public enum Quality { Off, High }
    public static ClutterSystem instance;
    public Quality m_quality = Quality.High;
    private void Awake() => instance = this;
    public void ClearAll() { }
}

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true, m_syncRotation = true, m_syncScale, m_syncBodyVelocity, m_characterParentSync;
}

// world objects that the mod only looks for
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
