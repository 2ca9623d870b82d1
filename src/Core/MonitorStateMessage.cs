/*
 * Converts a MonitorState to and from a packet payload: selected index, lock flag, a 16-bit
 * monitor count, then each monitor's bounds, primary flag and device name. Deserialize reads the
 * fields back in exactly the order Serialize writes them, so a change to one must be made to both.
 */
using System.Collections.Generic;
using System.IO;

namespace DistantDesktop.Core;

/// <summary>Host → viewer: the full set of monitors, the selected index and whether the host holds the lock.</summary>
public static class MonitorStateMessage
{
    public static byte[] Serialize(MonitorState m) => Protocol.Build(writer =>
    {
        writer.Write(m.MonitorIndex);
        writer.Write(m.LockedByHost);
        // The count goes on the wire as a 16-bit value and is read back with ReadInt16.
        writer.Write((short)m.Monitors.Count);
        foreach (MonitorBounds b in m.Monitors)
        {
            writer.Write(b.X);
            writer.Write(b.Y);
            writer.Write(b.Width);
            writer.Write(b.Height);
            writer.Write(b.Primary);
            writer.Write(b.DeviceName);
        }
    });

    public static MonitorState Deserialize(Packet packet)
    {
        using BinaryReader reader = packet.OpenReader();
        int monitorIndex = reader.ReadInt32();
        bool locked = reader.ReadBoolean();
        int count = reader.ReadInt16();
        // A count of zero yields an empty list and the loop body never runs.
        var monitors = new List<MonitorBounds>(count);
        for (int i = 0; i < count; i++)
        {
            int x = reader.ReadInt32();
            int y = reader.ReadInt32();
            int w = reader.ReadInt32();
            int h = reader.ReadInt32();
            bool primary = reader.ReadBoolean();
            // BinaryWriter.Write(string) length-prefixes the name, so ReadString consumes exactly
            // one name.
            string name = reader.ReadString();
            monitors.Add(new MonitorBounds(x, y, w, h, primary, name));
        }

        return new MonitorState(monitorIndex, locked, monitors);
    }
}
