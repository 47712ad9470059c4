using System.Numerics;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Campaign;

// the weapon ring's input edges, off plain values: while the ring is open the stick picks an owned weapon's
// sector and a tap picks one at once (-1 clears the pick); closing the ring with no sector picks the omega
// cannon when the ring shows it
public sealed class WeaponRingInput
{
    public const float PickRadius = 0.5f;
    public const float RestRadius = 0.2f;

    private bool _open;
    private int _sector = -1;

    public bool StickAimHeld { get; private set; }
    public MphRead.BeamType CentrePick { get; private set; } = (MphRead.BeamType)(-1); // this frame's centre pick on release, or none

    // with a weapon that allows alternate controls the ring opens only after the button is held this many
    // frames, and a shorter tap zooms; otherwise it opens at once
    public const int HoldFrames = 12;

    int _heldFrames;

    public bool Hold(bool held, PlayerEntity player, out bool zoom, bool tapZooms = true)
    {
        zoom = false;
        // Alternate controls apply only when tapZooms is set and the equipped weapon's flags allow
        // them.
        bool alt = tapZooms && player.EquipInfo.Weapon is { } entry && (entry.Flags & WeaponFlags.AllowAlternateControls) != 0;
        if (held)
        {
            // Without alternate controls the counter jumps straight to the threshold. The ring
            // then opens on the first held frame, and the release never reads as a tap.
            if (!alt) _heldFrames = HoldFrames;
            else if (_heldFrames < HoldFrames) _heldFrames++;
            return _heldFrames >= HoldFrames;
        }

        // A tap is a release after 1 to 11 held frames.
        zoom = _heldFrames > 0 && _heldFrames < HoldFrames && alt; // a tap: zoom, when the weapon allows it
        _heldFrames = 0;
        return false;
    }

    // stepped once per game tick: returns the picked sector's direction while open, Vector2.Zero otherwise
    public Vector2 Step(bool open, Vector2 stick, PlayerEntity player, int tap = -2)
    {
        // Past 0.2 of full deflection the stick counts as off rest.
        bool inward = stick.LengthSquared() > 0.2f * 0.2f;
        // Cleared every tick, so a centre pick lasts only for the tick the ring closes.
        CentrePick = (MphRead.BeamType)(-1);
        if (open)
        {
            // Opening afresh drops the sector from the previous opening.
            if (!_open) _sector = -1;
            _open = true;
            StickAimHeld = false;
            if (stick.LengthSquared() > 0.5f * 0.5f)
            {
                int wanted = CampaignHost.WheelSector(stick);
                // The pick moves only to an owned weapon's sector. Inside 0.5, or on an unowned
                // sector, the last pick stays.
                if (player.AvailableWeapons[CampaignHost.WheelWeapon(wanted)]) _sector = wanted;
            }

            // The default tap of -2 means no tap. Taps on unowned weapons are ignored.
            if (tap == -1) _sector = -1;
            else if (tap >= 0 && player.AvailableWeapons[CampaignHost.WheelWeapon(tap)]) _sector = tap;
            return _sector >= 0 ? CampaignHost.WheelDirection(_sector) : Vector2.Zero;
        }

        if (_open)
        {
            _open = false;
            StickAimHeld = inward; // the stick still pushed past rest keeps the aim held
            // closing with no sector picks the omega cannon, when the ring shows it and it isn't equipped
            if (_sector < 0 && player.HostRingOmegaShown && player.CurrentWeapon != MphRead.BeamType.OmegaCannon) CentrePick = MphRead.BeamType.OmegaCannon;
        }
        else if (!inward) StickAimHeld = false;

        // The sector never outlives the ring.
        _sector = -1;
        return Vector2.Zero;
    }

    public void Reset()
    {
        _sector = -1;
        _open = false;
        _heldFrames = 0;
        CentrePick = (MphRead.BeamType)(-1);
        StickAimHeld = false;
    }
}
