// Stand-in for the game Valheim: game, camera, HUD, messages, localization, input and the small helpers (Game, GameCamera, Hud, MessageHud, Localization, ZInput, Utils, ...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Imitates the game's interface singletons for local runs. Each MonoBehaviour sets its static
/// instance in Awake and clears it in OnDestroy only if it is still that object. Messages are
/// collected in lists rather than drawn, and named input buttons map to fixed KeyCodes that the
/// host presses or holds.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>The game's stable string hash (two interleaved djb2 sums).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public static class Utils
{
    public static Camera GetMainCamera() => Camera.main;
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float dx = v1.x - v0.x, dz = v1.z - v0.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOfAny(new[] { '(', ' ' });
        return i >= 0 ? name.Substring(0, i) : name;
    }
    public static void SetSaveDataPath(string path) { }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Legacy }
}

public class PlayerProfile
{
    public bool m_firstSpawn = true;
    public FileHelpers.FileSource m_fileSource;
    private string m_playerName = "Tester";
    private long m_playerID = 1L;
    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto) { m_fileSource = fileSource; }
    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// The filename passed in is ignored, and Save writes nothing and always returns true. The
    /// game's profile save writes the profile to its file.
    /// </summary>
    public bool Save() => true;
}

/// <summary>The world's start: Start (patched by the mod) runs once the game scene is up.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    private static PlayerProfile s_profile = new PlayerProfile("tester");
    public bool m_firstSpawn = true;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ObjectDB.instance?.UpdateRegisters();
    }

    public static void SetProfile(string filename, FileHelpers.FileSource fileSource) => s_profile = new PlayerProfile(filename, fileSource);
    public PlayerProfile GetPlayerProfile() => s_profile;
}

/// <summary>Places the main camera behind the local player's head, looking where the player looks.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_distance = 4f, m_minDistance = 1f, m_maxDistance = 8f, m_smoothness = 0.1f, m_raycastWidth = 0.35f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Vector3 look = p.GetLookDir().sqrMagnitude > 0f ? p.GetLookDir() : p.transform.forward;
        Vector3 head = p.transform.position + GetCameraBaseOffset(p);
        transform.SetPositionAndRotation(head - look * m_distance, Quaternion.LookRotation(look));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Vector3 GetCameraBaseOffset(Player player) => player.GetHeadPoint() - player.transform.position;

}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public CanvasGroup m_loadingScreen;
    public GameObject m_loadingProgress, m_sleepingProgress, m_teleportingProgress, m_pieceSelectionWindow;
    public bool m_userHidden;

    private void Awake()
    {
        instance = this;
        GameObject Part(string n) { var g = new GameObject(n); g.transform.SetParent(transform, false); g.SetActive(false); return g; }
        if (m_loadingScreen == null) { m_loadingScreen = Part("LoadingScreen").AddComponent<CanvasGroup>(); m_loadingScreen.alpha = 0f; }
        m_loadingProgress ??= Part("LoadingProgress");
        m_sleepingProgress ??= Part("SleepingProgress");
        m_teleportingProgress ??= Part("TeleportingProgress");
        m_pieceSelectionWindow ??= Part("PieceSelection");
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update() => UpdateBlackScreen(Player.m_localPlayer, Time.deltaTime);

    /// <summary>The loading screen fades out unless something holds it up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBlackScreen(Player player, float dt)
    {
        if (player == null || player.IsDead() || player.IsTeleporting()) return;
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, 0f, dt / 0.5f);
        if (m_loadingScreen.alpha <= 0f) m_loadingScreen.gameObject.SetActive(false);
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionWindow.activeSelf;
    public void TogglePieceSelection() => m_pieceSelectionWindow.SetActive(!m_pieceSelectionWindow.activeSelf);
}

/// <summary>Shows messages; they are kept readable in m_messages.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }
    public static MessageHud instance;
    public readonly List<string> m_messages = new List<string>();
    public string m_centerText = "";

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// Nothing is drawn on screen, unlike the game. The icon and showBorder arguments are ignored,
    /// and the text is only localized, suffixed with the amount and collected.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showBorder = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        m_messages.Add(text);
        if (type == MessageType.Center) m_centerText = text;
    }
}

