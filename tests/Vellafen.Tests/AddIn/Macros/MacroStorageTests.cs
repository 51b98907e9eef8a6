/*
 * Saves a macro whose helper Sub precedes Main through MacroStorageService into a fresh temporary
 * folder, then reads the written .swb back.
 */
using Vellafen.AddIn.Core.MacroGeneration;
using Xunit;

namespace Vellafen.Tests.AddIn.Macros;

/// <summary>Generated macros saved as .swb files, the way SolidWorks is then asked to run them.</summary>
public sealed class MacroStorageTests
{
    [Fact]
    public void The_wrapper_of_a_swb_whose_helper_stands_before_Main_calls_the_main_body()
    {
        var folder = Path.Combine(Path.GetTempPath(), "vellafen-macros-" + Path.GetRandomFileName());
        try
        {
            var path = new MacroStorageService(folder).SaveGeneratedMacro(
                "Sub Helper()\r\nEnd Sub\r\n\r\nSub Main()\r\n    Helper\r\nEnd Sub\r\n");

            var lines = File.ReadAllLines(path);
            // The line right after the error-handler setup must call VellafenMacroBody, not the
            // helper that comes first in the source.
            Assert.Equal("    VellafenMacroBody", lines[Array.IndexOf(lines, "    On Error GoTo EH") + 1]);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
