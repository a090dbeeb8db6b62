namespace WelteNia { internal static class ModVersion { internal const string Current = "2.1.3"; } }
