// Does the host's part on the stand-ins of stubs/: loads the plugin as BepInEx does, runs Unity's
// frames with the keys of each line of standard input, and shows the canvas as text.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public const float FrameTime = 0.02f;

    // BepInEx adds the plugin to a GameObject, which runs its Awake; Paths are under the working folder.
    public static void Load() => new GameObject("BepInEx_Manager").AddComponent<SnakePlugin>();

    // A line such as "LeftAlt+Alpha9" or "W 1.5": the keys pressed in one frame, then the seconds the game runs on.
    public static void Play(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count > 0 && float.TryParse(words[^1], CultureInfo.InvariantCulture, out float seconds)) words.RemoveAt(words.Count - 1);
        else seconds = 0;
        Frame.Run(FrameTime, words.SelectMany(w => w.Split('+')).Select(Enum.Parse<KeyCode>).ToArray());
        for (int i = 0; i < Math.Round(seconds / FrameTime); i++) Frame.Run(FrameTime);
    }

    // The canvas, or null while it is hidden or not made yet.
    static Transform Canvas => GameObject.Find("SnakeCanvas")?.transform;

    // The score line as the player reads it, without the rich-text tags.
    public static string Score() => Canvas == null ? null
        : Regex.Replace(Canvas.Find("ScoreDisplay").gameObject.GetComponent<Text>().text, "<[^>]*>", "");

    // The board, top row first: 'o' snake, '*' food, 'x' shrink item, '.' an empty cell.
    public static string Board()
    {
        if (Canvas == null) return null;
        var grid = (RectTransform)Canvas.Find("GridPanel");
        var origin = (RectTransform)grid.Find("cell_0_0");
        float cell = origin.sizeDelta.x;
        int width = (int)Math.Round(grid.sizeDelta.x / cell), height = (int)Math.Round(grid.sizeDelta.y / cell);
        var rows = Enumerable.Range(0, height).Select(_ => new StringBuilder(new string('.', width))).ToArray();
        foreach (RectTransform icon in grid)
        {
            if (icon.gameObject.name != "Icon") continue;
            var image = icon.gameObject.GetComponent<Image>();
            int kind = image.sprite != null
                ? Array.IndexOf(new[] { SnakePlugin.snakeSprite, SnakePlugin.foodSprite, SnakePlugin.shrinkSprite }, image.sprite)
                : Array.IndexOf(new[] { Color.green, Color.red, Color.blue }, image.color);
            int x = (int)Math.Round((icon.anchoredPosition.x - origin.anchoredPosition.x) / cell);
            int y = (int)Math.Round((icon.anchoredPosition.y - origin.anchoredPosition.y) / cell);
            rows[height - 1 - y][x] = "o*x"[kind];
        }
        return string.Join("\n", rows.AsEnumerable());
    }

    static void Main()
    {
        Load();
        for (string line; (line = Console.ReadLine()) != null;)
        {
            Play(line);
            Console.WriteLine("> " + line);
            if (Canvas != null) Console.WriteLine(Score() + "\n" + Board());
        }
    }
}
