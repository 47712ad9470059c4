namespace MphRecomp.Frontend;

// What the platform picker is asked for: a game's disc or game file, a folder of its files, the user's keys, a
// DS save file, or a replay.
public enum ImportPickKind
{
    Disc,
    Folder,
    WiiKey,
    SwitchKeys,
    DsSave,
    Replay,
}
