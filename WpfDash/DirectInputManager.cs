/*
 * Enumerates attached game controllers through DirectInput, acquires each for non-exclusive
 * background reading, and reports which buttons are held on each poll. GetPressedButtons counts
 * consecutive polls that had a failure or found no device, and once ten such polls pile up it
 * calls RefreshDevices, which disposes the device list and rebuilds it.
 */
using Vortice.DirectInput;

namespace WpfDash;

/// <summary>
/// DirectInput manager for joysticks and gamepads.
/// </summary>
public class DirectInputManager : IDisposable
{
    private readonly IDirectInput8 _directInput;
    private readonly List<IDirectInputDevice8> _devices = [];
    private int _failStreak;
    private DateTime _lastRefresh = DateTime.MinValue;

    public DirectInputManager()
    {
        _directInput = DInput.DirectInput8Create();
        RefreshDevices();
    }

    public void RefreshDevices()
    {
        foreach (var d in _devices) d.Dispose();
        _devices.Clear();

        var devices = _directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AttachedOnly);
        foreach (var dev in devices)
        {
            var device = _directInput.CreateDevice(dev.InstanceGuid);
            if (device == null) continue;

            device.SetDataFormat<RawJoystickState>();
            try
            {
                // Non-exclusive background access, so input is read even when the dash window isn't focused.
                using var self = System.Diagnostics.Process.GetCurrentProcess();
                // If setting the cooperative level throws, the error is swallowed and the device
                // is still acquired and kept.
                var hwnd = self.MainWindowHandle;
                device.SetCooperativeLevel(hwnd, CooperativeLevel.NonExclusive | CooperativeLevel.Background);
            }
            catch { }
            device.Acquire();
            _devices.Add(device);
        }
    }

    public IEnumerable<(string DeviceName, int ButtonIndex)> GetPressedButtons()
    {
        var pressed = new List<(string, int)>();
        var anyFailed = false;
        foreach (var device in _devices.ToArray())
        {
            try
            {
                // A failed poll is retried once after re-acquiring; if that fails too, the device
                // is skipped for this poll and marks it as failed.
                try { device.Poll(); } catch { try { device.Acquire(); device.Poll(); } catch { anyFailed = true; continue; } }
                var state = device.GetCurrentJoystickState();
                if (state == null) continue;
                var name = device.DeviceInfo.ProductName;
                // Indices are zero-based, so a held first button reports 0.
                for (int i = 0; i < state.Buttons.Length; i++)
                    if (state.Buttons[i]) pressed.Add((name, i));
            }
            catch { anyFailed = true; }
        }
        // The first qualifying refresh runs at once because _lastRefresh starts at MinValue; after
        // that, at most one refresh every three seconds.
        _failStreak = anyFailed || _devices.Count == 0 ? _failStreak + 1 : 0;
        if (_failStreak >= 10 && (DateTime.UtcNow - _lastRefresh).TotalSeconds > 3)
        {
            // Pad unplugged long-term, or none attached: one cheap re-enumeration, rate-limited so a
            // grid full of joystick bindings without a device can't hammer DInput.
            _lastRefresh = DateTime.UtcNow;
            // Resetting means the next refresh again needs ten failing polls.
            _failStreak = 0;
            try { RefreshDevices(); } catch { }
        }
        return pressed;
    }

    public void Dispose()
    {
        foreach (var d in _devices) d.Dispose();
        _directInput.Dispose();
    }
}
