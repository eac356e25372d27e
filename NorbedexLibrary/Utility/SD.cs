namespace NorbedexLibrary.Utility
{
    // Static details shared by the launcher and its services
    public static class SD
    {
        // Base URL of the news API, set by App at start
        public static string NewsAPIBase { get; set; } = string.Empty;
    }
}
