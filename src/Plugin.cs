/*
 * A BepInEx plugin that overlays a snake game on the screen. Awake binds the configuration entries
 * into static fields and loads optional sprites. SnakeGameEngine reads those statics directly
 * whenever it needs the grid size, speed or images. Update watches the toggle shortcut: the first
 * press builds the overlay canvas with the engine on it, and the engine's Start builds the grid
 * and begins a round. Later presses hide or show the canvas, and each show restarts the round. The
 * engine moves the snake on a timer that shortens over time, spawns food that grows it and a
 * shrink item that cuts it, and ends the round when the snake hits a wall or itself.
 */
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.IO;

[BepInPlugin("com.example.snakegame", "Unity Snake Plugin V3", "1.2.0")]
public class SnakePlugin : BaseUnityPlugin
{
    // --- 配置项 ---
    public static ConfigEntry<KeyboardShortcut> ToggleKey;
    public static ConfigEntry<int> GridWidth;
    public static ConfigEntry<int> GridHeight;
    public static ConfigEntry<float> CellSize;
    /// <summary>
    /// Seconds the shrink item stays absent after it is eaten; Restart spawns the first one with no
    /// delay.
    /// </summary>
    public static ConfigEntry<float> ShrinkSpawnDelay;

    // 速度配置项
    public static ConfigEntry<float> InitialSpeed;
    /// <summary>
    /// Every IncreaseInterval seconds the tick delay drops by IncreaseAmount, down to
    /// MaxSpeedLimit: with the defaults 0.3, 0.02 and 0.05 it goes 0.28, 0.26 … 0.06 and is clamped
    /// to 0.05 on the 13th step, about 130 seconds in.
    /// </summary>
    public static ConfigEntry<float> SpeedIncreaseInterval;
    public static ConfigEntry<float> SpeedIncreaseAmount;
    public static ConfigEntry<float> MaxSpeedLimit; // 速度上限

    private GameObject gameCanvas;
    private SnakeGameEngine gameEngine;

    /// <summary>
    /// Each is null when its file is missing; CreateIcon then draws a coloured square, and grid
    /// cells show a plain white image.
    /// </summary>
    public static Sprite foodSprite, shrinkSprite, snakeSprite, bgSprite;

    void Awake()
    {
        // The default shortcut is 9 held with Left Alt.
        ToggleKey = Config.Bind("1.Controls", "ToggleKey", new KeyboardShortcut(KeyCode.Alpha9, KeyCode.LeftAlt));
        GridWidth = Config.Bind("2.Grid", "Width", 20);
        GridHeight = Config.Bind("2.Grid", "Height", 20);
        CellSize = Config.Bind("2.Grid", "CellSize", 60f);

        // 速度配置绑定
        InitialSpeed = Config.Bind("3.Speed", "InitialSpeed", 0.3f, "初始速度（秒/格），数值越小越快");
        SpeedIncreaseInterval = Config.Bind("3.Speed", "IncreaseInterval", 10f, "每隔多少秒增加一次速度");
        SpeedIncreaseAmount = Config.Bind("3.Speed", "IncreaseAmount", 0.02f, "每次增加的速度量（即减少的延迟秒数）");
        MaxSpeedLimit = Config.Bind("3.Speed", "MaxSpeedLimit", 0.05f, "速度上限（最小延迟秒数），不能低于这个值");

        ShrinkSpawnDelay = Config.Bind("4.Gameplay", "ShrinkSpawnDelay", 3f);

        LoadAssets();
    }

    void Update()
    {
        if (ToggleKey.Value.IsDown())
        {
            // Only the first press builds the canvas; the engine's Start then runs BuildUI and
            // Restart, so no Restart call is needed here.
            if (gameCanvas == null) CreateGame();
            else
            {
                gameCanvas.SetActive(!gameCanvas.activeSelf);
                // Every show starts a fresh round; hiding stops the engine's Update, which freezes
                // the board.
                if (gameCanvas.activeSelf) gameEngine.Restart();
            }
        }
    }

