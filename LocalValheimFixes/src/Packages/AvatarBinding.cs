/*
 * Carries one character's resolved avatar files as read-only strings; the internal constructor
 * limits creation to this assembly and stores each argument as given, without checks, so any of
 * them may be null or empty.
 */
namespace LocalValheimFixes.Packages
{
    // Resolved form of one manifest entry: the pack and the paths of its files.
    public sealed class AvatarBinding
    {
        public string Character { get; }
        public string PackId { get; }
        public string PackDirectory { get; }
        public string ModelPath { get; }
        public string SettingsPath { get; }
        public string OutfitPath { get; }

        internal AvatarBinding(string character, string packId, string directory,
            string model, string settings, string outfits)
        {
            Character = character;
            PackId = packId;
            PackDirectory = directory;
            ModelPath = model;
            SettingsPath = settings;
            OutfitPath = outfits;
        }
    }
}
