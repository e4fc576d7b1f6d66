namespace CytaLin {
    internal static class Config {
        // Single source of truth for the API base URL.
        public const string ApiUrl = "https://hardware-check.example";
    }
}
