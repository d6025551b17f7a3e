// Stand-in for the game's EnemyHud, GuiBar and DamageText (own code, written from the plug-in's callers).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public GuiBar m_healthFast;
    }

    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Every living character near the local player gets a hud; the others lose theirs.
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        foreach (Character c in Character.GetAllCharacters().ToArray())
            if (player != null && c != null && c != player && !c.IsDead() && Vector3.Distance(c.transform.position, player.transform.position) < m_maxShowDistance)
                ShowHud(c, false);
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, HudData> pair in m_huds)
        {
            Character c = pair.Key;
            if (c == null || c.IsDead() || player == null || Vector3.Distance(c.transform.position, player.transform.position) >= m_maxShowDistance) gone.Add(c);
            else if (pair.Value.m_healthFast != null) pair.Value.m_healthFast.SetValue(c.GetHealthPercentage());
        }
        foreach (Character c in gone)
        {
            if (m_huds[c].m_gui != null) Destroy(m_huds[c].m_gui);
            m_huds.Remove(c);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHud(Character c, bool isMount)
    {
        if (c == null || m_huds.ContainsKey(c)) return;
        GameObject gui = new GameObject("EnemyHud", typeof(RectTransform));
        gui.transform.SetParent(transform, false);
        GameObject label = new GameObject("Name", typeof(RectTransform));
        label.transform.SetParent(gui.transform, false);
        label.AddComponent<TMPro.TextMeshProUGUI>().text = c.m_name;
        GameObject health = new GameObject("Health", typeof(RectTransform));
        health.transform.SetParent(gui.transform, false);
        GameObject fast = new GameObject("health_fast", typeof(RectTransform));
        fast.transform.SetParent(health.transform, false);
        GuiBar bar = fast.AddComponent<GuiBar>();
        bar.SetValue(c.GetHealthPercentage());
        m_huds[c] = new HudData { m_character = c, m_gui = gui, m_healthFast = bar };
    }
}

public class GuiBar : MonoBehaviour
{
    public Color m_color = Color.red;
    public float m_value = 1f;

    public void SetValue(float value) => m_value = Mathf.Clamp01(value);

    /// <summary>
    /// This only stores the colour. The game's GuiBar also tints its bar image with it.
    /// </summary>
    public void SetColor(Color color) => m_color = color;
}

public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Resistant, Weak, Immune, Heal, TooHard, Blocked, Bonus }

    public class WorldText
    {
        public TextType m_type;
        public Vector3 m_pos;
        public float m_dmg;
        public bool m_player;
    }

    public static DamageText instance;
    // Stand-in record of the texts shown (the latest 100), for tests.
    public List<WorldText> m_texts = new List<WorldText>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        m_texts.Add(new WorldText { m_type = type, m_pos = pos, m_dmg = dmg, m_player = player });
        if (m_texts.Count > 100) m_texts.RemoveAt(0);
    }
}
