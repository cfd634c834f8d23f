using System;
using System.Linq;

namespace HopSlash
{
    /// <summary>
    /// Unattended release smoke run, started with --release-smoke. Like a verification run it keeps
    /// gameplay input and frame pacing independent of window focus.
    /// </summary>
    public static class ReleaseSmoke
    {
        public static readonly bool Active = Environment.GetCommandLineArgs().Contains("--release-smoke");
    }
}
