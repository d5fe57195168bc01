using NAudio.Wave;
using System.Reflection;

namespace Kurator;

public static class WaveFormats
{
    /// <summary>
    /// The mask is read by reflection on this field name. If the field is absent, every format
    /// reports 0.
    /// </summary>
    private static readonly FieldInfo? maskField =
        typeof(WaveFormatExtensible).GetField("dwChannelMask", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

    /// <summary>
    /// The speaker mask of an extensible wave format, or 0 when there is none.
    /// </summary>
    public static uint ChannelMask(WaveFormat format)
    {
        if (format is not WaveFormatExtensible ext || maskField == null) return 0;
        try
        {
            object? raw = maskField.GetValue(ext);
            if (raw is int i) return (uint) i;
            if (raw is uint u) return u;
            return 0;
        }
        catch { return 0; }
    }
}
