namespace DragonLord
{
    /// <summary>
    /// Named by the "using static" of DragonLordMount.6.cs; it holds nothing any file uses.
    /// </summary>
    public static class DragonLordConfig
    {
    }
}