    private void LoadAssets()
    {
        string path = Path.Combine(Paths.PluginPath, "SnakeAssets");
        // The folder is created for the four optional PNGs; any missing file just yields a null
        // sprite.
        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
        foodSprite = LoadSprite(Path.Combine(path, "food.png"));
        shrinkSprite = LoadSprite(Path.Combine(path, "shrink.png"));
        snakeSprite = LoadSprite(Path.Combine(path, "snake.png"));
        bgSprite = LoadSprite(Path.Combine(path, "bg.png"));
    }

    private Sprite LoadSprite(string path)
    {
        if (!File.Exists(path)) return null;
        byte[] fileData = File.ReadAllBytes(path);
        // The 2x2 size is a placeholder: LoadImage resizes the texture to the decoded image, so
        // the rect below covers the whole picture, with the pivot at its centre.
        Texture2D tex = new Texture2D(2, 2);
        ImageConversion.LoadImage(tex, fileData);
        return Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
    }

    private void CreateGame()
    {
        gameCanvas = new GameObject("SnakeCanvas");
        Canvas canvas = gameCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws this overlay above screen-space canvases with lower orders.
        canvas.sortingOrder = 999;
        gameCanvas.AddComponent<CanvasScaler>();
        gameCanvas.AddComponent<GraphicRaycaster>();
        gameEngine = gameCanvas.AddComponent<SnakeGameEngine>();
    }
}

public class SnakeGameEngine : MonoBehaviour
{
    /// <summary>
    /// snakeBody[0] is the head and the last element the tail; snakeIcons holds one icon per
    /// segment in the same order, so both lists must be inserted into and trimmed together.
    /// </summary>
    private List<Vector2Int> snakeBody = new List<Vector2Int>();
    private List<GameObject> snakeIcons = new List<GameObject>();
    private Vector2Int moveDir = Vector2Int.right;
    private Vector2Int lastDir = Vector2Int.right; // the direction of the last move
    /// <summary>
    /// Background images indexed [x, y]; eaten cells turn transparent until Restart paints them
    /// white again.
    /// </summary>
    private Image[,] gridBackgrounds;
    private GameObject gridParent;
    private Text scoreText;

    private Vector2Int foodPos, shrinkPos;
    private GameObject foodObj, shrinkObj;

    private float tickTimer = 0f;
    private float currentTickDelay; // 记录当前的实际移动延迟
    private float speedTimer = 0f; // 记录速度增加的计时器

    private int score = 0;
    private bool isGameOver = false;
    /// <summary>
    /// True while a shrink item waits to respawn; shrinkPos still holds the old cell then, so Move
    /// ignores it.
    /// </summary>
    private bool isShrinkInCooldown = false;

    /// <summary>
    /// BuildUI must run first, because Restart recolours gridBackgrounds and parents its icons to
    /// gridParent.
    /// </summary>
    void Start() { BuildUI(); Restart(); }

