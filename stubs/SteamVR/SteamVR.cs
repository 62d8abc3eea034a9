// Stand-in for the SteamVR plugin, written for this project. There is no VR runtime: the host sets each
// device's state, and haptic pulses are recorded on the device.
using System.Collections.Generic;
using UnityEngine;
using Valve.VR;

namespace Valve.VR
{
    public enum EVRButtonId
    {
        k_EButton_ApplicationMenu = 1,
        k_EButton_Grip = 2,
        k_EButton_Axis0 = 32,
        k_EButton_SteamVR_Touchpad = k_EButton_Axis0
    }

    public enum TrackedDeviceClass { Invalid, HMD, Controller }
}

public class SteamVR_TrackedObject : MonoBehaviour
{
    public uint index;
    public bool isValid;
}

public class SteamVR
{
    public static readonly SteamVR instance = new SteamVR();
    public readonly Hmd hmd = new Hmd();

    public class Hmd
    {
        public TrackedDeviceClass GetTrackedDeviceClass(uint index) => SteamVR_Controller.Input((int)index).deviceClass;
    }
}

public static class SteamVR_Controller
{
    private static readonly Dictionary<int, Device> _sDevices = new Dictionary<int, Device>();

    public static Device Input(int index)
    {
        if (!_sDevices.TryGetValue(index, out var device)) _sDevices[index] = device = new Device((uint)index);
        return device;
    }

    internal static void Reset() => _sDevices.Clear();

    public class Device
    {
        public readonly uint index;
        public bool valid;
        public TrackedDeviceClass deviceClass;

        public readonly HashSet<EVRButtonId> pressed = new HashSet<EVRButtonId>();
        public readonly HashSet<EVRButtonId> touched = new HashSet<EVRButtonId>();
        public Vector2 touchpad;
        public float trigger;
        public readonly List<ushort> pulses = new List<ushort>();

        private int _frame = -1;
        private HashSet<EVRButtonId> _wasPressed = new HashSet<EVRButtonId>(), _isPressed = new HashSet<EVRButtonId>();
        private HashSet<EVRButtonId> _wasTouched = new HashSet<EVRButtonId>(), _isTouched = new HashSet<EVRButtonId>();
        private bool _wasTriggered, _isTriggered;

        public Device(uint index) { this.index = index; }

        // Takes this frame's state once, keeping the previous frame's for Down and Up.
        private void Sample()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            _wasPressed = _isPressed;
            _isPressed = new HashSet<EVRButtonId>(pressed);
            _wasTouched = _isTouched;
            _isTouched = new HashSet<EVRButtonId>(touched);
            _wasTriggered = _isTriggered;
            _isTriggered = trigger > 0.1f;
        }

        public bool GetPressDown(EVRButtonId button) { Sample(); return _isPressed.Contains(button) && !_wasPressed.Contains(button); }
        public bool GetPressUp(EVRButtonId button) { Sample(); return !_isPressed.Contains(button) && _wasPressed.Contains(button); }
        public bool GetTouch(EVRButtonId button) { Sample(); return _isTouched.Contains(button); }
        public bool GetTouchDown(EVRButtonId button) { Sample(); return _isTouched.Contains(button) && !_wasTouched.Contains(button); }
        /// <summary>
        /// Any button gives the touchpad vector here, whereas SteamVR keeps a separate axis state
        /// for each axis button, so the trigger has its own value there.
        /// </summary>
        public Vector2 GetAxis(EVRButtonId button) => touchpad;
        public bool GetHairTriggerDown() { Sample(); return _isTriggered && !_wasTriggered; }
        public bool GetHairTriggerUp() { Sample(); return !_isTriggered && _wasTriggered; }

        /// <summary>
        /// Only records the duration in pulses and ignores the button; SteamVR sends the pulse to
        /// the device's haptics.
        /// </summary>
        public void TriggerHapticPulse(ushort durationMicroSec, EVRButtonId buttonId) => pulses.Add(durationMicroSec);
    }
}
