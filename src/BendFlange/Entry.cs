/*
 * Hands the command straight to BendFlangeEngine.Run without doing anything else.
 */
using Rhino;
using Rhino.Commands;

namespace Acute.Cmd.BendFlange
{
    internal static class Entry
    {
        public static void Run()
        {
            BendFlangeEngine.Run();
        }
    }
}
