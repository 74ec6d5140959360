namespace DragonLord
{
    /// <summary>
    /// Orders for the dragon when nobody is riding it.
    /// </summary>
    public enum DragonOrder
    {
        /// <summary>
        /// The numeric values are fixed explicitly, so the stored values of existing orders keep
        /// their meaning.
        /// </summary>
        Follow = 0,
        Sky = 1,
        Stay = 2,
    }
}
