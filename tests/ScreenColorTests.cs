/*
 * Drives the screen colour actions through Page and checks the 25 floats the program writes to
 * .magnification in the page's Home. An out-of-range slider value is refused before any profile
 * folder is made. A valid set must write the same numbers as ScreenColorMath.Matrix, be readable
 * back through colors-state, and colors-stop must write the matrix for the default values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// ScreenColors zoals het venster het gebruikt: ColorAgent.exe met de Magnification-stand-in (~/.magnification).
public class ScreenColorTests
{
    /// <summary>
    /// Reads the first 100 bytes as 25 consecutive 4-byte floats in machine byte order.
    /// </summary>
    static float[] Screen(Page page) { var bytes = File.ReadAllBytes(Path.Combine(page.Home, ".magnification")); return Enumerable.Range(0, 25).Select(i => BitConverter.ToSingle(bytes, 4 * i)).ToArray(); }

    [Fact]
    public void ColoursAreSetReadAndPutBack()
    {
        using (var page = new Page())
        {
            var values = new Dictionary<string, object> { { "brightness", 1.1 }, { "contrast", 1 }, { "exposure", 0 }, { "gamma", 1 }, { "saturation", 1.2 }, { "vibrance", 1 }, { "hue", 10 } };
            var wrong = new Dictionary<string, object>(values) { ["gamma"] = 2 };
            // Only gamma differs from the valid values, so the refusal comes from gamma being 2.
            Assert.Equal("Schuifwaarde buiten bereik.", page.Error("colors-set", new { values = wrong }));
            // The refused call must not create the colour profile folder.
            Assert.False(Directory.Exists(Path.Combine(page.Home, ".local/share/BelveTroClient/Browserprofiel/Schermkleuren")));
            var set = (Dictionary<string, object>)page.Data("colors-set", new { values });
            Assert.Equal(true, set["active"]);
            Assert.True(ScreenColorMath.Same(ScreenColorMath.Matrix(values), Screen(page)));
            var state = (Dictionary<string, object>)page.Data("colors-state");
            // JavaScriptSerializer returns non-integer numbers as decimal, hence 1.2m.
            Assert.Equal(true, state["active"]); Assert.Equal(1.2m, ((Dictionary<string, object>)state["values"])["saturation"]);
            Assert.Equal(false, ((Dictionary<string, object>)page.Data("colors-stop"))["active"]);
            Assert.True(ScreenColorMath.Same(ScreenColorMath.Matrix(ScreenColorMath.Default()), Screen(page)));
        }
    }
}
