/*
 * Holds five launcher settings as indexes into Choices and saves them, plus an Aurora flag, as one
 * text line each. It also resolves Auto entries into concrete values for display and for the
 * game's command line. Tier feeds Cap and Size, and all three fall back on Machine's
 * recommendation when set to Auto. Options and Launch then build the argument string from these
 * resolved values.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class Preferences
{
    public readonly Machine PC = new Machine();
    public readonly string[][] Choices = new string[][]
    {
        new string[] { "Auto", "Lite", "Balanced", "High" },
        new string[] { "Auto", "960 x 540", "1280 x 720", "1600 x 900", "1920 x 1080", "2560 x 1440" },
        new string[] { "Auto", "30", "45", "60", "90", "120", "144" },
        new string[] { "On", "Off" },
        new string[] { "Fullscreen", "Windowed" }
    };
    /// <summary>
    /// Holds one index per row of Choices, in the same order; index 0 is the default and means Auto
    /// for quality, resolution and frame cap.
    /// </summary>
    public readonly int[] Value = new int[5];
    public bool Aurora;
    private readonly string file;
    /// <summary>
    /// Entry 0 pairs with the Auto choice, and Size never returns 0.
    /// </summary>
    private static readonly int[] Widths = new int[] { 0, 960, 1280, 1600, 1920, 2560 };

    public Preferences(string home)
    {
        file = Path.Combine(home, "Wayfinder.ini");
        // Unreadable files are ignored, so every setting keeps its default.
        try
        {
            if (!File.Exists(file))
            {
                return;
            }

            string[] lines = File.ReadAllLines(file);
            // Line N holds the text of setting N. Unknown text gives an IndexOf result of -1,
            // which is clamped to 0 (Auto), and any missing line keeps its default.
            for (int index = 0; index < lines.Length && index < Value.Length; index++)
            {
                Value[index] = Math.Max(0, Array.IndexOf(Choices[index], lines[index]));
            }

            // The Aurora flag is read only from the line after the five settings and counts only
            // on an exact match.
            Aurora = lines.Length > Value.Length && lines[Value.Length] == "Aurora=On";
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string[] lines = new string[Value.Length + 1];
        for (int index = 0; index < Value.Length; index++)
        {
            // Writes the choice text rather than the index, because the constructor looks the text
            // up again on load.
            lines[index] = Choices[index][Value[index]];
        }

        lines[Value.Length] = Aurora ? "Aurora=On" : "Aurora=Off";
        File.WriteAllLines(file, lines);
    }

    public int Tier
    {
        // Auto resolves to Machine's tier of 1 to 3, which lines up with Lite, Balanced and High.
        get { return Value[0] == 0 ? PC.Recommendation : Value[0]; }
    }

    public int Cap
    {
        // On Auto, tier 1 caps at 30, tier 2 at 60 and tier 3 at 90; an explicit choice is parsed
        // from its text, so index 5 gives 120.
        get { return Value[2] == 0 ? new int[] { 0, 30, 60, 90 }[Tier] : int.Parse(Choices[2][Value[2]]); }
    }

    public int Size
    {
        get
        {
            if (Value[1] != 0)
            {
                return Value[1];
            }

            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // Auto starts one resolution above the tier and steps down until the width and its
            // 16:9 height both fit the primary screen, never going below 960 x 540. For example, a
            // 1366 x 768 screen at tier 3 goes from 1920 to 1600 to 1280.
            int selected = Tier + 1;
            while (selected > 1 && (Widths[selected] > screen.Width || Widths[selected] * 9 / 16 > screen.Height))
            {
                selected--;
            }

            return selected;
        }
    }

    public string Description(int i)
    {
        if (Value[i] == 0 && i < 3)
        {
            // Auto entries show their resolved value, so a tier 2 frame cap on Auto reads "Auto
            // /   60".
            string option = i == 0 ? Choices[0][Tier] : i == 1 ? Choices[1][Size] : Cap.ToString();
            return "Auto   /   " + option;
        }

        return Choices[i][Value[i]];
    }

    public string Options()
    {
        int width = Widths[Size];
        // Quality passes the chosen text, including Auto. The frame cap passes 0 on Auto instead
        // of the tier-based cap, adaptive becomes 1 for On and 0 for Off, and height is the
        // width's 16:9 value, so 1280 gives 720.
        return " -RiftQuality=" + Choices[0][Value[0]] + " -RiftFPS=" + (Value[2] == 0 ? 0 : Cap)
            + " -RiftAdaptive=" + (1 - Value[3]) + " -d3d11 -ResX=" + width + " -ResY=" + width * 9 / 16
            + (Value[4] == 1 ? " -windowed" : " -fullscreen");
    }

    public string Launch(string mode, bool graphics, bool campaign, bool explicitAurora = false)
    {
        // The Aurora argument is added only for campaign launches where the saved flag is on and
        // explicitAurora is false.
        bool aurora = campaign && Aurora && !explicitAurora;
        return mode + (graphics ? Options() : "") + (aurora ? " -RiftAurora" : "");
    }
}
