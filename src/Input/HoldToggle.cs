/*
 * Turns a button into either a plain hold or, with toggle on, a latch that flips on each new
 * press.
 */
namespace MphRecomp.Input;

public struct HoldToggle
{
    private bool _on;
    private bool _prev;

    public bool Next(bool down, bool toggle)
    {
        if (!toggle)
        {
            _on = false;
            _prev = down;
            return down;
        }

        if (down && !_prev)
        {
            _on = !_on;
        }

        _prev = down;
        return _on;
    }

    public void Clear()
    {
        _on = false;
        // Marking the button as already down means a button still held after Clear must be
        // released before it can toggle again.
        _prev = true;
    }
}
