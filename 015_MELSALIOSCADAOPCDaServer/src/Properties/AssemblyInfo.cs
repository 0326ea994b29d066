using System.Resources;

// The texts in Properties/Resources.resx are English and live in the main assembly (no satellite
// assemblies), so en-US is their language: Cultures then lists 0x409 beside the invariant
// locale (0x7F) and the OPC special values (0, 0x400, 0x800). As in the product's other parts.
[assembly: NeutralResourcesLanguage("en-US")]
