namespace TELTATRO.CoreKit
{
    public static class GlobalVariables
    {
        public static bool DisableMissingAssemblyExceptions { get; set; }

        /// <summary>
        /// No licensing part ships, so the library runs as a trial.
        /// </summary>
        public static bool InTrial { get; set; } = true;
    }

    public enum Brand
    {
        TELTATRO,
        ZALLELIA
    }

    public static class Branding
    {
        public static Brand Name => Brand.TELTATRO;
    }
}
