// Stand-in for the game's session, texts, messages and effects (not the game).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;
    public static float m_enemySpeedSize = 1f;
    public float m_worldLevelEnemyMoveSpeedMultiplier = 0.1f;

    private void Awake() { instance = this; }

    private void Start() { }

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) { }
}

// The texts of every language; "$token" is looked up in the chosen one, else in English.
public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, Dictionary<string, string>> m_languages = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public static Localization instance => s_instance ??= new Localization();

    public void SetLanguage(string language) { m_language = language; }

    public void AddWord(string language, string key, string text)
    {
        if (!m_languages.TryGetValue(language, out Dictionary<string, string> words))
            m_languages[language] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    public string Localize(string text)
    {
        // An unknown token stays as written in this stub; the game shows its key in square
        // brackets instead.
        return Regex.Replace(text ?? "", @"\$(\w+)", m => Find(m_language, m.Groups[1].Value) ?? Find("English", m.Groups[1].Value) ?? m.Value);
    }

    private string Find(string language, string key)
    {
        return m_languages.TryGetValue(language, out Dictionary<string, string> words) && words.TryGetValue(key, out string text) ? text : null;
    }
}

namespace TMPro
{
    // Stand-in for the text component the game's HUD draws with.
    public class TMP_Text
    {
        public string text = "";
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public TMPro.TMP_Text m_messageCenterText = new TMPro.TMP_Text();

    private void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool flag1 = false, bool flag2 = false)
    {
        // TopLeft messages are dropped in this stub; the game lists them in the top-left corner.
        if (type == MessageType.Center) m_messageCenterText.text = text;
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    // Places each enabled prefab of the variant asked for (-1 for all).
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, bool local = false)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (!e.m_enabled || e.m_prefab == null || (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant)) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_attach && baseParent != null) go.transform.SetParent(baseParent);
            made.Add(go);
        }
        return made.ToArray();
    }
}
