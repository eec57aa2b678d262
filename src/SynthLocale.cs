using R2API;
namespace SynthSurvivor
{
    /// <summary>
    /// Hands the plug-in's texts to the game's language through R2API.
    /// </summary>
    public static class SynthLocale
    {
        public static void Add(string token, string text) { LanguageAPI.Add(token, text); }
    }
}
