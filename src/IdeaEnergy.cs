/*
 * Switches two battery charge modes, conservation and rapid, by sending command codes through one
 * I/O control code to a driver device. Each call reads back a state word whose bits flag each
 * mode. Every public operation opens the device for that call only and holds one shared lock, so
 * commands from different threads never interleave. The setters treat the modes as exclusive: they
 * turn the other mode off first, then poll the query command up to ten times with 200 ms pauses,
 * and throw if the firmware never confirms. ChangeRapid takes the device call and the pause as
 * delegates, so its sequence can run without the device.
 */
using System;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace ThinkBattery
{
    /// <summary>
    /// Charge mode control through the Lenovo EnergyDrv driver (\\.\EnergyDrv).
    /// Exposes the conservation and rapid charge commands and the state query.
    /// </summary>
    internal static class IdeaEnergy
    {
        private const string DevicePath = "\\\\.\\EnergyDrv";

        private const uint IOCTL_CHARGE_MODE = 0x831020F8;

        private const uint CMD_QUERY = 0xFF;           // query charge mode state
        private const uint CMD_CONSERVATION_ON = 0x03;
        private const uint CMD_CONSERVATION_OFF = 0x05;
        private const uint CMD_RAPID_ON = 0x07;
        private const uint CMD_RAPID_OFF = 0x08;

        private const uint BIT_RAPID = 0x04;
        private const uint BIT_CONSERVATION = 0x20;

        public static bool Available { get { return Native.DeviceExists(DevicePath); } }

        public static State Read()
        {
            lock (gate)
            using (SafeFileHandle handle = Open())
                return new State { Raw = Native.Ioctl(handle, IOCTL_CHARGE_MODE, CMD_QUERY) };
        }

        public static void SetConservation(bool on)
        {
            lock (gate)
            using (SafeFileHandle handle = Open())
            {
                uint before = Native.Ioctl(handle, IOCTL_CHARGE_MODE, CMD_QUERY);
                bool wasRapid = (before & BIT_RAPID) != 0;
                // Rapid charge is turned off before conservation is enabled.
                if (on && wasRapid) Native.Ioctl(handle, IOCTL_CHARGE_MODE, CMD_RAPID_OFF);
                // The command is sent when the conservation bit differs, or again when rapid was
                // just switched off; for example, a state with both bits set and on = true sends
                // rapid-off and then conservation-on.
                if (((before & BIT_CONSERVATION) != 0) != on || (on && wasRapid))
                    Native.Ioctl(handle, IOCTL_CHARGE_MODE, on ? CMD_CONSERVATION_ON : CMD_CONSERVATION_OFF);
                uint state = before;
                // Only the conservation bit is checked here, for about two seconds of polling at
                // most.
                for (int i = 0; i < 10; i++)
                {
                    state = Native.Ioctl(handle, IOCTL_CHARGE_MODE, CMD_QUERY);
                    if (((state & BIT_CONSERVATION) != 0) == on) return;
                    Thread.Sleep(200);
                }
                throw new InvalidOperationException(String.Format(
                    "Firmware did not confirm conservation mode {0} (state 0x{1:X8}).", on ? "ON" : "OFF", state));
            }
        }

        public static void SetRapid(bool on)
        {
            lock (gate)
            using (SafeFileHandle handle = Open())
                ChangeRapid(on, input => Native.Ioctl(handle, IOCTL_CHARGE_MODE, input), () => Thread.Sleep(200));
        }

        internal static void ChangeRapid(bool on, Func<uint, uint> command, Action wait)
        {
            uint state = command(CMD_QUERY);
            bool wasConservation = (state & BIT_CONSERVATION) != 0;
            if (on && wasConservation)
            {
                // Conservation is switched off before rapid charge is enabled.
                command(CMD_CONSERVATION_OFF);
                // If conservation never clears, this throws before any rapid command is sent.
                bool confirmed = false;
                for (int i = 0; i < 10; i++)
                {
                    state = command(CMD_QUERY);
                    if ((state & BIT_CONSERVATION) == 0) { confirmed = true; break; }
                    wait();
                }
                if (!confirmed) throw new InvalidOperationException(
                    "Firmware did not disable conservation. Rapid Charge was not enabled.");
            }
            // Uses the latest polled state, so the rapid command is skipped when its bit already
            // matches.
            if (((state & BIT_RAPID) != 0) != on) command(on ? CMD_RAPID_ON : CMD_RAPID_OFF);
            for (int i = 0; i < 10; i++)
            {
                state = command(CMD_QUERY);
                bool rapidConfirmed = ((state & BIT_RAPID) != 0) == on;
                // Enabling counts as confirmed only when rapid is set and conservation is still
                // clear.
                if (rapidConfirmed && (!on || (state & BIT_CONSERVATION) == 0)) return;
                wait();
            }
            throw new InvalidOperationException(String.Format(
                "Firmware did not confirm Rapid Charge {0} (state 0x{1:X8}).",
                on ? "ON" : "OFF", state));
        }

        private static SafeFileHandle Open()
        {
            // A null handle from OpenDevice becomes an exception, so callers get either an open
            // handle or a throw.
            return Native.OpenDevice(DevicePath)
                ?? throw new InvalidOperationException("Lenovo EnergyDrv driver not found.");
        }

        /// <summary>
        /// Serializes every device operation in this class.
        /// </summary>
        private static readonly object gate = new object();

        public struct State
        {
            /// <summary>
            /// Raw is the query result as returned; the properties test the same bits the setters
            /// poll.
            /// </summary>
            public uint Raw;
            public bool Conservation { get { return (Raw & BIT_CONSERVATION) != 0; } }
            public bool Rapid { get { return (Raw & BIT_RAPID) != 0; } }
        }
    }
}
