namespace Loki.Github
{
    /// <summary>
    /// Keeps where the project is published; nothing here reaches the network.
    /// </summary>
    public static class GithubHelper
    {
        public static string? Owner { get; private set; }
        public static string? Repository { get; private set; }
        public static string? Url { get; private set; }

        public static void Initialize(string owner, string repository, string url)
        {
            Owner = owner;
            Repository = repository;
            Url = url;
        }
    }
}
