/*
 * Stand-in for the licence and settings program Acute.exe that the plug-in starts with
 * Process.Start ("--product RHINO --info --owner N" for licence management, "--product RHINO
 * --owner N" for settings, "--product RHINO --ad-refresh" in the background at every load).
 * There is no licence to manage: it reports "not activated" with its arguments and exits 0. The
 * background ad refresh writes to standard error only, so it never lands in the host's transcript.
 */
using System;

static class AcuteExe
{
    static int Main(string[] args)
    {
        bool adRefresh = Array.IndexOf(args, "--ad-refresh") >= 0;
        var output = adRefresh ? Console.Error : Console.Out;
        output.WriteLine("Acute.exe (stand-in): licence not activated. Arguments: " + string.Join(" ", args));
        return 0;
    }
}
