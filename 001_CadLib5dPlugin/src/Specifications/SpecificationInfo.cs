/*
 * Plain holder pairing a specification's display name and identifier with a legacy-profile flag.
 */
namespace CadLib5dPlugin.Specifications {
    public class SpecificationInfo {
        public string DisplayName { get; set; }

        public string Id { get; set; }

        public bool IsLegacyProfile { get; set; }
    }
}
