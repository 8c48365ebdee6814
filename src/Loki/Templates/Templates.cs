namespace Loki.Templates
{
    public static class Templates
    {
        /// <summary>
        /// The text of a new .lokproj file; "loki new" puts the project name in place of
        /// [ProjectName].
        /// </summary>
        public const string lokProjTemplate =
@"{
  ""name"": ""[ProjectName]"",
  ""ignore"": [],
  ""import"": []
}
";
    }
}
