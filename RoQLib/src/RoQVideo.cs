namespace RoQLib
{
    /// <summary>
    /// A RoQ video as the player shows it: the size of its frames.
    /// </summary>
    public abstract class RoQVideo
    {
        public int Width { get; protected set; }

        public int Height { get; protected set; }
    }
}
