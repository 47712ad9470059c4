namespace MphRecomp.Frontend;

/// <summary>The logbook's pages, each the scans of one category.</summary>
public enum LogCategory
{
    Lore,
    Bioform,
    Object,
}
