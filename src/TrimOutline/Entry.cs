/*
 * Runs the outline-trimming command by passing straight to ToCommand.Run.
 */
using Acute.Cmd.TrimOutline;

namespace Acute.Cmd.TrimOutline {
    /// <summary>
    /// [Acute Command Trim Outline].
    /// </summary>
    
    static class Entry {
        # region Methods

        public static void Run()
            => ToCommand.Run();

        # endregion
    }
}
