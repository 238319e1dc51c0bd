// Stand-in of the game's player, input, camera, pause menu and music classes (global namespace).
// The private methods the mod patches are called here where the game calls them.
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class Character : MonoBehaviour
{
    private float m_health = 100f;
    public bool IsDead() => m_health <= 0f;

    /// <summary>Reaching zero health calls OnDeath once.</summary>
    public void SetHealth(float health)
    {
        bool wasDead = IsDead();
        m_health = health;
        if (!wasDead && IsDead())
            OnDeath();
    }

    protected virtual void OnDeath() { }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player? m_localPlayer;
    public string m_name = "";
    public bool m_teleporting;
    /// <summary>The movement given by the last SetControls.</summary>
    public Vector3 m_moveDir;

    public string GetPlayerName() => m_name;
    public bool IsTeleporting() => m_teleporting;

    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge) => m_moveDir = movedir;

    /// <summary>
    /// TakeInput always returns true in this stub, while the game's Player.TakeInput returns false
    /// while chat, the console or a menu has the input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath() { }

    private void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }
}

public class PlayerController : MonoBehaviour
{
    private Player m_character = null!;

    private void Awake() => m_character = GetComponent<Player>();

    /// <summary>Turns the held movement keys into the character's controls.</summary>
    private void Update()
    {
        if (!TakeInput()) return;
        float Axis(KeyCode plus, KeyCode minus) => (Input.GetKey(plus) ? 1f : 0f) - (Input.GetKey(minus) ? 1f : 0f);
        m_character.SetControls(new Vector3(Axis(KeyCode.D, KeyCode.A), 0f, Axis(KeyCode.W, KeyCode.S)),
            false, false, false, false, false, false, false, false, false, false, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;
}

public class GameCamera : MonoBehaviour
{
    /// <summary>Host: the mouse movement of each frame.</summary>
    public float m_mouseX;
    public float m_yaw;

    private void Update() => UpdateCamera(Time.unscaledDeltaTime);

    /// <summary>
    /// UpdateCamera here only adds m_mouseX to m_yaw, while the game's camera update also moves and
    /// turns the camera after the player.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt) => m_yaw += m_mouseX;
}

public class Menu : MonoBehaviour
{
    private static Menu? instance;
    private bool m_visible;

    public static bool IsVisible() => instance && instance!.m_visible;

    private void Awake() => instance = this;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
            m_visible = !m_visible;
    }
}

public class MusicMan : MonoBehaviour
{
    private static MusicMan? m_instance;
    private AudioSource m_musicSource = null!;

    public static MusicMan? instance => m_instance;

    private void Awake()
    {
        m_instance = this;
        m_musicSource = gameObject.AddComponent<AudioSource>();
        m_musicSource.clip = new AudioClip { name = "menu music" };
        m_musicSource.loop = true;
        m_musicSource.Play();
    }

    private void Update()
    {
        if (!m_musicSource.isPlaying)
            m_musicSource.Play();
    }
}
