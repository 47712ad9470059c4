namespace MphRecomp.FirstHunt;

/// <summary>The cart's movies, by their entry in its movie table.</summary>
public enum FhMovie
{
    Opening,
    Teaser,
}
