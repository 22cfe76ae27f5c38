namespace Torrenex {
    /// <summary>
    /// Static data that StaticPool creates once and parses once.
    /// </summary>
    public interface IStatic {
        void Parse();
    }
}