/// <summary>Replaces $keys by the translations of the language in use (English unless set).</summary>
public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private readonly Dictionary<string, Dictionary<string, string>> m_translations = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";
    private static readonly Regex s_word = new Regex(@"\$([A-Za-z0-9_]+)");

    public static void Reset() => s_instance = new Localization();
    public List<string> GetLanguages() => m_translations.Keys.ToList();

    private Dictionary<string, string> Words(string language) =>
        m_translations.TryGetValue(language, out var w) ? w : m_translations[language] = new Dictionary<string, string>();

    /// <summary>Adds a word to the language in use.</summary>
    public void AddWord(string language, string key, string text) => Words(language)[key.TrimStart('$')] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_word.Replace(text, m => Translate(m.Groups[1].Value));
    }


    public string Translate(string word)
    {
        if (word.StartsWith("KEY_")) return ZInput.GetBoundKeyString(word.Substring(4));
        if (Words(m_language).TryGetValue(word, out string t) || Words("English").TryGetValue(word, out t)) return Localize(t);
        return "[" + word + "]";
    }
}

/// <summary>Named buttons on the keys of UnityEngine.Input: the host presses them for a frame (Press) or holds them (Hold).</summary>
public static class ZInput
{
    public static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Run"] = KeyCode.LeftShift, ["Jump"] = KeyCode.Space, ["Crouch"] = KeyCode.LeftControl, ["Use"] = KeyCode.E,
        ["AltPlace"] = KeyCode.LeftShift, ["Attack"] = KeyCode.Mouse0, ["SecondaryAttack"] = KeyCode.Mouse2, ["Block"] = KeyCode.Mouse1,
        ["Remove"] = KeyCode.Mouse2, ["BuildMenu"] = KeyCode.Mouse1, ["Inventory"] = KeyCode.Tab, ["Hide"] = KeyCode.R, ["Map"] = KeyCode.M,
        ["JoyAltPlace"] = KeyCode.JoystickButton4, ["JoyRotate"] = KeyCode.JoystickButton5, ["JoyUse"] = KeyCode.JoystickButton2,
    };

    public static KeyCode Key(string name) => s_buttons.TryGetValue(name, out KeyCode k) ? k : KeyCode.None;
    public static void Press(string name) => Input.Press(Key(name));
    public static void Hold(string name, bool held) => Input.Hold(Key(name), held);
    public static bool GetButton(string name) => Key(name) != KeyCode.None && Input.GetKey(Key(name));
    public static bool GetButtonDown(string name) => Key(name) != KeyCode.None && Input.GetKeyDown(Key(name));
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    /// <summary>
    /// This always returns false here, so gamepad-only paths never run. The game reports true while
    /// a gamepad is in use.
    /// </summary>
    public static bool IsGamepadActive() => false;
    public static bool IsNonClassicFunctionality() => false;
    public static string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        KeyCode k = Key(name);
        return k == KeyCode.None ? (emptyStringOnMissing ? "" : name) : k.ToString();
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focus;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focus;
}

/// <summary>Asks the player for a text; the host answers with OnEnter.</summary>
public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic = "";
    public int m_charLimit;
    private static bool s_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) { instance = null; s_visible = false; } }
    public static bool IsVisible() => s_visible;
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign; m_topic = topic; m_charLimit = charLimit;
        s_visible = true;
    }
    public void OnEnter(string text)
    {
        s_visible = false;
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        if (sign != null) sign.SetText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}

public class Console : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Terminal : MonoBehaviour
{
    public static bool m_cheat;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon3 }
    public class PinData { public string m_name; public PinType m_type; public Vector3 m_pos; public bool m_save; }
    public static Minimap instance;
    public readonly List<PinData> m_pins = new List<PinData>();
    public bool m_open;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsOpen() => instance != null && instance.m_open;
    /// <summary>
    /// The isChecked, ownerID and author arguments are dropped, while the game's pins keep them.
    /// </summary>
    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, string author = "")
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save };
        m_pins.Add(pin);
        return pin;
    }
}

public class SkillsDialog : MonoBehaviour
{
    public void OnClose() => gameObject.SetActive(false);
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public SkillsDialog m_skillsDialog;
    public Container m_currentContainer;
    private void Awake()
    {
        instance = this;
        if (m_skillsDialog == null)
        {
            var g = new GameObject("SkillsDialog");
            g.transform.SetParent(transform, false);
            g.SetActive(false);
            m_skillsDialog = g.AddComponent<SkillsDialog>();
        }
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// This counts as visible only while a container is set. The game's inventory also counts as
    /// shown when opened without one. Show likewise ignores activeGroup and opens no window.
    /// </summary>
    public static bool IsVisible() => instance != null && instance.m_currentContainer != null;
    public bool IsSkillsPanelOpen => m_skillsDialog.gameObject.activeSelf;
    public void Show(Container container, int activeGroup = 1) { m_currentContainer = container; }
    public void OnOpenSkills() => m_skillsDialog.gameObject.SetActive(true);
    public void Hide() { m_currentContainer?.Close(); m_currentContainer = null; }
}
