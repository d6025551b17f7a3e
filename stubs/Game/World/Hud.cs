// Stand-in for the game's HUD messages (MessageHud), the text viewer and the text input; own code, written from the plug-in's callers.
// What they show is kept and echoed through GameOutput.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public struct Shown
    {
        public MessageType m_type;
        public string m_text;
        public int m_amount;
    }

    public static MessageHud instance;
    public List<Shown> m_shown = new List<Shown>();
    public Queue<string> m_biomeFoundQueue = new Queue<string>();
    public GameObject m_biomeMsgInstance;
    public float m_biomeMsgTimer;
    public float m_biomeMsgDuration = 3f;

    public void Awake()
    {
        instance = this;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<int, string>("ShowMessage", RPC_ShowMessage);
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void Update() => UpdateBiomeFound(Time.deltaTime);

    private void RPC_ShowMessage(long sender, int type, string text) => ShowMessage((MessageType)type, text);

    /// <summary>
    /// icon, isQueued and large are ignored: nothing is drawn, and every call is recorded and
    /// echoed at once rather than queued or shown on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool isQueued = false, bool large = false)
    {
        m_shown.Add(new Shown { m_type = type, m_text = text, m_amount = amount });
        GameOutput.Add(GameOutput.HudMessages, type == MessageType.Center ? "[HUD] " : "[HUD top-left] ", amount != 0 ? text + " x" + amount : text);
    }

    /// <summary>
    /// playStinger is ignored and only the text is queued; the game also plays a music stinger when
    /// such a title appears.
    /// </summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger) => m_biomeFoundQueue.Enqueue(text);

    // Shows the queued location titles one at a time: an object with a "Title" child holding the text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBiomeFound(float dt)
    {
        if (m_biomeMsgInstance != null)
        {
            m_biomeMsgTimer += dt;
            if (m_biomeMsgTimer < m_biomeMsgDuration) return;
            Destroy(m_biomeMsgInstance);
            m_biomeMsgInstance = null;
        }
        if (m_biomeFoundQueue.Count == 0) return;
        string text = m_biomeFoundQueue.Dequeue();
        m_biomeMsgInstance = new GameObject("BiomeFoundMessage");
        m_biomeMsgInstance.transform.SetParent(transform, false);
        var title = new GameObject("Title");
        title.transform.SetParent(m_biomeMsgInstance.transform, false);
        title.AddComponent<TextMeshProUGUI>().text = text;
        m_biomeMsgTimer = 0f;
        GameOutput.Add(GameOutput.HudMessages, "[HUD title] ", text);
    }
}

public class TextViewer : MonoBehaviour
{
    public enum Style { Rune, Intro, Raven }

    public static TextViewer instance;
    public Style m_style;
    public string m_topic = "";
    public string m_text = "";
    public bool m_visible;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// autoHide is ignored, and the text id is stored as given rather than localized.
    /// </summary>
    public void ShowText(Style style, string topic, string textId, bool autoHide)
    {
        m_style = style;
        m_topic = topic;
        m_text = textId;
        m_visible = true;
        GameOutput.Add(GameOutput.Texts, "[Text] ", topic + ": " + textId);
    }

    public void Hide() => m_visible = false;
    public bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;
    public bool m_visible;

    public void Awake() => instance = this;
    public void OnDestroy() { if (instance == this) instance = null; }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
        m_charLimit = charLimit;
        m_visible = true;
    }

    // Stand-in extra for tests: the player types text and presses enter.
    public void Enter(string text)
    {
        m_visible = false;
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        if (sign != null) sign.SetText(text.Length > m_charLimit && m_charLimit > 0 ? text.Substring(0, m_charLimit) : text);
    }

    public bool IsVisible() => m_visible;
}
