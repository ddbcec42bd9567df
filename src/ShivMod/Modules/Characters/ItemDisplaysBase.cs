namespace ShivMod.Modules.Characters
{
    /// <summary>
    /// Where items show on a character's model. The survivor gives none.
    /// </summary>
    public abstract class ItemDisplaysBase
    {
    }
}