    private void BuildUI()
    {
        int w = SnakePlugin.GridWidth.Value;
        int h = SnakePlugin.GridHeight.Value;
        float cell = SnakePlugin.CellSize.Value;

        gridParent = new GameObject("GridPanel");
        gridParent.transform.SetParent(transform, false);
        RectTransform gridRect = gridParent.AddComponent<RectTransform>();
        gridRect.sizeDelta = new Vector2(w * cell, h * cell);
        Image panelBg = gridParent.AddComponent<Image>();
        panelBg.color = new Color(0f, 0f, 0f, 0.5f);

        GameObject scoreObj = new GameObject("ScoreDisplay");
        scoreObj.transform.SetParent(transform, false);
        scoreText = scoreObj.AddComponent<Text>();
        scoreText.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        scoreText.fontSize = 24; scoreText.color = Color.yellow;
        scoreText.alignment = TextAnchor.MiddleCenter;
        RectTransform scoreRect = scoreObj.GetComponent<RectTransform>();
        scoreRect.sizeDelta = new Vector2(w * cell, 50);
        // The label sits 30 units above the grid's top edge, e.g. at y = 630 for 20 rows of 60.
        scoreRect.anchoredPosition = new Vector2(0, h * cell / 2 + 30);

        gridBackgrounds = new Image[w, h];
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++)
            {
                GameObject cellObj = new GameObject($"cell_{x}_{y}");
                cellObj.transform.SetParent(gridParent.transform, false);
                Image img = cellObj.AddComponent<Image>();
                img.sprite = SnakePlugin.bgSprite;
                RectTransform rect = cellObj.GetComponent<RectTransform>();
                rect.sizeDelta = new Vector2(cell, cell);
                // Cell centres are measured from the panel's centre: with 20 columns of 60, x = 0
                // lands at -570 and x = 19 at 570.
                rect.anchoredPosition = new Vector2(x * cell - w * cell / 2 + cell / 2, y * cell - h * cell / 2 + cell / 2);
                gridBackgrounds[x, y] = img;
            }
        }
    }

    public void Restart()
    {
        // Stops a pending shrink respawn so it can't add a second item after the new round's one.
        StopAllCoroutines();
        foreach (var icon in snakeIcons) Object.Destroy(icon);
        if (foodObj) Object.Destroy(foodObj);
        if (shrinkObj) Object.Destroy(shrinkObj);

        snakeIcons.Clear(); snakeBody.Clear();
        isGameOver = false; isShrinkInCooldown = false;
        score = 0;
        speedTimer = 0f;
        currentTickDelay = SnakePlugin.InitialSpeed.Value; // 恢复初始速度
        moveDir = lastDir = Vector2Int.right;

        UpdateScoreUI();

        // These loops index the array BuildUI sized, so the grid settings must still match it.
        for (int x = 0; x < SnakePlugin.GridWidth.Value; x++)
            for (int y = 0; y < SnakePlugin.GridHeight.Value; y++)
                gridBackgrounds[x, y].color = Color.white;

        // The head starts a quarter across and halfway up, e.g. (5, 10) on a 20x20 grid.
        snakeBody.Add(new Vector2Int(SnakePlugin.GridWidth.Value / 4, SnakePlugin.GridHeight.Value / 2));
        snakeIcons.Add(CreateIcon(snakeBody[0], SnakePlugin.snakeSprite, Color.green));

        SpawnItem(ref foodPos, ref foodObj, SnakePlugin.foodSprite, Color.red);
        StartCoroutine(SpawnShrinkWithDelay(0f)); // 开局立即生成瘦身道具
    }

    void Update()
    {
        // While the round is over, only R is read and neither timer advances.
        if (isGameOver) { if (Input.GetKeyDown(KeyCode.R)) Restart(); return; }
        // Each check compares against lastDir, not moveDir, which keys may already have changed since the
        // last move, so no keys, in one frame or in several, can reverse the snake into itself.
        if ((Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)) && lastDir != Vector2Int.down) moveDir = Vector2Int.up;
        // When several keys pass in one frame, the last check wins: moving up, pressing A and D
        // together ends with right.
        if ((Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)) && lastDir != Vector2Int.up) moveDir = Vector2Int.down;
        if ((Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.LeftArrow)) && lastDir != Vector2Int.right) moveDir = Vector2Int.left;
        if ((Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow)) && lastDir != Vector2Int.left) moveDir = Vector2Int.right;

        // --- 逻辑：计算速度递增 ---
        speedTimer += Time.deltaTime;
        if (speedTimer >= SnakePlugin.SpeedIncreaseInterval.Value)
        {
            speedTimer = 0f; // 重置计时器
                             // 缩短延迟秒数 = 速度变快。延迟不能低于最小值（速度上限）
            currentTickDelay = Mathf.Max(SnakePlugin.MaxSpeedLimit.Value, currentTickDelay - SnakePlugin.SpeedIncreaseAmount.Value);
            // Refreshes the label so the new rate shows, e.g. 1 / 0.28 ≈ 3.6 ticks/s.
            UpdateScoreUI();
        }

        // 使用递增后的 currentTickDelay 控制蛇的移动
        tickTimer += Time.deltaTime;
        // The timer is reset to zero rather than reduced by the delay, so the overshoot from the
        // frame that crossed it is dropped.
        if (tickTimer >= currentTickDelay) { tickTimer = 0f; Move(); }
    }

    private void Move()
    {
        Vector2Int next = snakeBody[0] + moveDir;
        // Leaving the grid or entering any current segment ends the round; the head doesn't move
        // and the board stays as it is.
        if (next.x < 0 || next.x >= SnakePlugin.GridWidth.Value || next.y < 0 || next.y >= SnakePlugin.GridHeight.Value || snakeBody.Contains(next))
        {
            isGameOver = true;
            scoreText.text = $"<color=red>GAME OVER!</color> Score: {score}  [Press R to Restart]";
            return;
        }
        snakeBody.Insert(0, next);
        // lastDir changes only after a successful move, and that is the value the input checks
        // compare against.
        lastDir = moveDir;
        snakeIcons.Insert(0, CreateIcon(next, SnakePlugin.snakeSprite, Color.green));

        // Food is tested first, so it wins if both items share a cell; eating it skips ShrinkBody,
        // which grows the snake by one.
        if (next == foodPos)
        {
            score += 10;
            gridBackgrounds[foodPos.x, foodPos.y].color = new Color(1, 1, 1, 0);
            SpawnItem(ref foodPos, ref foodObj, SnakePlugin.foodSprite, Color.red);
            UpdateScoreUI();
        }
        else if (!isShrinkInCooldown && next == shrinkPos)
        {
            // Traced from a length of 5: the insert makes 6 and three trims leave 3, but trimming
            // stops at one segment, so a length of 2 ends at 1.
            score += 5;
            gridBackgrounds[shrinkPos.x, shrinkPos.y].color = new Color(1, 1, 1, 0);
            ShrinkBody(); // drops the tail, as a plain move does
            ShrinkBody(); ShrinkBody(); // 食用瘦身道具缩短 2 格
            if (shrinkObj) Object.Destroy(shrinkObj);

            // 开启冷却缓冲，防止再次指向快消失的道具
            StartCoroutine(SpawnShrinkWithDelay(SnakePlugin.ShrinkSpawnDelay.Value));
            UpdateScoreUI();
        }
        else
        {
            ShrinkBody();
        }
    }

    private void ShrinkBody()
    {
        // Never removes the last segment, so a one-cell snake stays at one cell.
        if (snakeBody.Count > 1)
        {
            int lastIdx = snakeBody.Count - 1;
            Object.Destroy(snakeIcons[lastIdx]);
            snakeIcons.RemoveAt(lastIdx);
            snakeBody.RemoveAt(lastIdx);
        }
    }

    private void UpdateScoreUI()
    {
        // Speed is shown as moves per second, e.g. 1 / 0.3 ≈ 3.3 at the default start.
        scoreText.text = $"Score: {score}   Speed: {(1f / currentTickDelay):F1} ticks/s";
    }

    private System.Collections.IEnumerator SpawnShrinkWithDelay(float delay)
    {
        // The flag is set before the wait, so Move ignores the stale shrinkPos for the whole
        // delay.
        isShrinkInCooldown = true;
        yield return new WaitForSeconds(delay);
        SpawnItem(ref shrinkPos, ref shrinkObj, SnakePlugin.shrinkSprite, Color.blue);
        isShrinkInCooldown = false;
    }

    private void SpawnItem(ref Vector2Int pos, ref GameObject obj, Sprite sp, Color fallbackColor)
    {
        // The old icon goes first, so each item has at most one icon on the grid.
        if (obj != null) Object.Destroy(obj);
        int retry = 0;
        do
        {
            pos = new Vector2Int(Random.Range(0, SnakePlugin.GridWidth.Value), Random.Range(0, SnakePlugin.GridHeight.Value));
            retry++;
        } while (snakeBody.Contains(pos) && retry < 100);
        obj = CreateIcon(pos, sp, fallbackColor);
    }

    private GameObject CreateIcon(Vector2Int pos, Sprite sp, Color c)
    {
        GameObject g = new GameObject("Icon");
        g.transform.SetParent(gridParent.transform, false);
        Image img = g.AddComponent<Image>();
        // A missing sprite falls back to a flat square in the given colour.
        if (sp != null) img.sprite = sp; else img.color = c;
        RectTransform rect = g.GetComponent<RectTransform>();
        float cell = SnakePlugin.CellSize.Value;
        // Icons fill 90% of a cell, which leaves a visible gap between segments.
        rect.sizeDelta = new Vector2(cell * 0.9f, cell * 0.9f);
        rect.anchoredPosition = new Vector2(pos.x * cell - SnakePlugin.GridWidth.Value * cell / 2 + cell / 2, pos.y * cell - SnakePlugin.GridHeight.Value * cell / 2 + cell / 2);
        return g;
    }
}
