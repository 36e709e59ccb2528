// The start: plays the host's part. It loads the plugins as the mod loader does, then lets the
// game stand-in do what the game does: a tamed wolf gives birth N times (N the first argument).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

int births = args.Length > 0 && int.TryParse(args[0], out int n) ? n : 30;
string bepInEx = Path.Combine(AppContext.BaseDirectory, "BepInEx");
Chainloader.Start(Path.Combine(bepInEx, "plugins"), Path.Combine(bepInEx, "config"));

// The game's singletons.
var main = new GameObject("_GameMain");
main.AddComponent<ZNet>();
main.AddComponent<ZNetScene>();
main.AddComponent<ObjectDB>();
main.AddComponent<MessageHud>();
main.AddComponent<FejdStartup>();
main.AddComponent<Game>();
new ZRoutedRpc(true);
Localization.instance.AddWord("English", "enemy_wolf", "Wolf");
Localization.instance.AddWord("English", "enemy_wolfcub", "Wolf cub");

// Prefabs stay inactive, so they never wake.
GameObject Creature(string name, string token)
{
    var go = new GameObject(name);
    go.SetActive(false);
    go.AddComponent<ZNetView>();
    go.AddComponent<Rigidbody>();
    go.AddComponent<Character>().m_name = token;
    go.AddComponent<Tameable>();
    go.AddComponent<BaseAI>();
    var visual = new GameObject("Visual");
    visual.transform.SetParent(go.transform);
    visual.AddComponent<LevelEffects>().m_levelSetups = new List<LevelEffects.LevelSetup>
        { new LevelEffects.LevelSetup { m_scale = 1.1f }, new LevelEffects.LevelSetup { m_scale = 1.2f } };
    ZNetScene.instance.m_prefabs.Add(go);
    return go;
}
GameObject wolfPrefab = Creature("Wolf", "$enemy_wolf");
GameObject cubPrefab = Creature("Wolf_cub", "$enemy_wolfcub");
wolfPrefab.AddComponent<Procreation>().m_offspring = cubPrefab;
cubPrefab.AddComponent<Growup>().m_grownPrefab = wolfPrefab;

var me = new GameObject("Player");
me.AddComponent<ZNetView>();
Player.m_localPlayer = me.AddComponent<Player>();
EngineLoop.Frame();

Character wolf = UnityEngine.Object.Instantiate(wolfPrefab, new Vector3(5, 0, 0), Quaternion.identity).GetComponent<Character>();
wolf.SetTamed(true);
ZDO wolfZdo = wolf.m_nview.GetZDO();
int blessingKey = "sb_luck".GetStableHashCode();
Character lastLucky = null;
for (int i = 1; i <= births; i++)
{
    var before = new HashSet<Character>(Character.GetAllCharacters());
    MessageHud.instance.m_messageCenterText.text = "";
    // Pregnant since the first tick: the birth is due at once.
    wolfZdo.Set(ZDOVars.s_pregnant, 1L);
    wolf.GetComponent<Procreation>().Procreate();
    EngineLoop.Frame();
    Character cub = Character.GetAllCharacters().Find(c => !before.Contains(c));
    if (cub == null) continue;
    int blessing = cub.m_nview.GetZDO().GetInt(blessingKey);
    Console.WriteLine($"birth {i}: {Utils.GetPrefabName(cub.gameObject)} with {cub.GetLevel() - 1} star(s), blessing {blessing}");
    string message = MessageHud.instance.m_messageCenterText.text;
    if (message != "") Console.WriteLine("  centre message: " + message.Replace("\n", " | "));
    if (blessing > 0) lastLucky = cub;
}
if (lastLucky != null)
    Console.WriteLine("hover text of the last lucky cub:\n" + lastLucky.GetComponent<Tameable>().GetHoverText());

// A running self test keeps the frames going until it quits.
bool selfTest = Array.Exists(UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None), b => b.GetType().Name == "SelfTest");
if (selfTest)
{
    while (!EngineLoop.QuitRequested)
    {
        EngineLoop.Frame();
        Thread.Sleep(10);
    }
}
