namespace MphRecomp.Frontend;

/// <summary>What the frontend asks the program to do.</summary>
public enum FrontendRequestKind
{
    /// <summary>Start the match the request's setup line describes.</summary>
    StartMatch,
}
