/*
 * Builds and drives the minigame overlay on a Unity UI canvas: a dark full-screen layer, a
 * nine-slice wooden frame, and a 480 by 720 green board that clips its children. The constructor
 * loads the font bundle and textures and creates every fixed element once. Render is then called
 * with the game state and copies positions, texts and phase visibility onto those elements,
 * creating and destroying projectile images to match the game's list. The start button raises
 * StartRequested, and Consume and ClearEffects forward to the PickupEffects child. Dispose
 * releases everything created, and it also runs when construction fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BoozeVasya.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace BoozeVasya.Integration;

public sealed class MinigameUI : IDisposable
{
    /// <summary>
    /// Outer size of the wooden frame in board units; Render scales the board and frame so this
    /// size fits inside the screen layer.
    /// </summary>
    private static readonly Vector2 FrameSize = new(552f, 792f);
    private RectTransform? board;
    private RectTransform? frame;
    private Image? vasya;
    private Image? blue;
    private PickupEffects? effects;
    private Text? score;
    private Text? message;
    private Text? best;
    private Text? startText;
    private Text? help;
    private Button? start;
    public GameObject? Root { get; private set; }
    public event Action? StartRequested;
    /// <summary>
    /// Destroyed Unity objects compare as false, so this becomes false once Root or the board is
    /// destroyed, even while references remain.
    /// </summary>
    public bool IsAlive => Root && board;
    /// <summary>
    /// Maps each projectile id to its image; Render reuses stale to collect ids that have no
    /// projectile in the current call.
    /// </summary>
    private readonly Dictionary<int, Image> objects = new();
    private readonly List<int> stale = new();
    /// <summary>
    /// Sprites and textures are kept so Dispose can destroy them; each texture is added before
    /// loading, so a failed load is still released.
    /// </summary>
    private readonly Dictionary<string, Sprite> sprites = new();
    private readonly List<Texture2D> textures = new();
    private readonly Font font;
    private AssetBundle? fontBundle;

    public MinigameUI(string assets, Transform? parent = null)
    {
        try
        {
            fontBundle = AssetBundle.LoadFromMemory(AssetPaths.ReadBytes("boozevasya-font"));
            if (!fontBundle)
            {
                throw new IOException("Could not load original font bundle.");
            }
            font = fontBundle.LoadAsset<Font>("Assets/Fonts/Xolonium-Regular.ttf");
            if (!font)
            {
                throw new IOException("Original Xolonium font is missing.");
            }
            Root = new GameObject("BoozeVasya.Overlay", typeof(RectTransform), typeof(Image));
            // With no parent given, the overlay goes under Jotunn's front custom GUI canvas.
            Root.transform.SetParent(parent ? parent : GUIManager.CustomGUIFront.transform, false);
            RectTransform layer = (RectTransform)Root.transform;
            layer.anchorMin = Vector2.zero;
            layer.anchorMax = Vector2.one;
            layer.offsetMin = layer.offsetMax = Vector2.zero;
            Root.GetComponent<Image>().color = new Color(0f, 0f, 0f, .88f);

            frame = Rect("WoodenFrame", Root.transform, FrameSize);
            Texture2D wood = new(2, 2, TextureFormat.RGBA32, false);
            textures.Add(wood);
            if (!ImageConversion.LoadImage(wood, AssetPaths.ReadBytes("ui-wood-frame.png")))
            {
                throw new IOException("Invalid wooden frame texture.");
            }
            wood.name = "BV_WoodenFrame";
            wood.filterMode = FilterMode.Point;
            wood.wrapMode = TextureWrapMode.Clamp;
            // Nine-slice: the texture is cut 144 pixels in from each edge and drawn into bands 36
            // units wide. The outer edges sit at ±276 and ±396 and the inner ones at ±240 and
            // ±360, which leaves a 480 by 720 opening that the board fills exactly.
            float[] srcX = { 0f, 144f, wood.width - 144f, wood.width };
            float[] srcY = { 0f, 144f, wood.height - 144f, wood.height };
            float[] dstX = { -276f, -240f, 240f, 276f };
            float[] dstY = { -396f, -360f, 360f, 396f };
            for (int row = 0; row < 3; row++)
            {
                for (int column = 0; column < 3; column++)
                {
                    // The centre cell is skipped, so eight pieces are created and the board shows
                    // through the middle.
                    if (column == 1 && row == 1)
                    {
                        continue;
                    }
                    RectTransform piece = Rect("Carving_" + column + "_" + row, frame, new Vector2(dstX[column + 1] - dstX[column], dstY[row + 1] - dstY[row]));
                    piece.anchoredPosition = new Vector2((dstX[column] + dstX[column + 1]) / 2f, (dstY[row] + dstY[row + 1]) / 2f);
                    RawImage carving = piece.gameObject.AddComponent<RawImage>();
                    carving.texture = wood;
                    carving.raycastTarget = false;
                    // uvRect is in 0..1 texture space, so the pixel bounds are divided by the
                    // texture size.
                    carving.uvRect = new Rect(srcX[column] / wood.width, srcY[row] / wood.height, (srcX[column + 1] - srcX[column]) / wood.width, (srcY[row + 1] - srcY[row]) / wood.height);
                }
            }

            board = Rect("Field", Root.transform, new Vector2(480f, 720f));
            board.gameObject.AddComponent<Image>().color = new Color(0f, 176f / 255f, 74f / 255f);
            // RectMask2D clips projectiles and particles to the board's area.
            board.gameObject.AddComponent<RectMask2D>();
            foreach (string name in new[] { "vasya", "beer", "pancake" })
            {
                Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
                textures.Add(texture);
                if (!ImageConversion.LoadImage(texture, AssetPaths.ReadBytes(name + ".png")))
                {
                    throw new IOException("Invalid texture: " + name);
                }
                texture.filterMode = FilterMode.Point;
                // The pivot is at the centre with 1 pixel per unit, so an image's size is the
                // texture's pixel size times the scale passed to SpriteImage.
                sprites[name] = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(.5f, .5f), 1f);
            }

            // Vasya and the blue Intoxication image share one sprite and one position, and Render
            // sets the blue image's alpha from BlueAlpha. Creation order sets drawing order, so
            // later children draw on top.
            vasya = SpriteImage("Vasya", "vasya", .6f);
            blue = SpriteImage("Intoxication", "vasya", .6f);
            effects = PickupEffects.Create(board, sprites["pancake"].texture, vasya.rectTransform, blue.rectTransform);
            score = Label("Score", new Vector2(240f, 39f), new Vector2(470f, 78f), 64);
            message = Label("Message", new Vector2(240f, 360f), new Vector2(480f, 180f), 64);
            start = Rect("Start", board, new Vector2(200f, 100f)).gameObject.AddComponent<Button>();
            // The button and its label are separate board children placed at the same point, so
            // Render shows and hides each of them.
            At((RectTransform)start.transform, 240, 178);
            Image startBox = start.gameObject.AddComponent<Image>();
            startBox.color = new Color(.06f, .18f, .12f, .95f);
            start.targetGraphic = startBox;
            startText = Label("StartText", new Vector2(240f, 178f), new Vector2(200f, 100f), 60);
            startText.resizeTextForBestFit = true;
            startText.resizeTextMinSize = 22;
            startText.resizeTextMaxSize = 60;
            start.onClick.AddListener(() => StartRequested?.Invoke());
            best = Label("Best", new Vector2(240f, 667f), new Vector2(470f, 30f), 20);
            help = Label("Help", new Vector2(240f, 702f), new Vector2(475f, 28f), 14);
            help.resizeTextForBestFit = true;
            help.resizeTextMinSize = 10;
            help.resizeTextMaxSize = 14;
        }
        catch
        {
            // Releases whatever was created before the failure, then rethrows the original
            // exception.
            Dispose();
            throw;
        }
    }

    private static RectTransform Rect(string name, Transform parent, Vector2 size)
    {
        RectTransform result = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        result.SetParent(parent, false);
        result.anchorMin = result.anchorMax = new Vector2(.5f, .5f);
        result.sizeDelta = size;
        return result;
    }

    /// <summary>
    /// Anchors to the board's top-left corner and negates y, so positions are given in game
    /// coordinates with y growing downward, and the element's centre lands at that point. For
    /// example, (240, 178) is the horizontal middle, 178 units below the top.
    /// </summary>
    private static void At(RectTransform rt, double x, double y)
    {
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2((float)x, (float)(-y));
    }

    private Text Label(string name, Vector2 pos, Vector2 size, int fontSize)
    {
        // Uses board, so labels can only be created after the board exists.
        RectTransform rt = Rect(name, board!, size);
        At(rt, pos.x, pos.y);
        Text result = rt.gameObject.AddComponent<Text>();
        result.font = font;
        result.fontSize = fontSize;
        result.alignment = TextAnchor.MiddleCenter;
        result.color = TextColor();
        result.raycastTarget = false;
        result.horizontalOverflow = HorizontalWrapMode.Wrap;
        result.verticalOverflow = VerticalWrapMode.Overflow;
        return result;
    }

    private static Color TextColor() => Color.white;

    private Image SpriteImage(string name, string sprite, float scale)
    {
        Sprite source = sprites[sprite];
        Image result = Rect(name, board!, source.rect.size * scale).gameObject.AddComponent<Image>();
        result.sprite = source;
        result.raycastTarget = false;
        return result;
    }

    public void Consume(bool pancake, Vec2 position) =>
        effects!.Emit(pancake, new Vector2((float)position.X, (float)position.Y));

    public void ClearEffects() => effects!.Clear();

    /// <summary>
    /// A start is allowed from Ready, or from GameOver once PhaseTime reaches 2, so the game-over
    /// text stays up for a while before a restart is offered.
    /// </summary>
    public bool CanStart(BoozeVasyaGame game) => game.Phase == GamePhase.Ready ||
        (game.Phase == GamePhase.GameOver && game.PhaseTime >= 2);

    public void Render(BoozeVasyaGame game, int record)
    {
        RectTransform layer = (RectTransform)Root!.transform;
        // Fits the frame into the layer with a 4 percent margin. For example, a 1920 by 1080 layer
        // gives min(3.48, 1.36) × 0.96 ≈ 1.31. The 0.01 floor keeps the scale above zero when the
        // layer is collapsed.
        float scale = Mathf.Max(.01f, Mathf.Min(layer.rect.width / FrameSize.x, layer.rect.height / FrameSize.y) * .96f);
        board!.localScale = frame!.localScale = Vector3.one * scale;
        At(vasya!.rectTransform, game.Player.Position.X, game.Player.Position.Y);
        At(blue!.rectTransform, game.Player.Position.X, game.Player.Position.Y);
        blue.color = new Color(0f, 0f, 1f, (float)game.Player.BlueAlpha);
        // Vasya is drawn only during GetReady and Playing.
        bool visible = game.Phase == GamePhase.GetReady || game.Phase == GamePhase.Playing;
        vasya.enabled = blue.enabled = visible;
        score!.text = game.Score.ToString();
        best!.text = ModText.Format("bv_status", record, game.Player.Sobriety);
        startText!.text = ModText.Get("bv_start");
        help!.text = ModText.Get("bv_controls");
        // GetReady and GameOver show their text while PhaseTime is under 1. After that, GameOver
        // goes back to the title, and every other case leaves the message empty.
        message!.text = game.Phase switch
        {
            GamePhase.Ready => ModText.Get("bv_title"),
            GamePhase.GetReady when game.PhaseTime < 1 => ModText.Get("bv_ready"),
            GamePhase.GameOver when game.PhaseTime < 1 => ModText.Get("bv_game_over"),
            GamePhase.GameOver => ModText.Get("bv_title"),
            _ => ""
        };
        start!.gameObject.SetActive(CanStart(game));
        board!.Find("StartText").gameObject.SetActive(start.gameObject.activeSelf);

        // Every known id starts as stale, and ids still present in game.Projectiles are removed
        // from that list. The images of the remaining ids are destroyed afterwards, from the
        // separate list, because the dictionary cannot change while its keys are being enumerated.
        stale.Clear();
        foreach (int id in objects.Keys)
        {
            stale.Add(id);
        }
        foreach (Projectile projectile in game.Projectiles)
        {
            if (!objects.TryGetValue(projectile.Id, out Image? image))
            {
                // Each new id gets an image once; placing it first among the board's children
                // draws it beneath Vasya, the labels and the effects.
                image = SpriteImage("Projectile_" + projectile.Id, projectile.IsPancake ? "pancake" : "beer", projectile.IsPancake ? .3f : .25f);
                image.transform.SetAsFirstSibling();
                objects.Add(projectile.Id, image);
            }
            stale.Remove(projectile.Id);
            At(image.rectTransform, projectile.Position.X, projectile.Position.Y);
            // Angle is negated and converted to degrees because screen y is flipped; beer sprites
            // get a further 90 degree turn.
            image.rectTransform.localRotation = Quaternion.Euler(0f, 0f, (float)(-projectile.Angle * Mathf.Rad2Deg - (projectile.IsPancake ? 0 : 90)));
        }
        foreach (int id in stale)
        {
            UnityEngine.Object.Destroy(objects[id].gameObject);
            objects.Remove(id);
        }
    }

    public void Dispose()
    {
        StartRequested = null;
        if (Root)
        {
            // Destroy takes effect at the end of the frame, so the overlay is deactivated first to
            // vanish at once. Destroying Root also destroys the board's children, including
            // projectile images, so objects only needs clearing.
            Root.SetActive(false);
            UnityEngine.Object.Destroy(Root);
        }
        Root = null;
        foreach (Sprite sprite in sprites.Values)
        {
            UnityEngine.Object.Destroy(sprite);
        }
        foreach (Texture2D texture in textures)
        {
            UnityEngine.Object.Destroy(texture);
        }
        sprites.Clear();
        textures.Clear();
        objects.Clear();
        if (fontBundle)
        {
            // Unloading with true also unloads the assets loaded from the bundle, including the
            // font.
            fontBundle.Unload(true);
        }
        fontBundle = null;
    }
}
