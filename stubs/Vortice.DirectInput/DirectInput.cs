// Stand-in for the Vortice.DirectInput package (DirectInput 8 game controllers), which the registry does not serve:
// only the members this app calls. No DirectInput here, so no game controller is attached.
using SharpGen.Runtime;

namespace Vortice.DirectInput;

public enum DeviceClass { GameControl = 4 }
public enum DeviceEnumerationFlags { AttachedOnly = 1 }
[Flags] public enum CooperativeLevel { NonExclusive = 2, Background = 8 }

public struct RawJoystickState { }

public class JoystickState { public bool[] Buttons { get; } = new bool[128]; }

public class DeviceInstance
{
    public Guid InstanceGuid { get; init; }
    public string ProductName { get; init; } = "";
}

public static class DInput
{
    public static IDirectInput8 DirectInput8Create() => new();
}

public class IDirectInput8 : ComObject
{
    public List<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags enumerationFlags) => [];
    public IDirectInputDevice8 CreateDevice(Guid instanceGuid) => new(new DeviceInstance { InstanceGuid = instanceGuid });
}

public class IDirectInputDevice8(DeviceInstance deviceInfo) : ComObject
{
    public DeviceInstance DeviceInfo { get; } = deviceInfo;
    public Result SetDataFormat<T>() where T : unmanaged => Result.Ok;
    public Result SetCooperativeLevel(IntPtr hwnd, CooperativeLevel level) => Result.Ok;
    public Result Acquire() => Result.Ok;
    public Result Poll() => Result.Ok;
    public JoystickState GetCurrentJoystickState() => new();
}
