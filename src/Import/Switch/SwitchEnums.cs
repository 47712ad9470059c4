namespace MphRecomp.Import.Switch;

public enum SwitchFileFormat
{
    Unknown,
    Nsp,
    Xci,
}

// The NCA header's content type byte (0x205).
public enum NcaContentType : byte
{
    Program = 0,
}

// An FsHeader's encryption byte (4).
public enum NcaEncryption : byte
{
    None = 1,
    AesCtr = 3,
    AesCtrEx = 4,
    AesCtrSkipLayerHash = 5,
    AesCtrExSkipLayerHash = 6,
}

// An FsHeader's hash type byte (3).
public enum NcaHashType : byte
{
    None = 1,
    HierarchicalSha256 = 2,
    HierarchicalIntegrity = 3,
}
