using UnityEngine;

namespace ShivMod.Survivors.Shiv
{
    /// <summary>
    /// Loads the dash-jump sound bank and posts the dash-jump whoosh straight to Wwise. The
    /// movement code calls it on the jumping player's machine and again on each other machine when
    /// the dash-jump trigger arrives, so it never goes through the network itself.
    /// </summary>
    public static class ShivDashJumpSfx
    {
        private static readonly ShivSingleSound whoosh = new ShivSingleSound("[Shiv Dash Jump Sfx]",
            "ShivDashJumpSfx", "shiv_dash_jump", "Play_Shiv_DashJump");

        public static void Init() { whoosh.Init(); }

        public static void Play(GameObject source) { whoosh.Play(source); }
    }
}
