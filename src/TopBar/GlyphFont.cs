/*
 * Lists the glyph fonts, with None at -1 before the others.
 */
using RoR2;
using ShivMod.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ShivMod.Survivors.Shiv.TopBar
{
    public enum GlyphFont { None = -1, Pulp, Oracle, Symbol }

}
