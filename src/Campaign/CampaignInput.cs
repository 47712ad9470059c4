using System.Numerics;
using MphRead;
using MphRead.Entities;

namespace MphRecomp.Campaign;

// Neutral per-frame input snapshot. The native shell prepares this so the recomp updates neither poll
// raw keyboard/joypad state.
public struct CampaignInput
{
    public Vector2 Move;
    public Vector2 AimDelta;
    public CampaignButtons Buttons;
    public BeamType SelectWeapon;
    public Vector2 WeaponWheel;         // [-1, 1] each axis; magnitude = how far the wheel is pushed
    /// <summary>
    /// Nullable so that a frame with no dialog answer is distinct from every button value.
    /// </summary>
    public HostDialogButton? DialogButton;

    // Touch injection. The shell feeds these each frame, so the recomp reads them rather than polling
    // its own keyboard.
    public bool TouchDown;              // the touch stick is being dragged
    // Joystick-style virtual stick, as signed pixels from the anchor.
    public sbyte TouchDx, TouchDy;
    /// <summary>
    /// PushScale turns this into a strength: 8 gives 0.5 and 15 gives 0.9375, while 0 and anything
    /// from 16 up give full strength 1.
    /// </summary>
    public byte MovePush;               // 1..15 = fractional push toward the rim that digital keys can't express; 0 = keyboard/none
    public byte MoveDir;                // compass direction; 0 = none
    public ushort TrueAim;              // compass aim direction; 0 = none
    public const float MoveDeadZone = 0.35f;

    // Push amount for gating: 1..15 means stick tilt; anything else means full-strength digital input.
    public static float PushScale(byte push) => (push > 0 && push < 16) ? push / 16f : 1f;
}
