namespace YScript.YEditor.Models
{
    /// <summary>
    /// Plain settings holder; both values are optional and stay null when not set.
    /// </summary>
    public class AppSettings
    {
        /// <summary>
        /// Explicit path to the yes.exe executable.
        /// </summary>
        public string? YesExecutablePath { get; set; }

        /// <summary>Token used for publishing.</summary>
        public string? PublishToken { get; set; }
    }
}
