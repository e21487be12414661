namespace BouncingHuntress.Glaive
{
    /// <summary>
    /// How a returning Glaive decides where to go.
    /// </summary>
    public enum BounceMode
    {
        KeepBouncing,

        OncePerEnemy,
    }
}
