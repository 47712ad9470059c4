namespace MphRecomp.Online;

/// <summary>
/// C→S: fetch your latest cloud profile. Needs a server at SinceServer or newer.
/// </summary>
public sealed class CloudGetReq : OnlineMsg
{
    /// <summary>
    /// Must match the version CloudSaveRules.Supported tests.
    /// </summary>
    public const string SinceServer = "0.11.0";
}

/// <summary>S→C: a stored cloud profile.</summary>
public sealed class CloudSaveMsg : OnlineMsg
{
    public long Rev { get; set; }
    public long At { get; set; }
    public string Blob { get; set; } = "";
}

/// <summary>
/// C→S: store a new version on top of BaseRev.
/// </summary>
public sealed class CloudPutReq : OnlineMsg
{
    /// <summary>
    /// The revision this version is stacked on; Rev in CloudSaveMsg and CloudPutMsg carries that
    /// kind of value.
    /// </summary>
    public long BaseRev { get; set; }
    public string Blob { get; set; } = "";
}

/// <summary>S→C: the answer to a put.</summary>
public sealed class CloudPutMsg : OnlineMsg
{
    public bool Done { get; set; }
    public long Rev { get; set; }
}

/// <summary>C→S: forget your cloud profile.</summary>
public sealed class CloudDeleteReq : OnlineMsg;
