// One test a job of ../shared/JOBS.md, loading, driving and reading the game through the example's
// own calls. The scene is static, so each test starts from an empty one with its own folders.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class SnakeTests
{
    // With this seed the first three foods lie on the snake's row, ahead of it, and the shrink item off it.
    const int FoodAhead = 237530;
    // Moves the snake one cell each frame.
    const string Fast = "[3.Speed]\nInitialSpeed = 0.01\n";

    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets fresh temp folders. Frame.Reset
    /// then clears the static scene, behaviours and coroutines left by the previous test.
    /// </summary>
    public SnakeTests()
    {
        var dir = Directory.CreateTempSubdirectory("snake").FullName;
        Paths.ConfigPath = Path.Combine(dir, "config");
        Paths.PluginPath = Path.Combine(dir, "plugins");
        Frame.Reset();
    }

    // Writes the config as the player edited it, loads the plugin and seeds Unity's Random.
    static void Load(string config = "", int seed = FoodAhead)
    {
        // The file must exist before Host.Load, because the BaseUnityPlugin constructor reads it
        // when the plugin is added. Writing an empty string still leaves a file, which Bind then
        // fills with defaults.
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "com.example.snakegame.cfg"), config);
        Host.Load();
        // InitState replaces the generator, so every draw made after this call follows the seed.
        UnityEngine.Random.InitState(seed);
    }

    /// <summary>
    /// Both keys are in one frame, so the shortcut sees Alpha9 go down while LeftAlt is held. With
    /// no number at the end, Play runs only that frame.
    /// </summary>
    static void Open(string config = "", int seed = FoodAhead) { Load(config, seed); Host.Play("LeftAlt+Alpha9"); }

    /// <summary>
    /// An empty line gives no keys and zero seconds, so each call is exactly one frame of 0.02 s.
    /// </summary>
    static void Frames(int count) { for (int i = 0; i < count; i++) Host.Play(""); }

    // The board cell at (x, y), counted from the bottom left.
    static char At(int x, int y) { var rows = Host.Board().Split('\n'); return rows[rows.Length - 1 - y][x]; }

    /// <summary>
    /// Counts pieces of one kind, so a snake of n segments gives n 'o's.
    /// </summary>
    static int Count(char piece) => Host.Board().Count(c => c == piece);

    /// <summary>
    /// Only direct children of GridPanel are searched: "cell_" gives the background cells and
    /// "Icon" the pieces.
    /// </summary>
    static Image[] Images(string name) => GameObject.Find("SnakeCanvas").transform.Find("GridPanel").Cast<Transform>()
        .Where(t => t.gameObject.name.StartsWith(name)).Select(t => t.gameObject.GetComponent<Image>()).ToArray();

    [Fact]
    public void SettingsAreWrittenWithDefaultsAndEditedValuesAreUsed()
    {
        Open("[2.Grid]\nWidth = 8\n\n[3.Speed]\nInitialSpeed = 0.5\n");
        var rows = Host.Board().Split('\n');
        // The height takes its default of 20 while the width is 8. The start cell follows the
        // width, (2, 10) here against (5, 10) at the default width. 2.0 ticks/s is 1 / 0.5.
        Assert.Equal((20, 8), (rows.Length, rows[0].Length));
        Assert.Equal('o', At(2, 10));
        Assert.Equal("Score: 0   Speed: 2.0 ticks/s", Host.Score());
        var file = File.ReadAllText(Path.Combine(Paths.ConfigPath, "com.example.snakegame.cfg"));
        foreach (var line in new[] { "[1.Controls]", "ToggleKey = Alpha9 + LeftAlt", "[2.Grid]", "Width = 8", "Height = 20", "CellSize = 60",
            "## 初始速度（秒/格），数值越小越快", "InitialSpeed = 0.5", "IncreaseInterval = 10", "IncreaseAmount = 0.02", "MaxSpeedLimit = 0.05",
            "[4.Gameplay]", "ShrinkSpawnDelay = 3" })
            Assert.Contains(line + "\n", file);
    }

    [Fact]
    public void ArtComesFromSnakeAssetsAndAMissingFileLeavesThePlainColour()
    {
        // This first load makes the SnakeAssets folder. The plugin is then loaded again after
        // Frame.Reset, so the new load finds the PNG files.
        Load();
        var assets = Path.Combine(Paths.PluginPath, "SnakeAssets");
        Assert.True(Directory.Exists(assets));
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
        File.WriteAllBytes(Path.Combine(assets, "food.png"), png);
        File.WriteAllBytes(Path.Combine(assets, "bg.png"), png);
        Frame.Reset();
        Open();
        var food = Assert.Single(Images("Icon"), i => i.sprite != null);
        Assert.Equal((SnakePlugin.foodSprite, Color.white), (food.sprite, food.color));
        // Snake and shrink icons have no file, so they keep green and blue, while the food icon
        // takes the sprite with a white tint.
        Assert.Equal(new[] { Color.green, Color.blue }, Images("Icon").Where(i => i != food).Select(i => i.color));
        Assert.All(Images("cell_"), cell => Assert.Same(SnakePlugin.bgSprite, cell.sprite));
        Assert.NotNull(SnakePlugin.bgSprite);
    }

    [Fact]
    public void ToggleKeyOpensHidesAndReopensWithANewRound()
    {
        Load();
        // Without LeftAlt held the shortcut does not fire, and the canvas stays unmade.
        Host.Play("Alpha9");
        Assert.Null(Host.Board());
        Host.Play("LeftAlt+Alpha9");
        Assert.Equal('o', At(5, 10));
        Assert.Equal("Score: 0   Speed: 3.3 ticks/s", Host.Score());
        // "1" is read as seconds: one empty key frame, then 50 frames, about 1 s, so the snake
        // leaves its start cell.
        Host.Play("1");
        Assert.Equal('.', At(5, 10));
        Host.Play("LeftAlt+Alpha9");
        Assert.Null(Host.Board());
        Host.Play("LeftAlt+Alpha9");
        Assert.Equal(('o', 1), (At(5, 10), Count('o')));
        Assert.Equal("Score: 0   Speed: 3.3 ticks/s", Host.Score());
    }

    [Fact]
    public void KeysSteerAndAReversalIsIgnoredEvenRightAfterATurn()
    {
        Open(Fast);
        Host.Play("A");
        Assert.Equal('o', At(7, 10));
        Host.Play("");
        Assert.Equal(2, Count('o'));
        // The snake has been heading right (x 5 to 7 to 8). Up and A arrive in the same frame, and
        // it goes up to (8, 11), so the left key, a reversal, has no effect.
        Host.Play("UpArrow+A");
        Assert.Equal('o', At(8, 11));
        Host.Play("LeftArrow");
        Assert.Equal('o', At(7, 11));
        Host.Play("DownArrow");
        Host.Play("D");
        Host.Play("S");
        Host.Play("RightArrow");
        Assert.Equal('o', At(9, 9));
    }

    [Fact]
    public void FoodScoresTenGrowsTheSnakeAndClearsItsCell()
    {
        Open(Fast);
        Assert.Equal('*', At(8, 10));
        // At one cell a frame the head reaches (7, 10), then the food at (8, 10). 100.0 ticks/s is
        // 1 / 0.01.
        Frames(2);
        Assert.Equal("Score: 10   Speed: 100.0 ticks/s", Host.Score());
        Assert.Equal(('o', 'o', 2), (At(8, 10), At(7, 10), Count('o')));
        Assert.Equal(1, Count('*'));
        // The background cell under the eaten food is left with alpha 0.
        Assert.Equal(0f, Images("cell_8_10")[0].color.a);
    }

    [Fact]
    public void TheShrinkItemScoresFiveShortensTheSnakeAndReturnsAfterTheDelay()
    {
        // With this seed the food and then the shrink item lie ahead, and the item comes back ahead again.
        Open(Fast + "[4.Gameplay]\nShrinkSpawnDelay = 0.1\n", 1612787);
        Assert.Equal(('*', 'x'), (At(9, 10), At(10, 10)));
        // Three frames bring the head onto the food at (9, 10), and the next frame reaches the
        // item at (10, 10).
        Frames(3);
        Assert.StartsWith("Score: 10 ", Host.Score());
        Assert.Equal(2, Count('o'));
        Frames(1);
        Assert.StartsWith("Score: 15 ", Host.Score());
        Assert.Equal((1, 0), (Count('o'), Count('x')));
        // A delay of 0.1 s is five frames: after three frames nothing is back, and after six the
        // item lies at (18, 10) while the head is at 16, two cells short.
        Frames(3);
        Assert.Equal(0, Count('x'));
        Frames(3);
        Assert.Equal('x', At(18, 10));
        Frames(18 - 16);
        Assert.StartsWith("Score: 20 ", Host.Score());
        Assert.Equal((1, 0), (Count('o'), Count('x')));
    }

    [Fact]
    public void TheDelayDropsEveryIntervalDownToTheLimitAndTheScoreLineShowsIt()
    {
        Open("[2.Grid]\nWidth = 40\n\n[3.Speed]\nIncreaseInterval = 1\nIncreaseAmount = 0.1\nMaxSpeedLimit = 0.15\n");
        Assert.EndsWith("Speed: 3.3 ticks/s", Host.Score());
        // 3.3, 5.0 and 6.7 ticks/s are 1/0.3, 1/0.2 and 1/0.15. The 1.12 s run passes the
        // one-second interval, and the delay drops by 0.1 until it stops at the limit of 0.15.
        Host.Play("1.1");
        Assert.EndsWith("Speed: 5.0 ticks/s", Host.Score());
        Host.Play("1");
        Assert.EndsWith("Speed: 6.7 ticks/s", Host.Score());
        Host.Play("1");
        Assert.EndsWith("Speed: 6.7 ticks/s", Host.Score());
    }

    [Fact]
    public void RunningIntoTheBodyOrAWallEndsTheRoundAndRStartsANewOne()
    {
        Open(Fast);
        // Ten frames take the head from 6 to 16, eating the three foods on its row for 30.
        Frames(16 - 6);
        Assert.StartsWith("Score: 30 ", Host.Score());
        // Up, left, then down turns the head back into its own body.
        Host.Play("W");
        Host.Play("A");
        Host.Play("S");
        Assert.Equal("GAME OVER! Score: 30  [Press R to Restart]", Host.Score());
        var board = Host.Board();
        Host.Play("0.1");
        // After game over, 0.1 s of frames leaves the board unchanged.
        Assert.Equal(board, Host.Board());
        Host.Play("R");
        Assert.Equal("Score: 0   Speed: 100.0 ticks/s", Host.Score());
        Assert.Equal(('o', 1), (At(5, 10), Count('o')));
        // R restores the start: one segment, a score of 0, the Fast delay, and every background
        // cell white again.
        Assert.All(Images("cell_"), cell => Assert.Equal(Color.white, cell.color));
        // The R frame and then 16 more move the head from 5 to 19 at the right edge, and the next
        // move hits the wall.
        Host.Play("0.3");
        Assert.StartsWith("GAME OVER! Score: ", Host.Score());
        Assert.Equal('o', At(19, 10));
    }
}
