// Stand-in for the parts of the game that only the self test's world run uses (not the game):
// the world, its terrain, the menu, the profile and the camera belong to the real game, so these
// have plain bodies.
using System;
using UnityEngine;

/// <summary>
/// Gives the world run the menu, world, terrain, profile and view types with bodies that do nothing
/// or return fixed values: ground height is always 0, the biome is always None and saving writes
/// nothing.
/// </summary>
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public World m_world;
    public bool m_startingWorld;

    private void Awake() { instance = this; }

    public void TransitionToMainScene() { }
}

public static class FileHelpers
{
    public enum FileSource { Legacy }
}

public class World
{
    public string m_name;
    public string m_seedName;
    public FileHelpers.FileSource m_fileSource;

    public World(string name, string seed)
    {
        m_name = name;
        m_seedName = seed;
    }

    public void SaveWorldFWLData(DateTime now) { }
}

public class PlayerProfile
{
    public bool m_firstSpawn = true;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource) { }

    public void SetName(string name) { }
    public void Save() { }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public bool m_debugTimeOfDay;
    public float m_debugTime;

    public void SetForceEnvironment(string env) { }
}

public static class Raven
{
    public static bool m_tutorialsEnabled = true;
}

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;
    public float m_amountScale = 1f;

    public void ClearAll() { }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;

    public float GetGroundHeight(Vector3 p) => 0f;
}

public class Heightmap : MonoBehaviour
{
    public enum Biome { None = 0, Meadows = 1 }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    public Heightmap.Biome GetBiome(Vector3 point) => Heightmap.Biome.None;
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_userHidden;
}

public interface Interactable
{
    bool UseItem(Player user, ItemDrop.ItemData item);
}

public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }
public class Destructible : MonoBehaviour { }
public class MineRock : MonoBehaviour { }
public class MineRock5 : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
