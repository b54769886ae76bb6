/*
 * Reads the palette and figure lists that ship in the icones folder beside the test binaries and
 * checks that every icon they name exists as a PNG file there. Each palette row must hold three
 * strings, and the figures must split into two flat keys and two solid keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using ObtaNex;
using Xunit;

public class DesktopFilesTests
{
    [Fact]
    public void PaletteAndFiguresParseAndTheirIconsShip()
    {
        // The board's files as its build copies them beside ValledexTableau.exe (and this test's copy of it).
        string icons = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "icones");
        string[][] palette = new JavaScriptSerializer().Deserialize<string[][]>(File.ReadAllText(Path.Combine(icons, "reglette.json")));
        DesktopFigure[] figures = new JavaScriptSerializer().Deserialize<DesktopFigure[]>(File.ReadAllText(Path.Combine(icons, "formes.json")));

        // Five names are expected whatever the palette holds; each non-colour row then adds its
        // icon, and every row except text and keyboard also adds an -actif variant.
        var loaded = new List<string> { "grip", "close", "plus", "pen", "board" };
        foreach (string[] entry in palette)
        {
            Assert.Equal(3, entry.Length);
            // Size buttons use the icon as their mode name.
            if (entry[0] == "pen" || entry[0] == "highlighter" || entry[0] == "eraser") Assert.Equal(entry[0], entry[1]);
            if (entry[0] == "color") continue;
            loaded.Add(entry[1]);
            if (entry[0] != "text" && entry[0] != "keyboard") loaded.Add(entry[1] + "-actif");
        }
        // Assert.Equal compares sequences item by item, so formes.json must list arrow before
        // circle and cube before sphere.
        Assert.Equal(new[] { "arrow", "circle" }, figures.Where(f => !f.IsSolid).Select(f => f.Key));
        Assert.Equal(new[] { "cube", "sphere" }, figures.Where(f => f.IsSolid).Select(f => f.Key));
        loaded.AddRange(figures.Select(f => "figure-" + f.Key));
        Assert.DoesNotContain(loaded, icon => !File.Exists(Path.Combine(icons, icon + ".png")));
    }
}
